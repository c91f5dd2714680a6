/*
 * Keeps the keys bound to each game control in one dictionary, filled from the built-in defaults
 * and then overwritten by whatever the preferences hold. Load builds a default set and rebinds
 * each slot whose saved "modifier,key" text parses, while Save writes each control back as
 * ';'-separated pairs under the same prefix. Load only returns its result, so the caller has to
 * assign ActiveControls. The static queries all read ActiveControls: IsControlPressed goes from a
 * control to a held binding through Globals.InputManager, and GetControlsFor goes from a key back
 * to every control it plays.
 */
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Client.Core.Controls;

/// <summary>
/// The game controls and the keys that play them: the player's own bindings, saved in the
/// preferences, over the defaults.
/// </summary>
public sealed class Controls
{
    /// <summary>
    /// The prefix plus the control's enum name forms the preference key, such as "Controle.Jump",
    /// so Save and Load must use the same prefix.
    /// </summary>
    private const string PreferencePrefix = "Controle.";

    /// <summary>
    /// One mapping per control: the constructor fills it from Defaults, and Bind adds any control
    /// that has no mapping yet.
    /// </summary>
    private readonly Dictionary<Control, ControlMapping> _mappings = [];

    public Controls()
    {
        foreach (var (control, bindings) in Defaults())
        {
            // If Defaults yielded the same control twice, the later entry would replace the
            // earlier one.
            _mappings[control] = new ControlMapping(bindings);
        }
    }

    /// <summary>The bindings in force.</summary>
    public static Controls ActiveControls { get; set; } = new();

    public IEnumerable<Control> Mapped => _mappings.Keys;

    public bool TryGetMappingFor(Control control, out ControlMapping mapping) => _mappings.TryGetValue(control, out mapping);

    /// <summary>Sets binding <paramref name="index"/> (0 primary, 1 secondary) of a control.</summary>
    public void Bind(Control control, int index, Keys modifier, Keys key)
    {
        if (!_mappings.TryGetValue(control, out var mapping))
        {
            // A control without a mapping gets an empty one, which the padding loop below then
            // grows.
            _mappings[control] = mapping = new ControlMapping();
        }

        // Pads with empty (None, None) bindings until the index exists. For example, binding index
        // 1 on an empty mapping adds two entries and then replaces the second.
        while (mapping.Bindings.Count <= index)
        {
            mapping.Bindings.Add(new ControlBinding(Keys.None, Keys.None));
        }

        // The binding is replaced rather than edited because ControlBinding has no setters.
        mapping.Bindings[index] = new ControlBinding(modifier, key);
    }

    /// <summary>Writes every binding to the preferences.</summary>
    public void Save()
    {
        foreach (var (control, mapping) in _mappings)
        {
            // Without a database nothing is written. The default MoveUp is saved as
            // "None,Up;None,W".
            Globals.Database?.SavePreference(
                PreferencePrefix + control,
                string.Join(';', mapping.Bindings.Select(binding => $"{binding.Modifier},{binding.Key}"))
            );
        }
    }

    /// <summary>The defaults, replaced by each binding the preferences hold.</summary>
    public static Controls Load()
    {
        var controls = new Controls();

        foreach (var control in Enum.GetValues<Control>())
        {
            var saved = Globals.Database?.LoadPreference(PreferencePrefix + control);

            if (string.IsNullOrEmpty(saved))
            {
                continue;
            }

            // The index advances for every part, readable or not, so a broken first pair still
            // lets the second one land in slot 1.
            var index = 0;
            foreach (var part in saved.Split(';'))
            {
                var keys = part.Split(',');

                // A binding that no longer reads as two key names keeps its default.
                if (keys.Length == 2 && Enum.TryParse<Keys>(keys[0], out var modifier) && Enum.TryParse<Keys>(keys[1], out var key))
                {
                    controls.Bind(control, index, modifier, key);
                }

                index++;
            }
        }

        return controls;
    }

    public static bool IsControlPressed(Control control) => IsControlPressed(control, out _, out _);

    /// <summary>True while one binding of the control is held; gives the mapping and that binding.</summary>
    public static bool IsControlPressed(Control control, out ControlMapping mapping, out ControlBinding binding)
    {
        // The binding stays null whenever no binding is held, including when the control has no
        // mapping.
        binding = null;

        if (!ActiveControls.TryGetMappingFor(control, out mapping))
        {
            return false;
        }

        // Bindings are checked in order, so when both are held the primary is the one reported.
        foreach (var candidate in mapping.Bindings)
        {
            if (IsHeld(candidate))
            {
                binding = candidate;

                return true;
            }
        }

        return false;
    }

    /// <summary>Held, in the world, and not typing in the interface.</summary>
    public static bool IsGameControlPressed(Control control) =>
        Globals.GameState == GameStates.InGame && !Input.TextInputFocused && IsControlPressed(control);

    /// <summary>The controls a key (with its modifier) plays.</summary>
    public static IEnumerable<Control> GetControlsFor(Keys modifier, Keys key)
    {
        foreach (var (control, mapping) in ActiveControls._mappings)
        {
            // An empty key never matches, so padding slots are ignored. The modifier must match
            // exactly: a lookup for Control+E does not find a control bound to plain E.
            if (mapping.Bindings.Any(binding => binding.Key != Keys.None && binding.Key == key && binding.Modifier == modifier))
            {
                yield return control;
            }
        }
    }

    private static bool IsHeld(ControlBinding binding)
    {
        var input = Globals.InputManager;

        // With no input manager, or on an empty slot, nothing counts as held.
        if (input == null || binding.Key == Keys.None)
        {
            return false;
        }

        // A modifier is only required, never excluded: a plain E binding also reads as held while
        // Control is down.
        if (binding.Modifier != Keys.None && !input.IsKeyDown(binding.Modifier))
        {
            return false;
        }

        // Un bouton enfoncé sur l'interface ne joue pas dans le monde.
        return binding.Key.TryGetMouseButton(out var button)
            ? input.IsMouseButtonDown(button) && !Input.IsTakenByInterface(button)
            : input.IsKeyDown(binding.Key);
    }

    private static IEnumerable<(Control, ControlBinding[])> Defaults()
    {
        // K takes the key first and the modifier second, the reverse of ControlBinding's
        // constructor.
        static ControlBinding K(Keys key, Keys modifier = Keys.None) => new(modifier, key);

        yield return (Control.MoveUp, [K(Keys.Up), K(Keys.W)]);
        yield return (Control.MoveDown, [K(Keys.Down), K(Keys.S)]);
        yield return (Control.MoveLeft, [K(Keys.Left), K(Keys.A)]);
        yield return (Control.MoveRight, [K(Keys.Right), K(Keys.D)]);
        yield return (Control.AttackInteract, [K(Keys.E), K(Keys.LButton)]);
        yield return (Control.AttackInteractModifier, [K(Keys.ControlKey)]);
        yield return (Control.Attack, [K(Keys.F)]);
        yield return (Control.Interact, [K(Keys.Enter)]);
        yield return (Control.Jump, [K(Keys.Space)]);
        yield return (Control.Sprint, [K(Keys.ShiftKey)]);
        yield return (Control.TurnAround, [K(Keys.R)]);
        yield return (Control.HealSelf, [K(Keys.H)]);
        yield return (Control.Vanish, [K(Keys.Q)]);
        yield return (Control.Cancel, [K(Keys.Back)]);
        yield return (Control.OpenMenu, [K(Keys.Escape)]);
        yield return (Control.OpenInventory, [K(Keys.I)]);
        yield return (Control.OpenQuests, [K(Keys.L)]);
        yield return (Control.OpenCharacterInfo, [K(Keys.C)]);
        yield return (Control.OpenMap, [K(Keys.M)]);
        yield return (Control.LocalMap, [K(Keys.Tab)]);
        yield return (Control.OpenCalendar, [K(Keys.K)]);
        yield return (Control.Party, [K(Keys.P)]);
        yield return (Control.Friends, [K(Keys.O)]);
        yield return (Control.Guild, [K(Keys.G)]);
        yield return (Control.OpenRankingsKey, [K(Keys.N)]);
        yield return (Control.OpenProfessionsDialogKey, [K(Keys.J)]);
        yield return (Control.OpenDailyRewardsDialogKey, [K(Keys.U)]);
        yield return (Control.OpenAchievementsDialogKey, [K(Keys.Y)]);

        // La barre rapide : les chiffres de la rangée du haut, 1 à 9 puis 0.
        for (var slot = 0; slot < 10; slot++)
        {
            // Slot 9 takes D0 and the other slots take Keys.D1 + slot. The control is HotkeyOffset
            // + slot + 1, so slot 0 is HotkeyOffset + 1.
            yield return (Control.HotkeyOffset + slot + 1, [K(slot == 9 ? Keys.D0 : Keys.D1 + slot)]);
        }
    }
}

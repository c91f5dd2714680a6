/*
 * Builds the options window: a sidebar of four pages, a header, and a scrolling sheet whose rows
 * ShowPage rebuilds each time a page is picked. Toggle and volume rows write to Globals.Database
 * and call SavePreferences at once, and do nothing while there is no database. A key chip sets
 * _listening, and the next non-modifier key that OnKeyDown receives binds that slot in the active
 * controls and saves them. Think refreshes the key notice from _listening. Dispose unhooks the
 * global key handler that the constructor subscribes.
 */
using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Localization;

using Base = Intersect.Client.Framework.Gwen.Control.Base;

namespace Intersect.Client.Interface.Shared;

/// <summary>
/// The options window, over the menu or the game: its pages in the sidebar, the page's header, and
/// its rows on the sheet. Each row applies and saves its change the moment it is made; a key chip
/// listens for the next key pressed.
/// </summary>
public sealed class SettingsWindow : WindowControl
{
    private const int WindowWidth = 760;

    private const int WindowHeight = 540;

    private const int SidebarWidth = 184;

    /// <summary>
    /// SheetLeft is 184 + 16 = 200, and SheetWidth is 760 − 200 − 24 = 536. The header, the key
    /// columns, the notice and the sheet's rows all share that width.
    /// </summary>
    private const int SheetLeft = SidebarWidth + 16;

    private const int SheetWidth = WindowWidth - SheetLeft - 24;

    private const int HeaderHeight = 56;

    private const int ColumnsHeight = 24;

    private const int NoticeHeight = 32;

    private readonly OptionsSidebar _sidebar;

    private readonly OptionsHeader _header;

    private readonly OptionsKeyColumns _columns;

    private readonly ScrollControl _scroll;

    private readonly OptionsSheet _sheet;

    private readonly OptionsKeyNotice _notice;

    private readonly Slider _music;

    private readonly Slider _sounds;

    /// <summary>
    /// Holds the chip waiting for a key, as its control and binding slot, or null when no chip
    /// waits. The sheet reads it through IsListening and sets it through KeyPicked. A nullable
    /// tuple compared with a tuple is never equal when it is null, so no chip shows as listening
    /// after a reset.
    /// </summary>
    private (Control Control, int Slot)? _listening;

    public SettingsWindow(Base parent) : base(parent, Strings.Options.Titre, false, nameof(SettingsWindow))
    {
        DisableResizing();
        // The size is fixed and resizing is off, so every bound computed from the constants below
        // stays inside the window.
        SetSize(WindowWidth, WindowHeight);

        _sidebar = new OptionsSidebar(this, "Sidebar")
        {
            Heading = Strings.Options.Rubriques,
            Items =
            [
                (Strings.Options.General, "general"),
                (Strings.Options.Affichage, "affichage"),
                (Strings.Options.Son, "son"),
                (Strings.Options.Touches, "touches"),
            ],
            Picked = ShowPage,
        };
        // The bottom edge at WindowHeight − 40 = 500 is the same one ShowPage uses for the scroll
        // area on pages without a notice.
        _sidebar.SetBounds(0, 0, SidebarWidth, WindowHeight - 40);

        _header = new OptionsHeader(this, "Header")
        {
            Description = Strings.Options.Description,
        };
        _header.SetBounds(SheetLeft, 4, SheetWidth, HeaderHeight);

        _columns = new OptionsKeyColumns(this, "KeyColumns")
        {
            Action = Strings.Options.Action,
            Primary = Strings.Options.Principale,
            Secondary = Strings.Options.Secondaire,
            SheetWidth = SheetWidth,
        };

        _scroll = new ScrollControl(this, "Rows");
        // Only vertical scrolling is enabled. The sheet is laid out at a fixed width and grows
        // only in height.
        _scroll.EnableScroll(false, true);
        // The sheet is a child of the scroll control, so a long list of key rows scrolls. Its two
        // lambdas read and write _listening, so a clicked chip starts listening and its highlight
        // follows the field.
        _sheet = new OptionsSheet(_scroll, "Sheet")
        {
            KeyLabel = KeyLabel,
            IsListening = (control, slot) => _listening == (control, slot),
            KeyPicked = (control, slot) => _listening = (control, slot),
        };

        _notice = new OptionsKeyNotice(this, "KeyNotice") { Hint = Strings.Options.ToucheAide };

        // These two sliders are built once, as children of the already assigned _sheet, and
        // SoundRows reuses them on every visit to the sound page. Creating them before _sheet
        // exists would give them a null parent.
        _music = Volume(() => Globals.Database.MusicVolume, value => Globals.Database.MusicVolume = value);
        _sounds = Volume(() => Globals.Database.SoundVolume, value => Globals.Database.SoundVolume = value);

        // Input.KeyDown is a static event, so this subscription lives until Dispose removes it.
        // ShowPage(0) comes last because it touches every field assigned above.
        Input.KeyDown += OnKeyDown;
        ShowPage(0);
    }

    /// <summary>Opens the window in the middle of its canvas, in front.</summary>
    public new void Show()
    {
        // The window is centred on its parent and clamped at 0. For example, a 1280×720 parent
        // puts it at (260, 90), while a parent smaller than 760×540 pins it to the top-left corner
        // instead of a negative position.
        SetPosition(Math.Max(0, (Parent!.Width - WindowWidth) / 2), Math.Max(0, (Parent.Height - WindowHeight) / 2));
        base.Show();
        BringToFront();
    }

    public override void Close()
    {
        // Clearing the armed chip first means a reopened window does not bind the first key
        // pressed in it.
        _listening = null;
        base.Close();
    }

    /// <summary>
    /// The get and set callbacks only run while Globals.Database exists. Without a database the
    /// slider starts at 0 and moving it stores nothing.
    /// </summary>
    private Slider Volume(Func<int> get, Action<int> set)
    {
        // With no notches and no snapping, the value moves continuously over the 0–100 range set
        // next.
        var slider = new Slider(_sheet, "Volume") { NotchCount = 0, SnapToNotches = false };
        slider.SetRange(0, 100);
        slider.SetValue(Globals.Database == null ? 0 : get());
        slider.ValueChanged += (_, e) =>
        {
            // The value is rounded to a whole number before it is stored. For example, 42.6 is
            // stored as 43, and with Math.Round's default rounding 42.5 is stored as 42. Each move
            // saves the preferences right away.
            if (Globals.Database != null)
            {
                set((int)Math.Round(e.Value));
                Globals.Database.SavePreferences();
            }
        };
        return slider;
    }

    /// <summary>Puts a page's rows on the sheet; the keys page shows its columns and its notice.</summary>
    private void ShowPage(int page)
    {
        // Switching pages drops any armed chip, so a chip from the keys page cannot catch a key
        // after the player leaves it.
        _listening = null;
        _sidebar.Selected = page;
        // The page number indexes the sidebar's Items in order: 0 general, 1 display, 2 sound, 3
        // keys. The title is that item's label.
        _header.Title = _sidebar.Items[page].Label;
        // Only the general page adds the Relance text to the end of its description.
        _header.DescriptionEnd = page == 0 ? Strings.Options.Relance : string.Empty;

        var keys = page == 3;
        _columns.IsHidden = !keys;
        _notice.IsHidden = !keys;
        // Worked layout for the keys page: the columns sit at y = 64 and top becomes 88, bottom is
        // 500 − 36 = 464, the scroll area is 376 high, and the notice spans 468 to 500. On other
        // pages the scroll area runs from 64 to 500, 436 high, and the notice is placed but
        // hidden.
        var top = HeaderHeight + 8;
        if (keys)
        {
            _columns.SetBounds(SheetLeft, top, SheetWidth, ColumnsHeight);
            top += ColumnsHeight;
        }

        var bottom = WindowHeight - 40 - (keys ? NoticeHeight + 4 : 0);
        _scroll.SetBounds(SheetLeft, top, SheetWidth + 16, bottom - top);
        _notice.SetBounds(SheetLeft, bottom + 4, SheetWidth, NoticeHeight);

        // The volume sliders are children of the sheet itself rather than of a row, so they have
        // to be hidden by hand off the sound page.
        _music.IsHidden = page != 2;
        _sounds.IsHidden = page != 2;
        // Any page number above 2 falls through to KeyRows.
        _sheet.SetRows(page switch
        {
            0 => GeneralRows(),
            1 => DisplayRows(),
            2 => SoundRows(),
            _ => KeyRows(),
        }, SheetWidth);
        // Each page opens scrolled to its top, and the scroll bars are recomputed for the new row
        // height.
        _scroll.VerticalScroll = 0;
        _scroll.UpdateScrollBars();
    }

    /// <summary>
    /// The language row changes the language only on confirmation. Its choices are the names of
    /// Langue.Disponibles in list order, and the chosen index is mapped back to that entry's Code.
    /// </summary>
    private static IEnumerable<OptionRow> GeneralRows() =>
    [
        new()
        {
            Kind = OptionRowKind.Segments,
            Label = Strings.Options.Langue,
            Help = Strings.Options.LangueAide,
            Height = 52,
            AppliesOnConfirm = true,
            Choices = Langue.Disponibles.Select(langue => langue.Nom).ToArray(),
            GetChoice = () => Langue.Indice(Langue.Choisie),
            SetChoice = index => Langue.Choisir(Langue.Disponibles[index].Code),
        },
        Toggle(Strings.Options.Discord, Strings.Options.DiscordAide, database => database.PresenceDiscord, (database, on) => database.PresenceDiscord = on),
        Toggle(Strings.Options.Performances, Strings.Options.PerformancesAide, database => database.ModePerformances, (database, on) => database.ModePerformances = on),
    ];

    private static IEnumerable<OptionRow> DisplayRows() =>
    [
        Toggle(Strings.Options.Camera, Strings.Options.CameraAide, database => database.CameraEffects, (database, on) => database.CameraEffects = on),
        Toggle(Strings.Options.Sang, Strings.Options.SangAide, database => database.ShowBlood, (database, on) => database.ShowBlood = on),
    ];

    private IEnumerable<OptionRow> SoundRows() =>
    [
        Slider(Strings.Options.Musique, _music),
        Slider(Strings.Options.Sons, _sounds),
    ];

    /// <summary>
    /// Every Control value except HotkeyOffset gets a key row. Controls named in Commandes use that
    /// name. The others are labelled with Raccourci, formatted with their distance from
    /// HotkeyOffset; for example, a control three past it is labelled with 3.
    /// </summary>
    private static IEnumerable<OptionRow> KeyRows() =>
        Enum.GetValues<Control>()
            .Where(control => control != Control.HotkeyOffset)
            .Select(control => new OptionRow
            {
                Kind = OptionRowKind.Keys,
                Label = Strings.Options.Commandes.TryGetValue(control, out var name)
                    ? name
                    : Strings.Options.Raccourci.ToString(control - Control.HotkeyOffset),
                KeyControl = control,
            });

    /// <summary>
    /// Get reports false while there is no database, and Set then does nothing. Otherwise Set
    /// stores the flag and saves the preferences in the same step.
    /// </summary>
    private static OptionRow Toggle(string label, string help, Func<Framework.Database.GameDatabase, bool> get, Action<Framework.Database.GameDatabase, bool> set) => new()
    {
        Kind = OptionRowKind.Toggle,
        Label = label,
        Help = help,
        Get = () => Globals.Database is { } database && get(database),
        Set = on =>
        {
            if (Globals.Database is { } database)
            {
                set(database, on);
                database.SavePreferences();
            }
        },
    };

    /// <summary>
    /// The value text reads the slider on each call and rounds it. For example, 42.6 is formatted
    /// through Pourcentage as 43.
    /// </summary>
    private static OptionRow Slider(string label, Slider slider) => new()
    {
        Kind = OptionRowKind.Slider,
        Label = label,
        Widget = slider,
        WidgetWidth = 220,
        Value = () => Strings.Options.Pourcentage.ToString((int)Math.Round(slider.Value)),
    };

    /// <summary>What a chip reads: the key bound in that slot, or that none is.</summary>
    private static (string Text, bool None) KeyLabel(Control control, int slot)
    {
        // A chip reads as empty in three cases: the control has no mapping, the slot lies past the
        // end of its bindings, or the binding is null or bound to Keys.None. The second item of
        // the result flags that case.
        if (!Core.Controls.Controls.ActiveControls.TryGetMappingFor(control, out var mapping) ||
            slot >= mapping.Bindings.Count ||
            mapping.Bindings[slot] is not { Key: not Keys.None } binding)
        {
            return (Strings.Keys.FormatKeyName(Keys.None, Keys.None), true);
        }

        // FormatKeyName can throw KeyNotFoundException. In that case the chip falls back to the
        // enum name of the key.
        try
        {
            return (Strings.Keys.FormatKeyName(binding.Modifier, binding.Key), false);
        }
        catch (KeyNotFoundException)
        {
            return (binding.Key.ToString(), false);
        }
    }

    /// <summary>While a chip listens, the next key binds it; Escape keeps the binding it had.</summary>
    private void OnKeyDown(Keys modifier, Keys key)
    {
        // The handler stays subscribed while the window is hidden, so this check keeps a hidden
        // window from reacting to keys.
        if (IsHidden)
        {
            return;
        }

        // With no chip listening, Escape closes the window. Every other key is ignored here.
        if (_listening is not { } listening)
        {
            if (key == Keys.Escape)
            {
                Close();
            }

            return;
        }

        // A modifier alone binds nothing: it waits for the key it goes with.
        if (key is Keys.ShiftKey or Keys.LShiftKey or Keys.RShiftKey or Keys.ControlKey or Keys.LControlKey or Keys.RControlKey
            or Keys.Menu or Keys.LMenu or Keys.RMenu)
        {
            return;
        }

        // Listening stops before anything is bound, so one key press binds at most once. The
        // notice is cleared now rather than at the next Think.
        _listening = null;
        _notice.Notice = null;
        if (key == Keys.Escape)
        {
            return;
        }

        // The new binding is written to the active controls and then saved, so it outlasts the
        // session.
        var controls = Core.Controls.Controls.ActiveControls;
        controls.Bind(listening.Control, listening.Slot, modifier, key);
        controls.Save();
    }

    public override void Think()
    {
        base.Think();
        // The notice text follows _listening on every Think: the listening prompt while a chip
        // waits, nothing otherwise.
        _notice.Notice = _listening == null ? null : Strings.Options.ToucheEcoute;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing from the static event lets the disposed window stop receiving key presses.
        Input.KeyDown -= OnKeyDown;
        base.Dispose(disposing);
    }
}

// ─── TechniquesWindow ─────────────────────────────────────────────────────────
// The Techniques / Evolution view, hosted on the live game canvas: the known
// techniques by family, their mastery, damage and gains per rank, a looping
// preview scene, the evolution cinematic, and dragging a technique onto the
// hotbar.
// ─────────────────────────────────────────────────────────────────────────────

using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.Input;
using Intersect.Client.Core.Controls;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Localization;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Client.Spells;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Sprites;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.Enums;
using Intersect.GameObjects;
using Intersect.Models;
using Keys = Intersect.Client.Framework.GenericClasses.Keys;

namespace Intersect.Client.Interface.Game.Techniques;

/// <summary>
/// Draws a full-screen view of the player's learned spells, grouped into technique families, where
/// the player can inspect, evolve and bind them to the hotbar. Update runs each frame: it advances
/// the mastery toast, polls a pending evolution and follows a drag. DrawScreen rebuilds the spell
/// list from KnownTechniques on every frame and paints the family rail, the card list, the animated
/// preview, the identity block, the lineage and the right-hand column, in that order. The selected
/// spell slot in _slot, the previewed rank and the list scroll are shared by the input handlers and
/// the painters, and clickable regions are registered with AddHit while painting. Evolution starts
/// in StartEvolution, waits in UpdateCinematic for a matching server answer or a timeout, and is
/// dismissed by ClickCinematic. A drag starts in OnMouseDown, becomes a carry in MajDuTransport,
/// and ends in Deposer, which uses the hotbar case rectangles that DrawHotbarPanel records.
/// </summary>
public sealed class TechniquesWindow : CharteScreen
{
    /// <summary>
    /// Created once on the same canvas as the screen. Update passes it IsHidden on every frame, so
    /// it keeps running while the screen is closed.
    /// </summary>
    private readonly MasteryToast _toast;
    /// <summary>
    /// The family whose cards fill the middle list. It starts at Ki, and PickDefault, SelectFamily,
    /// the arrow keys and a confirmed evolution keep it in step with the selection.
    /// </summary>
    private TechniqueFamily _family = TechniqueFamily.Ki;

    // Hotbar selection. The preview follows it.
    private int _slot = -1;

    /// <summary>
    /// 0 means the panels show the player's own rank; 1 to 5 means a mastery pip was clicked and
    /// the damage panel and gains table outline that rank instead. Show, SelectFamily, SelectSlot
    /// and a confirmed evolution set it back to 0.
    /// </summary>
    private int _viewRank;
    /// <summary>
    /// Pixel offset of the card list. The wheel and the up and down keys change it, and DrawList
    /// clamps it each frame between 0 and the content height minus the visible height, so an
    /// overshoot here is harmless.
    /// </summary>
    private int _listScroll;
    /// <summary>
    /// Start of the preview loop. The scene time is (now - _previewStart) modulo PreviewCycleMs, so
    /// setting this to the current time replays the scene from its beginning, which is done
    /// whenever the selection or family changes.
    /// </summary>
    private long _previewStart;
    /// <summary>
    /// Written by DrawList on each frame and read by the wheel handler, the keyboard scroll and the
    /// card hit areas. Until the first draw it is an empty rectangle, so the wheel never scrolls
    /// the list before that.
    /// </summary>
    private Rectangle _listArea;
    /// <summary>
    /// When true, the gains table also lists rows whose value never changes. G (in the detailed
    /// view) and the table's toggle flip it, and ToggleDetails sets it back to false.
    /// </summary>
    private bool _toutVoir;

    // The screen was raised only to play the evolution cinematic.
    private bool _sequenceSeule;

    // How long the cinematic waits for the server to confirm the evolution.
    private const long EvolutionTimeoutMs = 3000;

    /// <summary>
    /// Non-null while the evolution cinematic plays. Then hover is blocked, keys and clicks go to
    /// ClickCinematic, and DrawScreen paints it above everything. The timeout, a dismissal click or
    /// Hide set it back to null.
    /// </summary>
    private Cinematic? _cinematic;

    // Card column. Both sides read this block so nothing is re-derived.
    private const float ColumnX = 1150f;
    /// <summary>
    /// Width of the right-hand panels, in the same layout units as ColumnX.
    /// </summary>
    private const float ColumnWidth = 420f;
    /// <summary>
    /// Left edge of text inside a panel: 1150 + 16 = 1166.
    /// </summary>
    private const float Inner = ColumnX + 16f; // padding 16
    /// <summary>
    /// 420 - 32 = 388, which leaves 16 units of padding on each side of every panel.
    /// </summary>
    private const float InnerWidth = ColumnWidth - 32f;

    /// <summary>
    /// The preview loop lasts 3200 ms. Every scene's timings fit inside it, for example the melee
    /// dash at 600 ms, its hit at 860 ms, and the dummy's recoil that returns by 3000 ms.
    /// </summary>
    private const long PreviewCycleMs = 2400 + 800;
    /// <summary>
    /// Base pixels per scene unit. DrawPreview multiplies it by _d.S on each frame and keeps the
    /// result at 1 or more in _zoom.
    /// </summary>
    private const int Zoom = 2;
    /// <summary>
    /// Pixels per scene unit for the current frame. SX, SY and every scene helper read it, so
    /// DrawPreview sets it before any of them is called.
    /// </summary>
    private int _zoom = Zoom;

    // Directions are row indices, 0 Down / 1 Left / 2 Right / 3 Up.
    private const int FacingDown = 0;
    /// <summary>
    /// Row index passed to DrawBody for a figure facing the dummy on the right.
    /// </summary>
    private const int FacingRight = 2;

    /// <summary>
    /// Screen position of scene point (0, 0): the preview frame's corner plus the current shake
    /// offset. DrawPreview sets it before drawing the ground, and SX and SY add it to every scene
    /// coordinate.
    /// </summary>
    private int _sceneX, _sceneY;
    /// <summary>
    /// Cleared at the start of each preview frame and raised by a ki ball's impact in
    /// PreviewKiBlast, from 2 down to 0 over the 260 ms burst.
    /// </summary>
    private float _shake;

    // ------------------------------------------------------------- the shelf
    //
    // A technique is dragged from its card onto a case of the hotbar. A drop
    // outside the bar sends the emblem back to its card.

    private const int SeuilDuTransport = 6;
    /// <summary>
    /// Length in ms of the flight back to the card after a drop outside the hotbar.
    /// </summary>
    private const long RetourMs = 200;
    /// <summary>
    /// Length in ms of the outward flash on a hotbar case that has just received a technique.
    /// </summary>
    private const long PoseeMs = 520;
    /// <summary>
    /// Time in ms for the carried emblem to grow from 85% to full size after it is picked up.
    /// </summary>
    private const long ApparitionMs = 120;

    // Where the pointer came down, and the card pressed but not carried yet.
    private Point _appuiA;
    /// <summary>
    /// Spell slot of the card or emblem under the last left press, or -1. OnMouseDown sets it,
    /// MajDuTransport turns it into a carry once the pointer moves, and a release or a new press
    /// clears it.
    /// </summary>
    private int _appuiSlot = -1;

    /// <summary>
    /// Spell slot being carried, or -1. EnTransport is simply this being 0 or more, and Deposer and
    /// OublierLeTransport set it back to -1.
    /// </summary>
    private int _porteSlot = -1;
    /// <summary>
    /// Time the carry began, used for the emblem's grow-in.
    /// </summary>
    private long _porteDepuis;
    /// <summary>
    /// Last pointer position while carrying, refreshed by MajDuTransport each frame and used both
    /// to draw the emblem and to find the hotbar case under it.
    /// </summary>
    private Point _porteSouris;
    /// <summary>
    /// Slot whose emblem is flying back to its card after a rejected drop, or -1. DrawTransport
    /// clears it when the flight ends or the spell can no longer be found.
    /// </summary>
    private int _retourSlot = -1;
    /// <summary>
    /// Start of the return flight: the point where the emblem was released.
    /// </summary>
    private Point _retourDe;
    /// <summary>
    /// End of the return flight: the card's emblem centre, or the release point when no card
    /// rectangle is known.
    /// </summary>
    private Point _retourVers;
    /// <summary>
    /// Start time of the return flight, compared with RetourMs.
    /// </summary>
    private long _retourDepuis;
    /// <summary>
    /// Hotbar index that flashes after a successful drop, or -1. DessinerCibleDeLaBarre clears it
    /// once the flash has run for PoseeMs.
    /// </summary>
    private int _poseeCase = -1;
    /// <summary>
    /// Start time of that flash.
    /// </summary>
    private long _poseeDepuis;
    /// <summary>
    /// Time of the last call to Deposer. InterceptClick swallows any click within 250 ms of it, so
    /// the release that dropped a technique does not also click whatever lies under it.
    /// </summary>
    private long _depotA;

    // How many hotbar cases were drawn this frame, and where.
    private int _casesVisibles;
    /// <summary>
    /// Screen rectangle of each card from its last draw, keyed by spell slot. Deposer reads it to
    /// aim the return flight. This class overwrites entries but never removes them, so a card that
    /// was scrolled away keeps its last drawn position.
    /// </summary>
    private readonly Dictionary<int, Rectangle> _cartesDessinees = new();
    /// <summary>
    /// One rectangle per hotbar case, ten in all to match the ten hotkeys. Only the first
    /// _casesVisibles entries count as drop targets.
    /// </summary>
    private readonly Rectangle[] _casesDessinees = new Rectangle[10];

    protected override string DetailsKey => "TechniquesDetails";

    /// <summary>
    /// The screen is built on the live game canvas and registered with the base class under the
    /// name TechniquesWindow.
    /// </summary>
    public TechniquesWindow(Canvas gameCanvas) : base(gameCanvas, "TechniquesWindow")
    {
        // The toast shares the game canvas, not this screen, so it can show while the screen is
        // hidden.
        _toast = new MasteryToast(gameCanvas);
    }

    /// <summary>
    /// Raises the screen only to play the evolution of the technique in the
    /// given slot. Returns whether that technique can evolve.
    /// </summary>
    internal bool JouerEvolution(int slot)
    {
        // Known is a struct, so when no technique matches the slot, FirstOrDefault returns a
        // default value whose Spell is null rather than a null entry.
        var known = KnownTechniques().FirstOrDefault(known => known.Slot == slot);
        // An empty slot, a technique below rank 5, a player below the evolution level or a
        // technique without a next stage all make this return false, and nothing is shown.
        if (known.Spell is null || !CanEvolve(known, out var next) || next is null)
        {
            return false;
        }

        // Show comes first because it clears _sequenceSeule and re-picks the selection. The
        // assignments below have to come after it to take effect.
        Show();
        _slot = slot;
        _family = known.Family;
        // With this flag set, DrawScreen paints only the cinematic, and Update hides the screen as
        // soon as the cinematic ends.
        _sequenceSeule = true;

        // Sends the evolution request right away and starts the pending animation.
        StartEvolution(known, next);
        return true;
    }

    public override void Show()
    {
        // A normal opening is never cinematic-only. JouerEvolution sets the flag again after
        // calling Show.
        _sequenceSeule = false;
        FitCanvas();
        // Keeps the previous selection if that technique is still known; otherwise it selects the
        // first technique of the first family that has one.
        PickDefault();
        // Restarts the preview loop so the scene always opens at its beginning.
        _previewStart = Timing.Global.MillisecondsUtc;
        // The panels open on the player's own rank, not on a pip previewed earlier.
        _viewRank = 0;
        base.Show();
    }

    public override void Hide()
    {
        // Closing the screen abandons the cinematic. A server answer that arrives later is never
        // applied to the selection, because UpdateCinematic only runs while _cinematic is set.
        _sequenceSeule = false;
        _cinematic = null;
        // A carry or return flight that was running does not survive a close.
        OublierLeTransport();
        base.Hide();
    }

    public void Update()
    {
        // The toast is updated before the hidden check, so it keeps running while the screen is
        // closed.
        _toast.Update(IsHidden);
        if (IsHidden)
        {
            return;
        }

        // Done each frame, before the cinematic and the drag are processed.
        FitCanvas();
        // Polls for the server's answer first, so a timeout found here is seen by the check just
        // below in the same frame.
        UpdateCinematic();
        // For a screen raised only by JouerEvolution, the end of the cinematic (timeout or
        // dismissal) also closes the screen.
        if (_sequenceSeule && _cinematic is null)
        {
            // The play that raised the screen is over, and so is the screen.
            Hide();
            return;
        }

        // Follows the pointer and the button state for the technique drag. It is skipped while
        // hidden and on the frame the screen closes.
        MajDuTransport();
    }

    // -------------------------------------------------------------- the model

    internal readonly record struct Known(int Slot, SpellDescriptor Spell, int Rank, int Experience, TechniqueFamily Family);

    /// <summary>
    /// Rebuilt from the player's spell array on every call, which is several times per frame. It
    /// returns an empty list when there is no player or spell array.
    /// </summary>
    internal static List<Known> KnownTechniques()
    {
        var known = new List<Known>();
        // The player may be null, for example before a character is in game; the null-conditional
        // keeps that case empty.
        var spells = Globals.Me?.Spells;
        if (spells is null)
        {
            return known;
        }

        for (var slot = 0; slot < spells.Length; slot++)
        {
            var spell = spells[slot];
            // A null slot or one with an empty id is an unused slot of the book.
            if (spell is null || spell.Id == Guid.Empty)
            {
                continue;
            }

            // A spell whose descriptor cannot be found is left out rather than shown with missing
            // data.
            if (DatabaseObject<SpellDescriptor>.TryGet(spell.Id, out var descriptor))
            {
                // The rank goes through SpellMastery.Clamp and the experience is floored at 0, so
                // the painters never see a negative value.
                known.Add(new Known(slot, descriptor, SpellMastery.Clamp(spell.Rank), Math.Max(0, spell.Experience), SpellMastery.FamilyOf(descriptor)));
            }
        }

        // Order by the level at which the class is given the technique, then by
        // slot, which breaks ties between techniques learned at the same level.
        return known.OrderBy(entry => LearnLevel(entry.Spell.Id)).ThenBy(entry => entry.Slot).ToList();
    }

    /// <summary>
    /// Returns the level at which the spell is granted: first from the player's own class, then the
    /// lowest level found across all classes, and int.MaxValue when no class grants it. Unlisted
    /// spells therefore sort after every listed one.
    /// </summary>
    private static int LearnLevel(Guid spellId)
    {
        var player = Globals.Me;
        if (player is not null && DatabaseObject<ClassDescriptor>.TryGet(player.Class, out var playerClass))
        {
            // The player's class takes precedence, so a spell granted at level 5 to this class and
            // at level 2 to another sorts as level 5.
            var learned = playerClass.Spells.FirstOrDefault(classSpell => classSpell.Id == spellId);
            if (learned is not null)
            {
                return learned.Level;
            }
        }

        // Fallback for a spell the player's class does not list: every class descriptor is scanned
        // for it.
        var authored = DatabaseObject<ClassDescriptor>.Lookup.Values
            .OfType<ClassDescriptor>()
            .SelectMany(descriptor => descriptor.Spells)
            .Where(classSpell => classSpell.Id == spellId)
            .Select(classSpell => classSpell.Level)
            .ToList();

        // Min over every class that grants it. Example: granted at 12 and at 8 gives 8.
        return authored.Count > 0 ? authored.Min() : int.MaxValue;
    }

    /// <summary>
    /// Chooses the selection when the screen opens or when the selected technique vanishes. With no
    /// technique at all, _slot becomes -1 and the centre shows the empty message.
    /// </summary>
    private void PickDefault()
    {
        var known = KnownTechniques();
        if (known.Count == 0)
        {
            _slot = -1;
            return;
        }

        // A selection that is still known is kept, and only its family is brought back in step
        // with it.
        if (known.FirstOrDefault(entry => entry.Slot == _slot) is { Spell: not null } kept)
        {
            _family = kept.Family;
            return;
        }

        // The first technique in TechniqueArt.Families order, then in KnownTechniques order within
        // that family, i.e. the earliest-learned technique of the first family that has any.
        var first = TechniqueArt.Families.SelectMany(family => known.Where(entry => entry.Family == family)).First();
        _slot = first.Slot;
        _family = first.Family;
        // A new default selection also scrolls the list back to its top.
        _listScroll = 0;
    }

    /// <summary>
    /// Returns null when _slot is -1 or no longer among the known techniques, so every caller has
    /// to handle that case.
    /// </summary>
    private Known? Selected(List<Known> known)
    {
        foreach (var entry in known)
        {
            if (entry.Slot == _slot)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Switches the list to another family and restarts the preview. If the family has no
    /// technique, _slot is left as it was, so the previous technique stays selected.
    /// </summary>
    private void SelectFamily(TechniqueFamily family, List<Known> known)
    {
        _family = family;
        _listScroll = 0;
        _viewRank = 0;
        _previewStart = Timing.Global.MillisecondsUtc;
        var entry = known.FirstOrDefault(entry => entry.Family == family);
        // A default struct (null Spell) means the family is empty.
        if (entry.Spell is not null)
        {
            _slot = entry.Slot;
        }
    }

    /// <summary>
    /// Picking the slot that is already selected does nothing, so clicking its card again does not
    /// restart the preview loop.
    /// </summary>
    private void SelectSlot(int slot)
    {
        if (slot == _slot)
        {
            return;
        }

        _slot = slot;
        _viewRank = 0;
        _previewStart = Timing.Global.MillisecondsUtc;
    }

    // ------------------------------------------------------- spell read model
    //
    // SpellMastery is the single entry for what a technique inflicts, costs, or
    // casts at a rank. Every row, value and growth derives from it.

    internal readonly record struct DamageSplit(long Total, long Base, long Power, int Percent, string StatName, int Hits);

    /// <summary>A stat counts in full up to 100, and at half rate past it.</summary>
    private static double Effective(int stat) => Math.Min(stat, 100) + Math.Max(stat - 100, 0) * 0.5;

    /// <summary>
    /// Number of hits a technique lands: a projectile spell's projectile quantity clamped to 1 to
    /// 5, and 1 for anything else or when the projectile descriptor is missing. Example: a quantity
    /// of 8 gives 5.
    /// </summary>
    internal static int HitsOf(SpellDescriptor spell)
    {
        if (spell.Combat.TargetType != SpellTargetType.Projectile
            || !DatabaseObject<ProjectileDescriptor>.TryGet(spell.Combat.ProjectileId, out var projectile))
        {
            return 1;
        }

        // The clamp keeps both the table and the preview's ball count between 1 and 5.
        return Math.Clamp(projectile.Quantity, 1, 5);
    }

    /// <summary>
    /// Damage of an offensive technique at a rank, split into the technique's own part and the
    /// stat's part; null for anything that is not offensive. Example: stat 140 counts as 100 + 40 ×
    /// 0.5 = 120, at Scaling 50 that adds 60, and with a base of 200 the total is 260.
    /// </summary>
    internal static DamageSplit? DamageOf(SpellDescriptor spell, int rank)
    {
        if (!SpellMastery.IsOffensive(spell))
        {
            return null;
        }

        var stats = Globals.Me?.Stat;
        // The scaling stat index is clamped into the Stat enum's range, so a bad value still reads
        // a real stat.
        var stat = Math.Clamp(spell.Combat.ScalingStat, 0, Enum.GetValues<Stat>().Length - 1);
        // No player or a short stat array counts the stat as 0, so the total falls back to the
        // base part alone.
        var statValue = stats is not null && stat < stats.Length ? stats[stat] : 0;
        // The base part is the spell's health change at this rank, as SpellMastery computes it.
        var baseDamage = SpellMastery.VitalDiff(spell, Vital.Health, rank);
        // The stat part is rounded to a whole number. Math.Round rounds halves to the even
        // neighbour by default, so 60.5 gives 60 and 61.5 gives 62.
        var scaled = (long)Math.Round(Effective(statValue) * spell.Combat.Scaling / 100d);

        // A stat with no localized name prints an empty name in the split legend.
        var statName = Strings.Combat.Stats.TryGetValue((Stat)stat, out var localized)
            ? localized.ToString()
            : string.Empty;

        // Percent is the raw Scaling value and Hits comes from HitsOf. The Total is one hit's
        // damage; DrawDamagePanel prints the hit count next to it.
        return new DamageSplit(baseDamage + scaled, baseDamage, scaled, spell.Combat.Scaling, statName, HitsOf(spell));
    }

    /// <summary>A transformation is a self-targeted combat spell with the transform effect.</summary>
    internal static bool IsTransformation(SpellDescriptor spell) =>
        spell.SpellType == SpellType.CombatSpell
        && spell.Combat.Effect == SpellEffect.Transform
        && spell.Combat.TargetType == SpellTargetType.Self;

    /// <summary>
    /// The rows the screen prints, in a fixed order, for a technique and the
    /// stage it evolves into.
    /// </summary>
    private static List<Row> RowsFor(SpellDescriptor spell, SpellDescriptor? next)
    {
        // A row is shown when either the current stage or the next one needs it, so the gains
        // table's next-stage column never lacks a row that the next stage uses.
        bool Either(Func<SpellDescriptor, bool> test) => test(spell) || (next is not null && test(next));

        var rows = new List<Row>();
        // Damage and its base part are listed only for an offensive current stage, and always
        // first.
        if (SpellMastery.IsOffensive(spell))
        {
            rows.Add(Row.Damage);
            rows.Add(Row.Base);
        }

        // The hits row appears when either stage fires more than one projectile.
        if (Either(technique => HitsOf(technique) > 1))
        {
            rows.Add(Row.Hits);
        }

        // A transformation lists its entry cost and its ki leak instead of a ki cost.
        if (IsTransformation(spell))
        {
            rows.Add(Row.Entry);
            rows.Add(Row.Leak);
        }
        else if (Either(technique => technique.VitalCost[(int)Vital.Ki] > 0))
        {
            // The ki row is shown when either stage costs ki.
            rows.Add(Row.Ki);
        }

        // A cast row appears when either stage has a cast time, or when its mastery changes the
        // cast time per rank, even from zero.
        if (Either(technique => technique.CastDuration > 0 || technique.Mastery.CastTimePerRankMs != 0))
        {
            rows.Add(Row.Cast);
        }

        // The cooldown row appears when either stage has a cooldown.
        if (Either(technique => technique.CooldownDuration > 0))
        {
            rows.Add(Row.Cooldown);
        }

        // A transformation never prints its effect duration.
        if (!IsTransformation(spell)
            && Either(technique => technique.Combat.Duration > 0))
        {
            // Duration comes last among the optional rows, before the rows are returned.
            rows.Add(Row.Duration);
        }

        return rows;
    }

    /// <summary>
    /// One number per row and rank. Damage and Base are raw values, Hits is a count, Ki is the ki
    /// cost, Cast, Cooldown and Duration are converted from ms to seconds, and Entry and Leak are
    /// percentages from the transformation options. Entry is the same at every rank.
    /// </summary>
    private static double ValueOf(Row row, SpellDescriptor spell, int rank) => row switch
    {
        Row.Damage => DamageOf(spell, rank)?.Total ?? 0,
        Row.Base => SpellMastery.VitalDiff(spell, Vital.Health, rank),
        Row.Hits => HitsOf(spell),
        Row.Ki => SpellMastery.VitalCost(spell, Vital.Ki, rank),
        Row.Entry => Intersect.Options.Instance.Transformation.KiCostPercent,
        Row.Cast => SpellMastery.CastDuration(spell, rank) / 1000d,
        Row.Cooldown => SpellMastery.Cooldown(spell, rank) / 1000d,
        Row.Duration => SpellMastery.EffectDuration(spell, rank) / 1000d,
        Row.Leak => Intersect.Options.Instance.Transformation.KiDrainPercentPerSecond * SpellMastery.LeakFactor(spell, rank),
        _ => 0,
    };

    /// <summary>+1 when a higher value is better, -1 when a lower one is.</summary>
    private static int Sense(Row row) => row is Row.Ki or Row.Entry or Row.Cast or Row.Cooldown or Row.Leak ? -1 : 1;

    /// <summary>
    /// Leak is the fallback case, so any Row not named above prints the leak label.
    /// </summary>
    private static string RowName(Row row) => row switch
    {
        Row.Damage => Strings.Techniques.RowDamage,
        Row.Base => Strings.Techniques.RowBase,
        Row.Hits => Strings.Techniques.RowHits,
        Row.Ki => Strings.Techniques.RowKi,
        Row.Entry => Strings.Techniques.RowEntry,
        Row.Cast => Strings.Techniques.RowCast,
        Row.Cooldown => Strings.Techniques.RowCooldown,
        Row.Duration => Strings.Techniques.RowDuration,
        _ => Strings.Techniques.RowLeak,
    };

    /// <summary>
    /// The per-rank gains a technique's mastery brings, as formatted strings. Each is added only
    /// when its per-rank amount is non-zero and the technique uses that quantity, e.g. a ki step
    /// only when the spell costs ki.
    /// </summary>
    internal static List<string> StepsOf(SpellDescriptor spell)
    {
        var authored = spell.Mastery;
        var steps = new List<string>();

        if (authored.DamagePerRank != 0 && SpellMastery.IsOffensive(spell))
        {
            // Damage steps apply only to offensive techniques, so a support spell with an authored
            // DamagePerRank shows none.
            steps.Add(Strings.Techniques.StepDamage.ToString(TechniqueArt.Signed(authored.DamagePerRank)));
        }

        if (authored.KiCostPerRank != 0 && spell.VitalCost[(int)Vital.Ki] > 0)
        {
            steps.Add(Strings.Techniques.StepKi.ToString(TechniqueArt.Signed(authored.KiCostPerRank)));
        }

        if (authored.CastTimePerRankMs != 0)
        {
            // Times are authored in ms and printed in seconds: -250 ms per rank prints as a signed
            // -0.25.
            steps.Add(Strings.Techniques.StepCast.ToString(TechniqueArt.Signed(authored.CastTimePerRankMs / 1000d)));
        }

        if (authored.CooldownPerRankMs != 0)
        {
            steps.Add(Strings.Techniques.StepCooldown.ToString(TechniqueArt.Signed(authored.CooldownPerRankMs / 1000d)));
        }

        if (authored.DurationPerRankMs != 0 && spell.Combat.Duration > 0)
        {
            // A duration step needs the spell to have an effect duration in the first place.
            steps.Add(Strings.Techniques.StepDuration.ToString(TechniqueArt.Signed(authored.DurationPerRankMs / 1000d)));
        }

        if (authored.LeakPercentPerRank != 0 && IsTransformation(spell))
        {
            // The leak step appears only for a transformation, matching the Leak row in RowsFor.
            steps.Add(Strings.Techniques.StepLeak.ToString(TechniqueArt.Signed(authored.LeakPercentPerRank)));
        }

        return steps;
    }

    /// <summary>
    /// True only when the technique has a next stage, has mastery, is at rank 5 or above and the
    /// player's level reaches its EvolutionLevel. next is filled in even when the result is false.
    /// Example: rank 5 at level 30 with EvolutionLevel 32 gives false and a non-null next.
    /// </summary>
    internal static bool CanEvolve(Known entry, out SpellDescriptor? next)
    {
        next = SpellMastery.EvolvesInto(entry.Spell);
        // Rank 5 is the top rank everywhere in this screen: the pips, the tables and the
        // "complete" text all stop at 5.
        if (next is null || !SpellMastery.HasMastery(entry.Spell) || entry.Rank < 5)
        {
            return false;
        }

        // With no player the level counts as 0, so any EvolutionLevel above 0 blocks evolution.
        return (Globals.Me?.Level ?? 0) >= entry.Spell.Mastery.EvolutionLevel;
    }

    // ----------------------------------------------------------------- input

    protected override void ToggleDetails()
    {
        // ToutVoir belongs to the detailed view and starts folded each time.
        base.ToggleDetails();
        // Runs after the base toggle, so the folded state applies to the view just switched to.
        _toutVoir = false;
    }

    /// <summary>
    /// Returns true when the key was used here. A false lets the key go on to the game.
    /// </summary>
    internal override bool HandleKey(Keys modifier, Keys key)
    {
        // A hidden screen takes no keys.
        if (IsHidden)
        {
            return false;
        }

        // While the cinematic plays, the only keys are the confirm ones.
        if (_cinematic is not null)
        {
            // Return or Space only dismiss the cinematic once it has been confirmed and shown for
            // 700 ms. Before that, ClickCinematic does nothing, but the key is still used here.
            if (key is Keys.Return or Keys.Space)
            {
                ClickCinematic();
                return true;
            }

            // Any other key goes on to the game while the cinematic plays.
            return false;
        }

        // The list is rebuilt here too, since the book may have changed since the last draw.
        var known = KnownTechniques();
        var selected = Selected(known);

        // The hotbar keys put the selected technique into that case.
        foreach (var control in Controls.GetControlsFor(modifier, key))
        {
            // The ten hotkey controls are taken as consecutive values from Control.Hotkey1, so the
            // first ten give indices 0 to 9 and any other bound control falls outside the range.
            var hotbarIndex = control - Control.Hotkey1;
            // A hotkey only binds when a technique is selected. Without one, the loop goes on and
            // the key reaches the checks below.
            if (hotbarIndex is >= 0 and < 10 && selected is { } chosen)
            {
                // The first argument is the hotbar case, the second is passed as 1 as at every
                // other AddToHotbar call here, and the third is the spell slot.
                Globals.Me?.AddToHotbar(hotbarIndex, 1, chosen.Slot);
                Audio.AddGameSound("menu_click.wav", false);
                return true;
            }
        }

        // The navigation keys below only answer with no modifier held.
        if (modifier != Keys.None)
        {
            return false;
        }

        switch (key)
        {
            case Keys.Left:
                // Left and right move through the families that have techniques, wrapping at the
                // ends.
                SelectNeighbourFamily(-1, known);
                return true;
            case Keys.Right:
                SelectNeighbourFamily(1, known);
                return true;
            case Keys.Up:
                // Up and down move within the current family's list and stop at its ends.
                SelectNeighbourSlot(-1, known);
                return true;
            case Keys.Down:
                SelectNeighbourSlot(1, known);
                return true;
            case Keys.D:
                // D switches between the simple and detailed views.
                ToggleDetails();
                return true;
            case Keys.G:
                // G only changes something in the detailed view, but it is consumed in both views.
                if (Details)
                {
                    _toutVoir = !_toutVoir;
                    Audio.AddGameSound("menu_click.wav", false);
                }

                return true;
            case Keys.Return:
                // Return starts the evolution when the selection is ready. If it is not, the key
                // is still consumed and nothing happens.
                if (selected is { } chosen
                    && CanEvolve(chosen, out var next)
                    && next is not null)
                {
                    StartEvolution(chosen, next);
                }

                return true;
        }

        return false;
    }

    /// <summary>
    /// ← → walk the families that hold at least one technique, and carry the
    /// selection to the first technique of the family reached.
    /// </summary>
    private void SelectNeighbourFamily(int step, List<Known> known)
    {
        // Families in rail order that hold at least one technique; empty families are skipped by
        // the arrow keys.
        var present = TechniqueArt.Families.Where(family => known.Any(entry => entry.Family == family)).ToList();
        if (present.Count == 0)
        {
            return;
        }

        // When the current family is empty, IndexOf returns -1 and the walk starts from the first
        // present family.
        var from = Math.Max(0, present.IndexOf(_family));
        // Adding the count before the modulo keeps the index positive. Example: 3 families, at
        // index 0, step -1 gives (0 - 1 + 3) % 3 = 2, the last family.
        var family = present[(from + step + present.Count) % present.Count];
        if (family == _family)
        {
            // A single family left: the key does nothing.
            return;
        }

        SelectFamily(family, known);
        Audio.AddGameSound("menu_hover.wav", false);
    }

    /// <summary>
    /// Moves the selection one card up or down in the current family's list and scrolls the list so
    /// that card is visible.
    /// </summary>
    private void SelectNeighbourSlot(int step, List<Known> known)
    {
        var line = known.Where(entry => entry.Family == _family).ToList();
        if (line.Count == 0)
        {
            return;
        }

        // When the selection is not in this family, the walk starts from the first card.
        var index = Math.Max(0, line.FindIndex(entry => entry.Slot == _slot));
        // Clamped rather than wrapped, so the first and last cards are ends.
        var target = Math.Clamp(index + step, 0, line.Count - 1);

        // At either end of the list the selection does not move.
        if (line[target].Slot == _slot)
        {
            return;
        }

        SelectSlot(line[target].Slot);
        Audio.AddGameSound("menu_hover.wav", false);

        // Scroll just enough to show the card reached.
        var rowTop = target * _d.L(92);
        // Each card is 84 tall on a pitch of 92, the same sizes DrawList uses.
        var rowBottom = rowTop + _d.L(84);
        // This test also keeps the clamp below valid: its lower bound rowBottom - height is below
        // its upper bound rowTop only while the list area is taller than one card.
        if (_listArea.Height > _d.L(84))
        {
            // The scroll moves only as far as needed. Example with a pitch of 92 and a 600-high
            // area: reaching card 8 (top 736, bottom 820) from scroll 0 gives max(0, 820 - 600) =
            // 220, which puts the card at the bottom edge.
            _listScroll = Math.Clamp(_listScroll, rowBottom - _listArea.Height, rowTop);
        }
    }

    /// <summary>
    /// While the cinematic plays, nothing under it lights up on hover.
    /// </summary>
    protected override bool BlocksHover => _cinematic is not null;

    /// <summary>
    /// Returns true to stop the base screen from handling the click. A drop, a click just after a
    /// drop, and any click during the cinematic are all taken here.
    /// </summary>
    protected override bool InterceptClick()
    {
        // A click while carrying a technique is its drop.
        if (EnTransport)
        {
            // A click while carrying drops the emblem at the pointer. MajDuTransport may also drop
            // it when the button is released; whichever runs first clears _porteSlot, and the
            // other then returns at once.
            Deposer(LocalMouse());
            return true;
        }

        // The click of the press that just dropped is swallowed.
        if (Maintenant - _depotA < 250)
        {
            // The 250 ms window also swallows a click right after a rejected drop, so releasing
            // over a card or button does nothing there.
            return true;
        }

        // Anywhere advances the cinematic once it is playing.
        if (_cinematic is null)
        {
            // Without a cinematic the click goes on to the base screen's hit areas.
            return false;
        }

        // Any click during the cinematic goes to ClickCinematic, which only acts once the result
        // may be dismissed.
        ClickCinematic();
        return true;
    }

    /// <summary>
    /// Only the card list scrolls with the wheel; elsewhere the base screen gets the event.
    /// </summary>
    protected override bool OnMouseWheeled(int delta)
    {
        var point = LocalMouse();

        if (_listArea.Contains(point.X, point.Y))
        {
            // Each notch moves 46 units, half a card pitch, whatever the size of delta. Scrolling
            // up stops at 0 here, and DrawList clamps the bottom.
            _listScroll = Math.Max(0, _listScroll - Math.Sign(delta) * _d.L(46));
            return true;
        }

        // Outside the list the wheel goes to the base class.
        return base.OnMouseWheeled(delta);
    }

    // ----------------------------------------------------------------- paint

    protected override void DrawScreen(Intersect.Client.Framework.Gwen.Renderer.Base renderer, long now)
    {
        // A screen raised only for the evolution draws the veil and cinematic alone, with no
        // panels beneath.
        if (_sequenceSeule)
        {
            // Raised only for the cinematic: nothing else is drawn.
            DrawCinematic(renderer, now);
            return;
        }

        // The list is re-read every frame, so a forgotten or newly learned spell shows on the next
        // frame.
        var known = KnownTechniques();
        if (known.All(entry => entry.Slot != _slot))
        {
            // The selected technique has vanished (forgotten or moved), so a new default is picked
            // before anything is drawn.
            PickDefault();
        }

        var selected = Selected(known);
        // The backdrop takes the selected technique's family colour, or the current family's
        // colour when nothing is selected.
        var accent = selected?.Family is { } selectedFamily
            ? TechniqueArt.FamilyColor(selectedFamily)
            : TechniqueArt.FamilyColor(_family);

        // Reset before any drawing, so a drop only matches hotbar cases drawn in this frame. If
        // the hotbar panel is left out, there is no drop target.
        _casesVisibles = 0;

        // The panels are drawn back to front, so their order is their layering.
        DrawBackdrop(renderer, accent);
        DrawTechniquesTopBar(renderer);
        DrawRail(renderer, known);
        DrawList(renderer, known);

        // With a selection, the preview, identity, lineage and right column are drawn; without
        // one, only the empty message.
        if (selected is { } chosen)
        {
            DrawPreview(renderer, chosen, now);
            DrawIdentity(renderer, chosen, now);
            DrawLineage(renderer, chosen, now);
            DrawRightColumn(renderer, chosen, now);
        }
        else
        {
            DrawEmptyCenter(renderer);
        }

        // The carried or returning emblem is drawn after every panel, so it stays above the cards
        // and the hotbar.
        DrawTransport(renderer, now);

        // The cinematic plays above everything else.
        if (_cinematic is not null)
        {
            // The cinematic covers everything, including a carried emblem.
            DrawCinematic(renderer, now);
        }
    }

    // ------------------------------------------------------------- evolution

    private void StartEvolution(Known entry, SpellDescriptor next)
    {
        // What changes: the last rank of the spell being left against the
        // first rank of the next one, at most three rows.
        var gains = RowsFor(entry.Spell, next)
            .Where(row => row != Row.Hits && row != Row.Entry)
            .Select(row => (row, before: ValueOf(row, entry.Spell, 5), after: ValueOf(row, next, 1)))
            .Where(gain => Math.Abs(gain.after - gain.before) > 0.0001)
            .Take(3)
            .ToList();

        // Seeded from the spell id's hash, so within a run the same technique always bursts with
        // the same spark pattern.
        var rng = new Random(entry.Spell.Id.GetHashCode());
        // 160 sparks, each with a direction, a final distance and a size.
        var sparks = new (float angle, float radius, float size)[160];
        for (int i = 0; i < sparks.Length; i++)
        {
            // Angles cover a full turn, distances run from 200 to 900 layout units and sizes from
            // 1 to 4.
            sparks[i] = ((float)(rng.NextDouble() * Math.PI * 2), 200 + (float)rng.NextDouble() * 700, 1f + (float)rng.NextDouble() * 3);
        }

        // RequestedAt is what UpdateCinematic measures the timeout from and what the pending
        // animation loops on. ConfirmedAt starts at 0, meaning not yet confirmed.
        _cinematic = new Cinematic
        {
            Slot = entry.Slot,
            From = entry.Spell,
            To = next,
            Family = entry.Family,
            RequestedAt = Timing.Global.MillisecondsUtc,
            Gains = gains,
            Sparks = sparks,
        };

        // The request goes out at once; the screen only reacts once TechniqueProgress reports the
        // answer.
        global::Intersect.Client.Networking.PacketSender.SendEvolveSpell(entry.Slot);
        // The sound plays as the request goes out, not when it is confirmed.
        Audio.AddGameSound("Aura_intro.wav", false);
    }

    /// <summary>
    /// Waits for the evolution to be confirmed. It does nothing once confirmation has arrived, and
    /// drops the cinematic when no answer comes within EvolutionTimeoutMs.
    /// </summary>
    private void UpdateCinematic()
    {
        // No cinematic, or one already confirmed: there is nothing left to wait for.
        if (_cinematic is not { } cinematic || cinematic.ConfirmedAt > 0)
        {
            return;
        }

        var now = Timing.Global.MillisecondsUtc;

        // The server's answer names the spell the slot evolved into.
        if (TechniqueProgress.LastEvolution is { } arrival
            && arrival.At >= cinematic.RequestedAt
            && arrival.ToId == cinematic.To.Id)
        {
            // The answer only counts if it is at least as recent as the request and names the
            // stage that was asked for, so an older evolution result cannot confirm this one.
            cinematic.ConfirmedAt = now;
            // The selection follows the slot named in the answer, which may differ from the slot
            // the request was sent for.
            _slot = arrival.Slot;
            // The family is taken from the new stage, since an evolution may belong to a different
            // family.
            _family = SpellMastery.FamilyOf(cinematic.To);
            _viewRank = 0;
            // The confirmation sound marks the flash that the drawing starts at t = 900.
            Audio.AddGameSound("ki_fatal.wav", false);
        }
        else if (now - cinematic.RequestedAt > EvolutionTimeoutMs)
        {
            // No answer: the screen behaves as if the request never went out.
            _cinematic = null;
        }
    }

    /// <summary>
    /// A click or confirm key dismisses the result only once it is confirmed and at least 700 ms
    /// have passed, so the flash and the new name are never skipped.
    /// </summary>
    private void ClickCinematic()
    {
        // Once the result is in and has had a moment to be read, a click
        // dismisses it. Before that, there is nothing to interrupt.
        if (_cinematic is { ConfirmedAt: > 0 } done && Timing.Global.MillisecondsUtc - done.ConfirmedAt > 700)
        {
            // Dropping the cinematic ends the cinematic-only screen in the next Update.
            _cinematic = null;
            // The preview of the newly selected stage starts from the top of its loop.
            _previewStart = Timing.Global.MillisecondsUtc;
        }
    }

    // ---------------------------------------------------------------- paint

    private static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

    /// <summary>
    /// The evolution cinematic: a veil over the whole screen, pulsing rings
    /// while the request is pending, then a flash, a burst of sparks, the old
    /// name, the new name, the gains and the prompt to continue.
    /// </summary>
    private void DrawCinematic(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        long now
    )
    {
        // Nothing is drawn when there is no cinematic, for example right after a timeout.
        if (_cinematic is not { } cinematic)
        {
            return;
        }

        // Until the server confirms, the first 900 ms loop; afterwards the
        // timeline runs on from the confirmation.
        var confirmed = cinematic.ConfirmedAt > 0;
        // t is the cinematic's timeline. While pending it loops over 0 to 899; once confirmed it
        // runs on from 900. Example: pending 1350 ms after the request gives t = 450; 500 ms after
        // confirmation gives t = 1400.
        var t = confirmed ? 900 + (now - cinematic.ConfirmedAt) : (now - cinematic.RequestedAt) % 900;

        // The cinematic is centred on point (800, 450) of the layout.
        var centerX = _d.X(800);
        var centerY = _d.Y(450);
        var screen = new Rectangle(0, 0, Width, Height);

        // The veil covers the whole screen rectangle, not only the panel area.
        TechniqueArt.Image(renderer, "tech_voile_cine.png", screen, TechniqueArt.White);

        // Since confirmed t starts at 900, this block only runs while the request is pending.
        if (!confirmed || t < 900)
        {
            // pulse goes from 0 to 1 over each 900 ms loop.
            var pulse = t / 900f;
            for (var ring = 0; ring < 3; ring++)
            {
                // Each ring grows from 40 units; the outer rings grow less. At pulse 1, ring 0
                // reaches 340, ring 1 reaches 280 and ring 2 reaches 220.
                var ray = _d.L(40 + 300 * pulse * (1 - ring * 0.2f));
                // Thicknesses of 6, 4 and 2 (at least 1) choose among the three ring textures just
                // below.
                var thickness = Math.Max(1, _d.L(6 - ring * 2));
                TechniqueArt.Image(
                    renderer,
                    thickness >= 5 ? "tech_anneau6.png"
                    : thickness >= 3 ? "tech_anneau4.png"
                    : "tech_anneau2.png",
                    new Rectangle(centerX - ray, centerY - ray, ray * 2, ray * 2),
                    TechniqueArt.Alpha(new Color(255, 255, 190, 90), 0.5f * (1 - pulse))
                );
            }

            // The glow grows from 40 to 300 units over each loop and fades out as it grows.
            var dilation = _d.L(260 * pulse + 40);
            TechniqueArt.GlowRect(
                renderer,
                new Rectangle(
                    centerX - dilation,
                    centerY - dilation,
                    dilation * 2,
                    dilation * 2
                ),
                TechniqueArt.Alpha(new Color(255, 255, 160, 40), 0.9f * (1 - pulse)),
                additive: true,
                texture: "tech_lueur_couleur.png"
            );
            TechniqueArt.GlowRect(
                renderer,
                new Rectangle(
                    centerX - dilation,
                    centerY - dilation,
                    dilation * 2,
                    dilation * 2
                ),
                TechniqueArt.Alpha(TechniqueArt.White, 0.9f * (1 - pulse)),
                additive: true,
                texture: "tech_lueur_coeur.png"
            );
        }

        // The flash as the new form is confirmed.
        if (t is >= 900 and < 1150)
        {
            // A full-screen flash from t = 900 to 1150, fading from 0.9 to 0 opacity.
            TechniqueArt.Fill(
                renderer,
                screen,
                TechniqueArt.Alpha(new Color(255, 255, 246, 214), 0.9f * (1 - (t - 900) / 250f))
            );
        }

        // The sparks fly out from the centre and fade over 1.8 s.
        if (t > 900)
        {
            // Seconds since the confirmation.
            var seconds = (t - 900) / 1000f;
            // The sparks are fully gone 1.8 s after confirmation.
            var alpha = Math.Max(0f, 1f - seconds / 1.8f);
            if (alpha > 0)
            {
                // All sparks are drawn in one additive pass.
                TechniqueArt.Additive(renderer, () =>
                {
                    foreach (var (angle, radius, size) in cinematic.Sparks)
                    {
                        // Each spark approaches its final distance along an exponential ease.
                        // After 1 s it has covered 1 - e^-2.2, about 89% of it.
                        var radiusNow = _d.L(radius * (1 - MathF.Exp(-2.2f * seconds)));
                        // Dots are at least 2 pixels, so the smallest sparks stay visible.
                        var dot = Math.Max(2, _d.L(size * 2));
                        TechniqueArt.Fill(
                            renderer,
                            new Rectangle(
                                centerX + (int)(MathF.Cos(angle) * radiusNow),
                                centerY + (int)(MathF.Sin(angle) * radiusNow * 0.6f),
                                dot,
                                dot
                            ),
                            TechniqueArt.Alpha(new Color(255, 255, (int)(190 + size * 15), 90), alpha)
                        );
                    }
                });
            }
        }

        // Opacities of the text layers, each a 0 to 1 ramp. The header fades in over the first 300
        // ms.
        var vFrom = Clamp01(t / 300f);
        // The old name fades in, then out between 700 and 900. While pending, t wraps at 900, so
        // the old name fades out and back in on every loop until confirmation.
        var vVs = t < 700 ? Clamp01(t / 300f) : Clamp01(1 - (t - 700) / 200f);
        // The new name appears over 350 ms after confirmation; pending, it stays hidden.
        var vName = confirmed ? Clamp01((t - 900) / 350f) : 0;
        // The gains fade in from t = 1500 and the prompt from t = 2300.
        var vGains = confirmed ? Clamp01((t - 1500) / 400f) : 0;
        var vNext = confirmed ? Clamp01((t - 2300) / 400f) : 0;

        // The block heights (header and names, gains, prompt) are summed so the whole text block
        // is centred on y = 450.
        const float streakH = 205;
        const float burstH = 83;
        var gainsH = cinematic.Gains.Count > 0 ? burstH : 0;
        const float footerH = 45;
        // Example: with gains, 205 + 83 + 45 = 333, so the block starts at 283.5; without gains,
        // 250 gives 325.
        var streakTop = 450f - (streakH + gainsH + footerH) / 2;

        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, this.Pt(18),
            Strings.Techniques.Evolution.ToString().ToUpperInvariant(), centerX, _d.Y(streakTop + 13),
            _d.Em(0.8f, 18), TechniqueArt.Alpha(TechniqueArt.Gold, vFrom));
        // The header takes 26 units before the old name.
        streakTop += 26;

        // The old name grows and drifts away.
        if (vVs > 0)
        {
            // After 700 ms the old name grows and rises. By t = 900, drift is 0.5: the text is
            // 1.25 times its size and 10 units higher.
            var drift = t > 700 ? (t - 700) / 400f : 0;

            var verb = cinematic.From.Name.ToUpperInvariant();
            var verbSize = 42 * (1 + drift * 0.5f);
            var verbSpan = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(verbSize), verb);
            TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(verbSize), verb,
                centerX - verbSpan.X / 2, _d.Y(streakTop + 30.5f) - verbSpan.Y / 2 - _d.L(drift * 20),
                TechniqueArt.Alpha(TechniqueArt.Soft, vVs));
        }

        // The new name lands, shrinking into place, with a glow behind it.
        streakTop += 61;
        if (vName > 0)
        {
            // A cubic ease-out on the new name's fade-in, so it shrinks quickly and then settles.
            var ease = 1 - MathF.Pow(1 - vName, 3);
            var title = cinematic.To.Name.ToUpperInvariant();
            // The new name starts at 1.6 × 118 and settles at 118.
            var titleSize = 118 * (1.6f - 0.6f * ease);
            var titleSpan = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(titleSize), title);
            // A long name steps down by 8 until it fits the screen width less 80, or reaches 40.
            while (titleSpan.X > Width - _d.L(80) && titleSize > 40)
            {
                titleSize -= 8;
                titleSpan = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(titleSize), title);
            }

            // The glow and a dark copy offset 4 units down are drawn first, then the gradient
            // title over them.
            var titleY = _d.Y(streakTop + 59);
            var titleLeft = centerX - titleSpan.X / 2;
            var titleTop = titleY - titleSpan.Y / 2;
            TechniqueArt.GlowRect(renderer, new Rectangle(titleLeft - _d.L(40), titleY - _d.L(80), titleSpan.X + _d.L(80), _d.L(160)),
                TechniqueArt.Alpha(new Color(255, 255, 160, 50), 0.7f * vName), additive: false, texture: "tech_lueur.png");
            TechniqueArt.Styled(renderer, TechniqueArt.Display, this.Pt(titleSize), title,
                titleLeft, titleTop + _d.L(4), TechniqueArt.Stops.Solid(new Color(255, 42, 18, 4)), vName, italic: true);
            TechniqueArt.Styled(renderer, TechniqueArt.Display, this.Pt(titleSize), title,
                titleLeft, titleTop,
                new TechniqueArt.Stops(TechniqueArt.White, 0.3f, new Color(255, 255, 211, 106), 0.65f, TechniqueArt.Ki),
                vName, italic: true);
        }

        streakTop += 118;

        // The gains - what the new stage brings over the one left.
        if (cinematic.Gains.Count > 0)
        {
            // The gains row starts 18 units below the title.
            streakTop += 18;
            // Each cell is as wide as the wider of its label and its "before » after" value.
            var cells = cinematic.Gains.Select(gain =>
                    Math.Max(
                        TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, this.Pt(12),
                            RowName(gain.row).ToUpperInvariant(), _d.Em(0.2f, 12)),
                        TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(34),
                            $"{TechniqueArt.Number(gain.before)} » {TechniqueArt.Number(gain.after)}").X))
                .ToList();
            // The cells are centred as a group, with 34 units between them.
            var totalW = cells.Sum() + _d.L(34) * (cells.Count - 1);
            var cellX = centerX - totalW / 2;
            // The loop is skipped while vGains is 0, so the cells appear together.
            for (var i = 0; i < cinematic.Gains.Count && vGains > 0; i++)
            {
                var (row, before, after) = cinematic.Gains[i];
                // Sense flips the comparison for rows where lower is better. Example: ki cost 40 »
                // 35 gives -1 × (35 - 40) = 5 > 0, so it prints in green.
                var good = Sense(row) * (after - before) > 0;
                TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(12), RowName(row).ToUpperInvariant(),
                    cellX, _d.Y(streakTop + 8), _d.Em(0.2f, 12), TechniqueArt.Alpha(TechniqueArt.Soft, vGains));
                var value = $"{TechniqueArt.Number(before)} » {TechniqueArt.Number(after)}";
                var valueSpan = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(34), value);
                TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(34), value,
                    cellX, _d.Y(streakTop + 16 + 24.5f) - valueSpan.Y / 2,
                    TechniqueArt.Alpha(good ? TechniqueArt.Green : TechniqueArt.Red, vGains));
                // The next cell starts after this cell's width and the gap.
                cellX += cells[i] + _d.L(34);
            }

            // 65 units move past the gains row to the prompt.
            streakTop += 65;
        }

        // Drawn in every frame but kept transparent until confirmation; afterwards it fades in
        // from t = 2300.
        TechniqueArt.TextCenter(renderer, TechniqueArt.Body, this.Pt(13), Strings.Techniques.Continue,
            centerX, _d.Y(streakTop + 26 + 9.5f), TechniqueArt.Alpha(TechniqueArt.Soft, confirmed ? vNext : 0));
        // Pending, the same line shows a waiting message that pulses between 0.2 and 1 opacity.
        if (!confirmed)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, this.Pt(13), Strings.Techniques.Gathering,
                centerX, _d.Y(streakTop + 26 + 9.5f),
                TechniqueArt.Alpha(TechniqueArt.Soft, 0.6f + 0.4f * MathF.Sin(now / 200f)));
        }
    }

    /// <summary>
    /// The technique's emblem: its spell icon in the family's hexagon, with
    /// the family glyph.
    /// </summary>
    private void DrawEmblem(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Rectangle outer, SpellDescriptor spell, Color color, float iconRatio)
    {
        // The icon comes from the spell's Icon texture and the glyph from the spell's family, not
        // from the family of the list being drawn.
        var icon = GameContentManager.Current.GetTexture(TextureType.Spell, spell.Icon);
        DrawHexEmblem(renderer, outer, icon, TechniqueArt.Glyph(SpellMastery.FamilyOf(spell)), color, iconRatio);
    }


    /// <summary>
    /// Draws two key chips side by side, 6 units apart, centred on the given point.
    /// </summary>
    private void DrawKeyPair(Intersect.Client.Framework.Gwen.Renderer.Base renderer, string first, string second, int centerX, int centerY)
    {
        var gap = _d.L(6);
        var total = KeyChipWidth(renderer, first) + gap + KeyChipWidth(renderer, second);
        var x = centerX - total / 2;
        x += KeyChip(renderer, first, x, centerY, false) + gap;
        KeyChip(renderer, second, x, centerY, false);
    }

    // --------------------------------------------------------------- left

    private void DrawTechniquesTopBar(Intersect.Client.Framework.Gwen.Renderer.Base renderer)
    {
        // The top bar shows the player's level, Attack and Strength.
        var player = Globals.Me;
        var stats = player?.Stat;
        string StatLabel(Stat stat) =>
            Strings.Combat.Stats.TryGetValue(stat, out var label) ? label.ToString() : stat.ToString();

        // A missing player or short stat array prints 0.
        int StatValue(Stat stat) => stats is not null && (int)stat < stats.Length ? stats[(int)stat] : 0;

        // With no player, the subtitle gets an empty name and level 1.
        DrawTopBar(
            renderer,
            Strings.Techniques.Title,
            Strings.Techniques.Subtitle.ToString(player?.Name ?? string.Empty, player?.Level ?? 1),
            [
                new Gauge(Strings.Techniques.Level, (player?.Level ?? 1).ToString(), TechniqueArt.Gold),
                new Gauge(StatLabel(Stat.Attack), StatValue(Stat.Attack).ToString(), TechniqueArt.Cyan),
                new Gauge(StatLabel(Stat.Strength), StatValue(Stat.Strength).ToString(), Strength),
            ]
        );
    }

    /// <summary>
    /// One tile per family in TechniqueArt.Families order, 100 units apart from y = 104. Families
    /// without techniques are drawn dimmed and get no hit area.
    /// </summary>
    private void DrawRail(Intersect.Client.Framework.Gwen.Renderer.Base renderer, List<Known> known)
    {
        for (var index = 0; index < TechniqueArt.Families.Length; index++)
        {
            var family = TechniqueArt.Families[index];
            var rect = _d.R(24, 104 + index * 100, 96, 92);
            var count = known.Count(entry => entry.Family == family);
            var selected = family == _family;
            var color = TechniqueArt.FamilyColor(family);
            // Hit token of this family's tile; IsHot and AddHit use the same string.
            var token = $"famille:{family}";
            // Only a tile that can be clicked (it has techniques) and is not already selected
            // lights up under the pointer.
            var labelHot = count > 0 && !selected && IsHot(token);
            // Empty families are drawn at 45% opacity.
            var glyphAlpha = count > 0 ? 1f : 0.45f;

            if (selected)
            {
                // The selected tile has three layers: base, family gradient and family-coloured
                // border.
                TechniqueArt.Patch(renderer, "tech_chanfrein10.png", rect, A(new Color(230, 12, 17, 28)), 12);
                TechniqueArt.Patch(renderer, "tech_chanfrein10_degrade.png", rect, A(color, 0.3f), 12);
                TechniqueArt.Patch(renderer, "tech_chanfrein10_bord.png", rect, A(color, 0.7f), 12);
                // A bar on the tile's left edge, at least 2 pixels wide, inset 14 units at the top
                // and bottom, with a glow behind it.
                var seal = new Rectangle(rect.X, rect.Y + _d.L(14), Math.Max(2, _d.L(3)), rect.Height - _d.L(28));
                TechniqueArt.Fill(renderer, seal, A(color));
                TechniqueArt.GlowRect(
                    renderer,
                    new Rectangle(seal.X - _d.L(12), seal.Y - _d.L(6), seal.Width + _d.L(24), seal.Height + _d.L(12)),
                    A(color, 0.6f), additive: true, texture: "tech_lueur.png"
                );
            }
            else
            {
                // Unselected tiles get a plain base, lighter when hovered, and a neutral border.
                TechniqueArt.Patch(renderer, "tech_chanfrein10.png", rect, A(labelHot ? new Color(217, 22, 30, 48) : new Color(179, 12, 17, 28), glyphAlpha), 12);
                TechniqueArt.Patch(renderer, "tech_chanfrein10_bord.png", rect, A(TechniqueArt.Line, glyphAlpha), 12);
            }

            // Each word of the label has to fit in the tile width less 8 units.
            var label = TechniqueArt.FamilyName(family).ToUpperInvariant();
            var letterSpacing = _d.Em(0.06f, 12);
            var innerW = rect.Width - _d.L(8);

            var labelSize = 12f;
            var labelFont = TechniqueArt.Label;

            // The widest word of the label, in the font currently chosen.
            int LabelWidth(float points, float spacing) =>
                label.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(word => TechniqueArt.SpacedWidth(renderer, labelFont, Pt(points), word, spacing))
                    .DefaultIfEmpty(0).Max();

            // The label is fitted in steps: first drop the letter spacing, then shrink from 12
            // down to 9.5 in half steps.
            if (LabelWidth(labelSize, letterSpacing) > innerW)
            {
                letterSpacing = 0;
            }

            while (labelSize > 9.5f && LabelWidth(labelSize, letterSpacing) > innerW)
            {
                labelSize -= 0.5f;
            }

            // If it still does not fit, the Heavy font (or Label when Heavy is null) is tried from
            // size 12 again.
            if (LabelWidth(labelSize, letterSpacing) > innerW)
            {
                labelFont = TechniqueArt.Heavy ?? TechniqueArt.Label;
                // The loop body is empty; the loop only lowers labelSize until the widest word
                // fits or 9.5 is reached.
                for (labelSize = 12f; labelSize > 9.5f && LabelWidth(labelSize, letterSpacing) > innerW; labelSize -= 0.5f) ;
            }

            // The label then wraps, and any word still too wide is cut with a dash by WrapSpaced.
            var wrapped = WrapSpaced(renderer, labelFont, Pt(labelSize), label, innerW, letterSpacing);
            var stepH = _d.L(13.2f);
            // Block height: the 30-unit glyph, a 5-unit gap and 13.2 units per label line, centred
            // in the tile.
            var block = _d.L(30) + _d.L(5) + stepH * wrapped.Count;
            var blockTop = rect.Y + (rect.Height - block) / 2;
            var emblem = _d.L(30);
            TechniqueArt.Cell(renderer, "tech_familles.png", TechniqueArt.Glyph(family), 40,
                new Rectangle(rect.X + (rect.Width - emblem) / 2, blockTop, emblem, emblem),
                A(color, glyphAlpha));
            var labelColor = selected ? TechniqueArt.White : labelHot ? TechniqueArt.Text : TechniqueArt.Soft;
            for (var step = 0; step < wrapped.Count; step++)
            {
                TechniqueArt.SpacedCenter(renderer, labelFont, Pt(labelSize), wrapped[step],
                    rect.X + rect.Width / 2, blockTop + emblem + _d.L(5) + stepH * step + stepH / 2,
                    letterSpacing, A(labelColor, glyphAlpha));
            }

            if (count > 0)
            {
                // The click captures this frame's known list, so it selects from the techniques as
                // they were when the tile was drawn.
                AddHit(rect, token, () => SelectFamily(family, known));
            }
        }

        // The left and right key hint sits 10 units below the last tile.
        DrawKeyPair(renderer, "←", "→", _d.X(72), _d.Y(104 + TechniqueArt.Families.Length * 100 + 10));
    }

    /// <summary>
    /// Greedy word wrap by spaced width: each word joins the current line if the result fits,
    /// otherwise it starts a new line. Example: "KI BLAST ARTS" where "KI BLAST" fits but "KI BLAST
    /// ARTS" does not gives "KI BLAST" and "ARTS".
    /// </summary>
    private static List<string> WrapSpaced(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Intersect.Client.Framework.Graphics.IFont font,
        int size,
        string text,
        int width,
        float spacing
    )
    {
        var lines = new List<string>();
        var current = string.Empty;
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The first word of a line is tried without a leading space.
            var attempt = current.Length == 0 ? word : current + " " + word;
            if (TechniqueArt.SpacedWidth(renderer, font, size, attempt, spacing) <= width)
            {
                current = attempt;
                continue;
            }

            if (current.Length > 0)
            {
                // An empty current line is never pushed, so text that starts with a too-long word
                // yields no blank first line.
                lines.Add(current);
            }

            current = word;

            // Cut a word that is longer than the panel, with a dash.
            while (TechniqueArt.SpacedWidth(renderer, font, size, current, spacing) > width && current.Length > 4)
            {
                // Words of 4 characters or fewer are never cut, even if they overflow. The cut
                // starts one character short and moves left until the piece plus "-" fits.
                var cut = current.Length - 1;
                // A piece keeps at least 2 characters, so a very narrow width still cuts 2
                // characters at a time.
                while (cut > 2 && TechniqueArt.SpacedWidth(renderer, font, size, current[..cut] + "-", spacing) > width)
                {
                    cut--;
                }

                // The cut piece is pushed with a dash and the rest is measured again, so a long
                // word can span several lines.
                lines.Add(current[..cut] + "-");
                current = current[cut..];
            }
        }

        // The last line is pushed after the loop.
        if (current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    // --------------------------------------------------------------- list

    private void DrawList(Intersect.Client.Framework.Gwen.Renderer.Base renderer, List<Known> known)
    {
        // Lists the cards of the current family, the count and key hints above them, and the
        // forget action under the list.
        var color = TechniqueArt.FamilyColor(_family);
        var entries = known.Where(entry => entry.Family == _family).ToList();

        // Title, its count, and the two keys that move through the list.
        var glyph = TechniqueArt.FamilyName(_family).ToUpperInvariant();
        var glyphSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(26), glyph);
        var lineY = _d.Y(117);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(26), glyph, _d.X(233 - 95), lineY - glyphSize.Y / 2, A(TechniqueArt.Text));
        // The count text has three forms: none, one, and many with the number.
        var countText = entries.Count switch { 0 => Strings.Techniques.LearnedNone.ToString(), 1 => Strings.Techniques.LearnedOne.ToString(), _ => Strings.Techniques.LearnedMany.ToString(entries.Count) };
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), countText, _d.X(233 - 95) + glyphSize.X + _d.L(12), _d.Y(121), A(TechniqueArt.Dim));
        // The up and down hint only shows when there is more than one card to move between.
        if (entries.Count > 1)
        {
            DrawKeyPair(renderer, "↑", "↓", _d.X(570 - 113), lineY);
        }

        var listTop = _d.Y(142);
        var listBottom = _d.Y(836);
        // The list area is recorded here for the wheel, the keyboard scroll and the card hit
        // areas. It is set before the empty case returns, so it exists even with no card.
        _listArea = new Rectangle(_d.X(130), listTop, _d.L(372), listBottom - listTop);

        // An empty family shows one of two messages, wrapped to at most 4 lines.
        if (entries.Count == 0)
        {
            var textY = listTop + _d.L(10);
            // The message tells apart no technique at all from only this family being empty.
            foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(14),
                known.Count == 0 ? Strings.Techniques.NoTechnique.ToString() : Strings.Techniques.EmptyFamily.ToString(), _d.L(332), 4))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), line, _d.X(142), textY, A(TechniqueArt.Dim));
                textY += _d.L(20);
            }

            return;
        }

        // Cards are 84 tall on a pitch of 92. The content height drops the last 8-unit gap: 5
        // cards give 5 × 92 - 8 = 452.
        var step = _d.L(92);
        var contentHeight = entries.Count * step - _d.L(8);
        // When all cards fit, maxScroll is 0 and the list cannot scroll.
        var maxScroll = Math.Max(0, contentHeight - _listArea.Height);
        // The scroll is clamped here every frame, so the wheel and keys can overshoot without
        // harm.
        _listScroll = Math.Clamp(_listScroll, 0, maxScroll);

        // Cards are clipped to the list area, so a card half scrolled out is cut at the edge.
        var clip = TechniqueArt.BeginClip(renderer, _listArea);
        for (var index = 0; index < entries.Count; index++)
        {
            // Card tops move up by the scroll offset.
            var top = listTop + index * step - _listScroll;

            // Cards wholly outside the scroll window are skipped.
            if (top + _d.L(84) < listTop || top > listBottom)
            {
                continue;
            }

            // Cards are drawn 8 units inside the list area's left edge.
            DrawCard(renderer, entries[index], new Rectangle(_d.X(138), top, _d.L(352), _d.L(84)), color);
        }

        TechniqueArt.EndClip(renderer, clip);

        // Forgetting the selected technique, under its family's list.
        if (Selected(known) is { } chosen && chosen.Family == _family)
        {
            // The forget action sits under the list only when the selected technique belongs to
            // the family shown.
            var forget = Strings.Techniques.Forget.ToString();
            var token = "oublier";
            var hot = IsHot(token);
            var tone = hot ? TechniqueArt.Red : TechniqueArt.Soft;
            var glyphSide = _d.L(10);
            // The row sits 22 units under the last card, but never below y = 856, so a long list
            // keeps it at that line.
            var rowY = Math.Min(_d.Y(856), listTop + contentHeight + _d.L(22));
            TechniqueArt.Image(renderer, "tech_croix.png", new Rectangle(_d.X(140), rowY - glyphSide / 2, glyphSide, glyphSide), A(tone));
            var forgetW = TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), forget,
                _d.X(140) + glyphSide + _d.L(8), rowY, A(tone));
            // The slot is copied so the click forgets the technique that was selected when this
            // frame was drawn.
            var slot = chosen.Slot;
            AddHit(new Rectangle(_d.X(136), rowY - _d.L(12), glyphSide + _d.L(14) + forgetW, _d.L(24)), token, () =>
            {
                // After the spell leaves the book, DrawScreen notices the selection is gone and
                // picks a new default.
                Globals.Me?.TryForgetSpell(slot);
            });
        }
    }

    /// <summary>
    /// Draws one card: background, emblem, stage numeral, name, mastery pips and rank, and the
    /// ready badge. It records the card's rectangle and registers its hit area.
    /// </summary>
    private void DrawCard(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, Rectangle rect, Color color)
    {
        var token = $"carte:{entry.Slot}";
        var selected = entry.Slot == _slot;
        var hot = !selected && IsHot(token);
        // The selected card sits 8 units to the right, a hovered one 4, so both stand out from the
        // column.
        var push = selected ? _d.L(8) : hot ? _d.L(4) : 0;
        var card = new Rectangle(rect.X + push, rect.Y, rect.Width, rect.Height);

        if (selected)
        {
            TechniqueArt.Patch(renderer, "tech_chanfrein8.png", card, A(new Color(230, 12, 17, 28)), 10);
            TechniqueArt.Patch(renderer, "tech_chanfrein8_degrade.png", card, A(TechniqueArt.Mix(color, new Color(255, 18, 26, 42), 0.22f)), 10);
            TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", card, A(color, 0.8f), 10);
            // A bar on the card's right edge, at least 2 pixels wide, marks the selection.
            var seal = new Rectangle(card.Right - Math.Max(2, _d.L(3)), card.Y + 1, Math.Max(2, _d.L(3)), card.Height - 2);
            TechniqueArt.Fill(renderer, seal, A(color));
            TechniqueArt.GlowRect(
                renderer,
                new Rectangle(seal.X - _d.L(14), seal.Y, seal.Width + _d.L(28), seal.Height),
                A(color, 0.55f), additive: true, texture: "tech_lueur.png"
            );
        }
        else
        {
            TechniqueArt.Patch(renderer, "tech_chanfrein8.png", card, A(CardRight), 10);
            TechniqueArt.Patch(renderer, "tech_chanfrein8_degrade.png", card, A(CardLeft), 10);
            TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", card, A(hot ? TechniqueArt.Line2 : TechniqueArt.Line), 10);
        }

        var inner = new Rectangle(card.X + 1, card.Y + 1, card.Width - 2, card.Height - 2);

        DrawEmblem(renderer, new Rectangle(inner.X + _d.L(10), inner.Y + _d.L(10), _d.L(62), _d.L(62)), entry.Spell, color, 0.62068963f);

        // The stage of the technique in its lineage, as a roman numeral.
        var stage = SpellMastery.Lineage(entry.Spell).IndexOf(entry.Spell) + 1;
        // Stage is the position in the lineage counted from 1. A spell not found in its own
        // lineage gets 0.
        var stageMark = TechniqueArt.Roman(stage);
        var stageSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(24), stageMark);
        var stageRight = inner.Right - _d.L(12);
        var stageY = inner.Y + inner.Height / 2;
        TechniqueArt.Glow(renderer, stageRight - stageSize.X / 2f, stageY, _d.L(16), A(color, 0.35f), additive: true);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(24), stageMark,
            stageRight - stageSize.X, stageY - stageSize.Y / 2, A(TechniqueArt.Mix(color, TechniqueArt.White, 0.85f)));

        var nameX = inner.X + _d.L(84);
        // The name gets the space between the emblem and the stage numeral, less a 12-unit gap.
        var nameWidth = stageRight - stageSize.X - _d.L(12) - nameX;
        var nameSize = 0;
        // Fit returns the text to draw; it is called with the same font and size that the name is
        // then drawn with.
        var name = Intersect.Client.Interface.Game.EntityPanel.GalvoriaHud.Fit(renderer, TechniqueArt.Heavy, this.Pt(22), entry.Spell.Name, nameWidth, ref nameSize);
        var blockTop = inner.Y + (inner.Height - _d.L(46.4f)) / 2;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, this.Pt(22), name, nameX, blockTop + _d.L(11.5f), A(TechniqueArt.Text));

        var stageLineY = blockTop + _d.L(37.7f);
        // Pips and the rank line only exist for techniques with mastery; others show the
        // no-mastery text.
        if (SpellMastery.HasMastery(entry.Spell))
        {
            for (var pip = 1; pip <= 5; pip++)
            {
                // Five pips, 17 units apart, at least 4 by 3 pixels.
                var pipRect = new Rectangle(nameX + _d.L((pip - 1) * 17), stageLineY - _d.L(3), Math.Max(4, _d.L(14)), Math.Max(3, _d.L(6)));
                // Pips up to the current rank are filled and glow; the rest are hollow.
                if (pip <= entry.Rank)
                {
                    TechniqueArt.Glow(renderer, pipRect.X + pipRect.Width / 2f, pipRect.Y + pipRect.Height / 2f, _d.L(8), A(color, 0.35f), additive: true);
                    TechniqueArt.Image(renderer, "tech_pip_mini.png", pipRect, A(color));
                }
                else
                {
                    TechniqueArt.Image(renderer, "tech_pip_mini.png", pipRect, A(new Color(255, 10, 14, 24)));
                    TechniqueArt.Image(renderer, "tech_pip_mini_bord.png", pipRect, A(TechniqueArt.Line2));
                }
            }

            // The rank text starts 90 units right of the name, past the five pips.
            var rankX = nameX + _d.L(90);
            var stating = Strings.Techniques.Rank.ToString(entry.Rank);
            rankX += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), stating, rankX, stageLineY, A(TechniqueArt.Soft)) + _d.L(8);
            // The ready badge follows the rank text only when CanEvolve holds.
            if (CanEvolve(entry, out var next) && next is not null)
            {
                // The "ready" badge pulses next to the rank.
                var ready = Strings.Techniques.Ready.ToString().ToUpperInvariant();
                var readyLetters = _d.Em(0.1f, 12);
                var readyW = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, this.Pt(12), ready, readyLetters) + _d.L(14);
                var badge = new Rectangle(rankX, stageLineY - _d.L(9), readyW, _d.L(18));
                // A 1.6 s pulse between 0 and 1, used for both the badge's glow and its tint.
                var pulse = 0.5f - 0.5f * MathF.Cos(Timing.Global.MillisecondsUtc / 1600f * MathF.PI * 2);
                TechniqueArt.GlowRect(renderer,
                    new Rectangle(badge.X - _d.L(14), badge.Y - _d.L(10), badge.Width + _d.L(28), badge.Height + _d.L(20)),
                    A(TechniqueArt.Gold, 0.45f * pulse), additive: true, texture: "tech_lueur.png");
                TechniqueArt.Patch(renderer, "tech_biais4.png", badge, A(TechniqueArt.Mix(TechniqueArt.Gold, TechniqueArt.White, 1 - 0.2f * pulse)), 5);
                TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(12), ready, badge.X + _d.L(7), stageLineY, readyLetters, A(new Color(255, 26, 18, 6)));
            }
        }
        else
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), Strings.Techniques.MasteryNone, nameX, stageLineY, A(TechniqueArt.Soft));
        }

        // The card being carried is dimmed.
        if (entry.Slot == _porteSlot)
        {
            // The carried card is covered with a dark layer and a dimmer border while its emblem
            // is away.
            TechniqueArt.Patch(renderer, "tech_chanfrein8.png", card, A(new Color(185, 6, 8, 14)), 10);
            TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", card, A(color, 0.55f), 10);
        }

        var slot = entry.Slot;
        // Recorded so that a rejected drop can fly back to this card.
        _cartesDessinees[slot] = card;

        // The hit area is clipped to the list area, so the hidden part of a card scrolled half out
        // cannot be clicked.
        AddHit(Rectangle.Intersect(rect, _listArea), token, () => SelectSlot(slot));
    }

    /// <summary>
    /// Shown in the preview's place when no technique is selected.
    /// </summary>
    private void DrawEmptyCenter(Intersect.Client.Framework.Gwen.Renderer.Base renderer)
    {
        var rect = _d.R(510, 104, 640, 300);
        TechniqueArt.Fill(renderer, rect, A(new Color(255, 5, 7, 12)));
        TechniqueArt.TextCenter(renderer, TechniqueArt.Body, this.Pt(16), Strings.Techniques.NoTechnique, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, A(TechniqueArt.Soft));
    }

    // ------------------------------------------------------------ center

    private void DrawIdentity(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, long now)
    {
        // The identity block: emblem, family and stage marker, name, description and the stage
        // seal.
        var spell = entry.Spell;
        var color = TechniqueArt.FamilyColor(entry.Family);
        var lineage = SpellMastery.Lineage(spell);
        var stage = lineage.IndexOf(spell) + 1;

        // The emblem is also registered below under the "embleme" hit key, which OnMouseDown uses
        // to start a drag of the selected technique.
        DrawEmblem(renderer, _d.R(510, 428, 96, 96), spell, color, 0.6086956f);

        // The emblem is a drag handle; the press itself does nothing.
        AddHit(_d.R(510, 428, 96, 96), "embleme", () => { });

        // Marker line: family name, a middle dot and the stage in roman numerals.
        var marker = $"{TechniqueArt.FamilyName(entry.Family)} · {Strings.Techniques.Stage.ToString(TechniqueArt.Roman(stage))}";
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(13), marker.ToUpperInvariant(), _d.X(624), _d.Y(433.6f),
            _d.Em(0.18f, 13), A(TechniqueArt.Mix(color, TechniqueArt.White, 0.9f)));

        var title = spell.Name.ToUpperInvariant();
        // Names longer than 13 characters start at size 46, others at 58, and either steps down by
        // 4 until it fits 404 units or reaches 30.
        var size = title.Length > 13 ? 46f : 58;
        var span = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(size), title);
        var width = _d.L(404);
        while (span.X > width && size > 30)
        {
            size -= 4;
            span = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(size), title);
        }

        var textY = _d.Y(471.85f);
        var textTop = textY - span.Y / 2;
        var centerX = _d.X(624);
        TechniqueArt.GlowRect(renderer, new Rectangle(centerX - _d.L(20), textY - _d.L(46), span.X + _d.L(40), _d.L(92)),
            A(color, 0.3f), additive: false, texture: "tech_lueur.png");
        // A dark copy 3 units lower at 60% of _fade, then the gradient title at _fade.
        TechniqueArt.Styled(renderer, TechniqueArt.Display, this.Pt(size), title, centerX, textTop + _d.L(3),
            TechniqueArt.Stops.Solid(TechniqueArt.Black), 0.6f * _fade, italic: true);
        TechniqueArt.Styled(renderer, TechniqueArt.Display, this.Pt(size), title, centerX, textTop,
            new TechniqueArt.Stops(TechniqueArt.White, 0.35f, TechniqueArt.Mix(color, TechniqueArt.White, 0.6f), 0.7f, color),
            _fade, italic: true);

        // An empty or blank description is replaced by the "no description" text.
        var description = string.IsNullOrWhiteSpace(spell.Description)
            ? Strings.Techniques.NoDescription.ToString()
            : spell.Description;
        var descLine = 517f;
        // The description is cut after 2 lines.
        foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(16), description, width, 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(16), line, centerX, _d.Y(descLine), A(RoleText));
            descLine += 23.2f;
        }

        // The stage seal: one arc per stage reached, up to four.
        var seal = _d.R(1046, 424, 104, 104);
        // The seal's centre is kept in floats so the dots and numeral below centre exactly.
        var sealCenterX = seal.X + seal.Width / 2f;
        var sealCenterY = seal.Y + seal.Height / 2f;
        TechniqueArt.Image(renderer, "tech_sceau_cercle.png", seal, A(TechniqueArt.White, 0.08f));
        // The arcs are only drawn when the renderer supports rotation and the arc texture loads.
        // One arc is drawn per stage reached, each turned 90° further, capped at 4.
        if (renderer is IntersectRenderer intersectSeal && TechniqueArt.Tex("tech_sceau_arc.png") is { } arc)
        {
            intersectSeal.DrawColor = A(color);
            for (var notch = 0; notch < Math.Min(stage, 4); notch++)
            {
                intersectSeal.DrawTextureRotated(arc, seal.X, seal.Y, seal.Width, seal.Height, notch * 90);
            }
        }

        // Four dots around the ring, lit up to the current stage.
        for (var notch = 0; notch < 4; notch++)
        {
            // The dots start at the top (-90°) and go clockwise, since screen y grows downward.
            var angle = -MathF.PI / 2 + notch * MathF.PI / 2;
            var x = sealCenterX + MathF.Cos(angle) * _d.L(46);
            var y = sealCenterY + MathF.Sin(angle) * _d.L(46);
            var backing = Math.Max(4, _d.L(6));
            TechniqueArt.Image(renderer, "tech_point.png", new Rectangle((int)(x - backing), (int)(y - backing), backing * 2, backing * 2), A(TechniqueArt.Void));
            var dot = Math.Max(3, _d.L(4));
            // Dots before the current stage, counted from 0, are lit in the family colour; the
            // rest are dark.
            TechniqueArt.Image(renderer, "tech_point.png", new Rectangle((int)(x - dot), (int)(y - dot), dot * 2, dot * 2), A(notch < stage ? color : new Color(255, 26, 34, 51)));
        }

        var roman = TechniqueArt.Roman(stage);
        var romanSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(44), roman);
        TechniqueArt.Glow(renderer, sealCenterX, sealCenterY, _d.L(34), A(color, 0.4f), additive: true);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(44), roman,
            (int)(sealCenterX - romanSize.X / 2f), (int)(sealCenterY - romanSize.Y / 2f), A(TechniqueArt.White));
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, this.Pt(12), Strings.Techniques.StageSeal.ToString().ToUpperInvariant(),
            (int)sealCenterX, _d.Y(525.5f), _d.Em(0.18f, 12), A(TechniqueArt.Soft));
    }

    /// <summary>
    /// The right column stacks panels from y = 142 downward, each 12 units below the previous one's
    /// bottom, which each draw method returns.
    /// </summary>
    private void DrawRightColumn(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, long now)
    {
        var spell = entry.Spell;
        var next = SpellMastery.EvolvesInto(spell);

        // The details toggle sits at the column's top right.
        DrawDetailsToggle(renderer, _d.X(1570), _d.Y(117));

        var top = 142f;
        // The mastery and damage panels are always drawn; their heights depend on the view and the
        // technique.
        top = DrawMasteryPanel(renderer, entry, top, now) + 12;
        top = DrawDamagePanel(renderer, entry, top) + 12;

        // The gains table belongs to the detailed view, and is hidden while a
        // technique is being carried so the hotbar stays in reach.
        if (Details && !EnTransport)
        {
            // The gains table only shows in the detailed view and while nothing is being carried.
            top = DrawGainsPanel(renderer, entry, next, top) + 12;
        }

        // The hotbar panel goes last and is left out if it does not fit above y = 870.
        DrawHotbarPanel(renderer, entry, top);
    }

    /// <summary>
    /// Draws the mastery panel and returns its bottom edge. Its height depends on whether a
    /// next-rank line is shown.
    /// </summary>
    private float DrawMasteryPanel(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Known entry,
        float top,
        long now
    )
    {
        var spell = entry.Spell;
        var color = TechniqueArt.FamilyColor(entry.Family);

        // A technique without mastery shows only that.
        if (!SpellMastery.HasMastery(spell))
        {
            // Without mastery, the panel has a fixed height of 134.5 and one line of text.
            Panel(renderer, _d.R(ColumnX, top, ColumnWidth, 134.5f));
            Heading(renderer, Inner, top + 14, InnerWidth, Strings.Techniques.Mastery, null, null);
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(16), Strings.Techniques.MasteryNone,
                _d.X(Inner), _d.Y(top + 70), A(TechniqueArt.Soft));
            return top + 134.5f;
        }

        // In the simple view, what the next rank brings is listed under the bar.
        var rankLines = !Details && entry.Rank < 5 ? StepsOf(spell) : [];

        // The next rank's gains are joined on one line and wrapped after the prefix.
        var rankStepLine = string.Join(" · ", rankLines);
        // The prefix names the next rank, e.g. rank 3 shows the prefix for rank 4.
        var rankPrefix = rankLines.Count == 0 ? string.Empty : Strings.Techniques.NextRankPrefix.ToString(entry.Rank + 1) + " ";
        var rankPrefixWidth = rankLines.Count == 0
            ? 0
            : TechniqueArt.Measure(renderer, TechniqueArt.Body, this.Pt(14), rankPrefix).X;

        // Wrapped to at most 2 lines, in the width left after the prefix.
        var rankLineList = rankLines.Count == 0
            ? []
            : TechniqueArt.Wrap(renderer, TechniqueArt.Label, this.Pt(14), rankStepLine,
                _d.L(InnerWidth) - rankPrefixWidth, 2);

        // Base height 124.4, plus 17 for the divider and 20 per line when there are lines, plus 14
        // of padding. Two lines give 124.4 + 17 + 40 + 14 = 195.4.
        var height = 124.4f + (rankLineList.Count > 0 ? 17 + rankLineList.Count * 20 : 0) + 14;
        Panel(renderer, _d.R(ColumnX, top, ColumnWidth, height));

        // Experience needed at the current rank, used both for the bar and the remaining count.
        var need = SpellMastery.ExperienceToNext(spell, entry.Rank);
        // At rank 5 the heading shows the "complete" text instead of a count.
        var capacity = entry.Rank >= 5
            ? Strings.Techniques.MasteryComplete.ToString()
            : $"{entry.Experience} / {need}";

        Heading(renderer, Inner, top + 14, InnerWidth, Strings.Techniques.Mastery, capacity, null);

        // Pips. Clicking one previews that rank's numbers; it never touches the
        // player.
        const int gap = 6;
        // Five pips with 4 gaps of 6 fill the inner width: (388 - 24) / 5 = 72.8 units each.
        const float cellW = (InnerWidth - gap * 4) / 5f;
        for (var pip = 1; pip <= 5; pip++)
        {
            // Pip n starts at Inner + (n - 1) × 78.8.
            var left = Inner + (pip - 1) * (cellW + gap);
            var rect = _d.R(left, top + 41.4f, cellW, 38);
            var reach = _d.L(4.74f);
            // The pip's frame reaches 4.74 units past the cell on each side, so neighbouring
            // frames come close together.
            var frame = new Rectangle(rect.X - reach, rect.Y, rect.Width + reach * 2, rect.Height);

            var owned = pip <= entry.Rank;
            // The pip after the current rank is pending: dashed gold border and a gold numeral.
            var pending = pip == entry.Rank + 1;
            var token = $"rang:{pip}";
            var hot = IsHot(token);

            if (owned)
            {
                TechniqueArt.GlowRect(
                    renderer,
                    new Rectangle(frame.X - _d.L(12), frame.Y - _d.L(12), frame.Width + _d.L(24), frame.Height + _d.L(24)),
                    A(color, 0.3f), additive: true, texture: "tech_lueur.png"
                );
                TechniqueArt.Image(renderer, "tech_pip.png", frame, A(TechniqueArt.Mix(color, TechniqueArt.Black, 0.55f)));
                TechniqueArt.Image(renderer, "tech_pip_haut.png", frame, A(TechniqueArt.Mix(color, TechniqueArt.White, 0.85f)));
                TechniqueArt.Image(renderer, "tech_pip_bord.png", frame, A(TechniqueArt.Mix(color, TechniqueArt.White, 0.8f)));
            }
            else
            {
                TechniqueArt.Image(renderer, "tech_pip.png", frame, A(PipBack));
                TechniqueArt.Image(renderer, pending ? "tech_pip_tirets.png" : "tech_pip_bord.png", frame,
                    A(pending ? TechniqueArt.Gold : hot ? TechniqueArt.Soft : TechniqueArt.Line2));
            }

            // The previewed pip gets an outer frame.
            if (_viewRank == pip)
            {
                var sealReach = Math.Max(2, _d.L(3));
                TechniqueArt.Image(renderer, "tech_pip_bord2.png", new Rectangle(frame.X - sealReach, frame.Y - sealReach,
                    frame.Width + sealReach * 2, frame.Height + sealReach * 2), A(TechniqueArt.White));
            }

            var roman = pip.ToString();
            var romanSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(19), roman);
            var romanTone = owned ? new Color(255, 20, 10, 2) : pending ? TechniqueArt.Gold : TechniqueArt.Dim;
            TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(19), roman,
                rect.X + (rect.Width - romanSize.X) / 2, rect.Y + (rect.Height - romanSize.Y) / 2, A(romanTone));

            var chosen = pip;
            // Clicking a pip previews that rank; clicking the same pip again returns to the
            // player's rank.
            AddHit(frame, token, () => _viewRank = _viewRank == chosen ? 0 : chosen);
        }

        // Experience toward the next rank.
        var track = _d.R(Inner, top + 89.4f, InnerWidth, 9);
        // The track is always drawn; the fill only when there is any progress.
        TechniqueArt.Fill(renderer, track, A(BarBack));
        TechniqueArt.Outline(renderer, track, A(TechniqueArt.Line2), 1);
        // At rank 5 the bar is full. Otherwise it is experience over need, clamped to 0 to 1, and
        // Max(1, need) keeps a need of 0 from dividing by zero.
        var ratio = entry.Rank >= 5
            ? 1f
            : Math.Clamp((float)entry.Experience / Math.Max(1, need), 0, 1);
        // The fill sits 1 pixel inside the track's outline.
        var fillRect = new Rectangle(track.X + 1, track.Y + 1, (int)((track.Width - 2) * ratio), track.Height - 2);
        if (fillRect.Width > 0)
        {
            TechniqueArt.FillHorizontal(renderer, fillRect, A(TechniqueArt.Mix(color, TechniqueArt.Black, 0.55f)), A(color), A(TechniqueArt.Mix(color, TechniqueArt.White, 0.6f)));
            // A highlight sweeps across the fill every 2.4 s, moving from 60 units left of it to
            // 460 units right.
            var period = now % 2400 / 2400f;
            var shine = new Rectangle(fillRect.X + _d.L(-60 + 520 * period), fillRect.Y, _d.L(60), fillRect.Height);
            // The highlight is clipped to the fill, so it never shows over the empty part of the
            // bar.
            var fillClip = TechniqueArt.BeginClip(renderer, fillRect);
            TechniqueArt.Image(renderer, "tech_reflet.png", shine, A(TechniqueArt.White, 0.55f));
            TechniqueArt.EndClip(renderer, fillClip);
        }

        // How mastery is earned, and how much is left to the next rank.
        var hintY = _d.Y(top + 89.4f + 12 + 13);
        // The hint differs between offensive techniques and others.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14),
            SpellMastery.IsOffensive(spell) ? Strings.Techniques.MasteryHintHit : Strings.Techniques.MasteryHintCast,
            _d.X(Inner), hintY, A(TechniqueArt.Soft));
        if (entry.Rank >= 5)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, this.Pt(14), Strings.Techniques.MaxRank, _d.X(Inner + InnerWidth), hintY, A(TechniqueArt.Gold));
        }
        else
        {
            // The amount still needed is floored at 0, so experience above the need never prints a
            // negative number.
            var required = Math.Max(0, need - entry.Experience).ToString();
            var edge = _d.X(Inner + InnerWidth);
            // The amount is right-aligned at the edge, and its width moves the edge left so the
            // label that comes before it ends just where the number starts.
            edge -= TechniqueArt.TextRight(renderer, TechniqueArt.Label, this.Pt(14), required, edge, hintY, A(TechniqueArt.Text));
            // The label is formatted with an empty second argument and trimmed, with one space
            // added before the number.
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, this.Pt(14), Strings.Techniques.NextRank.ToString(entry.Rank + 1, string.Empty).TrimEnd() + " ", edge, hintY, A(TechniqueArt.Soft));
        }

        // What the next rank brings, under a divider.
        if (rankLineList.Count > 0)
        {
            // The divider sits below the hint line; the next-rank lines start 19 units under it.
            var accentSpace = top + 89.4f + 12 + 13 + 10 + 8;
            TechniqueArt.Fill(renderer, _d.R(Inner, accentSpace, InnerWidth, 1), A(TechniqueArt.White, 0.06f));
            var accentLine = accentSpace + 1 + 8 + 10;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), rankPrefix,
                _d.X(Inner), _d.Y(accentLine), A(TechniqueArt.Soft));
            foreach (var line in rankLineList)
            {
                // Each wrapped line of gains starts right of the prefix and is printed in green,
                // 20 units apart.
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, this.Pt(14), line, _d.X(Inner) + rankPrefixWidth, _d.Y(accentLine), A(TechniqueArt.Green));
                accentLine += 20;
            }
        }

        return top + height;
    }

    /// <summary>
    /// Draws the damage panel, or the effect panel for a technique that does no damage, and returns
    /// its bottom edge.
    /// </summary>
    private float DrawDamagePanel(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Known entry,
        float top
    )
    {
        var spell = entry.Spell;
        // The damage is shown at the previewed rank when a pip is picked, otherwise at the
        // player's own rank.
        var rank = _viewRank > 0 ? _viewRank : entry.Rank;
        var damage = DamageOf(spell, rank);
        // DamageOf returns null for anything that is not offensive, and the effect panel is drawn
        // instead.
        if (damage is not { } offensive)
        {
            // Nothing to inflict: the panel shows the effect's description.
            var effect = string.IsNullOrWhiteSpace(spell.Description) ? Strings.Techniques.NoDescription.ToString() : spell.Description;
            // The effect text is cut after 5 lines.
            var lines = TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(16), effect, _d.L(InnerWidth), 5);
            // Height: 41.4 for the heading, 23.2 per line and 16 of padding.
            var height = 41.4f + lines.Count * 23.2f + 14 + 2;
            Panel(renderer, _d.R(ColumnX, top, ColumnWidth, height));
            Heading(renderer, Inner, top + 14, InnerWidth, Strings.Techniques.Effect, null, null);
            var effectLine = top + 14 + 17.4f + 10 + 11.6f;
            foreach (var line in lines)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(16), line, _d.X(Inner),
                    _d.Y(effectLine), A(new Color(255, 213, 219, 232)));
                effectLine += 23.2f;
            }

            return top + height;
        }

        // The total at the player's current rank, or at the previewed one.
        var height2 = Details ? 155.4f : 107.4f;
        // The detailed view adds the base and stat split, 48 units more.
        Panel(renderer, _d.R(ColumnX, top, ColumnWidth, height2));
        // The heading says whether the number is the player's own rank or the chosen one, with the
        // rank.
        Heading(renderer, Inner, top + 14, InnerWidth, Strings.Techniques.Damage,
            (_viewRank > 0 ? Strings.Techniques.DamageChosen : Strings.Techniques.DamageDetail).ToString(rank), null);

        var valueTop = top + 14 + 17.4f + 10;
        var value = offensive.Total.ToString();
        var valueSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(52), value);
        var paint = _d.Y(valueTop + 44.72f);

        // The value is placed by a baseline set at 71% of its measured height, the same ratio as
        // the hit count beside it; the caption uses 74%.
        var metricShift = (int)(valueSize.Y * 0.71f);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(52), value, _d.X(Inner),
            paint - metricShift, A(TechniqueArt.Text));
        var bursts = _d.X(Inner) + valueSize.X + _d.L(4);

        // Several hits add a count after the value; the value itself is per hit.
        if (offensive.Hits > 1)
        {
            // A multi-hit technique shows its hit count after the per-hit value.
            var seal = $" ×{offensive.Hits}";
            var sealSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(30), seal);
            TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(30), seal,
                bursts, paint - (int)(sealSize.Y * 0.71f), A(TechniqueArt.Soft));
            bursts += sealSize.X;
        }

        // Melee says per hit; other families say per ball when there are several hits, otherwise
        // per shot.
        var caption = entry.Family == TechniqueFamily.Melee ? Strings.Techniques.PerHit : offensive.Hits > 1 ? Strings.Techniques.PerBall : Strings.Techniques.PerShot;
        var captionSize = TechniqueArt.Measure(renderer, TechniqueArt.Body, this.Pt(14), caption);
        TechniqueArt.Write(renderer, TechniqueArt.Body, this.Pt(14), caption, bursts + _d.L(10),
            paint - (int)(captionSize.Y * 0.74f), A(TechniqueArt.Soft));

        // The simple view stops after the total.
        if (!Details)
        {
            return top + height2;
        }

        // The split of the total between the technique's base and the stat.
        var rowY = valueTop + 52 + 10;
        // The split bar spans the full inner width.
        var barBounds = _d.R(Inner, rowY, InnerWidth, 12);
        TechniqueArt.Fill(renderer, barBounds, A(BarBack));
        var bar = new Rectangle(barBounds.X + 1, barBounds.Y + 1, barBounds.Width - 2, barBounds.Height - 2);
        // The base share of the bar in pixels, multiplied before dividing to avoid integer loss.
        // Example: width 386, base 200, total 260 gives 296. A total of 0 or less gives no base
        // part.
        var basePart = offensive.Total <= 0 ? 0 : (int)(bar.Width * (long)offensive.Base / offensive.Total);
        // The base part is drawn in gold; the stat part takes the rest of the bar in blue.
        TechniqueArt.FillVertical(renderer, new Rectangle(bar.X, bar.Y, basePart, bar.Height), A(new Color(255, 255, 231, 168)), A(new Color(255, 217, 160, 43)));
        TechniqueArt.FillVertical(renderer, new Rectangle(bar.X + basePart, bar.Y, bar.Width - basePart, bar.Height), A(new Color(255, 159, 230, 255)), A(new Color(255, 47, 143, 214)));
        TechniqueArt.Outline(renderer, barBounds, A(TechniqueArt.Line2), 1);

        var legendY = _d.Y(rowY + 12 + 6 + 10);
        var column = _d.X(Inner);
        // The base legend is left-aligned and the stat legend right-aligned on the same line.
        column += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14),
            Strings.Techniques.TechniqueBase + " ", column, legendY, A(TechniqueArt.Soft));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, this.Pt(14), TechniqueArt.Number(offensive.Base),
            column, legendY, A(TechniqueArt.Gold));
        var statRight = _d.X(Inner + InnerWidth);
        // The stat part is printed with a plus sign, right-aligned, and its label ends where the
        // number begins.
        statRight -= TechniqueArt.TextRight(renderer, TechniqueArt.Label, this.Pt(14), $"+{offensive.Power}", statRight, legendY, A(TechniqueArt.Cyan));
        TechniqueArt.TextRight(renderer, TechniqueArt.Body, this.Pt(14), Strings.Techniques.StatShare.ToString(offensive.Percent, offensive.StatName) + " ", statRight, legendY, A(TechniqueArt.Soft));

        return top + height2;
    }

    /// <summary>
    /// Whether a row's value moves across the ranks, or into the next stage.
    /// </summary>
    private static bool RowChanges(Row row, SpellDescriptor spell, SpellDescriptor? next)
    {
        // A row changes when any rank 2 to 5 differs from rank 1, or when the next stage's rank 1
        // differs from this stage's rank 5. Example: ki 30 at every rank and 30 at the next stage
        // never changes.
        var flat = ValueOf(row, spell, 1);

        for (var rank = 2; rank <= 5; rank++)
        {
            if (Math.Abs(ValueOf(row, spell, rank) - flat) > 0.0001)
            {
                return true;
            }
        }

        // With no next stage, only the changes across the five ranks count.
        return next is not null && Math.Abs(ValueOf(row, next, 1) - ValueOf(row, spell, 5)) > 0.0001;
    }

    // The gains table: every row's value at each rank and at the next stage.
    private float DrawGainsPanel(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Known entry,
        SpellDescriptor? next,
        float top
    )
    {
        // Draws the detailed gains table, the row toggle, the per-rank chips and the evolution
        // rule, and returns the panel's bottom edge.
        var spell = entry.Spell;
        var color = TechniqueArt.FamilyColor(entry.Family);
        var candidates = RowsFor(spell, next);
        // The damage row is never counted as unchanged, since it is always kept.
        var frozen = candidates.Count(row => row != Row.Damage && !RowChanges(row, spell, next));

        // Rows that never move are folded away unless ToutVoir asks for them;
        // damage always stays.
        var rows = _toutVoir || frozen == 0
            ? candidates
            : candidates.Where(row => row == Row.Damage || RowChanges(row, spell, next)).ToList();
        // The per-rank chips below the table come from the same strings as the mastery panel's
        // next-rank line.
        var steps = StepsOf(spell);
        // Without mastery there is no current rank column, so nothing is tinted and no cell turns
        // white or green.
        var currentOut = SpellMastery.HasMastery(spell) ? entry.Rank : 0;
        var stage = SpellMastery.Lineage(spell).IndexOf(spell) + 1;

        // The rule text compares the damage at rank 5 with the next stage's damage at rank 1 when
        // both are offensive; otherwise it only names the next stage. With no next stage there is
        // no rule.
        var changing = next is not null
            ? DamageOf(spell, 5) is { } top25 && DamageOf(next, 1) is { } next100
                ? Strings.Techniques.RuleDamage.ToString(top25.Total, next.Name, next100.Total)
                : Strings.Techniques.RuleOther.ToString(next.Name)
            : null;
        // The rule wraps 22 units narrower than the panel to leave room for its accent bar, in at
        // most 3 lines.
        var bursts = changing is null
            ? []
            : TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(14), changing, _d.L(InnerWidth - 22f), 3);

        // A 24-unit header row, 38 for the damage row and 34 for every other row.
        var tableHeight = 24f + rows.Sum(row => row == Row.Damage ? 38f : 34f);
        var height = 41.4f
            + tableHeight
            + (frozen > 0 ? 28 : 0)
            + 10
            + 22
            + (bursts.Count > 0 ? 26 + bursts.Count * 20 : 0)
            + 14 + 2;
        Panel(renderer, _d.R(ColumnX, top, ColumnWidth, height));
        Heading(renderer, Inner, top + 14, InnerWidth, Strings.Techniques.Gains, Strings.Techniques.Stage.ToString(TechniqueArt.Roman(stage)), null);

        // Five rank columns, then the next stage's column.
        const float cellWidth = 44.4f;
        // Columns start at x = 1274 and are 44.4 wide. Column 5 starts at 1496, and the 58-wide
        // next-stage column ends at 1554, the inner right edge (1166 + 388).
        float CellX(int index) => 1274f + index * cellWidth;
        var gridRight = CellX(5);
        var tableTop = top + 14 + 17.4f + 10;

        // The current rank's column in the family's tint, the next stage's in gold.
        if (currentOut > 0)
        {
            // The current rank's column is tinted down the whole table.
            TechniqueArt.Fill(renderer, _d.R(CellX(currentOut - 1), tableTop, cellWidth, tableHeight),
                A(color, 0.16f));
        }

        // The next-stage column is always tinted gold, even at the end of a lineage.
        TechniqueArt.Fill(renderer, _d.R(gridRight, tableTop, 58, tableHeight), A(TechniqueArt.Gold, 0.07f));

        var headY = _d.Y(tableTop + 9);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(12), Strings.Techniques.RowRank.ToString().ToUpperInvariant(),
            _d.X(Inner), headY, _d.Em(0.1f, 12), A(TechniqueArt.Dim));
        // The rank numbers head the five columns; the current one is lighter.
        for (var rank = 1; rank <= 5; rank++)
        {
            var tone = rank == currentOut ? TechniqueArt.Mix(color, TechniqueArt.White, 0.85f) : TechniqueArt.Dim;
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, this.Pt(12), rank.ToString(),
                _d.X(CellX(rank - 1) + cellWidth / 2), headY, 0, A(tone));
        }

        // The last column is headed by the next stage's numeral, or the "max" text when there is
        // no next stage.
        var nextColumn = next is not null ? "» " + TechniqueArt.Roman(stage + 1) : Strings.Techniques.Max.ToString().ToUpperInvariant();
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, this.Pt(12), nextColumn,
            _d.X(gridRight + 29), headY, _d.Em(0.1f, 12), A(TechniqueArt.Gold));

        var rowTop = tableTop + 24;
        foreach (var row in rows)
        {
            // This flag marks the damage row, which gets a taller row and larger type.
            var base25 = row == Row.Damage;
            var rowH = base25 ? 38 : 34;
            var textY = _d.Y(rowTop + rowH / 2f);
            TechniqueArt.Fill(renderer, new Rectangle(_d.X(Inner), _d.Y(rowTop), _d.L(InnerWidth), 1), A(TechniqueArt.White, 0.05f));
            TechniqueArt.TextMiddle(renderer, base25 ? TechniqueArt.Label : TechniqueArt.Body, this.Pt(14), RowName(row),
                _d.X(Inner), textY, A(base25 ? TechniqueArt.Text : TechniqueArt.Soft));

            for (var rank = 1; rank <= 5; rank++)
            {
                // Each cell shows the row's value at that rank of the current stage.
                var value = ValueOf(row, spell, rank);
                var tone = TableText;
                var caught = false;

                // The current rank in white, the next one in green when it
                // improves, the ones further out dimmed.
                if (currentOut > 0)
                {
                    // The current rank's cell is always white; the rank just after it is green
                    // only when its value is better in the row's sense.
                    if (rank == currentOut)
                    {
                        tone = TechniqueArt.White;
                        caught = true;
                    }
                    else if (rank == currentOut + 1)
                    {
                        tone = TechniqueArt.Text;
                        // Example for cooldown (lower is better): 8 s at the current rank and 7 s
                        // at the next gives -1 × (7 - 8) = 1 > 0, so green.
                        if (Math.Abs(value - ValueOf(row, spell, currentOut)) > 0.0001 && Sense(row) * (value - ValueOf(row, spell, currentOut)) > 0)
                        {
                            tone = TechniqueArt.Green;
                            caught = true;
                        }
                    }
                    else if (rank > currentOut + 1)
                    {
                        // Ranks two or more past the current one are dimmed.
                        tone = TechniqueArt.Dim;
                    }
                }

                // The damage row uses the heavy font at 20; a highlighted cell uses the label
                // font, others the body font, at 15.
                var gainFont = base25 ? TechniqueArt.Heavy : caught ? TechniqueArt.Label : TechniqueArt.Body;
                var gainSize = base25 ? this.Pt(20) : this.Pt(15);
                TechniqueArt.TextCenter(renderer, gainFont, gainSize, TechniqueArt.Number(value),
                    _d.X(CellX(rank - 1) + cellWidth / 2), textY, A(tone));

                // The previewed rank's column gets thin vertical lines on both sides of every row.
                if (_viewRank == rank)
                {
                    var cell = _d.R(CellX(rank - 1), rowTop, cellWidth, rowH);
                    TechniqueArt.Fill(renderer, new Rectangle(cell.X, cell.Y, 1, cell.Height), A(TechniqueArt.White, 0.45f));
                    TechniqueArt.Fill(renderer, new Rectangle(cell.Right - 1, cell.Y, 1, cell.Height), A(TechniqueArt.White, 0.45f));
                }
            }

            // The next stage's first rank, in red when it is worse.
            string projectedText;
            // The next-stage value is gold by default and red when it is worse than rank 5.
            var after = TechniqueArt.Gold;
            if (next is not null)
            {
                var projected = ValueOf(row, next, 1);
                projectedText = TechniqueArt.Number(projected);
                // Example for ki cost: 40 at rank 5 and 45 at the next stage gives -1 × 5 = -5,
                // below -0.0001, so red.
                if (Sense(row) * (projected - ValueOf(row, spell, 5)) < -0.0001)
                {
                    after = TechniqueArt.Red;
                }
            }
            else
            {
                // With no next stage the cell shows a dash in dim text.
                projectedText = "—";
                after = TechniqueArt.Dim;
            }

            TechniqueArt.TextCenter(renderer, base25 ? TechniqueArt.Heavy : TechniqueArt.Label, base25 ? this.Pt(20) : this.Pt(15),
                projectedText,
                _d.X(gridRight + 29), textY, A(after));
            rowTop += rowH;
        }

        // The ToutVoir toggle, with its key and the count of folded rows.
        if (frozen > 0)
        {
            // The toggle line only appears when some rows could be folded.
            var toggleY = rowTop + 8 + 10;
            var toggleCenter = _d.Y(toggleY);
            var token = "toutvoir";
            var hot = IsHot(token);

            var inset = _d.X(Inner);
            var left = inset;
            var label = (_toutVoir ? Strings.Techniques.Collapse : Strings.Techniques.ShowAll).ToString();
            left += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), label, left, toggleCenter, A(hot ? TechniqueArt.Text : TechniqueArt.Soft)) + _d.L(8);
            // The G chip reminds the player of the key, which lights with the line.
            left += KeyChip(renderer, "G", left, toggleCenter, hot) + _d.L(8);
            var gapText = frozen == 1 ? Strings.Techniques.RowUnchanged.ToString(frozen) : Strings.Techniques.RowsUnchanged.ToString(frozen);
            left += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), "· " + gapText, left, toggleCenter, A(TechniqueArt.Dim));
            // The hit area covers the label, the chip and the count, as wide as they were drawn.
            AddHit(new Rectangle(inset, toggleCenter - _d.L(12), left - inset, _d.L(24)), token, () => _toutVoir = !_toutVoir);

            // The toggle line adds 28 units, matching the height sum above.
            rowTop += 28;
        }

        // What each rank adds, as chips on one line.
        var reachY = _d.Y(rowTop + 10 + 11);
        // The chips start after the "each rank" label.
        var reachX = _d.X(Inner);
        reachX += TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), Strings.Techniques.EachRank, reachX, reachY, A(TechniqueArt.Soft)) + _d.L(6);
        if (steps.Count == 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), Strings.Techniques.NoGain, reachX, reachY, A(TechniqueArt.Dim));
        }

        foreach (var gain in steps)
        {
            // Each chip is its text width plus 14. A chip that would pass the inner right edge
            // stops the loop, so later gains are left out.
            var width = TechniqueArt.Measure(renderer, TechniqueArt.Label, this.Pt(14), gain).X + _d.L(14);
            if (reachX + width > _d.X(Inner + InnerWidth))
            {
                break;
            }

            var chip = new Rectangle(reachX, reachY - _d.L(11), width, _d.L(22));
            TechniqueArt.Patch(renderer, "tech_biais5.png", chip, A(TechniqueArt.Green, 0.08f), 6);
            TechniqueArt.Patch(renderer, "tech_biais5_bord.png", chip, A(TechniqueArt.Green, 0.25f), 6);
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, this.Pt(14), gain, chip.X + chip.Width / 2, reachY, A(TechniqueArt.Green));
            reachX = chip.Right + _d.L(6);
        }

        // The evolution rule: a gold-tinted note with an accent bar.
        if (bursts.Count > 0)
        {
            // The rule note sits under the chips line.
            var noteTop = rowTop + 10 + 22 + 10;
            var noteHeight = 16 + bursts.Count * 20;
            var note = _d.R(Inner, noteTop, InnerWidth, noteHeight);

            TechniqueArt.Image(renderer, "tech_degrade.png", note, A(TechniqueArt.Gold, 0.1f));
            TechniqueArt.Fill(renderer, new Rectangle(note.X, note.Y, Math.Max(1, _d.L(2)), note.Height), A(TechniqueArt.Gold));
            // Lines are 20 units apart, starting 18 below the note's top.
            var noteY = noteTop + 8 + 10;
            foreach (var burst in bursts)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), burst, _d.X(ColumnX + 26), _d.Y(noteY), A(RuleText));
                noteY += 20;
            }
        }

        return top + height;
    }

    /// <summary>
    /// Draws up to ten hotbar cases with their icons and keys. It records their rectangles for
    /// drops and returns early when there is no player or hotbar.
    /// </summary>
    private void DrawHotbarPanel(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, float top)
    {
        var hotbar = Globals.Me?.Hotbar;
        if (hotbar is null)
        {
            return;
        }

        var spell = entry.Spell;
        var color = TechniqueArt.FamilyColor(entry.Family);

        // At most 10 cases, or fewer if the hotbar is shorter.
        var visible = Math.Min(10, hotbar.Length);

        // The case already holding this technique, if any.
        var held = Array.FindIndex(hotbar, slot => slot?.ItemOrSpellId == spell.Id);

        // Cases are 34.3 wide on a step of 39.3, so ten of them span 9 × 39.3 + 34.3 = 388, the
        // full inner width.
        const float width = 34.3f;
        const float step = width + 5;
        // Hotbar contents are copied first, so the caption can describe a drop before the cases
        // are drawn.
        var contents = new Guid[visible];
        for (var index = 0; index < visible; index++)
        {
            contents[index] = hotbar[index]?.ItemOrSpellId ?? Guid.Empty;
            // The case rectangles are stored before drawing, so CaseSous below can find the case
            // under the pointer in this frame.
            _casesDessinees[index] = _d.R(Inner + index * step, top + 14 + 17.4f + 10, width, width);
        }

        // The drop target is taken from this frame's case rectangles, laid out above before the
        // cases are drawn.
        _casesVisibles = visible;
        // The target case is only looked up while something is carried.
        var target = EnTransport ? CaseSous(_porteSouris) : -1;
        // While carrying, the caption tells what a drop on the current case would do; otherwise it
        // gives the drag hint with the first and last case keys.
        var sentence = EnTransport
            ? PhraseDuTransport(contents, target, spell.Id, IndexEnTouche)
            : Strings.Techniques.HotbarDragHint.ToString(IndexEnTouche(0), IndexEnTouche(9));
        // The caption is cut after 2 lines.
        var caption = TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(14), sentence, _d.L(InnerWidth), 2);
        // Height: 41.4 heading, the case row, 8 gap, 20 per caption line, 16 padding.
        var height = 41.4f + width + 8 + caption.Count * 20 + 14 + 2;

        // The panel is left out when it does not fit above the footer.
        if (_d.Y(top + height) > _d.Y(870))
        {
            // When the panel does not fit, it is left out and no case counts as a drop target.
            _casesVisibles = 0;
            return;
        }

        Panel(renderer, _d.R(ColumnX, top, ColumnWidth, height));
        // The heading names the case already holding this technique, or says it is on none.
        Heading(renderer, Inner, top + 14, InnerWidth, Strings.Techniques.Hotbar,
            held >= 0 ? Strings.Techniques.HotbarKey.ToString(IndexEnTouche(held)) : Strings.Techniques.HotbarNone.ToString(), null);

        var caseTop2 = top + 14 + 17.4f + 10;

        // Each case is drawn with its glow, outline, icon, key, and any drop or flash effect.
        for (var index = 0; index < visible; index++)
        {
            var rect = _d.R(Inner + index * step, caseTop2, width, width);
            var token = $"raccourci:{index}";
            var hot = IsHot(token);
            var chosen = index == held;

            // The case holding this technique glows in its family's tint.
            if (chosen)
            {
                TechniqueArt.GlowRect(
                    renderer,
                    new Rectangle(rect.X - _d.L(12), rect.Y - _d.L(12), rect.Width + _d.L(24), rect.Height + _d.L(24)),
                    A(color, 0.4f), additive: true, texture: "tech_lueur.png"
                );
            }

            TechniqueArt.Fill(renderer, rect, A(BarBack));
            if (chosen)
            {
                TechniqueArt.GlowRect(renderer, rect, A(color, 0.25f), additive: true, texture: "tech_lueur.png");
            }

            TechniqueArt.Outline(renderer, rect, A(chosen ? color : hot ? TechniqueArt.Soft : TechniqueArt.Line), 1);

            // A case is drawn with a spell icon if its id is a spell, otherwise an item icon, and
            // empty when it is neither.
            var occupant = hotbar[index]?.ItemOrSpellId ?? Guid.Empty;
            IGameTexture? glyph = null;
            if (occupant != Guid.Empty && DatabaseObject<SpellDescriptor>.TryGet(occupant, out var bound))
            {
                glyph = GameContentManager.Current.GetTexture(TextureType.Spell, bound.Icon);
            }
            else if (occupant != Guid.Empty && DatabaseObject<ItemDescriptor>.TryGet(occupant, out var item))
            {
                glyph = GameContentManager.Current.GetTexture(TextureType.Item, item.Icon);
            }

            if (glyph is not null)
            {
                // The case holding the selected technique shows a larger icon at full opacity;
                // others are at 55% unless hovered.
                var iconSize = _d.L(chosen ? 26 : 22);
                GalvoriaHud.Draw(renderer, glyph,
                    rect.X + (rect.Width - iconSize) / 2, rect.Y + (rect.Height - iconSize) / 2, iconSize, iconSize, A(TechniqueArt.White, chosen || hot ? 1f : 0.55f),
                    0f, 0f, 1f, 1f);
            }

            // The case's key in its corner.
            TechniqueArt.Write(renderer, TechniqueArt.Label, this.Pt(12), IndexEnTouche(index), rect.X + _d.L(3), rect.Y + _d.L(1) - _d.L(3), A(chosen ? TechniqueArt.White : TechniqueArt.Dim));

            // Where a carried technique would land, and the one just placed.
            DessinerCibleDeLaBarre(renderer, rect, index, target, color, Timing.Global.MillisecondsUtc);
            // The rectangle is stored again after drawing; it has the same values as the one
            // stored above.
            _casesDessinees[index] = rect;

            var slot = entry.Slot;
            var hotbarIndex = index;
            // Clicking a case binds the selected technique to it, the same call the hotkeys make.
            AddHit(rect, token, () => Globals.Me?.AddToHotbar(hotbarIndex, 1, slot));
        }

        // Set again after the loop, to the same count as before.
        _casesVisibles = visible;

        var captionTop = caseTop2 + width + 8 + 10;
        foreach (var line in caption)
        {
            // The caption lights up while a technique is being carried.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), line, _d.X(Inner), _d.Y(captionTop),
                A(EnTransport ? TechniqueArt.Mix(color, TechniqueArt.White, 0.6f) : TechniqueArt.Soft));
            // The caption takes the family's tint while carrying, to stand out.
            captionTop += 20;
        }
    }

    /// <summary>
    /// Draws the lineage panel in the detailed view: a track with one node per stage, its state and
    /// summary, and the evolve row or the end-of-lineage note. The simple view goes to
    /// DrawLineageSimple.
    /// </summary>
    private void DrawLineage(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, long now)
    {
        var spell = entry.Spell;
        var color = TechniqueArt.FamilyColor(entry.Family);
        var lineage = SpellMastery.Lineage(spell);
        var index = lineage.IndexOf(spell);
        var next = SpellMastery.EvolvesInto(spell);
        // ready drives the gold glow on the next node and whether the evolve button is active.
        var ready = CanEvolve(entry, out _);

        if (!Details)
        {
            DrawLineageSimple(renderer, entry, lineage.Count, next, ready);
            return;
        }

        // The panel has a fixed height of 304 from y = 566.
        Panel(renderer, _d.R(510, 566, 640, 304));
        Heading(renderer, 528, 580, 604, Strings.Techniques.Lineage, null, null);

        // Nodes 151 apart, centred in the panel.
        var left = 528 + (604 - lineage.Count * 151) / 2f;
        // The track runs through the node centres at this height.
        var lineY = 651.4f;

        if (lineage.Count > 1)
        {
            // First and last node centres, 75.5 units inside the first and last slots.
            var first = left + 75.5f;
            var last = left + 151 * (lineage.Count - 0.5f);
            // Fill up to the current stage, plus the rank's share toward the next one when there
            // is one. Example: 3 stages, at the first, rank 3: (0 + 0.6) / 2 = 0.3 of the track.
            var fill = (index + (next is not null && SpellMastery.HasMastery(spell) ? entry.Rank / 5f : 0)) / (lineage.Count - 1);
            var fillTo = first + (last - first) * Math.Clamp(fill, 0, 1);
            TechniqueArt.Fill(renderer, _d.R(first, lineY - 1.5f, last - first, 3), A(LineageOff));
            TechniqueArt.Fill(renderer, _d.R(first, lineY - 4.5f, fillTo - first, 9), A(color, 0.25f));
            TechniqueArt.Fill(renderer, _d.R(first, lineY - 1.5f, fillTo - first, 3), A(color));
        }

        // One node per stage, 151 units apart.
        for (var stage = 0; stage < lineage.Count; stage++)
        {
            var stageSpell = lineage[stage];
            var centerX = left + 151 * (stage + 0.5f);
            var passed = stage < index;
            var current = stage == index;
            var upcoming = stage == index + 1;
            // A stage two or more ahead of the current one is dimmed to 45%.
            var sealed_ = !passed && !current && !upcoming;
            var nodeFill = passed || current;
            var alpha = sealed_ ? 0.45f : 1f;

            var box = _d.R(centerX - 40, 611.4f, 80, 80);
            // The next node breathes in gold when the evolution is ready.
            if (upcoming && ready)
            {
                var breath = 0.6f + 0.4f * MathF.Sin(now / 300f);
                TechniqueArt.Glow(renderer, box.X + box.Width / 2f, box.Y + box.Height / 2f, _d.L(60), A(TechniqueArt.Gold, 0.35f * breath), additive: true);
            }

            TechniqueArt.Image(renderer, "tech_noeud.png", box, A(new Color(255, 7, 10, 18), alpha));
            TechniqueArt.Image(renderer, "tech_noeud_radial.png", box,
                A(nodeFill ? color : NodeOff, (nodeFill ? 0.55f : 1f) * alpha));

            // The next node's ring is solid gold when ready, half-transparent dashed gold when
            // not; other rings take the family colour or a neutral edge.
            var ringTone = upcoming ? ready ? TechniqueArt.Gold : TechniqueArt.Alpha(TechniqueArt.Gold, 0.55f) : nodeFill ? color : NodeEdge;
            var ringSheet = upcoming && !ready ? "tech_noeud_tirets.png" : current ? "tech_noeud_bord3.png" : "tech_noeud_bord2.png";
            TechniqueArt.Image(renderer, ringSheet, box, A(ringTone, alpha));
            if (current)
            {
                TechniqueArt.Image(renderer, "tech_noeud_halo.png", _d.R(centerX - 44, 607.4f, 88, 88), A(color, 0.35f));
            }

            var roman = TechniqueArt.Roman(stage + 1);
            var romanSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(30), roman);
            var romanTone = nodeFill ? TechniqueArt.White : upcoming ? TechniqueArt.Gold : NodeRoman;
            TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(30), roman,
                box.X + (box.Width - romanSize.X) / 2, box.Y + (box.Height - romanSize.Y) / 2, A(romanTone, alpha));

            // The first stage shows the start label; each later stage shows the awakening level,
            // which is the previous stage's EvolutionLevel.
            var descriptor = stage == 0 ? Strings.Techniques.Start.ToString() : Strings.Techniques.Awakening.ToString(lineage[stage - 1].Mastery.EvolutionLevel);
            var stateTone = passed ? TechniqueArt.Green
                : current ? TechniqueArt.Mix(color, TechniqueArt.White, 0.85f)
                : upcoming ? TechniqueArt.Gold
                : TechniqueArt.Dim;

            // The stage's state, with a check mark for stages passed.
            const float markY = 705.1f;
            var title = descriptor.ToUpperInvariant();
            var titleLetters = _d.Em(0.14f, 12);
            var titleW = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, this.Pt(12), title, titleLetters);
            var titleLeft = _d.X(centerX) - titleW / 2;
            if (passed)
            {
                // A passed stage gets a check mark; the title moves right by half the mark and its
                // gap so the pair stays centred.
                var size = _d.L(10);
                titleLeft += (size + _d.L(4)) / 2;
                TechniqueArt.Image(renderer, "tech_coche.png", new Rectangle(titleLeft - size - _d.L(4), _d.Y(markY) - size / 2, size, size), A(TechniqueArt.Green, alpha));
            }

            TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(12), title, titleLeft, _d.Y(markY), titleLetters, A(stateTone, alpha));

            // The stage name wraps to at most 2 lines under the state label.
            var nameTop = markY + 8.7f + 5;
            foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, this.Pt(20), stageSpell.Name, _d.L(139), 2))
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, this.Pt(20), line, _d.X(centerX), _d.Y(nameTop + 10.5f), A(TechniqueArt.Text, alpha));
                nameTop += 21;
            }

            // A one-line summary of the stage.
            var summary = NodeSummary(stageSpell);
            // A stage with nothing to summarise gets no summary line.
            if (!string.IsNullOrEmpty(summary))
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Body, this.Pt(14), summary, _d.X(centerX), _d.Y(nameTop + 5 + 9), A(TechniqueArt.Soft, alpha));
            }
        }

        // Divider and footer: the evolve button with its conditions, or the
        // lineage's end.
        TechniqueArt.Fill(renderer, _d.R(528, 800, 604, 1), A(TechniqueArt.White, 0.06f));

        // At the end of a lineage, or for a technique with a single stage, the footer is a note
        // instead of the button.
        if (next is null)
        {
            var message = lineage.Count > 1 ? Strings.Techniques.LineageComplete.ToString() : Strings.Techniques.LineageNone.ToString();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), message, _d.X(528), _d.Y(834), A(lineage.Count > 1 ? TechniqueArt.Gold : TechniqueArt.Dim));
            return;
        }

        // The evolve row returns its left edge; the help text gets the space left of it, at most
        // 250 units.
        var buttonLeft = DrawEvolveRow(renderer, entry, next, ready, 834);
        var availableW = buttonLeft - _d.L(14) - _d.X(528);
        var hint = TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(14), Strings.Techniques.LineageHelp, Math.Min(availableW, _d.L(250)), 3);
        // The help lines are centred on y = 834: 3 lines start at 834 - 18.
        var hintTop = 834 - (hint.Count - 1) * 18 / 2f;
        foreach (var line in hint)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), line, _d.X(528), _d.Y(hintTop), A(TechniqueArt.Dim));
            hintTop += 18;
        }
    }

    /// <summary>
    /// The simple lineage panel: one sentence about the next stage, and the
    /// evolve row when there is one.
    /// </summary>
    private void DrawLineageSimple(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Known entry,
        int stages,
        SpellDescriptor? next,
        bool ready
    )
    {
        // The simple lineage panel: one sentence, and the evolve row when there is a next stage.
        // Its height follows the sentence.
        string summary;
        var message = TechniqueArt.Text;
        if (next is null)
        {
            summary = stages > 1 ? Strings.Techniques.LineageCompleteSimple.ToString() : Strings.Techniques.LineageNone.ToString();
            message = stages > 1 ? TechniqueArt.Gold : TechniqueArt.Dim;
        }
        else
        {
            // The next stage's summary is named when there is one; otherwise a short sentence with
            // only its name.
            var charge = NodeSummary(next);
            summary = charge.Length > 0 ? Strings.Techniques.NextStage.ToString(next.Name, charge) : Strings.Techniques.NextStageShort.ToString(next.Name);
        }

        // The sentence is cut after 2 lines.
        var lines = TechniqueArt.Wrap(renderer, TechniqueArt.Body, this.Pt(16), summary, _d.L(604), 2);
        var textHeight = lines.Count * 23.2f;
        // 56 units are added for the evolve row when there is a next stage.
        var height = 41.4f + textHeight + (next is null ? 0 : 56) + 14;
        Panel(renderer, _d.R(510, 566, 640, height));
        Heading(renderer, 528, 580, 604, Strings.Techniques.Lineage, null, null);

        var textTop = 619f;
        foreach (var line in lines)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(16), line, _d.X(528), _d.Y(textTop), A(message));
            textTop += 23.2f;
        }

        if (next is not null)
        {
            // The evolve row is centred 34 units below the text.
            DrawEvolveRow(renderer, entry, next, ready, 607.4f + textHeight + 12 + 22);
        }
    }

    /// <summary>
    /// The evolve button, right-aligned, with its key and the two conditions
    /// (rank and level) to its left. Returns the left edge of the row.
    /// </summary>
    private int DrawEvolveRow(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Known entry,
        SpellDescriptor next,
        bool ready,
        float footerCenter
    )
    {
        // Draws the evolve button right-aligned at x = 1132, then the Return key chip when ready,
        // then the rank and level conditions to its left.
        var spell = entry.Spell;
        var label = Strings.Techniques.Evolve.ToString().ToUpperInvariant();
        var labelSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, this.Pt(20), label);
        var buttonWidth = labelSize.X + _d.L(52);
        var buttonHeight = _d.L(44);
        var button = new Rectangle(_d.X(1132) - buttonWidth, _d.Y(footerCenter) - buttonHeight / 2, buttonWidth, buttonHeight);
        // Only a ready button lights up under the pointer.
        var hot = ready && IsHot("evoluer");

        if (ready)
        {
            var spread = hot ? 26 : 16;
            TechniqueArt.GlowRect(
                renderer,
                new Rectangle(button.X - _d.L(spread), button.Y - _d.L(spread), button.Width + _d.L(spread * 2), button.Height + _d.L(spread * 2)),
                A(new Color(255, 255, 170, 60), hot ? 0.8f : 0.45f), additive: false, texture: "tech_lueur.png"
            );
        }

        // Three looks: off when not ready, hover and normal when ready. A hovered button is lifted
        // by 1 unit.
        var sheet = !ready ? "tech_bouton_eteint.png" : hot ? "tech_bouton_survol.png" : "tech_bouton.png";
        var lift = hot ? 1 : 0;
        TechniqueArt.Patch(renderer, sheet, new Rectangle(button.X, button.Y - lift, button.Width, button.Height), A(TechniqueArt.White), 14);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, this.Pt(20), label,
            button.X + (button.Width - labelSize.X) / 2, button.Y - lift + (button.Height - labelSize.Y) / 2,
            A(ready ? new Color(255, 20, 10, 2) : TechniqueArt.Dim));

        if (ready)
        {
            // The button only gets a hit area when ready, so clicking an inactive one does
            // nothing.
            AddHit(button, "evoluer", () => StartEvolution(entry, next));
        }

        var right = button.X - _d.L(14);
        if (ready)
        {
            // The Return chip shows only when ready, and pushes the conditions further left.
            var keyName = Strings.Keys.FormatKeyName(Keys.None, Keys.Return);
            var keyWidth = KeyChipWidth(renderer, keyName);
            KeyChip(renderer, keyName, button.X - _d.L(10) - keyWidth, _d.Y(footerCenter), hot);
            right = button.X - _d.L(10) - keyWidth - _d.L(14);
        }

        // The two conditions are tested on their own, without CanEvolve's check for a next stage.
        // This row is only drawn when there is one.
        var rankMet = SpellMastery.HasMastery(spell) && entry.Rank >= 5;
        var levelMet = (Globals.Me?.Level ?? 0) >= spell.Mastery.EvolutionLevel;
        (bool met, string text)[] conditions =
        [
            (rankMet, Strings.Techniques.ConditionRank.ToString()),
            (levelMet, Strings.Techniques.ConditionLevel.ToString(spell.Mastery.EvolutionLevel)),
        ];

        // The condition column is as wide as the longer text plus 16 for the mark.
        var columnWidth = conditions.Max(condition => TechniqueArt.Measure(renderer, TechniqueArt.Body, this.Pt(14), condition.text).X) + _d.L(16);
        var columnLeft = right - columnWidth;
        for (var index = 0; index < conditions.Length; index++)
        {
            var (met, text) = conditions[index];
            // The two conditions sit 11 units above and below the row's centre.
            var y = _d.Y(footerCenter + (index == 0 ? -11 : 11));
            var mark = _d.L(10);
            var tone = met ? TechniqueArt.Green : TechniqueArt.Red;
            TechniqueArt.Image(renderer, met ? "tech_coche.png" : "tech_croix.png", new Rectangle(columnLeft, y - mark / 2, mark, mark), A(tone));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, this.Pt(14), text, columnLeft + mark + _d.L(6), y, A(tone));
        }

        // The column's left edge is where the caller's text must stop.
        return columnLeft;
    }

    /// <summary>
    /// One line about a stage: its damage, its ki leak for a transformation,
    /// its duration, or its ki cost.
    /// </summary>
    private static string NodeSummary(SpellDescriptor stage)
    {
        // Checked in order: damage for an offensive stage, the leak for a transformation, then the
        // duration, then the ki cost. A stage with none of these gets an empty string.
        if (DamageOf(stage, 1) is { } offensive)
        {
            return Strings.Techniques.NodeDamage.ToString(offensive.Hits > 1 ? $"{offensive.Total} ×{offensive.Hits}" : offensive.Total.ToString());
        }

        if (IsTransformation(stage))
        {
            return Strings.Techniques.NodeLeak.ToString(TechniqueArt.Number(Intersect.Options.Instance.Transformation.KiDrainPercentPerSecond * SpellMastery.LeakFactor(stage, 1)));
        }

        if (stage.Combat.Duration > 0)
        {
            return Strings.Techniques.NodeDuration.ToString(TechniqueArt.Number(stage.Combat.Duration / 1000d));
        }

        // The ki cost is cast to long before it is formatted.
        return stage.VitalCost[(int)Vital.Ki] > 0 ? Strings.Techniques.NodeCost.ToString((long)stage.VitalCost[(int)Vital.Ki]) : string.Empty;
    }

    /// <summary>Scene coordinates to screen coordinates, at the preview's zoom.</summary>
    private int SX(float x) => _sceneX + (int)MathF.Round(x * _zoom);
    /// <summary>
    /// Like SX, a scene y goes from scene units to screen pixels: the scene origin plus y × _zoom,
    /// rounded.
    /// </summary>
    private int SY(float y) => _sceneY + (int)MathF.Round(y * _zoom);

    /// <summary>
    /// A glow in scene units: the radius is scaled by _zoom. A zero or negative radius or alpha
    /// draws nothing.
    /// </summary>
    private void SceneGlow(Intersect.Client.Framework.Gwen.Renderer.Base renderer, float x, float y, float radius, Color color, float alpha)
    {
        if (radius <= 0 || alpha <= 0)
        {
            return;
        }

        // The glow square is twice the scaled radius, centred on the scene point.
        var reach = radius * _zoom;
        var bounds = new Rectangle((int)MathF.Round(SX(x) - reach), (int)MathF.Round(SY(y) - reach), (int)MathF.Round(reach * 2), (int)MathF.Round(reach * 2));

        // A coloured halo with a white core.
        TechniqueArt.GlowRect(renderer, bounds, A(color, alpha), additive: true, texture: "tech_lueur_couleur.png");
        TechniqueArt.GlowRect(renderer, bounds, A(TechniqueArt.White, alpha), additive: true, texture: "tech_lueur_coeur.png");
    }

    /// <summary>
    /// A filled rectangle in scene units, with its position and size scaled by _zoom.
    /// </summary>
    private void SceneFill(Intersect.Client.Framework.Gwen.Renderer.Base renderer, float x, float y, float width, float height, Color color)
    {
        TechniqueArt.Fill(renderer, new Rectangle(SX(x), SY(y), (int)MathF.Round(width * _zoom), (int)MathF.Round(height * _zoom)), color);
    }

    /// <summary>
    /// Draws the looping preview: ground, dummy, the family's or the technique's own scene, then
    /// the corner brackets and title.
    /// </summary>
    private void DrawPreview(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, long now)
    {
        var color = TechniqueArt.FamilyColor(entry.Family);

        // The preview frame: the player's map behind a veil, the player on the
        // left and a training dummy on the right.
        var frame = _d.R(510, 104, 640, 300);
        TechniqueArt.Fill(renderer, frame, A(new Color(255, 5, 7, 12)));
        // Zoom is rescaled each frame and kept at 1 or more, so the scene helpers below always
        // work in whole pixels per unit.
        _zoom = Math.Max(1, (int)MathF.Round(Zoom * _d.S));
        // Scene size in units. Example: a 640 × 300 frame at zoom 2 gives 320 × 150.
        var sceneWidth = (float)frame.Width / _zoom;
        var sceneHeight = (float)frame.Height / _zoom;

        // t is the time within the 3200 ms loop, from _previewStart.
        var t = (now - _previewStart) % PreviewCycleMs;

        // _shake is cleared here, before the scene runs.
        _shake = 0;
        var clip = TechniqueArt.BeginClip(renderer, frame);
        // unit scales positions authored for a 320-wide scene, so at 320 units it is 1.
        var unit = sceneWidth / 320f;

        var sceneX = 0;
        var sceneY = 0;
        // The shake offsets the whole scene by whole multiples of _zoom, on two sine waves of
        // different speed.
        var shake = ShakeAt(entry, t);
        if (shake > 0)
        {
            sceneX = (int)MathF.Round(MathF.Sin(now * 0.091f) * shake) * _zoom;
            sceneY = (int)MathF.Round(MathF.Cos(now * 0.137f) * shake * 0.5f) * _zoom;
        }

        // _sceneX and _sceneY are set before any drawing, since every scene helper adds them.
        _sceneX = frame.X + sceneX;
        _sceneY = frame.Y + sceneY;
        // The ground is drawn first, then a dark veil over the whole frame.
        DrawGround(renderer, frame, sceneWidth, sceneHeight);
        TechniqueArt.Fill(renderer, frame, A(new Color(89, 5, 8, 16)));

        // The floor line sits 112/150 of the way down: 112 units in a 150-high scene.
        var floor = 112 * sceneHeight / 150;
        // The player stands at 70 units from the left and the dummy at 262, both scaled by unit.
        var player = 70 * unit;
        var target = 262 * unit;

        // Techniques with their own scene also move the dummy.
        var effet = EffetCode(entry.Spell);
        // Spells with their own scene move the dummy on their own timeline instead of leaving it
        // at 262.
        if (effet is not null)
        {
            // MannequinDe places the dummy relative to the player, not to the frame.
            target = MannequinDe(effet, t, player);
        }

        // The dummy and the player's shadow are drawn before the scene, so the effects fall over
        // them.
        DrawDummy(renderer, target, floor);
        SceneEllipse(renderer, player, floor + 1, 11, 3.5f, 0.35f);

        if (effet is not null)
        {
            PreviewTechniqueCodee(renderer, effet, t, now, player, target, floor, color);
        }
        else
        {
            // Without their own scene, spells play by family; Beam and Projectile share the beam
            // scene, and unlisted families fall to PreviewSupport.
            switch (entry.Family)
            {
                case TechniqueFamily.Ki:
                    PreviewKiBlast(renderer, entry, t, now, player, target, floor, color);
                    break;
                case TechniqueFamily.Beam:
                case TechniqueFamily.Projectile:
                    PreviewBeam(renderer, entry, t, now, player, target, floor, color);
                    break;
                case TechniqueFamily.Melee:
                    PreviewMelee(renderer, t, player, target, floor, color);
                    break;
                case TechniqueFamily.Transformation:
                    PreviewTransformation(renderer, entry, t, now, player, floor, frame);
                    break;
                default:
                    PreviewSupport(renderer, t, player, floor, color, frame);
                    break;
            }
        }

        // The clip ends before the brackets and title, which sit on the frame's edge.
        TechniqueArt.EndClip(renderer, clip);

        // Corner brackets in the family's colour.
        TechniqueArt.Fill(renderer, _d.R(510, 104, 40, 2), A(color));
        // The brackets mark the top-left and bottom-right corners, 40 units long and 2 thick.
        TechniqueArt.Fill(renderer, _d.R(510, 104, 2, 40), A(color));
        TechniqueArt.Fill(renderer, _d.R(1110, 402, 40, 2), A(color));
        // The last bracket closes the bottom-right corner.
        TechniqueArt.Fill(renderer, _d.R(1148, 364, 2, 40), A(color));

        // Title with a pulsing red marker.
        var pulse = 0.5f - 0.5f * MathF.Cos(now / 1200f * MathF.PI * 2);
        // The title's marker pulses on a 1.2 s cycle, its glow from 8 to 14 units.
        var marker = _d.R(532, 120.5f, 7, 7);
        TechniqueArt.Glow(renderer, marker.X + marker.Width / 2f, marker.Y + marker.Height / 2f, _d.L(8 + 6 * pulse),
            A(new Color(255, 255, 59, 59), 0.6f), additive: true);
        TechniqueArt.Image(renderer, "tech_point.png", marker, A(new Color(255, 255, 59, 59)));
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(12), Strings.Techniques.Preview.ToString().ToUpperInvariant(),
            _d.X(547), _d.Y(124), _d.Em(0.24f, 12), A(TechniqueArt.White, 0.55f));
    }

    /// <summary>
    /// Shake intensity at a given instant: beams hum while charging and
    /// tremble after release, a transformation shakes at its flash, and a
    /// melee hit shakes as it lands.
    /// </summary>
    private static float ShakeAt(Known entry, long t)
    {
        // Shake by family, from the same loop time as the scene. Example beam with a 1000 ms
        // charge: 0.6 at 500 ms, 2 from 1000 to 2100, then 0.
        switch (entry.Family)
        {
            case TechniqueFamily.Beam:
            case TechniqueFamily.Projectile:
            {
                var charge = BeamChargeMs(entry);
                if (t < charge)
                {
                    return 1.2f * t / charge;
                }

                return t < charge + 1100 ? 2f : 0f;
            }

            case TechniqueFamily.Transformation:
                // A transformation shakes at 3 from 650 to 900 ms, the same window as its flash.
                return t is > 650 and < (650 + 250) ? 3f : 0f;
            case TechniqueFamily.Melee:
                if (t <= 860 || t >= 1120)
                {
                    return 0f;
                }

                // Melee shakes from 860 to 1120 ms, falling from 2 to 0 over 260 ms, matching its
                // hit.
                return 2f * (1 - (t - 860) / 260f);
            default:
                return 0f;
        }
    }

    /// <summary>The beam's charge time: its cast time, kept between 900 and 1400 ms.</summary>
    private static long BeamChargeMs(Known entry) =>
        Math.Clamp(SpellMastery.CastDuration(entry.Spell, entry.Rank), 900, 1400);

    /// <summary>
    /// The player's current map behind the scene, centred on the player.
    /// Without a map texture, a plain ground image stands in.
    /// </summary>
    private void DrawGround(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Rectangle area, float sceneWidth, float sceneHeight)
    {
        // Shows the part of the player's current map around the player, or the plain ground image
        // when the player, the map or its texture is missing or empty.
        var player = Globals.Me;
        var tileWidth = Intersect.Options.Instance.Map.TileWidth;
        var tileHeight = Intersect.Options.Instance.Map.TileHeight;
        if (player is null || !MapInstance.TryGet(player.MapId, out var map)
            || LocalMap.MapTexture(map, tileWidth) is not { Width: > 0, Height: > 0 } contents)
        {
            TechniqueArt.Image(renderer, "tech_sol.png", area, A(TechniqueArt.White));
            return;
        }

        // The view is the scene's size, or the whole map when the map is smaller.
        var cameraWidth = Math.Min(sceneWidth, contents.Width);
        var cameraHeight = Math.Min(sceneHeight, contents.Height);
        // The player's centre in map pixels.
        var playerFoot = player.X * tileWidth + tileWidth / 2f;
        var playerTop = player.Y * tileHeight + tileHeight / 2f;
        // The view is clamped to the map. Vertically, the player sits 60% of the way down the
        // view, not at its centre.
        var cameraX = Math.Clamp(playerFoot - cameraWidth / 2, 0, contents.Width - cameraWidth);
        var cameraY = Math.Clamp(playerTop - cameraHeight * 0.6f, 0, contents.Height - cameraHeight);

        // The map is drawn at the scene's scale, so a small map fills only part of the frame. The
        // UVs are the view's bounds divided by the map's size.
        GalvoriaHud.Draw(
            renderer, contents,
            _sceneX, _sceneY,
            (int)MathF.Round(cameraWidth * _zoom), (int)MathF.Round(cameraHeight * _zoom),
            A(TechniqueArt.White),
            cameraX / contents.Width, cameraY / contents.Height,
            (cameraX + cameraWidth) / contents.Width, (cameraY + cameraHeight) / contents.Height);
    }

    /// <summary>
    /// A shadow image stretched to an ellipse, in scene units, with the given opacity.
    /// </summary>
    private void SceneEllipse(Intersect.Client.Framework.Gwen.Renderer.Base renderer, float centerX, float centerY, float radiusX, float radiusY, float alpha)
    {
        // A soft drop shadow.
        TechniqueArt.Image(renderer, "tech_ombre.png",
            new Rectangle(SX(centerX - radiusX), SY(centerY - radiusY), (int)MathF.Round(radiusX * 2 * _zoom), (int)MathF.Round(radiusY * 2 * _zoom)),
            A(TechniqueArt.Black, alpha));
    }

    /// <summary>
    /// The dummy stands on the floor at x: a 30-unit post, a 16-unit head above it and a 22-unit
    /// crossbar.
    /// </summary>
    private void DrawDummy(Intersect.Client.Framework.Gwen.Renderer.Base renderer, float x, float floor)
    {
        // A training dummy: a post, a head and a crossbar, over its shadow.
        SceneEllipse(renderer, x, floor + 1, 10, 3, 0.35f);
        SceneFill(renderer, x - 2, floor - 30, 4, 30, A(new Color(255, 107, 74, 44)));
        SceneFill(renderer, x - 9, floor - 40, 18, 16, A(new Color(255, 201, 163, 106)));
        SceneFill(renderer, x - 11, floor - 26, 22, 4, A(new Color(255, 138, 106, 60)));
    }

    /// <summary>Draws the player's sprite, or a given one, with no shadow.</summary>
    private void DrawBody(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        string? pose,
        int row,
        int frame,
        float x,
        float floor,
        Color tint,
        string? spriteOverride = null
    )
    {
        // Draws the player's sprite, or the override, in scene units. It draws nothing when the
        // sprite name is empty or its texture is missing or empty.
        var sprite = spriteOverride ?? Globals.Me?.Sprite;
        if (string.IsNullOrWhiteSpace(sprite))
        {
            return;
        }

        // The base sheet must load even when a pose sheet is used, since its size gives the frame
        // width.
        var sheet = Globals.ContentManager.GetTexture(TextureType.Entity, sprite);
        if (sheet is null || sheet.Width <= 0 || sheet.Height <= 0)
        {
            return;
        }

        // An authored sprite sheet gives its own preview frame; otherwise one
        // frame of the pose sheet, or of the base sheet.
        IGameTexture texture = sheet;
        int offsetX;
        int offsetY;
        int width;
        int height;

        // An authored sprite sheet gives its own preview rectangle, and pose, row and frame are
        // not used.
        var authored = SpriteSheets.ForEntity(sprite);
        if (authored is not null)
        {
            (offsetX, offsetY, width, height) = authored.PreviewRect();
        }
        else
        {
            // Without one, a frame is the sheet divided by the frame count and the direction count
            // from the options, each at least 1.
            width = sheet.Width / Math.Max(1, Intersect.Options.Instance.Sprites.NormalFrames);
            height = sheet.Height / Math.Max(1, Intersect.Options.Instance.Sprites.Directions);

            // The pose sheet is the sprite's base name plus "_" and the pose, or "idle" when there
            // is none: pose "spell" for "hero.png" gives "hero_spell.png".
            var poseSheet = Globals.ContentManager.GetTexture(
                TextureType.Entity,
                $"{Path.GetFileNameWithoutExtension(sprite)}_{pose ?? "idle"}.png"
            );
            if (poseSheet is not null && poseSheet.Width > 0 && poseSheet.Height > 0)
            {
                texture = poseSheet;
                // A pose sheet sets the height but keeps the base sheet's frame width, so its
                // columns are counted with that width.
                height = poseSheet.Height / Math.Max(1, Intersect.Options.Instance.Sprites.Directions);
            }

            // The frame index wraps at the sheet's column count, so any frame number lands on the
            // sheet.
            var columns = Math.Max(1, texture.Width / Math.Max(1, width));
            offsetX = frame % columns * width;
            // The row is clamped to the direction rows, so an out-of-range row draws the nearest
            // one.
            offsetY = Math.Clamp(row, 0, Intersect.Options.Instance.Sprites.Directions - 1) * height;
        }

        // UVs in full texture space, kept 0.01 px inside the frame's edges.
        var u1 = (offsetX + 0.01f) / texture.Width;
        var v1 = (offsetY + 0.01f) / texture.Height;
        var u2 = (offsetX + width - 0.01f) / texture.Width;
        var v2 = (offsetY + height - 0.01f) / texture.Height;

        // The sprite is centred on x and its bottom sits 2 units below the floor line.
        GalvoriaHud.Draw(
            renderer,
            texture,
            SX(x - width / 2f),
            SY(floor - (height - 2)),
            width * _zoom,
            height * _zoom,
            tint,
            u1,
            v1,
            u2,
            v2
        );
    }

    /// <summary>
    /// Ki blast scene: the caster faces right, the hand glows, then each ball flies to the dummy
    /// and bursts there.
    /// </summary>
    private void PreviewKiBlast(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, long t, long now,
        float player, float target, float floor, Color color)
    {
        DrawBody(renderer, "spell", FacingRight, 0, player, floor, A(TechniqueArt.White));

        // The hand glows before each ball leaves it; the balls fly to the
        // dummy and burst there.
        var balls = HitsOf(entry.Spell);
        // Balls leave 14 units in front of the caster, 15 above the floor.
        var fromX = player + 14;
        var fromY = floor - 15;
        // From 250 to 500 ms the hand glows before the first ball leaves.
        if (t > 250 && t < 500)
        {
            SceneGlow(renderer, fromX, fromY, 5 + 3 * MathF.Sin(now / 50f), color, 0.7f);
        }

        for (var ball = 0; ball < balls; ball++)
        {
            // Balls leave from 500 ms, 260 ms apart, or 170 ms apart for more than 3. Example with
            // 5: 500, 670, 840, 1010 and 1180.
            var launch = 500 + ball * (balls > 3 ? 170 : 260);
            var at = t - launch;
            if (at < 0)
            {
                // A ball not yet launched keeps the hand glowing.
                SceneGlow(renderer, fromX, fromY, 5 + 3 * MathF.Sin(now / 50f), color, 0.7f);
                continue;
            }

            // Balls fly at 0.32 units per ms.
            var shotX = fromX + at * 0.32f;
            var shotY = fromY - ball * 2 + ball;

            // In flight, each ball has a fading trail of 6 glows behind it.
            if (shotX < target)
            {
                for (var trail = 0; trail < 6; trail++)
                {
                    SceneGlow(renderer, shotX - trail * 5, shotY, 7 - trail, color, 0.5f - trail * 0.07f);
                }

                SceneGlow(renderer, shotX, shotY, 6, color, 1);
            }
            else
            {
                // impact is the time since the ball reached the dummy: its launch plus the
                // distance over the speed.
                var impact = t - (launch + (target - fromX) / 0.32f);
                if (impact is >= 0 and < 260)
                {
                    var fade = impact / 260f;
                    SceneGlow(renderer, target - 6, floor - 18, 22 * (0.6f + fade), color, 0.9f * (1 - fade));
                    // Each burst raises _shake from 2 down to 0 over its 260 ms.
                    _shake = Math.Max(_shake, 2 * (1 - fade));
                }
            }
        }
    }

    /// <summary>
    /// Beam scene: the caster charges for BeamChargeMs with sparks falling into the hand, then a
    /// beam of three bands reaches the dummy for 1100 ms.
    /// </summary>
    private void PreviewBeam(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, long t, long now,
        float player, float target, float floor, Color color)
    {
        DrawBody(renderer, "spell", FacingRight, 0, player, floor, A(TechniqueArt.White));

        var charge = BeamChargeMs(entry);
        // This is the stage index in the lineage, not the mastery rank, so later stages fire
        // thicker beams.
        var rank = Math.Max(0, SpellMastery.Lineage(entry.Spell).IndexOf(entry.Spell));
        var fromX = player + 8;
        var fromY = floor - 15;

        // During the charge, the glow grows with the charge and sparks spiral in.
        if (t < charge)
        {
            var load = (float)t / charge;
            SceneGlow(renderer, fromX, fromY, 6 + 16 * load + 2 * MathF.Sin(now / 30f), color, 0.5f + 0.5f * load);
            for (var spark = 0; spark < 6; spark++)
            {
                var angle = now / 200f + spark;
                // Each spark falls from 26 units to the hand on a 400 ms cycle, offset by its
                // index.
                var fall = 26 * (1 - (now / 400f + spark / 6f) % 1);
                SceneFill(renderer, fromX + MathF.Cos(angle) * fall, fromY + MathF.Sin(angle) * fall, 2, 2,
                    A(TechniqueArt.White, 0.8f));
            }

            return;
        }

        var age = t - charge;
        // After 1100 ms the beam is gone until the loop restarts.
        if (age >= 1100)
        {
            return;
        }

        // The beam reaches past the dummy, thickens with the stage, and fades
        // over its last 300 ms.
        var end = Math.Min(target + 30, player + 18 + age * 0.7f);
        // Projectiles are 17 thick; beams 13 plus 2 per stage. Both thin to 0 over the last 300
        // ms.
        var thickness = (entry.Family == TechniqueFamily.Projectile ? 17 : 13 + rank * 2) * (age > 800 ? 1 - (age - 800) / 300f : 1);

        // Three bands: two wide ones in the family colour and a white core.
        for (var band = 0; band < 3; band++)
        {
            var beam = thickness * (1.6f - band * 0.5f) + MathF.Sin(now / 25f + band) * 1.5f;
            var tint = band == 2 ? TechniqueArt.White : color;
            var alpha = band == 2 ? 0.95f : 0.35f + band * 0.2f;
            var beamBounds = new Rectangle(
                SX(player + 16),
                SY(fromY - beam),
                (int)MathF.Round((end - player - 16) * _zoom),
                (int)MathF.Round(beam * 2 * _zoom)
            );

            TechniqueArt.GlowRect(renderer, beamBounds, A(tint, alpha), additive: true, texture: "tech_faisceau.png");
        }

        // Glows mark the beam's start at the hand and its end.
        SceneGlow(renderer, player + 14, fromY, thickness * 1.8f, color, 0.9f);
        SceneGlow(renderer, end, fromY, thickness * 2.2f, color, 0.9f);

        // Impact flare when the beam reaches the target.
        if (end >= target - 4)
        {
            // Once the beam's end reaches 4 units from the dummy, a flare bursts there.
            SceneGlow(renderer, target, floor - 17, 30 + 6 * MathF.Sin(now / 40f), color, 0.7f);
        }
    }

    /// <summary>
    /// Melee scene: the caster waits 600 ms, dashes in 260 ms, holds until 1100 ms after the dash
    /// starts, then walks back in 500 ms.
    /// </summary>
    private void PreviewMelee(Intersect.Client.Framework.Gwen.Renderer.Base renderer, long t, float player, float target,
        float floor, Color color)
    {
        // Dash to the dummy, strike, hold, and walk back.
        var cast = t - 600;
        // The caster stops 30 units short of the dummy.
        var strike = target - 30;
        // Example with player 70 and target 262: strike is 232, so halfway through the dash (130
        // ms) x is 151.
        var x = cast < 0
            ? player
            : cast < 260 ? player + (strike - player) * (cast / 260f)
            : cast < 1100 ? strike
            : strike - (strike - player) * Math.Min(1f, (cast - 1100) / 500f);

        // During the dash, four fading copies trail 18 units apart.
        if (cast is > 0 and < 260)
        {
            for (var trail = 1; trail <= 4; trail++)
            {
                DrawBody(renderer, null, FacingRight, 0, x - trail * 18, floor, A(TechniqueArt.White, 0.25f - trail * 0.05f));
            }
        }

        SceneEllipse(renderer, x, floor + 1, 11, 3.5f, 0.35f);
        DrawBody(renderer, null, FacingRight, 0, x, floor, A(TechniqueArt.White));

        // The hit lands at 860 ms and its glow fades over 260 ms, matching ShakeAt.
        var hit = t - 860;
        if (hit is >= 0 and < 260)
        {
            var k = hit / 260f;
            SceneGlow(renderer, target - 12, floor - 24, 26 * (0.6f + k), color, 0.9f * (1 - k));
        }
    }

    /// <summary>
    /// Any other technique comes from the caster: a white flash over the
    /// frame and rays spreading from the figure.
    /// </summary>
    private void PreviewSupport(Intersect.Client.Framework.Gwen.Renderer.Base renderer, long t, float player, float floor,
        Color color, Rectangle area)
    {
        // Support scene: the caster faces down, a flash covers the frame from 900 ms, and twelve
        // rays spread out over the next 900 ms.
        DrawBody(renderer, "spell", FacingDown, 0, player, floor, A(TechniqueArt.White));

        // Outside 900 to 1800 ms only the caster is drawn.
        var use = t - 900;
        if (use <= 0 || use >= 900)
        {
            return;
        }

        var fade = use / 900f;
        // The flash fades quadratically, from 0.95 to 0.
        TechniqueArt.Fill(renderer, area, A(new Color(255, 255, 250, 220), 0.95f * (1 - fade) * (1 - fade)));

        // The rays need a renderer that can rotate and the beam texture; otherwise only the flash
        // is shown.
        if (renderer is not IntersectRenderer radial || TechniqueArt.Tex("tech_faisceau.png") is not { } ray)
        {
            return;
        }

        // The rays grow from 54 to 234 units long as the flash fades.
        var reach = 180f * (0.3f + fade) * _zoom;
        var bar = 4 * _zoom;
        var cx = SX(player);
        var cy = SY(floor - 34);

        TechniqueArt.Additive(renderer, () =>
        {
            radial.DrawColor = A(new Color(255, 255, 240, 170), 0.5f * (1 - fade));
            // Twelve rays, 30° apart.
            for (var spoke = 0; spoke < 12; spoke++)
            {
                var degrees = spoke * 30f;
                var radians = degrees * MathF.PI / 180f;
                // Each ray's centre sits half its length out, so it starts at the figure and
                // points away.
                var ox = cx + MathF.Cos(radians) * reach / 2;
                var oy = cy + MathF.Sin(radians) * reach / 2;
                radial.DrawTextureRotated(ray, ox - reach / 2, oy - bar / 2, reach, bar, degrees);
            }
        });
    }

    /// <summary>
    /// A transformation rises from the player's feet: flames and a glow in
    /// the aura's colour, then the transformed sprite with a flash.
    /// </summary>
    private void PreviewTransformation(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Known entry, long t,
        long now, float player, float floor, Rectangle area)
    {
        // The aura colour comes from the transform sprite and spell name.
        var aura = AuraColor(entry.Spell);
        // A fixed keyword in the sprite or name adds an aura-tinted copy of the body.
        var flames = (entry.Spell.Combat.TransformSprite + " " + entry.Spell.Name).Contains("kaioken", StringComparison.OrdinalIgnoreCase);
        // The flames and glow rise over the first 700 ms.
        var rise = Math.Min(1f, t / 700f);

        DrawFlames(renderer, player, floor + 1, now, aura, 0.5f + 0.7f * rise);
        SceneGlow(renderer, player, floor - 22, 30 * rise + 4 * MathF.Sin(now / 60f), aura, 0.35f * rise);

        // Past 650 ms the transformed sprite takes over, where there is one.
        var takename = t > 650 ? TransformedSprite(entry.Spell) : null;
        // The transformed sprite, when there is one, replaces the normal one after 650 ms.
        DrawBody(renderer, null, FacingDown, 0, player, floor, A(TechniqueArt.White), takename);
        // The tinted copy is drawn additively over the normal body sprite, not the transformed
        // one.
        if (flames)
        {
            // The body itself is tinted with the aura.
            TechniqueArt.Additive(renderer, () => DrawBody(renderer, null, FacingDown, 0, player, floor, A(aura, 0.35f * rise)));
        }

        // A flash from 650 to 900 ms, the same window as ShakeAt.
        if (t is > 650 and < 900)
        {
            TechniqueArt.Fill(renderer, area, A(new Color(255, 255, 248, 220), 0.7f * (1 - (t - 650) / 250f)));
        }
    }

    /// <summary>
    /// Nine flickering flames across the player's width, tallest in the middle.
    /// </summary>
    private void DrawFlames(Intersect.Client.Framework.Gwen.Renderer.Base renderer, float centerX, float floor, long now,
        Color aura, float force)
    {
        // Nine flames spread across 26 units; spread runs from -1 to 1.
        for (var flame = 0; flame < 9; flame++)
        {
            var spread = flame / 8f * 2 - 1;
            // Heights flicker on two sine waves; outer flames are up to 45% shorter.
            var height = (34 + 18 * MathF.Sin(now / 90f + flame * 1.7f) + 10 * MathF.Sin(now / 37f + flame)) * force * (1 - MathF.Abs(spread) * 0.45f);
            var halfWidth = 6 - MathF.Abs(spread) * 2;
            var x = centerX + spread * 13;
            var bounds = new Rectangle(SX(x - halfWidth), SY(floor - height), (int)MathF.Round(halfWidth * 2 * _zoom), (int)MathF.Round(height * _zoom));
            TechniqueArt.GlowRect(renderer, bounds, A(aura, 0.75f), additive: true, texture: "tech_flamme.png");
        }
    }

    /// <summary>The aura's colour, read from the transformation's sprite and name.</summary>
    private static Color AuraColor(SpellDescriptor spell)
    {
        // The sprite and name are matched in lower case, in order, so the first keyword found
        // decides the colour. With no match the default colour is used.
        var art = (spell.Combat.TransformSprite + " " + spell.Name).ToLowerInvariant();
        if (art.Contains("kaioken"))
        {
            return new Color(255, 255, 50, 40);
        }

        if (art.Contains("blue") || art.Contains("ssb"))
        {
            return new Color(255, 90, 210, 255);
        }

        if (art.Contains("god") || art.Contains("ssg") || art.Contains("rose"))
        {
            return new Color(255, 255, 96, 140);
        }

        return new Color(255, 255, 196, 60);
    }

    /// <summary>
    /// The texture of the player's sprite in the transformed form, or null
    /// when there is no distinct one.
    /// </summary>
    private static string? TransformedSprite(SpellDescriptor spell)
    {
        // Without a player sprite or a transform sprite there is no transformed look.
        var sprite = Globals.Me?.Sprite;
        if (string.IsNullOrWhiteSpace(sprite) || string.IsNullOrWhiteSpace(spell.Combat.TransformSprite))
        {
            return null;
        }

        // The transformed form comes from CorpsDuCreateur.Forme, or the spell's transform sprite
        // when that gives null.
        var form = Entities.CorpsDuCreateur.Forme(sprite, spell.Combat.TransformSprite) ?? spell.Combat.TransformSprite;
        var takename = Entities.Transformation.TextureNameFor(sprite, form);
        // The name is only used when it is not blank, differs from the base sprite and its texture
        // loads.
        return !string.IsNullOrWhiteSpace(takename) && takename != sprite && Globals.ContentManager.GetTexture(TextureType.Entity, takename) is not null
            ? takename
            : null;
    }

    /// <summary>Which dedicated preview scene plays, by spell name.</summary>
    private static readonly Dictionary<string, string> EffetsParNom = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Kiai"] = "kiai",
        ["Onde de choc"] = "onde",
        ["Riposte"] = "riposte",
        ["Explosion de ki"] = "explosion",
    };

    /// <summary>
    /// A dedicated scene plays only for combat spells whose name matches a key exactly, ignoring
    /// case.
    /// </summary>
    private static string? EffetCode(SpellDescriptor spell) =>
        spell.SpellType == SpellType.CombatSpell && EffetsParNom.TryGetValue(spell.Name ?? string.Empty, out var code) ? code : null;

    /// <summary>Quadratic ease-out over 0..1.</summary>
    private static float Adouci(float k)
    {
        // Example: k = 0.5 gives 1 - 0.25 = 0.75. Values outside 0 to 1 are clamped.
        var u = Math.Clamp(k, 0f, 1f);
        return 1 - (1 - u) * (1 - u);
    }

    /// <summary>
    /// How far a hit pushes the dummy back: eased in over 220 ms from the
    /// hit, and eased back out from 2.5 s.
    /// </summary>
    private static float Recul(long t, long coup, float pixels)
    {
        // Example: a 44-unit push at 760 ms is 75% out (33 units) 110 ms later. It eases back from
        // 2500 ms and is gone by 3000, before the loop ends at 3200.
        if (t < coup)
        {
            return 0;
        }

        var aller = Adouci((t - coup) / 220f);
        // The recovery always starts at 2500 ms, whatever time the hit was.
        var recouvre = t > 2500 ? Adouci((t - 2500) / 500f) : 0;
        return pixels * aller * (1 - recouvre);
    }

    /// <summary>The dummy's position in each dedicated scene.</summary>
    private static float MannequinDe(string effet, long t, float player)
    {
        // Each scene places the dummy at its own distance from the player. Riposte also lunges it
        // 8 units toward the player between 1150 and 1320 ms before it is pushed.
        return effet switch
        {
            "kiai" => player + 36 + Recul(t, 760, 44),
            "onde" => player + 62 + Recul(t, 980, 34),
            "riposte" => player + 34
                         + (t is >= 1150 and < 1320
                             ? -8f * MathF.Sin((t - 1150) / 170f * MathF.PI)
                             : 0)
                         + Recul(t, 1320, 30),
            _ => player + 48 + Recul(t, 1120, 52),
        };
    }

    /// <summary>A flat ring on the ground, drawn additively about a point.</summary>
    private void SceneAnneau(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        float x,
        float y,
        float rayon,
        Color color,
        float alpha
    )
    {
        // A ring flattened to 45% of its width to look like it lies on the ground, drawn
        // additively. A zero radius or alpha draws nothing.
        if (rayon <= 0 || alpha <= 0)
        {
            return;
        }

        TechniqueArt.Additive(renderer, () =>
            TechniqueArt.Image(
                renderer,
                "lieu_anneau.png",
                new Rectangle(SX(x - rayon), SY(y - rayon * 0.45f), (int)MathF.Round(rayon * 2 * _zoom), (int)MathF.Round(rayon * .9f * _zoom)),
                A(color, alpha)
            )
        );
    }

    /// <summary>The dummy is stunned: three sparks circle its head.</summary>
    private void SceneSonne(Intersect.Client.Framework.Gwen.Renderer.Base renderer, float x, float floor, long now, float alpha)
    {
        // Three sparks, 120° apart, circling on an ellipse 9 by 3 units around the dummy's head.
        for (var ring = 0; ring < 3; ring++)
        {
            var phase = now / 140f + ring * MathF.PI * 2 / 3;
            SceneGlow(renderer, x + MathF.Cos(phase) * 9, floor - 46 + MathF.Sin(phase) * 3, 2.2f, TechniqueArt.Gold, alpha);
        }
    }

    /// <summary>The dedicated preview scenes.</summary>
    private void PreviewTechniqueCodee(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        string effet,
        long t,
        long now,
        float player,
        float mannequin,
        float floor,
        Color color
    )
    {
        // The dedicated scenes, by the code from EffetsParNom. Any code not named here plays the
        // explosion.
        switch (effet)
        {
            // Kiai: rings spread from the caster's feet and the dummy is stunned.
            case "kiai":
            {
                // Kiai: rings spread from 700 ms for 480 ms, then the dummy is stunned from 900 to
                // 1700 ms.
                DrawBody(renderer, "spell", FacingDown, 0, player, floor, A(TechniqueArt.White));
                var t0 = t - 700;
                if (t0 is >= 0 and < 480)
                {
                    var k = t0 / 480f;
                    SceneAnneau(renderer, player, floor, 8 + 56 * Adouci(k), TechniqueArt.Cyan, 0.95f * (1 - k));
                    SceneAnneau(renderer, player, floor, 4 + 40 * Adouci(k), TechniqueArt.White, 0.7f * (1 - k));
                    SceneGlow(renderer, player, floor - 16, 16 * (1 - k), TechniqueArt.Cyan, 0.8f * (1 - k));
                }

                if (t is >= 900 and < 1700)
                {
                    SceneSonne(renderer, mannequin, floor, now, 0.9f);
                }

                break;
            }

            // Shock wave: a flash at the fist, then a line racing along the
            // ground toward the dummy.
            case "onde":
            {
                DrawBody(renderer, null, FacingRight, 0, player, floor, A(TechniqueArt.White));
                // The fist flashes for 200 ms from 700 ms; the line on the ground reaches 76 units
                // within 300 ms and fades from 2000 to 2500.
                var t0 = t - 700;
                if (t0 is >= 0 and < 200)
                {
                    SceneGlow(renderer, player + 12, floor - 4, 9 * (1 - t0 / 200f) + 3, color, 0.9f);
                }

                if (t0 >= 0 && t < 2500)
                {
                    var horizon = 76 * Adouci(t0 / 300f);
                    var fade = t > 2000 ? 1 - (t - 2000) / 500f : 1;
                    SceneFill(renderer, player + 14, floor + 1, horizon, 2, A(TechniqueArt.Black, 0.75f * fade));
                    SceneFill(renderer, player + 14, floor, horizon, 1, A(color, 0.6f * fade));
                    if (t0 < 300)
                    {
                        SceneGlow(renderer, player + 14 + horizon, floor - 2, 7, color, 0.9f);
                    }
                }

                if (t is >= 1000 and < 1900)
                {
                    SceneSonne(renderer, mannequin, floor, now, 0.9f);
                }

                break;
            }

            // Riposte: a guard ring while the dummy closes in, then a golden
            // counter-strike.
            case "riposte":
            {
                DrawBody(renderer, null, FacingRight, 0, player, floor, A(TechniqueArt.White));
                // The guard ring pulses from 500 to 1500 ms, while the dummy closes in.
                if (t is >= 500 and < 1500)
                {
                    var pulse = 0.6f + 0.4f * MathF.Sin(now / 70f);
                    SceneAnneau(renderer, player, floor, 16, TechniqueArt.Cyan, 0.8f * pulse);
                    SceneGlow(renderer, player + 10, floor - 16, 12, TechniqueArt.Cyan, 0.45f * pulse);
                }

                // The counter-strike at 1320 ms matches the dummy's push in MannequinDe.
                var t2 = t - 1320;
                if (t2 is >= 0 and < 300)
                {
                    var k = t2 / 300f;
                    SceneGlow(renderer, player + 20, floor - 17, 20 * (0.5f + k), TechniqueArt.Gold, 0.95f * (1 - k));
                    SceneAnneau(renderer, player + 20, floor - 15, 6 + 22 * k, TechniqueArt.Gold, 0.8f * (1 - k));
                }

                break;
            }

            default:
            {
                // Explosion: a charge around the caster, then a burst of rings
                // and sparks, and the dummy is stunned.
                DrawBody(renderer, "spell", FacingDown, 0, player, floor, A(TechniqueArt.White));
                // The charge grows from 500 to 1120 ms, when the burst starts.
                if (t is >= 500 and < 1120)
                {
                    var k = (t - 500) / 620f;
                    SceneGlow(renderer, player, floor - 16, 6 + 16 * k, TechniqueArt.Ki, 0.5f + 0.4f * k);
                }

                var t3 = t - 1120;
                if (t3 is >= 0 and < 560)
                {
                    var k = t3 / 560f;
                    // The burst's radius eases from 10 to 80 over 560 ms.
                    var radius = 10 + 70 * Adouci(k);
                    SceneGlow(renderer, player, floor - 15, radius * 0.9f, TechniqueArt.Ki, 0.9f * (1 - k));
                    SceneAnneau(renderer, player, floor, radius, TechniqueArt.Ki, 1 - k);
                    SceneAnneau(renderer, player, floor, radius * .72f, TechniqueArt.Gold, 0.8f * (1 - k));
                    // Ten sparks on the flattened ring, rotated 0.3 rad from the x axis.
                    for (var spark = 0; spark < 10; spark++)
                    {
                        var angle = spark * MathF.PI * 2 / 10 + 0.3f;
                        SceneGlow(renderer, player + MathF.Cos(angle) * radius, floor + MathF.Sin(angle) * radius * .45f - 4,
                            5 * (1 - k) + 2, TechniqueArt.Ki, 0.9f * (1 - k));
                    }
                }

                // The dummy is stunned from 1300 to 2000 ms.
                if (t is >= 1300 and < 2000)
                {
                    SceneSonne(renderer, mannequin, floor, now, 0.9f);
                }

                break;
            }
        }
    }

    // ------------------------------------------------------- drag and drop

    private bool EnTransport => _porteSlot >= 0;

    /// <summary>
    /// Current time in ms, used by the drag code.
    /// </summary>
    private static long Maintenant => Timing.Global.MillisecondsUtc;

    /// <summary>
    /// Runs the base handler, then records a possible drag start. Only a left press outside the
    /// cinematic and while nothing is carried can start one.
    /// </summary>
    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        // The base handler runs first, whatever the press.
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        // Any earlier pending press is forgotten, so only this one can become a drag.
        _appuiSlot = -1;
        if (mouseButton != MouseButton.Left || _cinematic is not null || EnTransport)
        {
            return;
        }

        // A press on a card, or on the emblem, may become a drag.
        var local = CanvasPosToLocal(mousePosition);
        // The hit key under the press tells which card or emblem was pressed.
        var key = HitKeyAt(local);
        // A card key is "carte:" followed by the spell slot; the slot is parsed from character 6
        // on.
        if (key is not null && key.StartsWith("carte:", StringComparison.Ordinal) && int.TryParse(key.AsSpan(6), out var slot))
        {
            _appuiSlot = slot;
        }
        else if (key == "embleme")
        {
            // The emblem carries the currently selected technique.
            _appuiSlot = _slot;
        }

        // The press position is kept even when nothing draggable was pressed, for the distance
        // test in MajDuTransport.
        _appuiA = local;
    }

    /// <summary>
    /// Called each frame from Update: it drops on release, starts a carry once the press has moved
    /// far enough, and tracks the pointer while carrying.
    /// </summary>
    private void MajDuTransport()
    {
        var souris = LocalMouse();
        // The button is read directly, so a release anywhere ends the carry, even outside the
        // screen.
        if (!Globals.InputManager.IsMouseButtonDown(MouseButton.Left))
        {
            if (EnTransport)
            {
                Deposer(souris);
            }

            _appuiSlot = -1;
            return;
        }

        // The press becomes a drag once the pointer has moved far enough.
        if (_appuiSlot >= 0 && !EnTransport && Math.Abs(souris.X - _appuiA.X) + Math.Abs(souris.Y - _appuiA.Y) >= SeuilDuTransport)
        {
            // The press becomes a carry once the pointer has moved at least 6 pixels in x plus y.
            // Example: 4 across and 2 down is 6, enough.
            _porteSlot = _appuiSlot;
            _appuiSlot = -1;
            _porteDepuis = Maintenant;
            _retourSlot = -1;
            // The carried technique becomes the selection, so the right column and hotbar show it.
            SelectSlot(_porteSlot);
            Audio.AddGameSound("menu_hover.wav", false);
        }

        if (EnTransport)
        {
            // The pointer is stored for drawing and for finding the case under it.
            _porteSouris = souris;
        }
    }

    /// <summary>
    /// Ends a carry at the given point: binds the technique to the case under it, or starts the
    /// flight back to the card.
    /// </summary>
    private void Deposer(Point souris)
    {
        var slot = _porteSlot;
        _porteSlot = -1;
        _appuiSlot = -1;
        // _depotA is set even when nothing was carried, so a second call in the same release still
        // swallows the click.
        _depotA = Maintenant;
        if (slot < 0)
        {
            return;
        }

        // Only cases drawn in this frame count, through _casesVisibles.
        var target = CaseSous(souris);
        if (target >= 0)
        {
            // The drop binds the technique and starts the case's flash.
            Globals.Me?.AddToHotbar(target, 1, slot);
            _poseeCase = target;
            _poseeDepuis = Maintenant;
            Audio.AddGameSound("menu_click.wav", false);
            return;
        }

        // Dropped outside the bar: the emblem flies back to its card.
        _retourSlot = slot;
        // The return flight starts at the drop point.
        _retourDe = souris;
        // It ends at the card's emblem centre, 41 units from the card's left edge; with no card
        // recorded, it ends where it started.
        _retourVers = _cartesDessinees.TryGetValue(slot, out var card)
            ? new Point(card.X + _d.L(41), card.Y + card.Height / 2)
            : souris;
        _retourDepuis = Maintenant;
    }

    /// <summary>
    /// Clears the carry, the pending press and the return flight. A case's flash is left to finish.
    /// </summary>
    private void OublierLeTransport()
    {
        _porteSlot = -1;
        _appuiSlot = -1;
        _retourSlot = -1;
    }

    /// <summary>The hotbar case under the pointer, with a small margin, or -1.</summary>
    private int CaseSous(Point souris)
    {
        // The margin is 3 units, at least 2 pixels, and doubled vertically, so a drop just above
        // or below a case still counts.
        var margin = Math.Max(2, _d.L(3));
        for (var index = 0; index < _casesVisibles; index++)
        {
            var rect = _casesDessinees[index];
            // Example: a case at 100 to 134 with margin 3 takes x from 97 to 136 and y from 6
            // units above to 6 below.
            if (souris.X >= rect.X - margin && souris.X < rect.Right + margin
                && souris.Y >= rect.Y - margin * 2 && souris.Y < rect.Bottom + margin * 2)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>The caption while carrying: what a drop here would do.</summary>
    private string PhraseDuTransport(Guid[] contenus, int cible, Guid transporte, Func<int, string> toucheDe)
    {
        // Four captions: no case under the pointer, an empty case, a case already holding this
        // technique, and a case holding something else, which names it.
        if (cible < 0)
        {
            return Strings.Techniques.DragRelease.ToString();
        }

        var occupant = contenus[cible];
        if (occupant == Guid.Empty)
        {
            return Strings.Techniques.DragPlace.ToString(toucheDe(cible));
        }

        if (occupant == transporte)
        {
            return Strings.Techniques.DragAlready.ToString(toucheDe(cible));
        }

        // The occupant's name is looked up as a spell, then as an item, and is empty when it is
        // neither.
        var name = DatabaseObject<SpellDescriptor>.TryGet(occupant, out var spell)
            ? spell.Name
            : DatabaseObject<ItemDescriptor>.TryGet(occupant, out var item)
                ? item.Name
                : string.Empty;
        return Strings.Techniques.DragReplace.ToString(name, toucheDe(cible));
    }

    /// <summary>
    /// The descriptor of a spell in the book, or null for a bad slot, an empty slot or a missing
    /// descriptor.
    /// </summary>
    private static SpellDescriptor? SortDuLivre(int slot)
    {
        var spells = Globals.Me?.Spells;
        if (spells is null || slot < 0 || slot >= spells.Length)
        {
            return null;
        }

        var spell = spells[slot];
        if (spell is null || spell.Id == Guid.Empty)
        {
            return null;
        }

        return DatabaseObject<SpellDescriptor>.TryGet(spell.Id, out var descriptor) ? descriptor : null;
    }

    /// <summary>
    /// Draws the carried emblem under the pointer, or the returning emblem on its way back to its
    /// card.
    /// </summary>
    private void DrawTransport(Intersect.Client.Framework.Gwen.Renderer.Base renderer, long now)
    {
        // The carried emblem follows the pointer, growing in as it is picked up.
        if (EnTransport && SortDuLivre(_porteSlot) is { } carried)
        {
            // The emblem grows in over 120 ms from the start of the carry.
            var appear = Math.Clamp((now - _porteDepuis) / (float)ApparitionMs, 0f, 1f);
            // Scale eases from 0.85 to 1, and shrinks by 10% more over a case.
            var scale = 0.85f + 0.15f * (1 - (1 - appear) * (1 - appear));
            var overCase = CaseSous(_porteSouris) >= 0;
            DessinerEnMain(renderer, carried, _porteSouris, overCase ? scale * 0.9f : scale, 1f, true);
            return;
        }

        // A return whose spell has left the book is cancelled.
        if (_retourSlot < 0 || SortDuLivre(_retourSlot) is not { } returning)
        {
            _retourSlot = -1;
            return;
        }

        // A rejected drop flies back to its card, shrinking and fading.
        var progress = Math.Clamp((now - _retourDepuis) / (float)RetourMs, 0f, 1f);
        // The flight ends after 200 ms and stops being drawn.
        if (progress >= 1f)
        {
            _retourSlot = -1;
            return;
        }

        // The flight eases out: example, at half time it has covered 75% of the way.
        var eased = 1 - (1 - progress) * (1 - progress);
        var position = new Point(
            (int)MathF.Round(_retourDe.X + (_retourVers.X - _retourDe.X) * eased),
            (int)MathF.Round(_retourDe.Y + (_retourVers.Y - _retourDe.Y) * eased)
        );
        // The returning emblem shrinks to 70% and fades as it flies, without its name tag.
        DessinerEnMain(renderer, returning, position, 1 - 0.3f * eased, 1 - progress, false);
    }

    /// <summary>
    /// Draws a technique's emblem centred on a point, with a shadow, a glow, and optionally its
    /// name on a tag underneath.
    /// </summary>
    private void DessinerEnMain(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        SpellDescriptor sort,
        Point centre,
        float echelle,
        float opacite,
        bool avecNom
    )
    {
        var family = SpellMastery.FamilyOf(sort);
        var color = TechniqueArt.FamilyColor(family);
        // The emblem is 76 units scaled, at least 24 pixels.
        var side = Math.Max(24, (int)MathF.Round(_d.L(76) * echelle));
        var emblem = new Rectangle(centre.X - side / 2, centre.Y - side / 2, side, side);

        // The shadow is offset down and right and drawn normally; the family glow is additive.
        TechniqueArt.Glow(renderer, centre.X + _d.L(6), centre.Y + _d.L(12), side * 0.62f, A(TechniqueArt.Black, 0.55f * opacite), additive: false);
        TechniqueArt.Glow(renderer, centre.X, centre.Y, side * 0.85f, A(color, 0.45f * opacite), additive: true);
        // The carried emblem's colour takes the opacity, so the whole emblem fades with it.
        DrawHexEmblem(renderer, emblem, GameContentManager.Current.GetTexture(TextureType.Spell, sort.Icon), TechniqueArt.Glyph(family), A(color, opacite), 0.6086956f);

        if (!avecNom)
        {
            return;
        }

        // The technique's name on a tag under the emblem.
        var name = sort.Name.ToUpperInvariant();
        var letters = _d.Em(0.08f, 13);
        var tagWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, this.Pt(13), name, letters) + _d.L(20);
        var tag = new Rectangle(centre.X - tagWidth / 2, emblem.Bottom + _d.L(4), tagWidth, _d.L(24));
        TechniqueArt.Patch(renderer, "tech_biais4.png", tag, A(new Color(235, 10, 14, 24), opacite), 5);
        TechniqueArt.Outline(renderer, tag, A(color, 0.7f * opacite), 1);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, this.Pt(13), name, tag.X + _d.L(10), tag.Y + tag.Height / 2, letters, A(TechniqueArt.Text, opacite));
    }

    /// <summary>
    /// Draws the drop cues on a hotbar case while carrying, and the flash on a case that just
    /// received a technique.
    /// </summary>
    private void DessinerCibleDeLaBarre(
        Intersect.Client.Framework.Gwen.Renderer.Base renderer,
        Rectangle rect,
        int index,
        int cible,
        Color couleur,
        long now
    )
    {
        if (EnTransport)
        {
            // Cases that could take the drop pulse on a 900 ms cycle.
            var pulse = 0.5f - 0.5f * MathF.Cos(now / 900f * MathF.PI * 2);
            if (index == cible)
            {
                // The targeted case shows the carried technique's icon.
                TechniqueArt.GlowRect(
                    renderer,
                    new Rectangle(rect.X - _d.L(14), rect.Y - _d.L(14), rect.Width + _d.L(28), rect.Height + _d.L(28)),
                    A(couleur, 0.65f), additive: true, texture: "tech_lueur.png"
                );
                // The target case is filled with a mix of the family colour and the case
                // background, with a thick outline and the carried icon.
                TechniqueArt.Fill(renderer, rect, A(TechniqueArt.Mix(couleur, BarBack, 0.28f)));
                TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Mix(couleur, TechniqueArt.White, 0.8f)), Math.Max(2, _d.L(2)));
                if (SortDuLivre(_porteSlot) is { } carried
                    && GameContentManager.Current.GetTexture(TextureType.Spell, carried.Icon) is { } icon)
                {
                    var iconSize = _d.L(26);
                    GalvoriaHud.Draw(renderer, icon,
                        rect.X + (rect.Width - iconSize) / 2, rect.Y + (rect.Height - iconSize) / 2, iconSize, iconSize,
                        A(TechniqueArt.White, 0.85f), 0f, 0f, 1f, 1f);
                }
            }
            else
            {
                // Every other case pulses to show it can take the drop.
                TechniqueArt.Outline(renderer, rect, A(couleur, 0.35f + 0.35f * pulse), 1);
            }
        }

        // The case just filled flashes outward.
        if (index == _poseeCase)
        {
            // The flash spreads from 4 to 22 units and fades over 520 ms.
            var progress = Math.Clamp((now - _poseeDepuis) / (float)PoseeMs, 0f, 1f);
            if (progress >= 1f)
            {
                // The flash state ends when its case is drawn after the time is up. If the hotbar
                // panel is not drawn, the case index stays set.
                _poseeCase = -1;
                return;
            }

            var spread = _d.L(4 + 18 * progress);
            TechniqueArt.GlowRect(
                renderer,
                new Rectangle(rect.X - spread, rect.Y - spread, rect.Width + spread * 2, rect.Height + spread * 2),
                A(couleur, 0.7f * (1 - progress)), additive: true, texture: "tech_lueur.png"
            );
            TechniqueArt.Outline(renderer, rect, A(TechniqueArt.Mix(TechniqueArt.White, couleur, 1 - progress), 1 - progress), Math.Max(2, _d.L(2)));
        }
    }

    // ------------------------------------------------------------- palette

    private static readonly Color HexCore = new(255, 8, 11, 19);
    private static readonly Color HexTint = new(255, 22, 28, 44);
    /// <summary>
    /// CardLeft colours the gradient layer of an unselected card and CardRight its base layer.
    /// </summary>
    private static readonly Color CardLeft = new(235, 20, 27, 42);
    private static readonly Color CardRight = new(217, 12, 17, 28);
    private static readonly Color PipBack = new(255, 8, 12, 21);
    private static readonly Color BarBack = new(255, 7, 10, 18);
    private static readonly Color TableText = new(255, 201, 209, 226);
    private static readonly Color RuleText = new(255, 216, 200, 154);
    private static readonly Color Strength = new(255, 255, 154, 122);
    private static readonly Color KeyBack = new(255, 17, 24, 39);
    private static readonly Color RoleText = new(255, 195, 203, 220);
    private static readonly Color LineageOff = new(255, 29, 38, 64);
    private static readonly Color NodeOff = new(255, 17, 24, 39);
    private static readonly Color NodeEdge = new(255, 43, 53, 80);
    private static readonly Color NodeRoman = new(255, 74, 85, 112);

    /// <summary>The key bound to a hotbar case, or its number when unbound.</summary>
    internal static string IndexEnTouche(int index) =>
        DropdownPanel.KeyOf(Control.Hotkey1 + index) ?? ((index + 1) % 10).ToString();

    /// <summary>
    /// The state of one evolution cinematic. StartEvolution fills the fixed fields, and
    /// UpdateCinematic sets ConfirmedAt when the answer arrives.
    /// </summary>
    private sealed class Cinematic
    {
        public required int Slot { get; init; }

        public required SpellDescriptor From { get; init; }

        public required SpellDescriptor To { get; init; }

        public required TechniqueFamily Family { get; init; }

        public required long RequestedAt { get; init; }

        /// <summary>
        /// 0 while waiting for the server; then the time of the confirmation, which the timeline
        /// and ClickCinematic measure from.
        /// </summary>
        public long ConfirmedAt { get; set; }

        /// <summary>
        /// At most three rows that differ between rank 5 of the old stage and rank 1 of the new
        /// one. Hits and Entry are left out.
        /// </summary>
        public required List<(Row row, double before, double after)> Gains { get; init; }

        /// <summary>
        /// Spark directions, final distances and sizes, fixed when the cinematic starts so they do
        /// not change between frames.
        /// </summary>
        public required (float angle, float radius, float size)[] Sparks { get; init; }
    }

    /// <summary>
    /// The rows of the gains table and the cinematic. RowsFor sets the printed order, and Sense,
    /// RowName and ValueOf switch on these values.
    /// </summary>
    private enum Row
    {
        Damage,
        Base,
        Hits,
        Ki,
        Entry,
        Cast,
        Cooldown,
        Duration,
        Leak,
    }
}

/*
 * Draws a teaching-tree screen with one column per master and a detail sheet for the selected
 * node. The player edits a local draft that starts from the values stored on Globals.Me. Reset
 * copies the stored main, secondary and positive ranks into the draft. Add, Remove and Choose
 * change only the draft, and only after WhyNotAdd, WhyNotRemove or the admin checks allow it;
 * Validate then sends the whole draft at once and sets _waiting. While the screen is shown, Update
 * reloads the draft when the player's TeachingsVersion changes and, if a send was pending,
 * compares the stored values with the _sent snapshot to show an accepted or refused toast.
 * DrawScreen rebuilds the hit zones and _nodeRects every frame, so left and right clicks act on
 * what was last drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Renderer;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Events;
using Intersect.GameObjects;
using Color = Intersect.Color;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;

namespace Intersect.Client.Interface.Game.Enseignements;

// L'arbre d'enseignement : une colonne par maître du savoir et une fiche pour le don
// choisi.
//
// Le modèle de départ est propre à l'écran : on part toujours de ce qui est
// ENREGISTRÉ sur le serveur. On choisit son maître principal puis on coche les rangs ;
// le serveur confirme et enregistre tout en une fois.
internal sealed class EnseignementsScreen : CharteScreen
{
    // --- Mise en page ------------------------------------------------------------------

    private const float ColumnsLeft = 36f;
    /// <summary>
    /// Column x is ColumnsLeft + index * (ColumnWidth + ColumnGap); for example, index 2 starts at
    /// 36 + 2 * 298 = 632 in layout units.
    /// </summary>
    private const float ColumnWidth = 290f;
    private const float ColumnGap = 8f;
    private const float BodyTop = 96f;
    private const float BodyHeight = 768f;
    private const float TreeTop = 250f;
    /// <summary>
    /// Vertical step between tiers: the row for tier t starts at TreeTop + t * RowPitch, so tier 5
    /// starts at 250 + 510 = 760. The rail in DrawTree uses the same step from its own top of 276.
    /// </summary>
    private const float RowPitch = 102f;
    private const float PanelLeft = 1236f;
    private const float PanelWidth = 328f;

    // Plafond de la lignée secondaire, et repère de la jauge de pouvoir.
    private const double PowerCap = 15d;

    // Rang enregistré côté serveur.
    private static int ServerRank(string id) => Teachings.Rank(Globals.Me?.TeachingRanks, id);

    // Poids de chaque palier dans le pouvoir ajouté.
    private static readonly double[] PowerWeights = [0.8, 0.8, 1.0, 1.0, 1.2, 2.4];

    // Statut de lignée : maître principal, secondaire, ou fermée.
    private enum Status
    {
        /// <summary>
        /// StatusOf derives these values from the draft fields _main and _secondary, not from the
        /// stored values, so a master picked in the draft counts as Main before validation.
        /// </summary>
        Main,
        Secondary,
        Closed,
    }

    protected override string DetailsKey => "EnseignementsDetails";

    // L'état envoyé au serveur, comparé à sa réponse.
    private (TeachingMaster main, TeachingMaster secondary, Dictionary<string, int> ranks)? _sent;

    /// <summary>
    /// _main, _secondary and _ranks form the draft: Reset overwrites them from Globals.Me, and they
    /// change otherwise only through Choose, Add and Remove.
    /// </summary>
    private TeachingMaster _main;
    private TeachingMaster _secondary;
    /// <summary>
    /// Holds only positive ranks, because Reset filters out zero entries and Remove deletes a key
    /// when it would reach zero. This lets Changed compare its Count directly with the stored
    /// positive count.
    /// </summary>
    private Dictionary<string, int> _ranks = new();
    /// <summary>
    /// Last TeachingsVersion copied into the draft. Update reloads only when the player's version
    /// differs from it, and Reset, which Show also runs, refreshes it.
    /// </summary>
    private int _seenVersion = -1;

    /// <summary>
    /// True from Validate until the next version change. While it is set, Add, Remove, Choose,
    /// Validate and the cancel action return without effect, and the sheet draws its buttons as
    /// unavailable.
    /// </summary>
    private bool _waiting;

    /// <summary>
    /// Id of the node shown in the sheet. Reset moves it to the main master's first node when it
    /// belongs to another master.
    /// </summary>
    private string _selected = "peau";
    /// <summary>
    /// Toast text and its expiry time in Timing.Global.MillisecondsUtc milliseconds; Say sets both,
    /// and DrawScreen shows the text while now is below _toastUntil.
    /// </summary>
    private string _toast;
    private long _toastUntil;

    // Les zones des nœuds dessinés, pour le clic droit.
    private readonly List<(Rectangle Rect, string Id)> _nodeRects = [];

    /// <summary>
    /// Set on mouse down so the following click is still handled as a right click when the click
    /// event itself reports another button.
    /// </summary>
    private bool _rightButton;

    public EnseignementsScreen(Canvas gameCanvas) : base(gameCanvas, "EnseignementsScreen")
    {
        // Registered once for the screen's lifetime; IsBlockingInput below makes it block input
        // only while the screen is not hidden.
        Interface.InputBlockingComponents.Add(this);
    }

    public override bool IsBlockingInput => !IsHidden;

    public override void Show()
    {
        // Reset runs before base.Show, so opening the screen discards any unsent draft and shows
        // the stored state.
        Reset();
        base.Show();
    }

    public void Toggle()
    {
        if (IsVisible())
        {
            Hide();
        }
        else
        {
            Show();
        }
    }

    public void Update()
    {
        if (IsHidden)
        {
            return;
        }

        FitCanvas();

        var me = Globals.Me;
        // Without a player, or while the version is unchanged, nothing reloads; the version
        // comparison is the only reload trigger here.
        if (me == null || me.TeachingsVersion == _seenVersion)
        {
            return;
        }

        // Réponse du serveur : on compare avec ce qui a été envoyé.
        var pending = _waiting ? _sent : null;
        Reset();
        if (pending is { } sent)
        {
            // Accepted only if both masters match, every sent rank matches its stored rank, and
            // the stored positive-rank count equals the sent count. Example: sent {a:2} with
            // stored {a:2, b:1} gives counts 2 and 1, so the change is refused.
            var accepted =
                me.TeachingMain == sent.main &&
                me.TeachingSecondary == sent.secondary &&
                me.TeachingRanks.Count(pair => pair.Value > 0) == sent.ranks.Count &&
                sent.ranks.All(pair => Teachings.Rank(me.TeachingRanks, pair.Key) == pair.Value);
            Say(accepted ? Strings.TeachingsScreen.Validated : Strings.TeachingsScreen.RefusedByServer);
        }
    }

    private void Reset()
    {
        _waiting = false;
        var me = Globals.Me;
        if (me == null)
        {
            return;
        }

        // Recording the version here stops Update from reloading again until the player's data
        // changes once more.
        _seenVersion = me.TeachingsVersion;
        _main = me.TeachingMain;
        _secondary = me.TeachingSecondary;
        // Zero ranks are dropped so the draft keeps its positive-only rule.
        _ranks = me.TeachingRanks.Where(pair => pair.Value > 0).ToDictionary(pair => pair.Key, pair => pair.Value);

        // Keeps the sheet on the main master's tree. If the selected id is unknown (Find returns
        // null) or belongs to another master, the selection moves to the main master's first node
        // in Teachings.All. With no main, the selection stays as it is.
        if (_main != TeachingMaster.None && Teachings.Find(_selected)?.Master != _main)
        {
            _selected = Teachings.All.First(node => node.Master == _main).Id;
        }
    }

    /// <summary>
    /// The fallbacks (level 0, master None) let these properties be read when there is no player.
    /// </summary>
    private static int Level => Globals.Me?.Level ?? 0;
    private static TeachingMaster ServerMain => Globals.Me?.TeachingMain ?? TeachingMaster.None;
    private static TeachingMaster ServerSecondary => Globals.Me?.TeachingSecondary ?? TeachingMaster.None;

    // Le brouillon par rapport au serveur, à la fois sur les dons et sur les lignées.
    private int Total => Teachings.PointsAt(Level);
    private int Spent => Teachings.Spent(_ranks);

    /// <summary>
    /// True when the draft differs from the stored values in either master or in any rank. The
    /// count check catches stored ranks missing from the draft, and the per-key check catches ranks
    /// that were added or changed.
    /// </summary>
    private bool Changed =>
        _main != ServerMain ||
        _secondary != ServerSecondary ||
        _ranks.Count(pair => pair.Value > 0) != (Globals.Me?.TeachingRanks.Count(pair => pair.Value > 0) ?? 0) ||
        _ranks.Any(pair => ServerRank(pair.Key) != pair.Value);

    /// <summary>
    /// Main is checked before Secondary. A master equal to neither draft field is Closed, so with
    /// both fields None every master other than None is Closed.
    /// </summary>
    private Status StatusOf(TeachingMaster master)
    {
        if (master == _main)
        {
            return Status.Main;
        }

        return master == _secondary ? Status.Secondary : Status.Closed;
    }

    private static bool IsAdmin => Globals.Me?.AccessLevel == Access.Admin;

    // Seul un administrateur choisit les maîtres depuis cet écran.
    private bool CanChooseMain(TeachingMaster master)
    {
        // The result depends only on admin access, an empty draft main and level 20 or more, so it
        // is the same for every column the screen asks about.
        return IsAdmin && _main == TeachingMaster.None && Level >= 20;
    }

    private bool CanChooseSecondary(TeachingMaster master)
    {
        // Needs a main already in the draft, a different master, no secondary in either the draft
        // or the stored values, and level 40. The ServerSecondary check keeps a stored secondary
        // from being replaced from this screen.
        return
            IsAdmin &&
            _main != TeachingMaster.None &&
            master != _main &&
            _secondary == TeachingMaster.None &&
            ServerSecondary == TeachingMaster.None &&
            Level >= 40;
    }

    private TeachingTrialInfo NextTrial(TeachingMaster master)
    {
        // Passes whether the draft already has a main, so the trial looked up for a column changes
        // once a main is set.
        return TeachingTrials.ForOath(master, _main != TeachingMaster.None);
    }

    private bool PassedNextTrial(TeachingMaster master)
    {
        // False when there is no player.
        return Globals.Me?.HasPassedTrial(NextTrial(master)) ?? false;
    }

    private string ClosedLabel(TeachingMaster master)
    {
        // Chip text for a closed column, checked in order: no main below level 20 shows the
        // level-20 chip, otherwise the trial state. With a main and a secondary the column is
        // simply closed. With a main only, below level 40 shows the level-40 chip, otherwise the
        // trial state. Example: main set, no secondary, level 35 gives the level-40 chip.
        if (_main == TeachingMaster.None)
        {
            if (Level < 20)
            {
                return Strings.TeachingsScreen.ChipLevel.ToString(20);
            }

            return PassedNextTrial(master) ? Strings.TeachingsScreen.ChipTrialPassed : Strings.TeachingsScreen.ChipTrialToTry;
        }

        if (_secondary != TeachingMaster.None)
        {
            return Strings.TeachingsScreen.ChipClosed;
        }

        if (Level < 40)
        {
            return Strings.TeachingsScreen.ChipSecondaryLevel.ToString(40);
        }

        return PassedNextTrial(master) ? Strings.TeachingsScreen.ChipTrialPassed : Strings.TeachingsScreen.ChipTrialToTry;
    }

    // Pourquoi on ne peut pas ajouter ce rang : la raison s'écrit au lieu du silence.
    private string WhyNotAdd(TeachingNode node)
    {
        // Returns the first reason that blocks adding a rank, or null when adding is allowed; Add,
        // DrawNode and DrawSheet treat null as the only allowed signal. The order is: closed
        // lineage, max rank, secondary above tier 1, secondary point cap, tier threshold, free
        // points. The master text is used only to word the messages.
        var master = TeachingTexts.Of(node.Master);
        var status = StatusOf(node.Master);
        if (status == Status.Closed)
        {
            // For a closed lineage the message follows the same level-20 / level-40 / trial order
            // as ClosedLabel.
            if (_main == TeachingMaster.None)
            {
                return Level < 20
                    ? Strings.TeachingsScreen.WhyMastersLevel.ToString(20)
                    : Strings.TeachingsScreen.WhyPassTrial;
            }

            if (_secondary == TeachingMaster.None)
            {
                return Level < 40 ? Strings.TeachingsScreen.WhySecondaryLevel.ToString(40) : Strings.TeachingsScreen.WhySecondaryTrial.ToString(40, master.Name);
            }

            return Strings.TeachingsScreen.WhyPathClosed;
        }

        var rank = Teachings.Rank(_ranks, node.Id);
        if (rank >= node.MaxRank)
        {
            return Strings.TeachingsScreen.WhyMaxRank;
        }

        // A secondary lineage may use tiers 0 and 1 only; DrawTree, DrawNode and DrawSheet compute
        // their open flag with the same rule.
        if (status == Status.Secondary && node.Tier > 1)
        {
            return Strings.TeachingsScreen.WhyMainOnly;
        }

        // Points already spent in this master plus the node's cost must stay within 15. Example:
        // 14 spent plus a cost of 1 gives 15, which is allowed; a cost of 2 gives 16, which is
        // refused.
        if (status == Status.Secondary && Teachings.SpentIn(_ranks, node.Master) + node.Cost > PowerCap)
        {
            return Strings.TeachingsScreen.WhySecondaryCap.ToString((int)PowerCap);
        }

        // TierRequirement is indexed by tier (0 to 5) and is compared with the points SpentIn
        // reports for this master at the node's tier.
        var need = Teachings.TierRequirement[node.Tier];
        var spentInMaster = Teachings.SpentIn(_ranks, node.Master, node.Tier);
        if (spentInMaster < need)
        {
            // Tier 5 has its own message; other tiers are worded as tier + 1, so tier 2 reads as
            // 3. Example: need 10 with 7 spent gives the locked message with 10, the master's name
            // and 7.
            return node.Tier == 5
                ? Strings.TeachingsScreen.WhyUltimateLocked.ToString(need, master.Name, spentInMaster)
                : Strings.TeachingsScreen.WhyTierLocked.ToString(node.Tier + 1, need, master.Name, spentInMaster);
        }

        // Free points across all masters. A cost of 1 or less gets the plain "no points" message;
        // a higher cost shows cost and remainder, so a cost of 3 with 2 left shows 3 and 2.
        var left = Total - Spent;
        if (left < node.Cost)
        {
            return node.Cost <= 1 ? Strings.TeachingsScreen.WhyNoPoints : Strings.TeachingsScreen.WhyUltimateCost.ToString(node.Cost, left);
        }

        return null;
    }

    // Pourquoi on ne peut pas retirer ce rang : pareillement, un mot à la place du silence.
    private string WhyNotRemove(TeachingNode node)
    {
        // Returns the first reason that blocks removing a rank, or null; Remove and the sheet's
        // remove button rely on the null.
        var rank = Teachings.Rank(_ranks, node.Id);
        if (rank == 0)
        {
            return Strings.TeachingsScreen.WhyNothingToRemove;
        }

        // Ranks up to the stored rank are locked, so only draft ranks above ServerRank can go.
        // Example: stored 2 and draft 3 allows one removal; at draft 2 the removal is refused.
        if (rank <= ServerRank(node.Id))
        {
            return Strings.TeachingsScreen.WhyValidatedRank;
        }

        // Retirer un rang ne doit pas décrocher un palier supérieur qui tient encore.
        for (var tier = node.Tier + 1; tier <= 5; tier++)
        {
            // Only higher tiers of the same master that still hold a ranked node are checked. For
            // each one, the points SpentIn reports for that tier minus this node's cost must still
            // meet its requirement, otherwise removal is refused.
            if (!Teachings.All.Any(other => other.Master == node.Master && other.Tier == tier && Teachings.Rank(_ranks, other.Id) > 0))
            {
                continue;
            }

            if (Teachings.SpentIn(_ranks, node.Master, tier) - node.Cost < Teachings.TierRequirement[tier])
            {
                return Strings.TeachingsScreen.WhyUpperTiers;
            }
        }

        return null;
    }

    private void Add(string id)
    {
        // Selecting first means a click also moves the sheet to the node when the add is refused
        // or a send is pending.
        _selected = id;
        if (_waiting || Teachings.Find(id) is not { } node)
        {
            return;
        }

        if (WhyNotAdd(node) is { } reason)
        {
            Say(reason);
            return;
        }

        // Rank gives the current draft rank (0 when the key is absent), so the first add stores 1.
        _ranks[id] = Teachings.Rank(_ranks, id) + 1;
    }

    private void Remove(string id)
    {
        // As in Add, the selection moves before any check, so a right click on a node selects it
        // even when nothing is removed.
        _selected = id;
        if (_waiting || Teachings.Find(id) is not { } node)
        {
            return;
        }

        if (WhyNotRemove(node) is { } reason)
        {
            Say(reason);
            return;
        }

        // When the rank would reach zero, the key is removed rather than stored as 0, which keeps
        // the positive-only rule.
        var next = Teachings.Rank(_ranks, id) - 1;
        if (next <= 0)
        {
            _ranks.Remove(id);
        }
        else
        {
            _ranks[id] = next;
        }
    }

    // Choix du maître principal ou secondaire, réservé aux administrateurs.
    private void Choose(TeachingMaster master)
    {
        // Choosing a main takes priority, and one click sets at most one master. After either
        // choice the sheet jumps to that master's first node and a toast names the master.
        if (_waiting)
        {
            return;
        }

        if (CanChooseMain(master))
        {
            _main = master;
            _selected = Teachings.All.First(node => node.Master == master).Id;
            Say(Strings.TeachingsScreen.ChosenMain.ToString(TeachingTexts.Of(master).Name));
            return;
        }

        if (CanChooseSecondary(master))
        {
            _secondary = master;
            _selected = Teachings.All.First(node => node.Master == master).Id;
            Say(Strings.TeachingsScreen.ChosenSecondary.ToString(TeachingTexts.Of(master).Name));
        }
    }

    // Validation : les lignées et les rangs envoyés d'un coup au serveur, qui confirme ou refuse.
    private void Validate()
    {
        // Does nothing while a send is pending or when the draft equals the stored values.
        if (_waiting || !Changed)
        {
            return;
        }

        _waiting = true;
        // Both dictionaries are copies made with the copy constructor, so _sent and the packet do
        // not share _ranks with the draft.
        _sent = (_main, _secondary, new Dictionary<string, int>(_ranks));
        PacketSender.SendSaveTeachings((int)_main, (int)_secondary, new Dictionary<string, int>(_ranks));
    }

    private void Say(string text)
    {
        _toast = text;
        // The toast lasts 2800 ms from now.
        _toastUntil = Timing.Global.MillisecondsUtc + 2800;
    }

    // Le pouvoir ajouté par le brouillon : poids du palier × part du rang atteint, hors
    // lignées fermées.
    private double Power()
    {
        // Each draft rank in a non-closed lineage adds PowerWeights[tier] * rank / MaxRank, with
        // one weight for each tier from 0 to 5; unknown ids are skipped. Example: a tier-2 node at
        // rank 2 of 3 adds 1.0 * 2 / 3 ≈ 0.67, and a tier-5 node at rank 1 of 1 adds 2.4.
        var added = 0d;
        foreach (var (id, rank) in _ranks)
        {
            if (Teachings.Find(id) is not { } node)
            {
                continue;
            }

            if (StatusOf(node.Master) != Status.Closed)
            {
                added += PowerWeights[node.Tier] * rank / node.MaxRank;
            }
        }

        return added;
    }

    // --- Le dessin --------------------------------------------------------------------

    protected override void DrawScreen(Base renderer, long now)
    {
        // Drawing needs a player; without one the frame is left empty and no hit zones are added.
        var me = Globals.Me;
        if (me == null)
        {
            return;
        }

        // The backdrop uses the main master's color, or Ki when no main is chosen.
        var accent = _main != TeachingMaster.None ? TeachingTexts.Of(_main).Color : TechniqueArt.Ki;
        DrawBackdrop(renderer, accent);
        AddHit(new Rectangle(0, 0, Width, Height), "fond", () => { });

        // The points-to-place gauge is gold while points remain and soft when none are left.
        var toPlace = Total - Spent;
        DrawTopBar(
            renderer,
            Strings.TeachingsScreen.Title,
            Strings.TeachingsScreen.Subtitle.ToString(me.Name, me.Level),
        [
            new Gauge(Strings.TeachingsScreen.GaugeToPlace, $"{toPlace}", toPlace > 0 ? TechniqueArt.Gold : TechniqueArt.Soft),
            new Gauge(Strings.TeachingsScreen.GaugePlaced, $"{Spent} / {Total}", TechniqueArt.Text),
        ]);

        // Cleared every frame so a right click only finds nodes drawn in the latest frame.
        _nodeRects.Clear();
        string selectedId = null;
        for (var index = 0; index < TeachingTexts.Masters.Length; index++)
        {
            var selection = DrawColumn(renderer, TeachingTexts.Masters[index], ColumnsLeft + index * (ColumnWidth + ColumnGap));
            // ??= keeps the first non-null result; a column returns null unless the selected node
            // is in its tree.
            selectedId ??= selection;
        }

        // Falls back to _selected and then to the first node in Teachings.All, so the sheet always
        // has a node to draw.
        DrawSheet(renderer, Teachings.Find(selectedId ?? _selected) ?? Teachings.All[0]);

        if (_toast != null && now < _toastUntil)
        {
            // Toast width is the measured text width plus 40, and the box is centered on x = 628.
            var toastWidth = TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(14), _toast).X + _d.L(40);
            var toast = new Rectangle(_d.X(628) - toastWidth / 2, _d.Y(806), toastWidth, _d.L(38));
            TechniqueArt.Fill(renderer, toast, A(new Color(245, 12, 17, 28)));
            TechniqueArt.Outline(renderer, toast, A(TechniqueArt.Line2), 1);
            TechniqueArt.Fill(renderer, new Rectangle(toast.X, toast.Y, _d.L(3), toast.Height), A(TechniqueArt.Gold));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(14), _toast, toast.X + toast.Width / 2, toast.Y + toast.Height / 2, A(TechniqueArt.Text));
        }
    }

    // Une colonne : l'entête du maître, puis le choix, l'épreuve ou la jauge, puis l'arbre.
    // L'arbre dit l'état de sa lignée : principale, secondaire (15 points) ou fermée.
    private string DrawColumn(Base renderer, TeachingTexts.MasterText master, float x)
    {
        // Draws the column panel, the status chip and header, then one of three blocks: the admin
        // choice button, the trial lines, or the spent-points gauge. It returns what DrawTree
        // reports as selected.
        var status = StatusOf(master.Master);
        var color = master.Color;
        var closed = status == Status.Closed;

        var panel = _d.R(x, BodyTop, ColumnWidth, BodyHeight);
        Panel(renderer, panel);

        // Only open lineages get the color wash at the top of the column.
        if (!closed)
        {
            TechniqueArt.FillVertical(renderer, _d.R(x + 2, BodyTop + 2, ColumnWidth - 4, 220), A(color, 0.10f), A(color, 0));
        }

        // L'entête de colonne : la pastille de statut, le rôle, le nom et la mission.
        var cx = x + ColumnWidth / 2;
        // Closed columns pass 0.45 as the dimming factor for their header and tree.
        var dim = closed ? 0.45f : 1;
        var chipText = status switch
        {
            Status.Main => Strings.TeachingsScreen.ChipMain.ToString(),
            Status.Secondary => Strings.TeachingsScreen.ChipSecondary.ToString(15),
            _ => ClosedLabel(master.Master),
        };
        var upper = chipText.ToUpperInvariant();
        // Chip width is the spaced, upper-cased text width plus 20, and the chip is centered on
        // the column.
        var chipWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), upper, _d.Em(0.12f, 12)) + _d.L(20);
        var chip = new Rectangle(_d.X(cx) - chipWidth / 2, _d.Y(110), chipWidth, _d.L(22));
        TechniqueArt.Patch(
            renderer,
            "tech_biais5.png",
            chip,
            A(status == Status.Main ? TechniqueArt.Gold : status == Status.Secondary ? TechniqueArt.Mix(color, new Color(255, 23, 33, 54), 0.35f) : new Color(255, 21, 28, 43)),
            6);
        TechniqueArt.SpacedCenter(
            renderer,
            TechniqueArt.Label,
            Pt(12),
            upper,
            chip.X + chip.Width / 2,
            chip.Y + chip.Height / 2,
            _d.Em(0.12f, 12),
            A(status == Status.Main ? Housing.HouseArt.Dark : TechniqueArt.Text));

        var role = master.Role.ToUpperInvariant();
        var roleWidth = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(27), role);
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            Pt(27),
            role,
            _d.X(cx) - roleWidth.X / 2,
            _d.Y(140),
            TechniqueArt.Stops.Solid(TechniqueArt.Mix(color, TechniqueArt.White, 0.85f)),
            _fade * dim);
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), master.Name.ToUpperInvariant(), _d.X(cx), _d.Y(184), _d.Em(0.16f, 12), A(TechniqueArt.Text, dim));
        TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(12.5f), master.Mission, _d.X(cx), _d.Y(203), A(TechniqueArt.Soft, dim));

        // Sous l'entête, pour une lignée fermée : le bouton de choix (administrateur) ou
        // l'épreuve à passer ; pour une lignée ouverte : la jauge des points dépensés.
        var adminMain = closed && CanChooseMain(master.Master);
        var adminSecondary = closed && CanChooseSecondary(master.Master);
        if (adminMain || adminSecondary)
        {
            var button = _d.R(x + 26, 218, ColumnWidth - 52, 34);
            Intersect.Client.Interface.Game.Housing.HouseArt.Hollow(
                renderer,
                _d,
                button,
                adminMain ? Strings.TeachingsScreen.ChooseMain : Strings.TeachingsScreen.ChooseSecondary,
                IsHot($"choix-{master.Master}"),
                _fade,
                color);
            // The hit tag contains the master, so each column's button highlights and acts on its
            // own master.
            AddHit(button, $"choix-{master.Master}", () => Choose(master.Master));
        }
        else if (closed && NextTrial(master.Master) is { } trial && Level >= trial.Level && (_main == TeachingMaster.None || _secondary == TeachingMaster.None))
        {
            // L'épreuve qui ouvre la lignée, passée ou à tenter.
            var passed = PassedNextTrial(master.Master);
            // The factor becomes dim + (1 - dim) * 0.6; for a closed column that is 0.45 + 0.55 *
            // 0.6 = 0.78 instead of 0.45.
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(14), Strings.TeachingsScreen.TrialName.ToString(Traduction.Contenu(trial.Name)), _d.X(cx), _d.Y(228), A(passed ? TechniqueArt.Gold : TechniqueArt.Text, dim + (1 - dim) * 0.6f));
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(12), passed ? Strings.TeachingsScreen.SwearOath.ToString(master.Name) : Strings.TeachingsScreen.TrialAt.ToString(master.Name), _d.X(cx), _d.Y(246), A(passed ? TechniqueArt.Green : TechniqueArt.Soft, dim + (1 - dim) * 0.6f));
        }
        else if (!closed)
        {
            // The main lineage is measured against 55 points and the secondary against the
            // 15-point cap. Example: 30 spent in the main fills 30/55 ≈ 0.55 of the bar, and
            // Math.Min keeps the bar full past the cap.
            var cap = status == Status.Secondary ? (int)PowerCap : 55;
            var spent = Teachings.SpentIn(_ranks, master.Master);
            var bar = _d.R(cx - 100, 232, 150, 6);
            TechniqueArt.Fill(renderer, bar, A(new Color(255, 10, 14, 24)));
            TechniqueArt.Outline(renderer, bar, A(TechniqueArt.Line), 1);
            var filled = new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Min(1, spent / (float)cap)), bar.Height);
            if (filled.Width > 0)
            {
                TechniqueArt.FillHorizontal(
                    renderer,
                    filled,
                    A(TechniqueArt.Mix(color, TechniqueArt.Black, 0.6f)),
                    A(color),
                    A(TechniqueArt.Mix(color, TechniqueArt.White, 0.7f)));
            }

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16), $"{spent} / {cap}", bar.Right + _d.L(10), bar.Y + bar.Height / 2, A(TechniqueArt.Text));
        }

        // Returns the selected id if it lies in this column's tree, otherwise null.
        return DrawTree(renderer, master, x, status, dim);
    }

    // L'arbre de la lignée : les paliers à pas égaux, les dons en rangées, le rail coloré
    // montant avec les points dépensés.
    private string DrawTree(Base renderer, TeachingTexts.MasterText master, float x, Status status, float dim)
    {
        // Draws the vertical line, the colored rail, the tier thresholds, the nodes in rows, and
        // the locks on tiers a secondary cannot use. It returns the selected node's id when that
        // node is in this tree.
        var accent = master.Color;
        var cx = x + ColumnWidth / 2f;
        var nodes = Teachings.All.Where(node => node.Master == master.Master).ToList();
        // The value SpentIn reports at tier 5 drives the rail fill.
        var spentInMaster = Teachings.SpentIn(_ranks, master.Master, 5);
        const float top = 276f;
        const float bottom = 792f;

        TechniqueArt.Fill(renderer, _d.R(cx - 1, top, 2, bottom - top), A(TechniqueArt.Line, dim));

        // La montée est continue : points dépensés rapportés au seuil du palier courant.
        var fill = 5.0;
        // Finds the first tier whose threshold is not yet reached and interpolates between the
        // previous and next thresholds; fill stays 5 once all are met. Example: if tiers 0 and 1
        // needed 0 and 5 points, 3 points gives 0 + 3/5 = 0.6, a rail 0.6 * 102 ≈ 61 units long.
        for (var i = 0; i < 5; i++)
        {
            if (spentInMaster < Teachings.TierRequirement[i + 1])
            {
                fill = i + (spentInMaster - Teachings.TierRequirement[i]) / (double)(Teachings.TierRequirement[i + 1] - Teachings.TierRequirement[i]);
                break;
            }
        }

        if (spentInMaster > 0 && status != Status.Closed)
        {
            // Clamped to bottom; fill 5 gives 276 + 510 = 786, which is inside 792.
            var y = (float)Math.Min(bottom, top + fill * RowPitch);
            var rail = _d.R(cx - 1, top, 2, y - top);
            TechniqueArt.Fill(renderer, rail, A(accent));
            TechniqueArt.GlowRect(renderer, new Rectangle(rail.X - _d.L(4), rail.Y, rail.Width + _d.L(8), rail.Height), A(accent, 0.25f), true);
        }

        string selected = null;
        for (var tier = 0; tier <= 5; tier++)
        {
            var rowTop = TreeTop + tier * RowPitch;
            // Same open rule as DrawNode and DrawSheet: the lineage is not closed, the tier
            // threshold is met, and a secondary is limited to tiers 0 and 1.
            var open = status != Status.Closed && Teachings.SpentIn(_ranks, master.Master, tier) >= Teachings.TierRequirement[tier] &&
                       (status != Status.Secondary || tier <= 1);

            // palier : le seuil de points
            if (tier > 0)
            {
                TechniqueArt.Write(renderer, TechniqueArt.Heavy, Pt(16), $"{Teachings.TierRequirement[tier]}", _d.X(x + 12), _d.Y(rowTop + 2), A(open ? TechniqueArt.Mix(accent, TechniqueArt.Soft, 0.7f) : TechniqueArt.Dim, dim));
                TechniqueArt.Write(renderer, TechniqueArt.Label, Pt(12), Strings.TeachingsScreen.TierPoints, _d.X(x + 12), _d.Y(rowTop + 21), A(TechniqueArt.Dim, dim));
            }

            var row = nodes.Where(node => node.Tier == tier).ToList();
            for (var slot = 0; slot < row.Count; slot++)
            {
                // une rangée de deux passe « côte à côte », symétriquement
                var centerX = row.Count == 1 ? cx : cx + (slot == 0 ? -56 : 56);
                if (DrawNode(renderer, row[slot], accent, centerX, rowTop, status, dim))
                {
                    selected = row[slot].Id;
                }
            }

            // paliers hors de portée de la lignée secondaire : le cadenas
            if (status == Status.Secondary && tier > 1)
            {
                // The lock sits to the right of a lone node, or between two nodes.
                var lx = row.Count == 1 ? cx + 50 : cx;
                const float ls = 16;
                var lockRect = _d.R(lx - ls / 2f, rowTop + (row.Count == 1 ? 33 : 32) - ls / 2f, ls, ls);
                TechniqueArt.Image(renderer, "inv_cadenas.png", lockRect, A(TechniqueArt.Soft, 0.8f * dim));
            }
        }

        return selected;
    }

    /// <summary>
    /// Draws one hexagonal node with its rank ticks and name, and registers its hit zone and its
    /// rectangle for right clicks. Returns true when this node is the current selection.
    /// </summary>
    private bool DrawNode(Base renderer, TeachingNode node, Color color, float centerX, float rowTop, Status status, float dim)
    {
        var text = TeachingTexts.Of(node.Id);
        var ultimate = node.Tier == 5;
        var size = ultimate ? 66f : 52f;
        var rank = Teachings.Rank(_ranks, node.Id);
        var open = status != Status.Closed && Teachings.SpentIn(_ranks, node.Master, node.Tier) >= Teachings.TierRequirement[node.Tier] &&
                   (status != Status.Secondary || node.Tier <= 1);
        // Only unlearned nodes (rank 0) that pass WhyNotAdd get the highlighted frame and emblem.
        var affordable = open && rank == 0 && WhyNotAdd(node) == null;

        var tag = "noeud-" + node.Id;
        var hot = IsHot(tag);
        var chosen = _selected == node.Id;

        var rect = _d.R(centerX - size / 2, rowTop + (ultimate ? 0 : 6), size, size);
        if (rank > 0 || chosen || hot)
        {
            // The glow is wider and stronger once the node reaches its max rank.
            TechniqueArt.Glow(renderer, rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f, rect.Width * (rank >= node.MaxRank ? 0.95f : 0.7f), A(color, (rank >= node.MaxRank ? 0.45f : 0.25f) * dim));
        }

        // Le cadre hexagonal, éclairci au survol ou à la sélection.
        var frame = rank > 0 ? color : affordable ? TechniqueArt.Mix(color, TechniqueArt.Line2, 0.55f) : TechniqueArt.Line;
        if (chosen || hot)
        {
            frame = TechniqueArt.Mix(frame, TechniqueArt.White, 0.6f);
        }

        TechniqueArt.Image(renderer, "tech_hexa_bord.png", rect, A(frame, dim));

        // Le fond, puis le dégradé radial si le don est ouvert ou appris.
        var body = Math.Max(1, (int)MathF.Round(rect.Width * (2.5f / 52f)));
        var inner = new Rectangle(rect.X + body, rect.Y + body, rect.Width - body * 2, rect.Height - body * 2);
        TechniqueArt.Image(renderer, "tech_hexa.png", inner, A(new Color(255, 8, 11, 19), dim));

        if (open || rank > 0)
        {
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", inner, A(TechniqueArt.Mix(color, new Color(255, 22, 28, 44), rank > 0 ? 0.45f : 0.2f), dim));
        }

        // Le glyphe de la famille du don, au centre.
        var ribbon = (int)MathF.Round(inner.Width * 0.56f);
        var emblem = new Rectangle(inner.X + (inner.Width - ribbon) / 2, inner.Y + (inner.Height - ribbon) / 2, ribbon, ribbon);
        var emblemColor = rank > 0 ? TechniqueArt.Mix(color, TechniqueArt.White, 0.6f) : affordable ? color : new Color(255, 75, 85, 107);
        TechniqueArt.Cell(renderer, "tech_familles.png", Glyph(text.Icon), 40, emblem, A(emblemColor, dim));

        // Les rangs : pleins s'ils sont enregistrés, plus clairs au brouillon, vides sinon.
        var tick = ultimate ? 26 : 10;
        const float gap = 3;
        // The tick row is centered. Example: MaxRank 3 with 10-unit ticks is 3 * 10 + 2 * 3 = 36
        // units wide.
        var width = node.MaxRank * tick + (node.MaxRank - 1) * gap;
        var ticksTop = rowTop + (ultimate ? size + 4 : size + 11);
        for (var slot = 0; slot < node.MaxRank; slot++)
        {
            var point = _d.R(centerX - width / 2 + slot * (tick + gap), ticksTop, tick, 5);
            // Ticks below the stored rank use the full color, and draft-only ticks a lighter mix.
            var saved = slot < ServerRank(node.Id);
            if (slot < rank)
            {
                TechniqueArt.Fill(renderer, point, A(saved ? color : TechniqueArt.Mix(color, TechniqueArt.White, 0.5f), dim));
            }
            else
            {
                TechniqueArt.Fill(renderer, point, A(new Color(255, 10, 14, 24), dim));
                TechniqueArt.Outline(renderer, point, A(TechniqueArt.Line2, dim), 1);
            }
        }

        var labelColor = rank > 0 || chosen ? TechniqueArt.Text : affordable ? TechniqueArt.Soft : TechniqueArt.Dim;
        // The name wraps to at most two lines, each 14 units apart.
        var lines = TechniqueArt.Wrap(renderer, TechniqueArt.Label, Pt(12), text.Name, _d.L(ultimate ? 150 : 92), 2);
        var ly = _d.Y(ticksTop + 16);
        foreach (var line in lines)
        {
            TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12), line, _d.X(centerX), ly, A(labelColor, dim));
            ly += _d.L(14);
        }

        // The hit zone is wider than the hexagon: 96 by 98 units, or 152 by 98 for tier 5,
        // starting at the row top.
        var hit = _d.R(centerX - (ultimate ? 76 : 48), rowTop, ultimate ? 152 : 96, 98);
        _nodeRects.Add((hit, node.Id));
        // Left clicks go through this hit to Add; right clicks are matched against _nodeRects in
        // OnMouseClicked.
        AddHit(hit, $"noeud-{node.Id}", () => Add(node.Id));

        return chosen;
    }

    /// <summary>
    /// Draws the detail panel for one node: name, ranks, effect cards, open/locked stamp with its
    /// condition, the remove and learn buttons, an optional role and power block, then cancel and
    /// validate.
    /// </summary>
    private void DrawSheet(Base renderer, TeachingNode node)
    {
        var master = TeachingTexts.Of(node.Master);
        var text = TeachingTexts.Of(node.Id);
        var color = master.Color;

        var panel = _d.R(PanelLeft, BodyTop, PanelWidth, BodyHeight);
        Panel(renderer, panel);
        AddHit(panel, "fiche", () => { });

        var left = PanelLeft + 18;
        var width = PanelWidth - 36;
        Heading(renderer, left, 110, width, Strings.TeachingsScreen.SheetHeading);
        DrawDetailsToggle(renderer, _d.X(left + width), _d.Y(119.4f));
        DrawHexEmblem(renderer, _d.R(left, 136, 62, 62), null, Glyph(text.Icon), color, 0.58f);

        var name = TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(23), text.Name, _d.L(width - 76), 2);
        // A two-line name starts 12 units higher so the block stays beside the emblem.
        var y = _d.Y(BodyTop + (name.Count > 1 ? 50 : 62));
        foreach (var line in name)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(23), line, _d.X(left + 76), y, A(TechniqueArt.Text));
            y += _d.L(24);
        }

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), $"{master.Name} · {master.Role}".ToUpperInvariant(), _d.X(left + 76), y + _d.L(2), _d.Em(0.14f, 12), A(color));

        var rank = Teachings.Rank(_ranks, node.Id);
        var cardTop = 218f;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17), Strings.TeachingsScreen.Rank.ToString(rank, node.MaxRank), _d.X(left), _d.Y(cardTop), A(TechniqueArt.Text));
        // A node with a single rank gets one wide 60-unit tick.
        var tickWidth = node.MaxRank == 1 ? 60f : 18f;
        for (var slot = 0; slot < node.MaxRank; slot++)
        {
            // Ticks are right-aligned: the last one starts at left + width - tickWidth and ends at
            // left + width.
            var point = _d.R(left + width - node.MaxRank * (tickWidth + 4) + 4 + slot * (tickWidth + 4), cardTop - 4, tickWidth, 8);
            if (slot < rank)
            {
                TechniqueArt.Fill(renderer, point, A(slot < ServerRank(node.Id) ? color : TechniqueArt.Mix(color, TechniqueArt.White, 0.5f)));
            }
            else
            {
                TechniqueArt.Fill(renderer, point, A(new Color(255, 10, 14, 24)));
                TechniqueArt.Outline(renderer, point, A(TechniqueArt.Line2), 1);
            }
        }

        cardTop += 22;
        // L'effet par rang ; le palier 5 n'a qu'un énoncé.
        if (node.Tier == 5)
        {
            // Tier 5 shows only its effect at rank 1.
            cardTop = Effect(renderer, left, cardTop, width, Strings.TeachingsScreen.EffectLabel, TeachingTexts.EffectAt(node, 1), true);
        }
        else
        {
            // The current card shows "not learned" at rank 0. The next card shows rank + 1, or
            // "max rank reached" when no further rank exists.
            cardTop = Effect(renderer, left, cardTop, width, Strings.TeachingsScreen.CurrentLabel, rank > 0 ? TeachingTexts.EffectAt(node, rank) : Strings.TeachingsScreen.NotLearned, rank > 0);
            cardTop = Effect(renderer, left, cardTop, width, rank > 0 ? Strings.TeachingsScreen.NextRankLabel : Strings.TeachingsScreen.FirstRankLabel, rank < node.MaxRank ? TeachingTexts.EffectAt(node, rank + 1) : Strings.TeachingsScreen.MaxRankReached, rank < node.MaxRank);
        }

        var why = WhyNotAdd(node);
        var status = StatusOf(node.Master);
        var open = status != Status.Closed && Teachings.SpentIn(_ranks, node.Master, node.Tier) >= Teachings.TierRequirement[node.Tier] &&
                   (status != Status.Secondary || node.Tier <= 1);
        // A locked node shows WhyNotAdd's reason, or a generic closed text when there is none.
        // Open nodes show the tier-5, secondary-cap or plain open wording, even when WhyNotAdd
        // would refuse for another reason such as max rank.
        var condition = !open
            ? why ?? Strings.TeachingsScreen.ConditionClosed
            : node.Tier == 5
                ? Strings.TeachingsScreen.ConditionUltimate.ToString(master.Name, node.Cost)
                : status == Status.Secondary
                    ? Strings.TeachingsScreen.ConditionSecondary.ToString(Teachings.SpentIn(_ranks, node.Master), (int)PowerCap)
                    : Strings.TeachingsScreen.ConditionOpen.ToString();

        // Sous les deux cartes d'effet : l'Ouvert/Verrouillé ET la condition, côte à côte — la pastille accompagne la raison du blocage.
        cardTop += 8;
        var stamp = open ? Strings.TeachingsScreen.SheetOpen : Strings.TeachingsScreen.SheetClosed;
        var stampWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), stamp, _d.Em(0.12f, 12)) + _d.L(14);
        var stampBox = new Rectangle(_d.X(left), _d.Y(cardTop), stampWidth, _d.L(18));
        TechniqueArt.Patch(renderer, "tech_biais5.png", stampBox, A(open ? TechniqueArt.Green : TechniqueArt.Red), 6);
        TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(12), stamp, stampBox.X + stampBox.Width / 2, stampBox.Y + stampBox.Height / 2, _d.Em(0.12f, 12), A(Housing.HouseArt.Dark));

        // The condition wraps beside the stamp to at most three lines.
        var reasonLines = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), condition, _d.L(width) - stampWidth - _d.L(10), 3);
        var lineY = stampBox.Y + stampBox.Height / 2;
        foreach (var line in reasonLines)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), line, stampBox.Right + _d.L(10), lineY, A(TechniqueArt.Soft));
            lineY += _d.L(16);
        }

        // The section is at least 26 units tall, or 16 per wrapped line plus 6.
        cardTop += Math.Max(26, reasonLines.Count * 16 + 6);

        // A gold notice appears for nodes whose Implemented flag is false.
        if (!node.Implemented)
        {
            foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), Strings.TeachingsScreen.GroupEffectPending, _d.L(width), 2))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), line, _d.X(left), _d.Y(cardTop + 6), A(TechniqueArt.Gold));
                cardTop += 15;
            }

            cardTop += 6;
        }

        cardTop += 6;

        // Deux actions locales (Enlever / Apprendre), puis les actions générales en blocs égaux (Annuler / Valider)
        var half = (width - 8) / 2;
        var remove = _d.R(left, cardTop, half, 36);
        var learn = _d.R(left + half + 8, cardTop, half, 36);
        // Unavailable buttons are drawn with 0.45 of the fade, but their hits are still added.
        // Clicking them runs Add or Remove, which shows the blocking reason as a toast.
        var canRemove = WhyNotRemove(node) == null && !_waiting;
        var canAdd = why == null && !_waiting;
        Housing.HouseArt.Hollow(renderer, _d, remove, Strings.TeachingsScreen.RemoveRank, canRemove && IsHot("retirer"), _fade * (canRemove ? 1 : 0.45f));
        Housing.HouseArt.Hollow(renderer, _d, learn, Strings.TeachingsScreen.Learn, canAdd && IsHot("apprendre"), _fade * (canAdd ? 1 : 0.45f), color);
        AddHit(remove, "retirer", () => Remove(node.Id));
        AddHit(learn, "apprendre", () => Add(node.Id));

        cardTop += 48;
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), Strings.TeachingsScreen.ClickHint, _d.X(left), _d.Y(cardTop), A(TechniqueArt.Dim));

        // The role summary and power gauge appear only when the base screen's Details flag is set.
        if (Details)
        {
            cardTop += 22;
            TechniqueArt.Fill(renderer, _d.R(left, cardTop, width, 1), A(TechniqueArt.White, 0.07f));

            cardTop += 16;
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), Strings.TeachingsScreen.YourRole, _d.X(left), _d.Y(cardTop), _d.Em(0.2f, 12), A(TechniqueArt.Dim));
            cardTop += 26;

            var (title, detail) = RoleSummary();
            TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(22), title.ToUpperInvariant(), _d.X(left), _d.Y(cardTop) - _d.L(12), TechniqueArt.Stops.Solid(TechniqueArt.Gold), _fade);
            cardTop += 22;
            foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), detail, _d.L(width), 3))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), line, _d.X(left), _d.Y(cardTop), A(TechniqueArt.Soft));
                cardTop += 16;
            }

            // Le pouvoir ajouté par le brouillon, en rouge au-delà du plafond.
            cardTop += 10;
            var added = Power();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12), Strings.TeachingsScreen.AddedPower, _d.X(left), _d.Y(cardTop), A(TechniqueArt.Soft));
            // The number turns red once the draft's added power exceeds 15.
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(19), $"+{TechniqueArt.Number(Math.Round(added, 1))} %", _d.X(left + width), _d.Y(cardTop), A(added > PowerCap ? TechniqueArt.Red : TechniqueArt.Text));
            cardTop += 16;
            var track = _d.R(left, cardTop, width, 9);
            TechniqueArt.Fill(renderer, track, A(new Color(255, 10, 14, 24)));
            TechniqueArt.Outline(renderer, track, A(TechniqueArt.Line), 1);
            // Échelle de 0 à 30.
            var filled = new Rectangle(track.X, track.Y, (int)(track.Width * Math.Min(1, added / 30)), track.Height);
            if (filled.Width > 0)
            {
                TechniqueArt.FillHorizontal(renderer, filled, A(TechniqueArt.Cyan), A(TechniqueArt.Mix(TechniqueArt.Cyan, TechniqueArt.Gold, 0.5f)), A(TechniqueArt.Gold));
            }

            // Le repère du plafond, un trait qui suit l'échelle.
            var bridge = track.X + (int)(track.Width * PowerCap / 30);
            TechniqueArt.Fill(renderer, new Rectangle(bridge - 1, track.Y - _d.L(4), 2, track.Height + _d.L(8)), A(TechniqueArt.Text));
            cardTop += 22;

            // Les libellés : 0 sous le début, le plafond sous le repère, la marque à droite.
            TechniqueArt.Write(renderer, TechniqueArt.Body, Pt(12), "0", _d.X(left), _d.Y(cardTop) - _d.L(7), A(TechniqueArt.Dim));
            var bridgeText = Strings.TeachingsScreen.PowerCap;
            var strong = Strings.TeachingsScreen.SuperGalvoriaMark;
            var bridgeWidth = TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(12), bridgeText).X;
            var strongWidth = TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(12), strong).X;
            // The cap label is centered under the marker unless that would run into the right-hand
            // mark; then it moves left.
            var labelX = Math.Min(bridge, _d.X(left + width) - strongWidth - _d.L(10) - bridgeWidth / 2);
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(12), bridgeText, labelX, _d.Y(cardTop), A(TechniqueArt.Dim));
            TechniqueArt.TextRight(renderer, TechniqueArt.Body, Pt(12), strong, _d.X(left + width), _d.Y(cardTop), A(TechniqueArt.Dim));
        }

        var resetTop = 794f;
        var cancel = _d.R(left, resetTop, 110, 42);
        var reset = _d.R(left + 118, resetTop, width - 118, 42);
        // Cancel and validate are enabled only when the draft differs from the stored values;
        // validate is also disabled while a send is pending.
        var canReset = Changed;
        Housing.HouseArt.Hollow(renderer, _d, cancel, Strings.TeachingsScreen.Cancel, canReset && IsHot("annuler"), _fade * (canReset ? 1 : 0.45f));
        Housing.HouseArt.Cta(renderer, _d, reset, _waiting ? Strings.TeachingsScreen.Sending : Strings.TeachingsScreen.Validate, canReset && !_waiting, canReset && !_waiting && IsHot("valider"), _fade);
        // Cancel rechecks Changed and _waiting when clicked, then reloads the stored state and
        // confirms with a toast.
        AddHit(cancel, "annuler", () =>
        {
            if (Changed && !_waiting)
            {
                Reset();
                Say(Strings.TeachingsScreen.ChangesCancelled);
            }
        });
        // Validate runs its own guards, so a click on the disabled button does nothing.
        AddHit(reset, "valider", Validate);

        resetTop += 54;
        foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), Strings.TeachingsScreen.AfterValidation, _d.L(width), 2))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), line, _d.X(left), _d.Y(resetTop), A(TechniqueArt.Dim));
            resetTop += 13;
        }
    }

    /// <summary>
    /// Draws a separator, a spaced label and up to three wrapped lines, and returns the y where the
    /// next card starts. Example: y = 240 with two lines gives 240 + 34 + 2 * 18 + 4 = 314.
    /// </summary>
    private float Effect(Base renderer, float left, float y, float width, string label, string text, bool strong)
    {
        TechniqueArt.Fill(renderer, _d.R(left, y, width, 1), A(TechniqueArt.White, 0.07f));
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), label.ToUpperInvariant(), _d.X(left), _d.Y(y + 16), _d.Em(0.16f, 12), A(TechniqueArt.Dim));
        var lineY = y + 34;
        foreach (var line in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(14), text, _d.L(width), 3))
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(14), line, _d.X(left), _d.Y(lineY), A(strong ? TechniqueArt.Text : TechniqueArt.Soft));
            lineY += 18;
        }

        return lineY + 4;
    }

    /// <summary>
    /// Returns the role title and description for three cases: no main, a main only (worded
    /// differently below level 40), or a main and a secondary.
    /// </summary>
    private (string Title, string Detail) RoleSummary()
    {
        if (_main == TeachingMaster.None)
        {
            return (
                Strings.TeachingsScreen.RoleNone,
                Level < 20
                    ? Strings.TeachingsScreen.RoleNoneBeforeLevel.ToString(20)
                    : Strings.TeachingsScreen.RoleNoneAfterLevel);
        }

        var m = TeachingTexts.Of(_main);
        var spentInMaster = Teachings.SpentIn(_ranks, _main);
        if (_secondary == TeachingMaster.None)
        {
            return (
                m.Role,
                Level < 40
                    ? Strings.TeachingsScreen.RoleMainSecondaryLater.ToString(m.Name, spentInMaster, 55, m.Mission.ToLowerInvariant(), 40)
                    : Strings.TeachingsScreen.RoleMain.ToString(m.Name, spentInMaster, 55, m.Mission.ToLowerInvariant()));
        }

        var s = TeachingTexts.Of(_secondary);
        var spentInTouch = Teachings.SpentIn(_ranks, _secondary);
        // The secondary's role joins the title only once points are spent in that lineage.
        var title = spentInTouch > 0 ? Strings.TeachingsScreen.RoleWithTouch.ToString(m.Role, s.Role) : m.Role;
        return (title, Strings.TeachingsScreen.RoleMainAndSecondary.ToString(m.Name, spentInMaster, 55, s.Name, spentInTouch, (int)PowerCap, m.Mission.ToLowerInvariant()));
    }

    // Case de la planche des familles selon l'icône du don.
    private static int Glyph(string icon) => icon switch
    {
        "ki" or "goutte" or "flamme" or "souffle" or "haricot" => 0,
        "onde" or "perce" => 1,
        "poing" or "poingleve" => 2,
        "coeur" or "lotus" or "plume" => 3,
        "etoile" => 4,
        "impact" or "eclair" or "baton" => 5,
        "groupe" or "rempart" or "brise" or "bouclier" or "carapace" => 6,
        "planete" or "oeil" or "aile" or "cible" => 7,
        _ => 8,
    };

    // Clic gauche pour apprendre, clic droit sur un nœud pour retirer un rang.
    protected override void OnMouseDown(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        // The base handles the press first; the flag records a right press, either reported
        // directly or seen from the handler's button state.
        base.OnMouseDown(mouseButton, mousePosition, userAction);
        _rightButton = mouseButton == MouseButton.Right || (InputHandler.IsRightMouseDown && !InputHandler.IsLeftMouseDown);
    }

    /// <summary>
    /// Clicks that are not right clicks go to the base, which runs the hit zones added while
    /// drawing. A right click looks for the first node rectangle under the cursor in local
    /// coordinates, plays a click sound and removes one rank; outside any node it does nothing.
    /// </summary>
    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        if (!_rightButton && mouseButton != MouseButton.Right)
        {
            base.OnMouseClicked(mouseButton, mousePosition, userAction);
            return;
        }

        // Cleared before the search so the next click starts from a fresh mouse-down.
        _rightButton = false;
        var local = CanvasPosToLocal(mousePosition);
        foreach (var (rect, id) in _nodeRects)
        {
            if (rect.Contains(local.X, local.Y))
            {
                Audio.AddGameSound("menu_click.wav", false);
                Remove(id);
                return;
            }
        }
    }
}

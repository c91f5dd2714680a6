/*
 * Builds a column of HUD cards under an optional anchor control: the story quest, pinned quests
 * that are in progress or just finished, wanted contracts, and one ribbon contract. Update runs
 * once per frame. It rebuilds the card stack top to bottom with a running y cursor, keeps one
 * clickable ImagePanel per card keyed by quest id or contract key, and turns changes in quest
 * progress into flashes and gain counts. It then places the column, pushing it below visible
 * obstacles and easing it toward that spot. Render draws only from the state Update left behind
 * (_shown, _contracts, _ribbonY), so Update must run before Render each frame. Pinned, followed
 * and collapsed state is read from TrackedQuests, and the child panels serve only for clicks and
 * hover, since all drawing goes through GalvoriaHud.
 */
using Intersect.Client.Framework;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Enseignements;
using Intersect.Client.Localization;
using Intersect.Config;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.NPCs;
using Intersect.Framework.Core.GameObjects.Quests;
using Intersect.Network.Packets.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using Intersect.Client.Entities;
using Intersect.GameObjects;
using Intersect.Models;
using Intersect.Utilities;
using Microsoft.Extensions.Logging;
using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

/// <summary>
/// La colonne « Suivi » de la quête : les quêtes épinglées du joueur, chacune sur sa carte
/// à lui seul — formes de GalvoriaHud, le même langage.
/// </summary>
namespace Intersect.Client.Interface.Game;

/// <summary>
/// The panel itself takes no mouse input. Clicks and hovers land on the per-card ImagePanel
/// children, and Render paints every card over its own surface.
/// </summary>
public sealed class QuestTrackerPanel : Base
{

    /// <summary>
    /// Shared by the panel and by every card's hit area, so cards always span the whole column.
    /// </summary>
    private const int PanelWidth = 268;
    private const int HeaderHeight = 24;
    /// <summary>
    /// The first card starts 6 px below the 24 px header band.
    /// </summary>
    private const int FirstCardY = 30;
    /// <summary>
    /// Height of a card that shows a progress bar; ShortCard is used when HasBar says there is
    /// none.
    /// </summary>
    private const int TallCard = 66;
    private const int ShortCard = 50;

    /// <summary>Le liseré ombré des cartes, haut et bas.</summary>
    private const int CardShadow = 3;

    /// <summary>La marge entre deux cartes empilées : le haut de la suivante ne recouvre pas
    /// l'ombre de la précédente.</summary>
    private const int CardGap = 6;

    /// <summary>
    /// The story card's content sits this far lower to leave room for the line DrawStoryHeader
    /// draws. The same 12 px is the gap kept below the anchor and obstacles.
    /// </summary>
    private const int StoryShift = 12;
    /// <summary>
    /// Derived from the plain sizes plus StoryShift: 66 + 12 = 78 and 50 + 12 = 62.
    /// </summary>
    private const int StoryTall = 78;
    private const int StoryShort = 62;
    /// <summary>
    /// Bar geometry in card coordinates: left edge, offset from the card top, widest width, and the
    /// slant passed to DrawSlanted.
    /// </summary>
    private const int BarX = 26;
    private const int BarOffsetY = 50;
    private const int BarMaxWidth = 228;
    private const int BarSlant = 5;
    /// <summary>
    /// FollowHit is both the follow button's square hit size and the line height used for most
    /// small text rows.
    /// </summary>
    private const int FollowX = 244;
    private const int FollowY = 7;
    private const int FollowHit = 20;
    /// <summary>
    /// A flash lasts 900 ms, and progress gains that arrive within this window add to the same Gain
    /// figure.
    /// </summary>
    private const long FlashMs = 900L;
    /// <summary>
    /// A finished card stays at full opacity for 10 × 400 = 4000 ms minus the last 400 ms, then
    /// fades out over those 400 ms.
    /// </summary>
    private const long FadeMs = 400L;

    /// <summary>
    /// Palette handed to the GalvoriaHud draw calls.
    /// </summary>
    private static readonly Color White = new(255, 242, 242, 242);
    private static readonly Color Muted = new(255, 176, 184, 200);
    private static readonly Color Gold = new(255, 245, 190, 90);
    private static readonly Color GoldLight = new(255, 255, 226, 150);
    private static readonly Color GreenLight = new(255, 140, 235, 170);
    private static readonly Color OrangeLight = new(255, 255, 172, 82);
    private static readonly Color SmugglingAccent = new(255, 255, 180, 92);
    private static readonly Color SmugglingLight = new(255, 255, 226, 192);
    private static readonly Color SabotageAccent = new(255, 255, 122, 70);
    private static readonly Color Salmon = new(255, 255, 154, 134);
    private static readonly Color CriminalRed = new(255, 240, 80, 60);
    private static readonly Color PoliceBlue = new(255, 108, 184, 255);
    private static readonly Color Dim = new(255, 138, 150, 176);

    /// <summary>
    /// Created lazily by UpdateStoryCard, and disposed and nulled whenever the story quest should
    /// not be shown.
    /// </summary>
    private Card _storyCard;
    /// <summary>
    /// Keyed by kind and target, so the same target under two contract kinds gets two separate
    /// cards.
    /// </summary>
    private readonly Dictionary<(WantedContractKind Kind, Guid Target), ContractCard> _contracts = [];
    private readonly Base? _anchor;
    private readonly Base[] _obstacles;
    private readonly ImagePanel _header;
    /// <summary>
    /// Zero means no frame has run yet, so the first dt is 0.
    /// </summary>
    private long _lastUpdate;
    /// <summary>
    /// Together with _followedKnown, this detects a change of followed quest between frames. No
    /// flash fires on the first frame, or while there is no player.
    /// </summary>
    private Guid _lastFollowed;
    private bool _followedKnown;
    /// <summary>
    /// -1 means the column has not been placed yet, so the first placement snaps instead of easing.
    /// </summary>
    private float _top = -1f;
    /// <summary>
    /// Holds only non-story pinned quests; the story quest uses _storyCard.
    /// </summary>
    private readonly Dictionary<Guid, Card> _cards = [];
    /// <summary>
    /// Rebuilt by every Update in stacking order, including the story card. Render draws exactly
    /// these cards.
    /// </summary>
    private readonly List<Card> _shown = [];

    /// <summary>L'ancre sous laquelle la pile sonde les obstacles — sans elle, rien n'est sondé.</summary>
    public QuestTrackerPanel(Canvas canvas, Base? anchor, params Base[] obstacles) : base(canvas, nameof(QuestTrackerPanel))
    {
        // Without an anchor the column falls back to a fixed spot near the parent's right edge.
        _anchor = anchor;
        _obstacles = obstacles;
        // The panel's own surface does not catch the mouse; the header and card panels do.
        MouseInputEnabled = false;

        // L'en-tête replie la liste ; elle occupe la première bande de la carte.
        _header = new ImagePanel(this, "Header");
        // The header band is the only clickable part above the cards.
        _header.SetBounds(0, 0, PanelWidth, HeaderHeight);
        _header.Clicked += (_, _) =>
        {
            // Only flips the shared flag; the next Update hides the cards and shrinks the panel to
            // the header height.
            TrackedQuests.ToggleCollapsed();
        };

        // Starts at header height; Update sets the real size each frame.
        SetSize(PanelWidth, HeaderHeight);

        // Stays hidden until the first Update decides whether there is anything to show.
        IsHidden = true;
    }

    protected override bool ShouldClip => false;

    /// <summary>
    /// Lays out the whole column for this frame and must run before Render. Its steps are the story
    /// card, pinned quests, contracts, the ribbon, flash on a follow change, hit bounds, visibility
    /// and size, then position.
    /// </summary>
    public void Update()
    {
        var me = Globals.Me;
        var now = Timing.Global.MillisecondsUtc;
        // Seconds since the last frame, clamped to 0 to 0.25 so that a stall does not make gauges
        // or sliding jump. A 40 ms frame gives 0.04, and a 2 s pause gives 0.25.
        var dt = _lastUpdate == 0 ? 0f : Math.Clamp((now - _lastUpdate) / 1000f, 0f, 0.25f);
        _lastUpdate = now;

        // TrackedQuests gets the current time before any pinned or finished state is read this
        // frame.
        TrackedQuests.Prune(now);
        // Cleared here and refilled below; cards left out are disposed after the loop.
        _shown.Clear();

        // Running cursor; each placed card moves it down by its height plus CardGap.
        var y = FirstCardY;

        // La quête principale a sa carte à part : toujours en tête, avec sa marque sur la carte.
        var storyId = Globals.StoryQuestId;
        // The story card needs a player, a nonzero story id, the StoryShown flag and a known
        // descriptor. If any of these fails, the existing card is torn down.
        if (me != null &&
            storyId != Guid.Empty &&
            TrackedQuests.StoryShown &&
            QuestDescriptor.TryGet(storyId, out var storyQuest))
        {
            y = UpdateStoryCard(me, storyQuest, y, dt, now);
        }
        else if (_storyCard != null)
        {
            // Dispose the hit panel, and the follow button under it, so a later reappearance
            // builds a fresh card.
            RemoveChild(_storyCard.Hit, dispose: true);
            _storyCard = null;
        }

        if (me != null)
        {
            // Pinned order is the stacking order of the quest cards.
            foreach (var questId in TrackedQuests.Pinned)
            {
                // The story quest may also be pinned, but it already has its own card at the top.
                if (questId == storyId)
                {
                    continue;
                }

                // A quest with no descriptor is skipped, so the cleanup below also removes any
                // card it had.
                if (!QuestDescriptor.TryGet(questId, out var quest))
                {
                    continue;
                }

                // Une quête qu'on poursuit : les étapes du déroulement, telles que le serveur
                // les envoie.
                var hasTask = me.QuestProgress.TryGetValue(questId, out var progress) && progress.TaskId != Guid.Empty;

                // Terminée, la carte reste un moment à l'écran pour dire que c'est fini.
                var justFinished = !hasTask && TrackedQuests.TryGetFinishedAt(questId, out var finishedAt);
                // Neither active nor recently finished, so the quest gets no card this frame.
                if (!hasTask && !justFinished)
                {
                    continue;
                }

                // The card and its hit panel are created once per quest and reused. The click
                // lambda captures questId, not the card.
                if (!_cards.TryGetValue(questId, out var card))
                {
                    var hit = new ImagePanel(this, $"Quest_{questId}");
                    hit.Clicked += (_, _) =>
                    {
                        // Cliquer une quête épinglée ouvre son journal.
                        Interface.GameUi?.GameMenu?.OpenQuest(questId);
                    };
                    // The follow button is a child of the hit panel, so disposing the hit panel
                    // removes it too.
                    card = new Card { QuestId = questId, Hit = hit, Follow = FollowButton(hit, () => TrackedQuests.Follow(questId)) };
                    _cards[questId] = card;
                }

                // Null when the quest is just finished, or when the server's task id matches no
                // task in the descriptor. In both cases HasBar returns false.
                var task = justFinished ? null : quest.Tasks.FirstOrDefault(t => t.Id == progress.TaskId);

                // Une quête finie n'a plus d'étape : une barre pleine, pour terminer.
                float fraction;
                // A finished quest always gets a tall card, and its gauge eases up to full.
                if (justFinished)
                {
                    // Terminée : la barre glisse jusqu'au bout.
                    card.Gauge.Update(1f, dt, now);
                    card.Height = TallCard;
                }
                else
                {
                    // Fraction of the current step, for example 3 of 10 gives 0.3. Steps without a
                    // bar use 0.
                    var bar = HasBar(task);
                    fraction = bar ? ((float)progress.TaskProgress / task!.Quantity) : 0f;
                    // A new step. The flash fires only when an earlier step was known, so the
                    // first sighting of a quest does not flash. The gauge snaps so the new step
                    // does not animate down from the old value.
                    if (card.TaskId != progress.TaskId)
                    {
                        if (card.TaskId != Guid.Empty)
                        {
                            card.FlashAt = now;
                            card.Gain = 0;
                        }
                        card.TaskId = progress.TaskId;
                        card.Progress = progress.TaskProgress;
                        card.Gauge.Snap(fraction);
                    }
                    else if (card.Progress != progress.TaskProgress)
                    {
                        var delta = progress.TaskProgress - card.Progress;
                        if (delta > 0)
                        {
                            card.Gain = now - card.FlashAt < FlashMs ? card.Gain + delta : delta;
                            card.FlashAt = now;
                        }
                        card.Progress = progress.TaskProgress;
                    }
                    // Each frame the gauge eases toward the target fraction using dt.
                    card.Gauge.Update(fraction, dt, now);
                    card.Height = bar ? TallCard : ShortCard;
                }

                // The card takes the cursor position, and the cursor moves past the card and one
                // gap.
                card.Y = y;
                y += card.Height + CardGap;
                _shown.Add(card);
            }
        }

        // Les cartes des quêtes décochées s'effacent.
        foreach (var extra in _cards.Values.Where(card => !_shown.Contains(card)).ToList())
        {
            RemoveChild(extra.Hit, dispose: true);
            _cards.Remove(extra.QuestId);
        }

        // Juste sous les quêtes : les avis de recherche, puis le ruban.
        y = UpdateContracts(me != null ? Globals.WantedContracts : [], y);
        y = UpdateRibbon(me != null ? Globals.RibbonContract : null, y);

        // Le losange change de carte : un éclair.
        var followed = TrackedQuests.Followed;
        // A change of followed quest flashes the card that gained the diamond. Guid.Empty maps to
        // the story card, matching IsFollowed.
        if (_followedKnown && followed != _lastFollowed)
        {
            // A newly followed quest that has no card this frame gets no flash.
            var card = followed == Guid.Empty ? _storyCard : _cards.GetValueOrDefault(followed);
            if (card != null)
            {
                card.FlashAt = now;
                card.Gain = 0;
            }
        }

        _lastFollowed = followed;
        // Only a frame with a player makes the next change eligible to flash.
        _followedKnown = me != null;

        // Replié, la liste ne montre plus que son en-tête : les cartes se masquent.
        var collapsed = TrackedQuests.Collapsed;
        // Hit areas follow the positions chosen above and hide when the list is collapsed, so
        // collapsed cards cannot be clicked.
        foreach (var card in _shown)
        {
            card.Hit.IsHidden = collapsed;
            card.Hit.SetBounds(0, card.Y, PanelWidth, card.Height);
            UpdateFollow(card);
        }

        // Contract and ribbon cards always use the tall height.
        foreach (var card in _contracts.Values)
        {
            card.Hit.IsHidden = collapsed;
            card.Hit.SetBounds(0, card.Y, PanelWidth, TallCard);
        }

        if (_ribbonHit != null)
        {
            _ribbonHit.IsHidden = collapsed;
            _ribbonHit.SetBounds(0, _ribbonY, PanelWidth, TallCard);
        }

        // Aucune quête suivie : la colonne disparaît.
        var empty = _shown.Count == 0 && _contracts.Count == 0 && _ribbonHit == null;
        IsHidden = empty || MasterTrial.InTrial || Disposition.Masquee(Disposition.Piece.Suivi);
        // The cursor ends one CardGap past the last card; that gap is swapped for the shadow
        // strip. One tall card gives 30 + 66 + 6 = 102, then 102 − 6 + 3 = 99.
        var height = collapsed || empty ? HeaderHeight : y - CardGap + CardShadow;

        // Sous la minicarte, alignée sur son bord droit ; les obstacles visibles qui
        // chevauchent la colonne la repoussent plus bas.
        var right = _anchor != null ? _anchor.Bounds.Right - PanelWidth : Parent.Width - PanelWidth - 8;
        // Preferred top: 12 px under the anchor, or 60 without one.
        var preferred = _anchor?.Bounds.Bottom + StoryShift ?? 60;
        foreach (var obstacle in _obstacles)
        {
            var box = obstacle.Bounds;
            // Only horizontal overlap is tested. Any visible obstacle whose span crosses the
            // column pushes the preferred top to 12 px below that obstacle's bottom.
            if (!obstacle.IsHidden && box.X < right + PanelWidth && right < box.Right)
            {
                preferred = Math.Max(preferred, box.Bottom + StoryShift);
            }
        }

        // Glisse vers sa place : un obstacle qui apparaît monte la colonne d'un glissement
        // plutôt que d'un saut.
        _top = _top < 0f || IsHidden ? preferred : _top + (preferred - _top) * (1f - MathF.Exp(-dt * 14f));
        // Within half a pixel the column snaps, so the slide ends exactly on the target.
        if (Math.Abs(preferred - _top) < 0.5f)
        {
            _top = preferred;
        }

        // Disposition.Poser receives the computed spot, the size, the parent and the visibility,
        // and the point it returns is used as the position.
        var lieu = Disposition.Poser(Disposition.Piece.Suivi, PanelWidth, height, right, (int)MathF.Round(_top), Parent, !IsHidden);
        lieu = SousLaMiniCarte(lieu, height);
        SetBounds(lieu.X, lieu.Y, PanelWidth, height);

        // Ends Update; the local function below is reached only through the call above.
        return;

        // Une colonne déplacée le long de la minicarte peut ressortir sous son bord : on le
        // suit jusqu'en dessous. La glisser ailleurs garde l'endroit voulu.
        Point SousLaMiniCarte(Point lieu, int height)
        {
            if (_anchor is not { IsHidden: false } ancre ||
                Disposition.De(Disposition.Piece.Suivi) is not { Deplacee: true })
            {
                return lieu;
            }

            var cadre = ancre.Bounds;
            if (lieu.Y < cadre.Y + (cadre.Height / 2) ||
                new Rectangle(lieu.X, lieu.Y, PanelWidth, height).IntersectsWith(cadre) is false)
            {
                return lieu;
            }

            // The cap keeps the column inside the parent's height without going above 0.
            var sous = new Point(lieu.X, Math.Min(cadre.Bottom + StoryShift, Math.Max(0, Parent.Height - height)));
            Disposition.VueDe(Disposition.Piece.Suivi).Bornes = new Rectangle(sous.X, sous.Y, PanelWidth, height);
            return sous;
        }
    }

    /// <summary>La quête principale en tête : sa marque sur la carte, son bâtiment et le
    /// palier en cours si elle n'en a qu'un, l'appel au marqueur s'il n'y a rien à faire ici.</summary>
    private int UpdateStoryCard(Player me, QuestDescriptor quest, int y, float dt, long now)
    {
        if (_storyCard == null)
        {
            var hit = new ImagePanel(this, "StoryQuest");
            hit.Clicked += (_, _) =>
            {
                // Reads _storyCard at click time, so the click follows the current story quest. It
                // opens the journal only once the quest has an active step.
                if (_storyCard is { QuestId: var id } &&
                    Globals.Me?.QuestProgress.TryGetValue(id, out var progress) == true &&
                    progress.TaskId != Guid.Empty)
                {
                    Interface.GameUi?.GameMenu?.OpenQuest(id);
                }
            };
            _storyCard = new Card
            {
                QuestId = quest.Id,
                Hit = hit,
                Story = true,
                Follow = FollowButton(hit, TrackedQuests.FollowStory),
            };
        }

        var card = _storyCard;
        // The same card object is reused when the story quest changes, so its tracked state is
        // reset here.
        if (card.QuestId != quest.Id)
        {
            // La quête principale a changé : on repart d'une barre vide, sans éclair ni gain.
            card.QuestId = quest.Id;
            card.TaskId = Guid.Empty;
            card.Progress = 0;
            card.FlashAt = 0;
            card.Gain = 0;
            card.Gauge.Snap(0);
        }

        // The same step-change and gain logic as for pinned quests, with the story heights.
        if (me.QuestProgress.TryGetValue(quest.Id, out var progress) && progress.TaskId != Guid.Empty)
        {
            var task = quest.Tasks.FirstOrDefault(t => t.Id == progress.TaskId);
            var bar = HasBar(task);
            var fraction = bar ? ((float)progress.TaskProgress / task!.Quantity) : 0f;
            if (card.TaskId != progress.TaskId)
            {
                if (card.TaskId != Guid.Empty)
                {
                    card.FlashAt = now;
                    card.Gain = 0;
                }
                card.TaskId = progress.TaskId;
                card.Progress = progress.TaskProgress;
                card.Gauge.Snap(fraction);
            }
            else if (card.Progress != progress.TaskProgress)
            {
                var delta = progress.TaskProgress - card.Progress;
                if (delta > 0)
                {
                    card.Gain = now - card.FlashAt < FlashMs ? card.Gain + delta : delta;
                    card.FlashAt = now;
                }
                card.Progress = progress.TaskProgress;
            }
            card.Gauge.Update(fraction, dt, now);
            card.Height = bar ? StoryTall : StoryShort;
        }
        else
        {
            // Pas encore commencée : le PNJ de départ remplace la jauge.
            card.TaskId = Guid.Empty;
            // A known giver gets the tall height because DrawStoryOffer may add a place or
            // distance line below it.
            card.Height = string.IsNullOrEmpty(Globals.StoryGiver) ? StoryShort : StoryTall;
        }

        card.Y = y;
        _shown.Add(card);
        return y + card.Height + CardGap;
    }

    /// <summary>
    /// Les avis reçus, chacun sur sa carte : rouge pour un criminel à traquer, bleue pour un
    /// policier qui cherche quelqu'un. Sous les quêtes du joueur.
    /// </summary>
    private int UpdateContracts(WantedContractEntryPacket[] entries, int y)
    {
        // Duplicate keys in one array are shown once; the first occurrence sets both position and
        // data.
        var seen = new HashSet<(WantedContractKind Kind, Guid Target)>();
        foreach (var entry in entries)
        {
            var key = (entry.Kind, entry.TargetId);
            if (!seen.Add(key))
            {
                continue;
            }

            if (!_contracts.TryGetValue(key, out var card))
            {
                var hit = new ImagePanel(this, $"Contract_{entry.TargetId}");
                // The journal key is built once, when the card is created, as "c:", the numeric
                // kind, ":" and the target id.
                var cle = $"c:{(int)entry.Kind}:{entry.TargetId}";
                hit.Clicked += (_, _) => Interface.GameUi?.GameMenu?.OpenContract(cle);
                card = new ContractCard { Hit = hit, Entry = entry };
                _contracts[key] = card;
            }

            // The card keeps its panel but takes the latest packet each frame.
            card.Entry = entry;
            card.Y = y;
            y += TallCard + CardGap;
        }

        // Keys absent from this frame's array are disposed; ToList allows removal during
        // iteration.
        foreach (var key in _contracts.Keys.Where(key => !seen.Contains(key)).ToList())
        {
            RemoveChild(_contracts[key].Hit, dispose: true);
            _contracts.Remove(key);
        }

        return y;
    }


    /// <summary>Le contrat du ruban suivi, s'il y en a un — en bas de pile.</summary>
    private ImagePanel? _ribbonHit;
    /// <summary>
    /// The top of the ribbon card, set by UpdateRibbon and read by Render.
    /// </summary>
    private int _ribbonY;

    /// <summary>
    /// Places the single ribbon card at the cursor, or removes it when there is no packet. Returns
    /// the cursor below it.
    /// </summary>
    private int UpdateRibbon(RibbonContractEntryPacket? entry, int y)
    {
        if (entry is null)
        {
            if (_ribbonHit != null)
            {
                RemoveChild(_ribbonHit, dispose: true);
                _ribbonHit = null;
            }
            return y;
        }

        if (_ribbonHit == null)
        {
            _ribbonHit = new ImagePanel(this, "RibbonContract");
            // The click reads Globals.RibbonContract at click time and opens "r:" followed by its
            // key.
            _ribbonHit.Clicked += (_, _) =>
            {
                if (Globals.RibbonContract is { } packet)
                {
                    Interface.GameUi?.GameMenu?.OpenContract($"r:{packet.Key}");
                }
            };
        }

        _ribbonY = y;
        return y + TallCard + CardGap;
    }
    /// <summary>
    /// Draws the ribbon card. Smuggling, sabotage and other kinds each pick their own accent, title
    /// and sighting line. The payout line is drawn last.
    /// </summary>
    private static void DrawRibbon(Renderer renderer, RibbonContractEntryPacket entry, int y, bool hovered, long now)
    {
        var smuggling = entry.Kind == RibbonContractKind.Smuggling;
        var sabotage = entry.Kind == RibbonContractKind.Sabotage;
        var suffix = hovered ? "_survol" : string.Empty;
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture($"galvoria_suivi_carte_haute{suffix}.png"), 0, y, GalvoriaHud.White);
        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture("panneau_blanc.png"),
            0,
            y + 4,
            2,
            58,
            smuggling ? SmugglingAccent : sabotage ? SabotageAccent : CriminalRed
        );

        var adjusted = 0;
        var title = smuggling
            ? Strings.RubanRouge.TrackerSmuggling.ToString(entry.Name)
            : sabotage
                ? Strings.Recherche.SuiviSabotage.ToString(entry.Name)
                : Strings.RubanRouge.TrackerHead.ToString(entry.Name);
        GalvoriaHud.TextLeft(
            renderer,
            GalvoriaHud.StrongFont,
            13,
            GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 13, title, 242, ref adjusted),
            13,
            y + 3,
            HeaderHeight,
            smuggling ? SmugglingLight : Salmon
        );

        // Zone text falls back in order: the map's zone name, then the packet's trimmed Place,
        // then the unknown-place string.
        var place = WantedPlaces.ZoneOf(entry.MapId);
        var zone = place.Length > 0
            ? place
            : !string.IsNullOrWhiteSpace(entry.Place)
                ? entry.Place.Trim()
                : Strings.WantedBoard.UnknownPlace.ToString();

        string sighting;
        if (smuggling)
        {
            sighting = Strings.RubanRouge.TrackerDeliver.ToString(zone);
        }
        else if (sabotage)
        {
            sighting = Strings.Recherche.SuiviSabotageOu.ToString(
                !string.IsNullOrWhiteSpace(entry.Place) ? entry.Place.Trim() : zone
            );
        }
        else
        {
            // Whole minutes since the packet arrived; integer division drops partial minutes, so
            // 119,999 ms counts as 1.
            var elapsed = Math.Max(0, (int)((now - Globals.RibbonContractAt) / 60_000));
            // The shown age is the packet's own minutes plus local elapsed time, for example 5 + 3
            // = 8 minutes.
            sighting = Strings.RubanRouge.HeadSeen.ToString(
                zone,
                WantedPlaces.Elapsed(Math.Max(0, entry.Minutes) + elapsed)
            );
        }

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_puce.png"), 15, y + 32, Muted);

        var placeAdjusted = 0;
        GalvoriaHud.TextLeft(
            renderer,
            GalvoriaHud.SmallFont,
            9,
            GalvoriaHud.Fit(renderer, GalvoriaHud.SmallFont, 9, sighting, 230, ref placeAdjusted),
            BarX,
            y + 25,
            FollowHit,
            White
        );

        // Negative money or reputation values show as 0.
        var payout = Strings.RubanRouge.TrackerPay.ToString(GalvoriaHud.Amount(Math.Max(0, entry.Zeni)), Math.Max(0, entry.Reputation));
        var payoutAdjusted = 0;
        GalvoriaHud.TextLeft(
            renderer,
            GalvoriaHud.StrongFont,
            11,
            GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 11, payout, 230, ref payoutAdjusted),
            BarX,
            y + BarOffsetY - 9,
            18,
            Gold
        );
    }
    /// <summary>
    /// Draws one wanted contract. A completed police contract gets a gold layout with a return
    /// prompt and rewards. Otherwise it gets a red or blue accent, a title, a sighting line and a
    /// bottom line that depends on the kind.
    /// </summary>
    private static void DrawContract(Renderer renderer, ContractCard card, long now)
    {
        var entry = card.Entry;
        var y = card.Y;
        var criminal = entry.Kind == WantedContractKind.Criminal;

        // Le décor : la carte, rouge ou bleue, avec son liseré.
        var suffix = card.Hit.IsHovered ? "_survol" : string.Empty;
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture($"galvoria_suivi_carte_haute{suffix}.png"), 0, y, GalvoriaHud.White);

        // Only police contracts can show the completed layout; criminal contracts always use the
        // normal one.
        if (!criminal && entry.Completed)
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("panneau_blanc.png"), 0, y + 4, 2, 58, Gold);
            GalvoriaHud.Draw(
                renderer,
                GalvoriaHud.Texture("panneau_blanc.png"),
                2,
                y + 4,
                134,
                58,
                GalvoriaHud.WithAlpha(Gold, 0.1f)
            );

            var title = Strings.WantedBoard.TrackerCompleted.ToString(entry.Name);
            var adjusted = 0;
            GalvoriaHud.TextLeft(
                renderer,
                GalvoriaHud.StrongFont,
                13,
                GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 13, title, 242, ref adjusted),
                13,
                y + 3,
                HeaderHeight,
                Gold
            );

            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_puce.png"), 15, y + 32, GoldLight);
            var goBack = Strings.WantedBoard.TrackerGoBack;
            GalvoriaHud.TextLeft(
                renderer,
                GalvoriaHud.SmallFont,
                9,
                goBack,
                BarX,
                y + 25,
                FollowHit,
                White
            );

            var kept = Strings.WantedBoard.Reward.ToString(
                GalvoriaHud.Amount(entry.Zeni),
                GalvoriaHud.Amount(entry.Experience)
            );
            // Reputation comes from the Karma options, not from the packet, and is floored at 0.
            var details = Strings.WantedBoard.TrackerCompletedReward.ToString(
                kept,
                Math.Max(0, Options.Instance.Karma.ReputationPoliceBounty)
            );
            var detailsAdjusted = 0;
            GalvoriaHud.TextLeft(
                renderer,
                GalvoriaHud.StrongFont,
                11,
                GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 11, details, 230, ref detailsAdjusted),
                BarX,
                y + BarOffsetY - 9,
                18,
                Gold
            );
            return;
        }

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("panneau_blanc.png"), 0, y + 4, 2, 58, criminal ? CriminalRed : PoliceBlue);

        // L'ancienneté du vu se calcule en direct, comme dans le panneau.
        var elapsed = Math.Max(0, (int)((now - Globals.WantedContractsAt) / 60_000));

        // Le titre : la qualité du contrat — un criminel traqué, ou le bleu derrière qui chasse.
        var headerAdjusted = 0;
        var header = criminal
            ? Strings.WantedBoard.TrackerCriminal.ToString(entry.Name)
            : Strings.WantedBoard.TrackerPolice.ToString(entry.Name);
        var headerLine = GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 13, header, 242, ref headerAdjusted);
        GalvoriaHud.TextLeft(renderer, GalvoriaHud.StrongFont, 13, headerLine, 13, y + 3, HeaderHeight, criminal ? Salmon : PoliceBlue);

        string sighting;
        if (criminal)
        {
            var place = WantedPlaces.ZoneOf(entry.MapId);
            // A negative Minutes or an empty map means the target was never seen.
            sighting = entry.Minutes < 0 || entry.MapId == Guid.Empty
                ? (string)Strings.WantedBoard.NeverSeen
                : Strings.WantedBoard.LastSeen.ToString(
                    place.Length > 0 ? place : Strings.WantedBoard.UnknownPlace.ToString(),
                    WantedPlaces.Elapsed(entry.Minutes + elapsed)
                );
        }
        else
        {
            var place = WantedPlaces.ZoneOf(entry.MapId);
            var precise = entry.Place?.Trim() ?? string.Empty;
            // For police, the zone and the precise place combine. With no zone the precise place
            // is used, and with no precise place the zone. A precise place that contains the zone,
            // ignoring case, stands alone. Otherwise both appear: zone "Port" with "Port docks"
            // gives "Port docks", and with "docks" gives "Port, docks".
            var sightingPlace = place.Length == 0
                ? precise
                : precise.Length == 0 || precise.Contains(place, StringComparison.OrdinalIgnoreCase)
                    ? precise.Length == 0 ? place : precise
                    : $"{place}, {precise}";
            sighting = Strings.WantedBoard.Spotted.ToString(sightingPlace.Length > 0
                ? sightingPlace
                : Strings.WantedBoard.UnknownPlace.ToString());
        }

        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture("galvoria_suivi_puce.png"),
            15,
            y + 32,
            Muted
        );

        var placeAdjusted = 0;
        GalvoriaHud.TextLeft(
            renderer,
            GalvoriaHud.SmallFont,
            9,
            GalvoriaHud.Fit(renderer, GalvoriaHud.SmallFont, 9, sighting, 230, ref placeAdjusted),
            BarX,
            y + 25,
            FollowHit,
            White
        );

        if (criminal)
        {
            // La ligne du bas : en ligne ou non, puis la prime.
            var status = entry.Online
                ? Strings.WantedBoard.Online.ToString()
                : entry.OfflineMinutes >= 0
                    ? Strings.WantedBoard.OfflineSince.ToString(WantedPlaces.Elapsed(entry.OfflineMinutes + elapsed))
                    : Strings.WantedBoard.Offline.ToString();
            GalvoriaHud.TextLeft(renderer, GalvoriaHud.SmallFont, 8, status, BarX, y + BarOffsetY - 9, 18, entry.Online ? GreenLight : Dim);

            // The bounty starts 8 px after the measured status text, so it never overlaps it.
            var bountyX = BarX + GalvoriaHud.Measure(renderer, GalvoriaHud.SmallFont, 8, status).X + 8;
            GalvoriaHud.TextLeft(
                renderer,
                GalvoriaHud.StrongFont,
                11,
                Strings.WantedBoard.TrackerBounty.ToString(GalvoriaHud.Amount(entry.Zeni)),
                bountyX,
                y + BarOffsetY - 9,
                18,
                Gold
            );
        }
        else
        {
            var details = Strings.WantedBoard.Reward.ToString(
                GalvoriaHud.Amount(entry.Zeni),
                GalvoriaHud.Amount(entry.Experience)
            );
            GalvoriaHud.TextLeft(
                renderer,
                GalvoriaHud.StrongFont,
                11,
                Strings.WantedBoard.TrackerReward.ToString(details),
                BarX,
                y + BarOffsetY - 9,
                18,
                Gold
            );
        }
    }
    /// <summary>
    /// Per-contract state: the hit panel, the latest packet and the y from the last layout.
    /// </summary>
    private sealed class ContractCard
    {
        public required ImagePanel Hit;
        public required WantedContractEntryPacket Entry;
        public int Y;
    }
    /// <summary>
    /// Per-quest state kept between frames. Progress tracking and flashing depend on these values
    /// persisting from one Update to the next.
    /// </summary>
    private sealed class Card
    {
        public required Guid QuestId;
        public required ImagePanel Hit;
        public ImagePanel? Follow;
        /// <summary>
        /// The step seen last frame; Guid.Empty means none yet, or a story quest not yet started.
        /// </summary>
        public Guid TaskId;
        /// <summary>
        /// Count seen last frame, compared against the server's count to find gains.
        /// </summary>
        public int Progress;
        /// <summary>
        /// Time of the last flash in milliseconds; 0 means no flash yet, and DrawCard then shows no
        /// glint.
        /// </summary>
        public long FlashAt;
        /// <summary>
        /// Progress gained during the current flash window, shown as a rising popup.
        /// </summary>
        public int Gain;
        public int Y;
        public int Height;
        public bool Story;
        /// <summary>
        /// Caches the tooltip so SetToolTipText is called only when its text changes.
        /// </summary>
        public string FollowTip = string.Empty;
        public readonly GaugeMotion Gauge = new();
    }

    /// <summary>Le bouton de suivi : un losange, plein quand la quête est suivie.</summary>
    private static ImagePanel FollowButton(ImagePanel card, Action follow)
    {
        var hit = new ImagePanel(card, "Follow") { Width = FollowHit, Height = FollowHit };
        hit.Clicked += (_, _) => follow();
        return hit;
    }

    /// <summary>
    /// The story card counts as followed when its id is followed or when nothing is followed
    /// (Guid.Empty). Other cards count only by their own id.
    /// </summary>
    private static bool IsFollowed(Card card) =>
        card.Story
            ? TrackedQuests.Followed == Guid.Empty || TrackedQuests.Followed == card.QuestId
            : TrackedQuests.Followed == card.QuestId;

    /// <summary>
    /// Hides the diamond on finished non-story cards, positions it and refreshes its tooltip.
    /// </summary>
    private static void UpdateFollow(Card card)
    {
        if (card.Follow is not { } follow)
        {
            return;
        }

        // Finished pinned quests cannot be followed, so their button hides and DrawFollow then
        // skips it.
        follow.IsHidden = !card.Story && TrackedQuests.TryGetFinishedAt(card.QuestId, out _);
        var offset = card.Story ? StoryShift : 0;
        // Local position inside the hit panel: x 244 − 3 = 241, and y 15 − 10 = 5, or 17 on the
        // story card.
        follow.SetPosition(FollowX - 3, 15 + offset - FollowHit / 2);

        // L'infobulle dit l'état et le geste.
        var tip = (string)(IsFollowed(card)
            ? card.Story ? Strings.QuestTracker.Following : Strings.QuestTracker.FollowingBack
            : Strings.QuestTracker.Follow);
        if (tip != card.FollowTip)
        {
            card.FollowTip = tip;
            follow.SetToolTipText(tip);
        }
    }

    /// <summary>
    /// A filled diamond when followed; otherwise a hollow one, gold on hover and muted at rest. The
    /// y it receives already includes any story shift.
    /// </summary>
    private static void DrawFollow(Renderer renderer, Card card, int y)
    {
        if (card.Follow is not { IsHidden: false } follow)
        {
            return;
        }

        if (IsFollowed(card))
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_losange.png"), FollowX, y + 7, GalvoriaHud.White);
        }
        else
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_losange_creux.png"), FollowX, y + 7,
                follow.IsHovered
                    ? Gold
                    : Muted
            );
        }
    }
    /// <summary>
    /// Event-driven tasks and tasks with no positive quantity show no bar, so their cards use the
    /// short height.
    /// </summary>
    private static bool HasBar(QuestTaskDescriptor? task) =>
        task is { Objective: not QuestObjective.EventDriven, Quantity: > 0 };

    /// <summary>
    /// La ligne d'objectif d'une tâche : la description saisie si elle existe, sinon un texte
    /// par type d'objectif.
    /// </summary>
    internal static string ObjectiveOf(QuestTaskDescriptor? task)
    {
        if (task == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(task.Description) && !TextUtils.IsNone(task.Description))
        {
            return task.Description.Split('\n')[0].Trim();
        }

        return task.Objective switch
        {
            QuestObjective.GatherItems => Strings.QuestTracker.GatherItems.ToString((object?)ItemDescriptor.GetName(task.TargetId)),
            QuestObjective.KillNpcs => Strings.QuestTracker.KillNpcs.ToString((object?)NPCDescriptor.GetName(task.TargetId)),
            _ => (string)Strings.QuestTracker.EventTask,
        };
    }
	/// <summary>
	/// Draws the header, then stops if the list is collapsed or there is no player. Otherwise it
	/// draws quest cards in _shown order, then contracts, then the ribbon.
	/// </summary>
	protected override void Render(Skin skin)
    {
        base.Render(skin);
        var renderer = skin.Renderer;
        var now = Timing.Global.MillisecondsUtc;
        var me = Globals.Me;

        // L'en-tête : le titre et le compteur.
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_entete.png"), 0, 0, GalvoriaHud.White);
        var title = Strings.QuestTracker.Title.ToString();
        GalvoriaHud.TextSpaced(
            renderer,
            GalvoriaHud.SmallFont,
            9,
            title,
            18 + GalvoriaHud.SpacedWidth(renderer, GalvoriaHud.SmallFont, 9, title, 2),
            0,
            HeaderHeight,
            2,
            White
        );

        // La quête principale ne compte pas dans les cinq : elle a sa place à part.
        var pinned = TrackedQuests.Pinned.Count(questId => !TrackedQuests.IsStory(questId) && me != null &&
            me.QuestProgress.TryGetValue(questId, out var progress) && progress.TaskId != Guid.Empty);
        var count = Strings.QuestTracker.Count.ToString(pinned, 5);
        GalvoriaHud.TextRight(renderer, GalvoriaHud.SmallFont, 8, count, PanelWidth - 28, 0, HeaderHeight, Muted);

        // Le bouton de repli ferme ou déploie la liste — son clic est à l'en-tête.
        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture(TrackedQuests.Collapsed ? "galvoria_suivi_chevron_bas.png" : "galvoria_suivi_chevron_haut.png"),
            PanelWidth - 19,
            8,
            _header.IsHovered ? GalvoriaHud.White : Muted
        );

        // Collapsed, only the header is drawn, matching the hidden hit areas.
        if (TrackedQuests.Collapsed || me == null)
        {
            return;
        }

        // Cards whose descriptor is gone are skipped. A story card with no step draws as an offer.
        foreach (var card in _shown)
        {
            if (QuestDescriptor.TryGet(card.QuestId, out var quest))
            {
                if (card.Story && card.TaskId == Guid.Empty)
                {
                    DrawStoryOffer(renderer, card, quest);
                }
                else
                {
                    DrawCard(renderer, card, quest, me, now);
                }
            }
        }

        // Les avis de recherche : rouge pour un criminel, bleu pour un policier.
        foreach (var card in _contracts.Values)
        {
            DrawContract(renderer, card, now);
        }

        // Le contrat du ruban, en bas de pile.
        if (_ribbonHit != null && Globals.RibbonContract is { } packet)
        {
            DrawRibbon(renderer, packet, _ribbonY, _ribbonHit.IsHovered, now);
        }
    }
    /// <summary>
    /// Draws a quest card: background, glint, name and step, follow diamond, objective or
    /// completion mark, then for tall cards the bar with its count, total and gain popup.
    /// </summary>
    private void DrawCard(Renderer renderer, Card card, QuestDescriptor quest, Player me, long now)
    {
        var y = card.Y;

        // Une quête qui vient d'être rendue resplendit, puis s'efface.
        var completed = TrackedQuests.TryGetFinishedAt(card.QuestId, out var finishedAt) &&
            !card.Story && // la quête principale n'est jamais « terminée » : elle change.
            (!me.QuestProgress.TryGetValue(card.QuestId, out var doneProgress) || doneProgress.TaskId == Guid.Empty);
        var fade = 1f;
        if (completed)
        {
            // Fades from 3600 ms to 4000 ms after the finish; at 3800 ms, remaining is 200 and
            // fade is 0.5.
            var remaining = FadeMs * 10 - (now - finishedAt);
            fade = Math.Clamp(remaining / (float)FadeMs, 0f, 1f);
        }

        var tall = card.Height == TallCard || card.Height == StoryTall;
        var shift = card.Story ? StoryShift : 0;
        var state = tall ? "haute" : "basse";
        // The finished look takes priority over hover, and hovering the follow button counts as
        // hovering the card.
        var suffix = completed ? "_finie" : card.Hit.IsHovered || (card.Follow?.IsHovered ?? false) ? "_survol" : string.Empty;

        var texture = card.Story
            ? $"galvoria_suivi_histoire_{state}{suffix}.png"
            : $"galvoria_suivi_carte_{state}{suffix}.png";
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(texture), 0, y, GalvoriaHud.WithAlpha(GalvoriaHud.White, fade));

        // Le reflet d'avancement : un éclair sur la carte — celui de la fierté quand la quête
        // est terminée, celui du pas avancé au milieu du déroulement.
        var glint = card.FlashAt > 0
            ? Math.Clamp(1f - ((now - card.FlashAt) / (float)FlashMs), 0f, 1f)
            : 0f;
        if (completed)
        {
            glint = Math.Clamp(1f - ((now - finishedAt) / (float)FlashMs), 0f, 1f);
        }

        if (glint > 0f)
        {
            var effect = completed
                ? GreenLight
                : GoldLight;
            var glow = card.Story ? $"galvoria_suivi_histoire_lueur_{state}.png" : $"galvoria_suivi_lueur_{state}.png";
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(glow), 0, y, GalvoriaHud.WithAlpha(effect, glint * 0.6f * fade));
        }

        // No progress on a completed card, and step is -1 when progress is missing or its task id
        // is not in the descriptor.
        var progress = completed ? null : me.QuestProgress.GetValueOrDefault(card.QuestId);
        var step = progress == null ? -1 : quest.Tasks.FindIndex(t => t.Id == progress.TaskId);

        // Le NOM de la quête — et le pas où elle en est, en petit, quand on le connaît.
        var stepWidth = 0;
        // 16 px on the right are kept free for the diamond, except on completed cards.
        var nameRight = completed ? 0 : 16;
        if (card.Story)
        {
            DrawStoryHeader(renderer, quest, y);
        }
        else if (!completed && step >= 0 && quest.Tasks.Count > 1)
        {
            var stepLabel = Strings.QuestTracker.Step.ToString(step + 1, quest.Tasks.Count);
            stepWidth = GalvoriaHud.TextSpaced(renderer, GalvoriaHud.SmallFont, 8, stepLabel, 256 - nameRight - 2, y + 3, HeaderHeight, 1, Fade(Muted, fade));
        }

        var nameAdjusted = 0;
        // The name fits into 238 px, minus the step label and the diamond reserve.
        var nameLine = GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 13, quest.Name, 238 - stepWidth - nameRight, ref nameAdjusted);
        GalvoriaHud.TextLeft(
            renderer,
            GalvoriaHud.StrongFont,
            13,
            nameLine,
            13,
            y + 3 + shift,
            HeaderHeight,
            Fade(completed ? GreenLight : card.Story ? GoldLight : Gold, fade)
        );

        if (!completed)
        {
            DrawFollow(renderer, card, y + shift);
        }

        if (completed)
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_coche.png"), 13, y + FirstCardY + shift, Fade(GreenLight, fade));
            GalvoriaHud.TextLeft(renderer, GalvoriaHud.SmallFont, 9, Strings.QuestTracker.Completed, 28, y + 25 + shift, FollowHit, Fade(GreenLight, fade));
        }
        else
        {
            // L'objectif de l'étape.
            var task = step >= 0 ? quest.Tasks[step] : null;
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_puce.png"), 15, y + 32 + shift, GalvoriaHud.Lerp(Muted, GoldLight, glint));
            var lineAdjusted = 0;
            var line = GalvoriaHud.Fit(renderer, GalvoriaHud.SmallFont, 9, ObjectiveOf(task), 230, ref lineAdjusted);
            GalvoriaHud.TextLeft(renderer, GalvoriaHud.SmallFont, 9, line, BarX, y + 25 + shift, FollowHit, White);
        }

        // Short cards stop after the objective line; the bar area exists only on tall cards.
        if (!tall)
        {
            return;
        }

        var barY = y + BarOffsetY + shift;
        var right = 256;

        var progressText = string.Empty;
        var rewardText = string.Empty;
        var rewardWidth = 0;
        var barWidth = BarMaxWidth;
        // With a known step, the bar shrinks to leave room for the count and total: 224 − total −
        // count − 10, kept between 40 and 228. Widths of 60 and 20 give 134.
        if (!completed && progress != null && step >= 0)
        {
            var task2 = quest.Tasks[step];
            // The displayed count is clamped to between 0 and the quantity, even if the server
            // reports more.
            progressText = GalvoriaHud.Amount(Math.Clamp(progress.TaskProgress, 0, task2.Quantity));
            rewardText = Strings.QuestTracker.Rest.ToString(GalvoriaHud.Amount(task2.Quantity));
            rewardWidth = GalvoriaHud.Measure(renderer, GalvoriaHud.StrongFont, 11, rewardText).X;
            var width = GalvoriaHud.Measure(renderer, GalvoriaHud.StrongFont, 11, progressText).X;
            barWidth = Math.Clamp(224 - rewardWidth - width - 10, 40, BarMaxWidth);
        }

        var track = GalvoriaHud.WithAlpha(GalvoriaHud.White, fade);
        GalvoriaHud.DrawSlanted(renderer, GalvoriaHud.Texture("galvoria_suivi_piste.png"), BarX, barY, barWidth, BarSlant, track);
        var shown = card.Gauge.Shown;
        // Any visible progress fills at least 6 px so a tiny fraction still shows; the value comes
        // from the eased gauge, not from the raw fraction.
        var filled = shown > 0f ? Math.Max((int)(barWidth * shown), 6) : 0;
        if (filled > 0)
        {
            var fill = GalvoriaHud.Texture(completed ? "galvoria_suivi_jauge_finie.png" : "galvoria_suivi_jauge.png");
            GalvoriaHud.DrawSlanted(renderer, fill, BarX, barY, filled, BarSlant, track);
            // While the gauge reports a positive Head, a trail and a spark are drawn at the end of
            // the fill, scaled by that value.
            if (card.Gauge.Head > 0f)
            {
                // La jonction qui rayonne en fuyant, l'éclat qui filtre par-dessus.
                var head = BarX + filled;
                GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_traine.png"), head - 30, barY, GalvoriaHud.WithAlpha(GalvoriaHud.White, card.Gauge.Head * 0.8f * fade));
                GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_eclat.png"), head - 18, barY - 13, GalvoriaHud.WithAlpha(GoldLight, card.Gauge.Head * 0.7f * fade));
            }
        }

        // Completed cards and cards with no known step draw no numbers.
        if (progressText.Length == 0)
        {
            return;
        }

        // The total is right-aligned at x 256, and the count is right-aligned just to its left.
        GalvoriaHud.TextRight(renderer, GalvoriaHud.StrongFont, 11, rewardText, right, barY - 7, FollowHit, Muted);

        // Une étape vient d'avancer : un éclat derrière le décompte.
        if (glint > 0f)
        {
            var effect = GalvoriaHud.Measure(renderer, GalvoriaHud.StrongFont, 11, progressText);
            GalvoriaHud.Draw(
                renderer,
                GalvoriaHud.Texture("galvoria_suivi_eclat.png"),
                right - rewardWidth - (effect.X / 2) - 16,
                barY - 13,
                GalvoriaHud.WithAlpha(Gold, glint * 0.55f)
            );
        }

        // « completed/needed », complété mis en valeur un court moment comme pour les compétences.
        GalvoriaHud.TextRight(renderer, GalvoriaHud.StrongFont, 11, progressText, right - rewardWidth, barY - 7, FollowHit, GalvoriaHud.Lerp(White, GoldLight, glint));

        // The gain popup rises up to 8 px as the glint fades. Its alpha stays at 1 while the glint
        // is above 0.625, about the first 340 ms.
        if (glint > 0f && card.Gain > 0)
        {
            var lift = (int)((1f - glint) * 8f);
            GalvoriaHud.TextRight(
                renderer,
                GalvoriaHud.StrongFont,
                11,
                Strings.QuestTracker.Gain.ToString(card.Gain),
                right - rewardWidth,
                barY - 24 - lift,
                16,
                GalvoriaHud.WithAlpha(GoldLight, Math.Min(1f, glint * 1.6f))
            );
        }
    }

    /// <summary>Le marquage de la quête principale : son étiquette, le chapitre et le palier
    /// en cours dans leur déroulement.</summary>
    private static void DrawStoryHeader(Renderer renderer, QuestDescriptor quest, int y)
    {
        var tag = Strings.Story.Tag.ToString();
        var tagWidth = GalvoriaHud.SpacedWidth(renderer, GalvoriaHud.NameFont, 8, tag, 2);
        GalvoriaHud.TextSpaced(renderer, GalvoriaHud.NameFont, 8, tag, 13 + tagWidth, y + 3, 16, 2, OrangeLight);

        var chapter = StoryThread.ChapterLabel(quest);
        if (chapter.Length > 0)
        {
            GalvoriaHud.Draw(
                renderer,
                GalvoriaHud.Texture("galvoria_suivi_puce.png"),
                13 + tagWidth + 5,
                y + 9,
                5,
                5,
                Muted
            );
            var width = GalvoriaHud.SpacedWidth(renderer, GalvoriaHud.SmallFont, 8, chapter, 1);
            GalvoriaHud.TextSpaced(renderer, GalvoriaHud.SmallFont, 8, chapter, 13 + tagWidth + 15 + width, y + 3, 16, 1, Muted);
        }

        var rank = StoryThread.RankOf(quest);
        if (rank is { } ranked)
        {
            GalvoriaHud.TextSpaced(
                renderer,
                GalvoriaHud.SmallFont,
                8,
                Strings.QuestTracker.Step.ToString(ranked.Item1, ranked.Item2),
                PanelWidth - 12,
                y + 3,
                16,
                1,
                Muted
            );
        }
    }

    /// <summary>La quête principale pas commencée : son nom d'abord, puis la main
    /// tendue — le PNJ de départ quand il est connu, l'appel au marqueur sinon.</summary>
    private static void DrawStoryOffer(Renderer renderer, Card card, QuestDescriptor quest)
    {
        var y = card.Y;
        var tall = card.Height == StoryTall;

        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture(tall ? "galvoria_suivi_histoire_haute.png" : "galvoria_suivi_histoire_basse.png"),
            0,
            y,
            GalvoriaHud.White
        );
        DrawStoryHeader(renderer, quest, y);

        var nameAdjusted = 0;
        var name = GalvoriaHud.Fit(renderer, GalvoriaHud.StrongFont, 13, quest.Name, 226, ref nameAdjusted);
        GalvoriaHud.TextLeft(renderer, GalvoriaHud.StrongFont, 13, name, 13, y + 3 + StoryShift, HeaderHeight, GoldLight);

        // Le losange descend avec le nom.
        DrawFollow(renderer, card, y + StoryShift);

        var giver = Globals.StoryGiver;
        var adjusted = 0;
        if (string.IsNullOrEmpty(giver))
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_puce.png"), 15, y + 32 + StoryShift, Muted);

            // Pas de PNJ connu : le marqueur prend le relais.
            GalvoriaHud.TextLeft(
                renderer,
                GalvoriaHud.SmallFont,
                9,
                GalvoriaHud.Fit(renderer, GalvoriaHud.SmallFont, 9, Strings.Story.Find, 230, ref adjusted),
                BarX,
                y + 25 + StoryShift,
                FollowHit,
                White
            );
            return;
        }

        // Le PNJ de départ, ou le niveau qui manque pour commencer la quête.
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("galvoria_suivi_marque.png"), 13, y + 28 + StoryShift, GalvoriaHud.White);
        var required = StoryThread.NiveauRequis(quest);
        // When the player's level is below the level required by StoryThread, the line names that
        // level and turns orange.
        var shortLevel = Globals.Me is { } me && required > me.Level;
        var line = shortLevel ? Strings.Story.LevelRequired.ToString(required, giver) : Strings.Story.Talk.ToString(giver);
        var lineLine = GalvoriaHud.Fit(renderer, GalvoriaHud.SmallFont, 9, line, BarMaxWidth, ref adjusted);
        GalvoriaHud.TextLeft(
            renderer,
            GalvoriaHud.SmallFont,
            9,
            lineLine,
            28,
            y + 25 + StoryShift,
            FollowHit,
            shortLevel ? OrangeLight : White
        );

        // Le bâtiment et le trajet en cases, quand on les connaît.
        var place = Globals.StoryPlace;
        var tiles = QuestMarkers.TilesToTarget(quest.Id);
        // The detail uses both place and distance when both are known, otherwise the distance
        // alone (a negative value means unknown), otherwise the place. With neither, nothing is
        // drawn.
        var detail = tiles >= 0 && place.Length > 0
            ? Strings.Story.PlaceDistance.ToString(place, tiles)
            : tiles >= 0
                ? Strings.Parties.Tiles.ToString(tiles)
                : place;
        if (detail.Length == 0)
        {
            return;
        }

        GalvoriaHud.Draw(
            renderer,
            GalvoriaHud.Texture("galvoria_suivi_puce.png"),
            16,
            y + 47 + StoryShift,
            5,
            5,
            Muted
        );
        var placeAdjusted = 0;
        var placeLine = GalvoriaHud.Fit(renderer, GalvoriaHud.SmallFont, 8, detail, BarMaxWidth, ref placeAdjusted);
        GalvoriaHud.TextLeft(renderer, GalvoriaHud.SmallFont, 8, placeLine, 28, y + 41 + StoryShift, 18, Muted);
    }

    /// <summary>
    /// Colors at full opacity are returned unchanged, so WithAlpha is not called.
    /// </summary>
    private static Color Fade(Color color, float alpha) => alpha >= 1f ? color : GalvoriaHud.WithAlpha(color, alpha);
}

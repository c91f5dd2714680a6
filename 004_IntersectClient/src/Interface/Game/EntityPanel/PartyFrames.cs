/*
 * Draws a vertical stack of up to five cards for the local player's other party members and lets a
 * click on a card target that member. Update() rebuilds a cached list of Card objects from the
 * roster, keeping each card's gauge motion across calls, puts the cards in roster order, and then
 * sizes and places the window. HudPanel.Render calls Draw, which paints every card from that
 * cached state alone. One hover control per slot is built once in the constructor and then only
 * shown, hidden, retitled and re-pointed, so _cards, _hoverIds and _hoverTips must stay aligned
 * with slot order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameFrame = Intersect.Client.Framework.GenericClasses.Rectangle;
using Framework = Intersect.Client.Framework;
using Intersect.Client.Entities;
using Intersect.Client.Localization;
using Intersect.Client.General;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Enums;
using Intersect.GameObjects;
using Color = Intersect.Color;
using Vitals = Intersect.Enums.Vital;

namespace Intersect.Client.Interface.Game.EntityPanel;


/// <summary>
/// Card stack for the other groupmates of the local player: portrait, name, level and the same
/// two gauges as the player: a hull that drains under its ghost, and energy shining a touch
/// more brightly while full. Anyone outside the sharing range is drawn at half opacity and shows
/// the distance in steps instead of the statuses. Clicking a card targets its member.
/// Update() reads the roster in the server's order, the leader first.
/// </summary>
public sealed class PartyFrames
{
    /// <summary>
    /// Layout in pixels, measured from a card's top-left corner. Card slot i starts at i *
    /// (CardHeight + CardGap), so slot 2 starts at 76.
    /// </summary>
    private const int Left = 4;
    private const int CardWidth = 190;
    private const int CardHeight = 36;
    private const int CardGap = 2;
    /// <summary>
    /// Caps both the members shown and the hover controls the constructor creates.
    /// </summary>
    private const int MaxCards = 5;
    private const int HexCenterX = 18;
    private const int HexCenterY = 18;
    private const int HexRadius = 17;
    /// <summary>
    /// DrawSprite skips HeadSkip rows below the sprite's top margin and then draws up to HeadRows
    /// source rows.
    /// </summary>
    private const int HeadSkip = 5;
    private const int HeadRows = 15;
    private const int NameX = 40;
    private const int NameY = 3;
    private const int NameHeight = 12;
    private const int StarSize = 11;
    private const int HpX = 40;
    private const int HpY = 16;
    private const int HpWidth = 134;
    private const int HpHeight = 10;
    private const int MpX = 44;
    private const int MpY = 29;
    private const int MpWidth = 112;
    private const int MpHeight = 4;
    private const int RightEdge = 176;
    private const int StatusSize = 10;
    private const int MaxStatuses = 3;
    private const int StripePeriod = 14;
    private const float StripeSpeed = 18f;
    /// <summary>
    /// The pulse runs while the target hull fraction is strictly between 0 and this value.
    /// </summary>
    private const float LowHealthRatio = 0.25f;
    private const float FarAlpha = 0.5f;

    /// <summary>
    /// Mouse input is off on the root, so only the hover children receive clicks.
    /// </summary>
    private readonly Framework.Gwen.Control.ImagePanel _window;
    private readonly HudPanel _panel;

    /// <summary>
    /// One entry per slot. _hoverIds is read when a click happens, and _hoverTips caches the last
    /// tooltip so SetToolTipText runs only when the text changes.
    /// </summary>
    private readonly Framework.Gwen.Control.Base[] _hovers = new Framework.Gwen.Control.Base[MaxCards];
    private readonly Guid[] _hoverIds = new Guid[MaxCards];
    private readonly string[] _hoverTips = new string[MaxCards];
    /// <summary>
    /// After Update this list matches the member order, and Draw uses each card's index as its
    /// slot.
    /// </summary>
    private readonly List<Card> _cards = new();
    /// <summary>
    /// Update uses this to compute elapsed time. Setting it in the constructor means the first
    /// frame measures from creation, and that value is then clamped.
    /// </summary>
    private long _lastUpdateTime;

    /// <summary>Le cadre racine.</summary>
    internal Framework.Gwen.Control.Base Fenetre => _window;
    public PartyFrames(Canvas gameCanvas)
    {
        _window = new Framework.Gwen.Control.ImagePanel(gameCanvas, nameof(PartyFrames))
        {
            ShouldDrawBackground = false,
            ShouldCacheToTexture = false,
            MouseInputEnabled = false,
        };

        _window.SetSize(CardWidth, CardHeight);
        // Covers the whole window; its Render forwards to Draw.
        _panel = new HudPanel(_window, this);
        _panel.SetBounds(0, 0, CardWidth, CardHeight);
        for (var slot = 0; slot < _hovers.Length; slot++)
        {
            // A per-iteration copy for the lambda. A `for` variable is shared across iterations,
            // so capturing slot would leave every handler reading MaxCards.
            var index = slot;
            var hover = new Framework.Gwen.Control.Base(_window, $"Member{slot}")
            {
                MouseInputEnabled = true,
            };
            // The click area starts at NameX, which leaves the portrait out, and is 150 px wide.
            hover.SetBounds(NameX, slot * (CardHeight + CardGap), CardWidth - NameX, CardHeight);
            // The id is looked up at click time, so a slot that Update re-points targets the
            // current member.
            hover.Clicked += (_, _) => TargetMember(_hoverIds[index]);
            hover.Hide();
            _hovers[slot] = hover;
        }

        _window.Hide();
        _lastUpdateTime = Timing.Global.MillisecondsUtc;
    }

    /// <summary>Bas du cadre, pour ce qui se pose dessous.</summary>
    public int Bottom => _window.Y + _window.Height;

    /// <summary>Vrai tant que le cadre est affiché.</summary>
    public bool IsShown => !_window.IsHidden;

    /// <summary>
    /// Runs the full refresh: it filters the roster, syncs and reorders cards, updates hovers, and
    /// resizes and positions the window. With no one to show, it hides and clears instead.
    /// </summary>
    public void Update()
    {
        var me = Globals.Me;
        var roster = me?.Party;
        // A roster of one holds only the player. Others keep roster order and are cut to five, so
        // a roster of 7 including the player gives 5 cards.
        var members = roster != null && roster.Count > 1
            ? roster.Where(member => member.Id != me.Id).Take(MaxCards).ToList()
            : new List<IPartyMember>();
        // The stack also hides when Disposition.Masquee reports Piece.Groupe.
        if (me == null || members.Count == 0 || Disposition.Masquee(Disposition.Piece.Groupe))
        {
            if (!_window.IsHidden)
            {
                _window.Hide();
                // Clearing the cards makes every card fresh on the next show, so gauges snap
                // instead of sliding.
                _cards.Clear();
            }

            return;
        }

        var now = Timing.Global.MillisecondsUtc;
        // Elapsed time in seconds is clamped to 0..0.1. A 2 s stall counts as 0.1 s, and a clock
        // going backwards counts as 0.
        var elapsed = Math.Clamp((now - _lastUpdateTime) / 1000f, 0f, 0.1f);
        _lastUpdateTime = now;
        // The first roster entry is the leader. When that is the player, no card is flagged.
        var leader = me.Party[0].Id;

        // Drops the cards of members no longer listed.
        _cards.RemoveAll(card => members.All(member => member.Id != card.Id));
        for (var i = 0; i < members.Count; i++)
        {
            var member = members[i];

            var card = _cards.FirstOrDefault(existing => existing.Id == member.Id);
            var fresh = card == null;
            if (card == null)
            {
                card = new Card { Id = member.Id };
                _cards.Add(card);
            }
            // Entries 0..i-1 already hold members 0..i-1, so moving this card to i keeps the list
            // in roster order. Example: cards [B,A] with members [A,B]; at i=0, A sits at 1, is
            // removed and is inserted at 0, giving [A,B].
            var currentIndex = _cards.IndexOf(card);
            if (currentIndex != i)
            {
                _cards.RemoveAt(currentIndex);
                _cards.Insert(i, card);
            }

            Refresh(card, member, leader, me, elapsed, now, fresh);

            var slot = _hovers[i];
            _hoverIds[i] = member.Id;
            if (_hoverTips[i] != card.Tooltip)
            {
                _hoverTips[i] = card.Tooltip;
                slot.SetToolTipText(card.Tooltip);
            }

            if (slot.IsHidden)
            {
                slot.Show();
            }
        }

        // Empty slots get Guid.Empty, so a click there stops early in TargetMember.
        for (var unused = members.Count; unused < _hovers.Length; unused++)
        {
            _hoverIds[unused] = Guid.Empty;
            if (!_hovers[unused].IsHidden)
            {
                _hovers[unused].Hide();
            }
        }

        // Gaps go only between cards. Three members give 3*38-2 = 112 px.
        var height = members.Count * (CardHeight + CardGap) - CardGap;
        _window.SetSize(CardWidth, height);
        _panel.SetBounds(0, 0, CardWidth, height);

        // Disposition.Poser receives the piece, the size, the default position (4, Top()) and the
        // parent, and the window goes where it says.
        var position = Disposition.Poser(
            Disposition.Piece.Groupe, CardWidth, height,
            Left, Top(),
            _window.Parent, true
        );
        _window.SetPosition(position.X, position.Y);

        if (_window.IsHidden)
        {
            _window.Show();
        }
    }

    /// <summary>Default vertical position of the stack.</summary>
    private static int Top() => 98;

    /// <summary>
    /// Fills a card from the roster line, live from the entity when it is there. A fresh card
    /// snaps its gauges; otherwise the gauges move towards the new values across the Update() calls.
    /// </summary>
    private static void Refresh(Card card, IPartyMember member, Guid leaderId, Player me, float elapsed, long now, bool fresh)
    {
        // Live values come from the entity only when it is a non-disposed Player in
        // Globals.Entities. Otherwise entity is null and roster values are used.
        var entity = Globals.Entities.TryGetValue(member.Id, out var existing) && existing is Player player && !player.IsDisposed
            ? player
            : null;

        card.Name = member.Name;
        card.Level = member.Level.ToString();
        card.IsLeader = member.Id == leaderId;
        // The step count is written straight into card.Steps.
        card.IsFar = IsOutOfRange(entity, me, out card.Steps);
        card.Accent = entity != null ? GalvoriaHud.AccentOf(entity) : GalvoriaHud.BaseAccent;

        // Live entity vitals take precedence over roster ones. Max values are at least 1, so the
        // fractions never divide by zero. Current values are clamped, so hp 150 of 120 reads 120
        // and 100%.
        var hp = entity?.Vital[(int)Vitals.Health] ?? member.Vital[(int)Vitals.Health];
        var maxHp = Math.Max(1, entity?.MaxVital[(int)Vitals.Health] ?? member.MaxVital[(int)Vitals.Health]);
        var ki = entity?.Vital[(int)Vitals.Mana] ?? member.Vital[(int)Vitals.Mana];
        var maxKi = Math.Max(1, entity?.MaxVital[(int)Vitals.Mana] ?? member.MaxVital[(int)Vitals.Mana]);
        hp = Math.Clamp(hp, 0, maxHp);
        ki = Math.Clamp(ki, 0, maxKi);

        card.IsDead = hp <= 0;

        // same scouter readout as the player: percentage in the card and exact counters in the
        // description, even for a member we cannot see.
        card.HpText = card.IsDead
            ? Strings.Parties.KnockedOut.ToString()
            : $"{hp * 100f / maxHp:0}%";
        var tooltip = $"{Strings.EntityBox.ShortVital0} {Strings.EntityBox.Vital0Value.ToString(GalvoriaHud.Amount(hp), GalvoriaHud.Amount(maxHp))} · {Strings.EntityBox.ShortVital1} {Strings.EntityBox.Vital1Value.ToString(GalvoriaHud.Amount(ki), GalvoriaHud.Amount(maxKi))}";
        card.Tooltip = card.IsLeader ? $"{Strings.Parties.Leader} · {tooltip}" : tooltip;

        // Far members get an empty status list, since DrawCard shows the distance in that space.
        RefreshStatuses(card, card.IsFar ? null : entity);

        var hpFraction = (float)hp / maxHp;
        var kiFraction = (float)ki / maxKi;
        // A fresh card jumps to the value; an existing one passes elapsed and now to the motion.
        if (fresh)
        {
            card.Hp.Snap(hpFraction);
            card.Mp.Snap(kiFraction);
        }
        else
        {
            card.Hp.Update(hpFraction, elapsed, now);
            card.Mp.Update(kiFraction, elapsed, now);
        }

        RefreshPortrait(card, member, entity);
    }

    /// <summary>
    /// Keeps the full-body sprite used for the portrait: from the entity when it is there, from
    /// the roster any other time. It is rebuilt only when the texture or the sprite changes.
    /// </summary>
    private static void RefreshPortrait(Card card, IPartyMember member, Entity entity)
    {
        // The entity's texture comes first. When it has none, the roster sprite name loads one
        // from the content manager.
        var texture = entity?.Texture;
        var spriteName = entity?.Sprite;
        if (texture == null && !string.IsNullOrWhiteSpace(member.Sprite))
        {
            texture = Globals.ContentManager.GetTexture(TextureType.Entity, member.Sprite);
            spriteName = member.Sprite;
        }
        // The key joins texture name and sprite name and is null without a texture. An unchanged
        // key returns before any work, so a still-missing texture costs nothing.
        var key = texture == null ? null : $"{texture.Name}|{spriteName}";
        if (key == card.PortraitKey)
        {
            return;
        }

        card.PortraitKey = key;
        card.Texture = texture;
        if (texture == null)
        {
            return;
        }

        // the standing body may live on a sheet: if so the card keeps that texture plus the slice.
        var pose = SpriteSheets.StandingBody(spriteName, texture.Name);
        // The sheet slice is used only when StandingBody returns a non-empty pose.
        if (pose != null && !pose.Value.IsEmpty)
        {
            card.Texture = pose.Value.Texture;
            card.Frame = new(pose.Value.Frame.Item1, pose.Value.Frame.Item2, pose.Value.Frame.Item3, pose.Value.Frame.Item4);
        }
        else
        {
            // Otherwise the frame is the first grid cell, with Max(1) guarding zero counts. A
            // 128x192 texture with 4 frames and 4 directions gives 32x48 at 0,0.
            card.Frame = new GameFrame(
                0, 0,
                texture.Width / Math.Max(1, Options.Instance.Sprites.NormalFrames),
                texture.Height / Math.Max(1, Options.Instance.Sprites.Directions)
            );
        }
    }

    /// <summary>
    /// Tells whether a groupmate is more than SharedXpRange steps off on the same map. Without a
    /// visible entity on the player's map nothing is decided and the member counts as in range.
    /// </summary>
    private static bool IsOutOfRange(Entity entity, Player me, out int steps)
    {
        // Steps stays 0 whenever no distance is decided.
        steps = 0;
        if (entity == null || entity.MapId != me.MapId)
        {
            return false;
        }

        // The larger axis difference counts. dx=3, dy=7 gives 7 steps, and only a value above
        // SharedXpRange is out, so equal counts as in range.
        steps = Math.Max(Math.Abs(entity.X - me.X), Math.Abs(entity.Y - me.Y));
        return steps > Options.Instance.Party.SharedXpRange;
    }

    /// <summary>
    /// Up to three icons of the spells on a groupmate, newest first, transformations left out.
    /// </summary>
    private static void RefreshStatuses(Card card, Entity entity)
    {
        // The list is rebuilt on every Update; null leaves it empty.
        card.Statuses.Clear();
        if (entity == null)
        {
            return;
        }

        // Walks the status list from its last entry backwards and stops once three icons are held.
        for (var i = entity.Status.Count - 1; i >= 0 && card.Statuses.Count < MaxStatuses; i--)
        {
            var status = entity.Status[i];
            if (status.Type == SpellEffect.Transform)
            {
                continue;
            }

            // Statuses with an unknown spell or a blank icon are skipped. A texture already in the
            // list is not added again, so two stacks of one spell take one slot.
            if (SpellDescriptor.TryGet(status.SpellId, out var spell) &&
                !string.IsNullOrWhiteSpace(spell.Icon))
            {
                var texture = Globals.ContentManager.GetTexture(TextureType.Spell, spell.Icon);
                if (texture != null && !card.Statuses.Contains(texture))
                {
                    card.Statuses.Add(texture);
                }
            }
        }
    }

    /// <summary>
    /// Targets the member for the player when it is visible on the map.
    /// </summary>
    private static void TargetMember(Guid id)
    {
        if (id == Guid.Empty || Globals.Me == null)
        {
            return;
        }

        // Targets only a visible, non-disposed Player; any other id does nothing.
        if (Globals.Entities.TryGetValue(id, out var entity) && entity is Player player && !player.IsDisposed)
        {
            Globals.Me.TryTarget(player);
        }
    }

    /// <summary>
    /// Paints cards in list order at each slot's offset, using one timestamp for all animations.
    /// </summary>
    private void Draw(Framework.Gwen.Renderer.Base renderer)
    {
        var now = Timing.Global.MillisecondsUtc;
        for (var slot = 0; slot < _cards.Count; slot++)
        {
            DrawCard(renderer, _cards[slot], slot * (CardHeight + CardGap), now);
        }
    }

    /// <summary>
    /// Plate, accent, leader star, name, level, distance or statuses, hull gauge, ki gauge and
    /// portrait. Anyone out of sharing range is drawn at half opacity.
    /// </summary>
    private static void DrawCard(Framework.Gwen.Renderer.Base renderer, Card card, int top, long now)
    {
        // Dim returns the colour untouched at full opacity and scales its alpha otherwise.
        var dim = card.IsFar ? FarAlpha : 1f;
        Color Dim(Color color) => dim >= 1f ? color : GalvoriaHud.WithAlpha(color, dim);
        // Low health uses the gauge's Target, not the shown value, and excludes dead and
        // exactly-zero hulls. lowPulse swings between 0 and 1 over time.
        var lowHealth = !card.IsDead && card.Hp.Target is > 0f and < LowHealthRatio;
        var lowPulse = lowHealth ? 0.5f + 0.5f * MathF.Sin(now * 0.0069813174f) : 0f;

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_equipier_plaque.png"), 0, top, Dim(GalvoriaHud.White));
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_equipier_accent.png"), 0, top,
            Dim(card.IsDead ? GalvoriaHud.Muted : card.Accent.Main));

        // Text starts at x=40, after the portrait. The leader star pushes it 14 px further right.
        var x = Left + 36;

        if (card.IsLeader)
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_equipier_etoile.png"), x, top + 3, Dim(GalvoriaHud.Gold));
            x += 14;
        }

        var nameColor = card.IsDead ? GalvoriaHud.Muted : GalvoriaHud.White;
        GalvoriaHud.TextLeft(renderer, GalvoriaHud.NameFont, 11, card.Name, x, top + 3, 12, Dim(nameColor), true);
        // Each field advances x by its measured width plus a margin, so the level follows the name
        // and statuses follow the level.
        x += GalvoriaHud.Measure(renderer, GalvoriaHud.NameFont, 11, card.Name).X + 5;

        GalvoriaHud.TextLeft(renderer, GalvoriaHud.StrongFont, 9, card.Level, x, top + 3, 12,
            Dim(card.IsDead ? GalvoriaHud.Muted : GalvoriaHud.Gold), true);
        x += GalvoriaHud.Measure(renderer, GalvoriaHud.StrongFont, 9, card.Level).X + 6;

        // out of range the distance in steps takes the place of the statuses, when it fits.
        if (card.IsFar)
        {
            // This is the space left before RightEdge (176). Under 24 px the distance is not
            // drawn. Fit may shorten the text and changes letterSpacing through ref.
            var limit = RightEdge - x;
            if (limit >= 24)
            {
                var letterSpacing = 1;
                var text = GalvoriaHud.Fit(renderer, GalvoriaHud.SmallFont, 8, Strings.Parties.FarSteps.ToString(card.Steps).ToUpperInvariant(), limit, ref letterSpacing);
                GalvoriaHud.TextSpaced(renderer, GalvoriaHud.SmallFont, 8, text, RightEdge, top + 3 + 1, 12, letterSpacing, Dim(GalvoriaHud.Red));
            }
        }
        else
        {
            DrawStatuses(renderer, card, x, top, dim);
        }

        // The hull gauge is at 40,16 and 134x10, with a percentage label. Its halo follows the
        // low-health pulse at 90%, without stripes.
        DrawGauge(renderer, "hud_equipier_pv", Left + 36, top + 16, 134, 10, card.Hp, card.HpText,
            GalvoriaHud.Red, lowPulse * 0.9f, false, now, dim);

        // ki: full = brighter shine, same breath as the player's gauge.
        var kiFull = card.Mp.Target >= 0.999f;
        // The 0.999 threshold lets a float just below 1 still count as full. The sine keeps alpha
        // between 0.1 and 1, and it is scaled by 0.7 below.
        var kiAlpha = kiFull ? 0.55f + 0.45f * MathF.Sin(now * 0.0028559933f) : 0f;
        DrawGauge(renderer, "hud_equipier_ki", 44, top + 29, 112, 4, card.Mp, null,
            GalvoriaHud.KiLight, kiAlpha * 0.7f, true, now, dim);

        // The portrait is drawn last, so it sits above the plate and gauges where they overlap.
        DrawPortrait(renderer, card, top, lowHealth, lowPulse, dim);
    }

    private static void DrawStatuses(Framework.Gwen.Renderer.Base renderer, Card card, int left, int top, float dim)
    {
        // Icons go right to left from RightEdge, 10 px wide with 2 px gaps. Drawing stops once an
        // icon would start left of `left`. With left=120, icons land at 166, 154 and 142.
        var right = RightEdge;
        foreach (var texture in card.Statuses)
        {
            var x = right - StatusSize;
            if (x < left)
            {
                break;
            }

            GalvoriaHud.Draw(renderer, texture, x, top + 3 + 1, StatusSize, StatusSize, GalvoriaHud.WithAlpha(GalvoriaHud.White, dim));
            right = x - 2;
        }
    }

    /// <summary>
    /// Layers go halo, track, ghost, fill, stripes, head, top and text. slash is half the height: 5
    /// for the hull and 2 for ki.
    /// </summary>
    private static void DrawGauge(Framework.Gwen.Renderer.Base renderer, string prefix, int x, int y, int width, int height, GaugeMotion motion, string value, Color haloColor, float haloAlpha, bool stripes, long now, float dim)
    {
        var slash = height / 2;
        var tint = GalvoriaHud.WithAlpha(GalvoriaHud.White, dim);

        // The halo is skipped below 0.01 and drawn 10 px up and to the left of the gauge.
        if (haloAlpha > 0.01f)
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(prefix + "_halo.png"), x - 10, y - 10, GalvoriaHud.WithAlpha(haloColor, haloAlpha * dim));
        }

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(prefix + "_piste.png"), x, y, tint);

        var shown = Math.Clamp(motion.Shown, 0f, 1f);
        // An empty gauge has width 0; any non-zero value gets at least slash+2. With width 134 and
        // shown 0.02, round(2.68)=3 becomes max(3,7)=7.
        var fillWidth = shown <= 0f ? 0 : Math.Max((int)MathF.Round(width * shown), slash + 2);
        var ghostWidth = (int)MathF.Round(width * Math.Clamp(motion.Ghost, 0f, 1f));

        // The ghost is drawn only where it reaches past the fill.
        if (ghostWidth > fillWidth)
        {
            GalvoriaHud.DrawSlanted(renderer, GalvoriaHud.Texture(prefix + "_ombre.png"), x, y, Math.Max(ghostWidth, slash + 2), slash, tint);
        }

        if (fillWidth > 0)
        {
            GalvoriaHud.DrawSlanted(renderer, GalvoriaHud.Texture(prefix + "_plein.png"), x, y, fillWidth, slash, tint);

            if (stripes)
            {
                // The stripes are inset by slash at both ends of the fill.
                DrawStripes(renderer, x + slash, y, fillWidth - 2 * slash, height, now, dim);
            }

            // The head is up to 14 px wide, ends slash before the fill's end and never starts
            // before x+slash. A narrower head takes the right part of the texture: width 6 gives u
            // from 8.25/16 to 14.75/16.
            if (motion.Head > 0.01f)
            {
                var head = GalvoriaHud.Texture("hud_joueur_tete.png");
                var headX = x + fillWidth - slash;
                var headStart = Math.Max(x + slash, headX - 14);
                var headWidth = headX - headStart;
                if (head != null && headWidth > 0)
                {
                    GalvoriaHud.Draw(renderer, head, headStart, y, headWidth, height,
                        GalvoriaHud.WithAlpha(GalvoriaHud.White, motion.Head * dim),
                        (14 - headWidth + 0.25f) / 16f, 0f, 14.75f / 16f, 1f);
                }
            }
        }

        // The top layer covers the fill, and the value text is placed 9 px in from the gauge's
        // right end.
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture(prefix + "_dessus.png"), x, y, tint);

        if (!string.IsNullOrEmpty(value))
        {
            GalvoriaHud.TextRight(renderer, GalvoriaHud.StrongFont, 8, value, x + width - 9, y, height, tint, true);
        }
    }

    /// <summary>Slow sweep of slashes over a filled gauge.</summary>
    private static void DrawStripes(Framework.Gwen.Renderer.Base renderer, int x, int y, int width, int height, long now, float dim)
    {
        var stripes = GalvoriaHud.Texture("hud_joueur_stries.png");
        if (stripes == null || width <= 0)
        {
            return;
        }

        // The offset in pixels is seconds*18 mod 14: now=1500 gives 27 mod 14 = 13. Tiles start
        // offset px left of x and step 14. Each is clipped to [x, x+width], with u trimmed to the
        // visible share.
        var offset = (int)((now / 1000.0 * 18.0) % 14);
        for (var startX = x - offset; startX < x + width; startX += 14)
        {
            var clippedStart = Math.Max(startX, x);
            var clippedEnd = Math.Min(startX + 14, x + width);
            if (clippedEnd > clippedStart)
            {
                GalvoriaHud.Draw(renderer, stripes, clippedStart, y, clippedEnd - clippedStart, height,
                    GalvoriaHud.WithAlpha(GalvoriaHud.White, dim),
                    (clippedStart - startX) / 14f, 0f, (clippedEnd - startX) / 14f, 1f);
            }
        }
    }

    /// <summary>
    /// Background, glow in the card's accent, the sprite (greyed once knocked out), the glass and
    /// the frame, which turns towards red and pulses while the hull is low.
    /// </summary>
    private static void DrawPortrait(Framework.Gwen.Renderer.Base renderer, Card card, int top, bool lowHealth, float lowPulse, float dim)
    {
        // The portrait starts 4 px left of the card and 2 px above it.
        int portraitX = -Left;
        int portraitY = top + 18 - 20;
        var face = GalvoriaHud.WithAlpha(GalvoriaHud.White, dim);

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_groupe_portrait_fond.png"), portraitX, portraitY, face);
        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_groupe_portrait_lueur.png"), portraitX, portraitY, GalvoriaHud.WithAlpha(card.Accent.Main, dim));
        if (card.Texture != null)
        {
            // A knocked-out member uses a fixed tint instead of white, still scaled by dim.
            DrawSprite(renderer, card, top, card.IsDead
                ? GalvoriaHud.WithAlpha(new Color(255, 92, 96, 108), dim)
                : face);
        }

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_groupe_portrait_verre.png"), portraitX, portraitY, face);

        var ringColor = card.Accent.Main;
        // Low health adds a red halo scaled by the pulse. It also blends the ring toward red by
        // 0.4 to 1.0.
        if (lowHealth)
        {
            GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_groupe_portrait_halo.png"), -10, top + 18 - 26,
                GalvoriaHud.WithAlpha(GalvoriaHud.Red, lowPulse * dim));
            ringColor = GalvoriaHud.Lerp(card.Accent.Main, GalvoriaHud.Red, 0.4f + 0.6f * lowPulse);
        }

        GalvoriaHud.Draw(renderer, GalvoriaHud.Texture("hud_groupe_portrait_cadre.png"), portraitX, portraitY, GalvoriaHud.WithAlpha(ringColor, dim));

        // The knocked-out label is centred in a 32x14 box over the portrait.
        if (card.IsDead)
        {
            GalvoriaHud.TextCenter(renderer, GalvoriaHud.StrongFont, 10, Strings.Parties.KnockedOut.ToString(),
                2, top + 18 - 7, 32, 14, GalvoriaHud.WithAlpha(GalvoriaHud.Red, dim), true);
        }
    }

    /// <summary>
    /// Draws the upper rows of the sprite, each source row doubled, clipped row by row to the
    /// hexagon of the portrait.
    /// </summary>
    private static void DrawSprite(Framework.Gwen.Renderer.Base renderer, Card card, int top, Color tint)
    {
        // Each source row becomes two screen rows. For each row, the hexagon width at that height
        // picks which source columns to draw.
        var texture = card.Texture;
        if (texture == null)
        {
            return;
        }

        // With an IntersectRenderer, DrawTextureBand gets half-pixel source offsets. Other
        // renderers get DrawTexturedRect with normalized coordinates.
        var intersect = renderer as IntersectRenderer;
        var frame = card.Frame;
        if (frame.Width < 1 || frame.Height < 1)
        {
            return;
        }

        // the head rows start a few pixels under the first solid row of the frame.
        var cardTop = top + HexCenterY;
        var topMargin = GalvoriaHud.TopMargin(texture, frame);
        // sourceY starts HeadSkip rows under the top margin but no lower than
        // frame.Height-HeadRows. A 48-high frame with margin 10 gives min(15, 33)=15. rows is then
        // at most 15 and never runs past the frame.
        var sourceY = frame.Y + Math.Min(Math.Max(0, topMargin + HeadSkip), Math.Max(0, frame.Height - HeadRows));
        var rows = Math.Clamp(frame.Y + frame.Height - sourceY, 0, HeadRows);
        // Screen x of source column c is diff + 2c, so column Width/2 lands on HexCenterX. With
        // Width 32, diff is -14 and column 16 lands at 18.
        var diff = HexCenterX - frame.Width;

        // The rows cover top+3 to top+33.
        var rowTop = top + HexCenterY - HeadRows;
        renderer.DrawColor = tint;
        for (var row = 0; row < rows; row++)
        {
            var rowY = rowTop + row * 2;
            // Distance from the hexagon centre is taken at the middle of the doubled row. Row 0
            // gives |top+4 - (top+18)| = 14 and is skipped. Row 7 gives 0 and a half width of
            // 15.5.
            var dist = MathF.Abs(rowY + 1f - cardTop);
            if (dist > 13.222f)
            {
                continue;
            }

            var halfWidth = 15.5f - dist / 1.732f;
            if (halfWidth <= 0f)
            {
                continue;
            }

            // The hexagon span is mapped back to source columns, rounding inward, and clipped to
            // the frame. With Width 32 and dist 0, columns 9 to 23 give 14 columns, drawn 28 px
            // wide from x=4.
            var bandLeft = Math.Max(0, (int)MathF.Ceiling((HexCenterX - halfWidth - diff) / 2f));
            var bandRight = Math.Min(frame.Width, (int)MathF.Floor((HexCenterX + halfWidth - diff) / 2f));
            if (bandRight <= bandLeft)
            {
                continue;
            }

            var run = bandRight - bandLeft;
            if (intersect == null)
            {
                renderer.DrawTexturedRect(
                    texture,
                    new GameFrame(diff + bandLeft * 2, rowY, run * 2, 2),
                    tint,
                    (frame.X + bandLeft) / (float)texture.Width,
                    (sourceY + row) / (float)texture.Height,
                    (frame.X + bandRight) / (float)texture.Width,
                    (sourceY + row + 1) / (float)texture.Height
                );
                continue;
            }

            intersect.DrawTextureBand(
                texture,
                frame.X + bandLeft + 0.5f, sourceY + row + 0.5f, run + 0.49f, 1.49f,
                diff + bandLeft * 2, rowY, (run + 0.49f) * 2f, 2.98f
            );
        }
    }

    /// <summary>
    /// Cached per-member state that Update fills and Draw reads. Id matches the card to its roster
    /// entry across calls.
    /// </summary>
    private sealed class Card
    {
        public Guid Id;
        public string Name = string.Empty;
        public string Level = string.Empty;
        public bool IsLeader;
        public bool IsFar;
        public int Steps;
        public bool IsDead;
        public string HpText = string.Empty;
        public string Tooltip = string.Empty;

        // the two motions wear the player's own names — the hull and the ki — so the card
        // reads in the same vocabulary as the client
        public readonly GaugeMotion Hp = new();
        public readonly GaugeMotion Mp = new();

        /// <summary>The portrait keeps the full-body sprite of the avatar, rebuilt only on
        /// change.</summary>
        public IGameTexture Texture;
        public GameFrame Frame;
        /// <summary>
        /// Holds "textureName|spriteName", or null when no texture was found.
        /// </summary>
        public string PortraitKey;

        /// <summary>
        /// Up to three spell icons the member is wearing, newest first.
        /// </summary>
        public readonly List<IGameTexture> Statuses = new();

        public GalvoriaHud.Accent Accent = GalvoriaHud.BaseAccent;
    }

    /// <summary>
    /// A child control that draws the base control and then hands its renderer to the owner's Draw.
    /// Mouse input is off, and ShouldClip returns false.
    /// </summary>
    private sealed class HudPanel : Framework.Gwen.Control.Base
    {
        private readonly PartyFrames _owner;

        public HudPanel(Framework.Gwen.Control.Base parent, PartyFrames owner) : base(parent, "HudPanel")
        {
            _owner = owner;
            MouseInputEnabled = false;
        }

        protected override bool ShouldClip => false;

        protected override void Render(Framework.Gwen.Skin.Base skin)
        {
            base.Render(skin);
            _owner.Draw(skin.Renderer);
        }
    }
}

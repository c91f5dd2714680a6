/*
 * Draws the party window as three panels and reads the party fresh from Globals.Me.Party on every
 * draw. The left rail shows the player's experience share, the share range and a leave button. The
 * centre column holds an invite bar, one card per member, and empty slots up to the configured
 * maximum. The right sheet details one member. The selection lives in _choisi: clicking a card or
 * one of its buttons sets it, and DrawFiche falls back to the first member and writes that id
 * back. The invite text box is built once in the constructor and re-sized by Update only while the
 * window is shown. Either Enter or the invite button sends the invite through Inviter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intersect.Client.Entities;
using Intersect.Client.Framework.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Clan;
using Intersect.Client.Interface.Game.Dungeons;
using Intersect.Client.Interface.Game.Housing;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Framework.Gwen.Renderer;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Intersect.Client.Networking;

namespace Intersect.Client.Interface.Game.Groupe;

/// <summary>
/// Fenêtre du groupe partagée au recensement : le rail recense l'équipe et prévient de qui peut
/// en bénéficier, l'onglet central la compose, et la fiche détaille le membre retenu, tous deux
/// dans le langage de la technologie, sur la toile à 1240 × 748.
/// </summary>
internal sealed class FenetreGroupe : FenetreCharte
{
    /// <summary>
    /// Window size in the same unscaled units as every layout constant below; Place uses it for
    /// width and height.
    /// </summary>
    private const float Largeur = 1240f;
    private const float Hauteur = 748f;
    private const float BodyTop = 58f;
    private const float BodyHeight = 676f;

    /// <summary>
    /// The three columns are the rail at 14–238, the centre at 248–948 and the sheet at 958–1226.
    /// That leaves 10-unit gutters between them and a 14-unit right edge inside the 1240 width.
    /// </summary>
    private const float RailLeft = 14f;
    private const float RailWidth = 224f;
    private const float CenterLeft = 248f;
    private const float CenterWidth = 700f;
    private const float Marge = 16f;
    private const float FicheLeft = 958f;
    private const float FicheWidth = 268f;

    /// <summary>
    /// Rows in the centre column: the invite bar spans 74–110, the list title 124–158, and the
    /// first card starts at 170.
    /// </summary>
    private const float InviteTop = 74f;
    private const float InviteHeight = 36f;
    private const float TitreTop = 124f;
    private const float TitreHeight = 34f;
    private const float ListeTop = 170f;
    /// <summary>
    /// CardWidth is the 700-wide centre column minus a 16-unit margin on each side. Each card
    /// advances the list by CardHeight + CardGap = 106.
    /// </summary>
    private const float CardWidth = 668f;
    private const float CardHeight = 96f;
    private const float CardGap = 10f;
    /// <summary>
    /// The invite bar width of 532, plus an 8 gap, plus the 128-wide send button adds up to 668, so
    /// the bar row lines up with the cards.
    /// </summary>
    private const float InviteLargeur = 532f;

    private static readonly Color BodyLight = new(255, 196, 204, 220);
    private static readonly Color GreyFrame = new(255, 70, 78, 96);
    private static readonly Color Rouge = new(255, 255, 120, 110);
    private static readonly Color Vie = new(255, 98, 212, 120);
    private static readonly Color KiBleu = new(255, 92, 170, 255);

    /// <summary>
    /// Guid.Empty at start matches no member, so Choisi falls back to the first one. DrawFiche then
    /// stores that member's id here.
    /// </summary>
    private Guid _choisi;

    /// <summary>
    /// Assigned in ConstruireChamp, which the constructor calls, so every other member can use it
    /// without a null check.
    /// </summary>
    private TextBox _invitation = null!;

    public FenetreGroupe(Canvas gameCanvas) : base(gameCanvas, "FenetreGroupe")
    {
        ConstruireChamp();
    }

    protected override Rectangle Place => new(180, 76, (int)Largeur, (int)Hauteur);

    public override void Hide()
    {
        // Focus is removed before hiding so keystrokes stop landing in a field that is no longer
        // drawn.
        _invitation.Blur();
        base.Hide();
    }

    public void Update()
    {
        // Nothing is re-placed while hidden. Once visible again, the next call re-applies the
        // window and field bounds.
        if (IsHidden)
        {
            return;
        }

        Placer();
        PlacerChamp();
    }

    private void ConstruireChamp()
    {
        // No background is drawn because DrawCentre paints the dark invite bar and its outline
        // behind this box. Input is capped at 32 characters.
        _invitation = new TextBox(this, "Invitation")
        {
            Font = TechniqueArt.Body,
            FontSize = 11,
            ShouldDrawBackground = false,
            MaximumLength = 32,
        };

        _invitation.SetTextColor(TechniqueArt.Text, ComponentState.Normal);
        // Enter in the field runs the same path as the invite button.
        _invitation.SubmitPressed += (_, _) => Inviter();
        Interface.FocusComponents.Add(_invitation);
    }

    private void PlacerChamp()
    {
        // Size and bounds are assigned only when they differ from the current values, so an
        // unchanged layout leaves the control untouched each frame.
        if (_invitation.FontSize != Pt(13.5f))
        {
            _invitation.FontSize = Pt(13.5f);
        }

        // The field sits inside the invite bar. x 298 is CenterLeft 248 + 16 + 34, which clears
        // the icon and matches where the placeholder hint is drawn. It is inset 4 from the top and
        // bottom, giving a height of 28, and its width is 532 − 44 = 488.
        var champ = _d.R(298f, InviteTop + 4f, InviteLargeur - 44f, InviteHeight - 8f);
        if (_invitation.X != champ.X || _invitation.Y != champ.Y ||
            _invitation.Width != champ.Width || _invitation.Height != champ.Height)
        {
            _invitation.SetBounds(champ.X, champ.Y, champ.Width, champ.Height);
        }
    }

    private void Inviter()
    {
        // Surrounding spaces are dropped before sending, and text that is empty or only spaces
        // sends nothing.
        var joueur = _invitation.Text?.Trim();
        if (string.IsNullOrEmpty(joueur))
        {
            return;
        }

        Networking.PacketSender.SendPartyInvite(joueur);
        // Clearing and re-focusing lets another name be typed straight away. The empty text also
        // makes DrawCentre show the placeholder again.
        _invitation.SetText(string.Empty);
        _invitation.Focus();
    }

    /// <summary>
    /// DrawCentre uses this to turn the invite bar outline to the Ki colour while the field holds
    /// keyboard focus.
    /// </summary>
    private bool ChampAuClavier() => ReferenceEquals(InputHandler.KeyboardFocus, _invitation);

    /// <summary>
    /// A missing party yields an empty list, and null entries are dropped. Order is kept because
    /// index 0 is what EstChef and JeMene treat as the leader.
    /// </summary>
    private static List<IPartyMember> Membres() =>
        (Globals.Me?.Party ?? []).Where(membre => membre != null).ToList();

    /// <summary>
    /// Clamped to at least 1, so the slot count shown and the free-slot loop never work from zero
    /// or a negative setting.
    /// </summary>
    private static int Maximum => Math.Max(1, Options.Instance.Party.MaximumMembers);

    private static bool EstMoi(IPartyMember membre) => Globals.Me != null && membre.Id == Globals.Me.Id;

    /// <summary>
    /// True only for the member whose id matches the first entry; an empty list has no leader.
    /// </summary>
    private static bool EstChef(List<IPartyMember> membres, IPartyMember membre) =>
        membres.Count > 0 && membres[0].Id == membre.Id;

    /// <summary>
    /// True when the local player is the first entry. Kick actions are offered only in that case.
    /// </summary>
    private static bool JeMene(List<IPartyMember> membres) =>
        Globals.Me != null && membres.Count > 0 && membres[0].Id == Globals.Me.Id;

    /// <summary>
    /// Keeps the stored selection if that member is still present, otherwise takes the first
    /// member; null only when the list is empty.
    /// </summary>
    private IPartyMember? Choisi(List<IPartyMember> membres) =>
        membres.FirstOrDefault(membre => membre.Id == _choisi) ?? membres.FirstOrDefault();

    /// <summary>
    /// Part de chacun quand le groupe s'est constitué : le bonus partagé qui revient à chaque membre
    /// est divisé par l'effectif, si bien que l'ensemble reste celui prévu par la configuration.
    /// </summary>
    private static (int Part, int SansBonus) Part(int membres)
    {
        // Clamping to 1 avoids dividing by zero. With BonusExperiencePercentPerMember = 20 and 3
        // members, bonus is 0.2, so Part is round((1 + 0.6) / 3 × 100) = 53 and SansBonus is
        // round(100 / 3) = 33. With a bonus of 0 the two values are equal.
        membres = Math.Max(1, membres);
        var bonus = Options.Instance.Party.BonusExperiencePercentPerMember / 100f;

        return ((int)Math.Round((1f + membres * bonus) / membres * 100f), (int)Math.Round(100f / membres));
    }

    /// <summary>
    /// Un membre trop loin de soi ne partage plus l'expérience : la portée annoncée au-dessus de sa
    /// carte l'indique avant que le compte soit fait, plutôt qu'après avoir vaincu dans son dos.
    /// </summary>
    private static bool HorsDePortee(IPartyMember membre)
    {
        var moi = Globals.Me;
        // Returns false when there is no local player, when the member is the player, when the
        // member has no local entity, or when they are on another map. Only members seen on the
        // same map can be flagged.
        if (moi == null || membre.Id == moi.Id)
        {
            return false;
        }

        if (!Globals.Entities.TryGetValue(membre.Id, out var entite) || entite == null)
        {
            return false;
        }

        if (entite.MapId != moi.MapId)
            return false;

        // The distance is the larger of the two axis gaps. For example, dx 5 and dy 12 give 12,
        // which exceeds a range of 10. A gap exactly equal to the range still counts as in range.
        return Math.Max(Math.Abs(entite.X - moi.X), Math.Abs(entite.Y - moi.Y)) > Options.Instance.Party.SharedXpRange;
    }

    private static (long Actuel, long Maximum) Vital(IPartyMember membre, int index)
    {
        // A missing vital reads as (0, 1), so gauges draw empty and never divide by zero. Index 0
        // is drawn as life and index 1 as ki.
        if (index >= membre.Vital.Length || index >= membre.MaxVital.Length)
        {
            return (0, 1);
        }

        // The maximum is at least 1 and the current value is held between 0 and that maximum. A
        // current of 150 over a max of 100 gives (100, 100), and a max of 0 gives (0, 1).
        var maximum = Math.Max(1L, membre.MaxVital[index]);
        return (Math.Clamp(membre.Vital[index], 0L, maximum), maximum);
    }

    /// <summary>
    /// Fraction de jauge en nombres entiers, les milliers séparés par une espace.
    /// </summary>
    private static string Chiffres(long actuel, long maximum) =>
        $"{actuel:N0} / {maximum:N0}".Replace(',', ' ');

    protected override void Dessiner(Base renderer, long now)
    {
        // Draw order: frame, then title bar, then the count and label, then rail, centre and sheet
        // from left to right.
        DessinerCadre(renderer);
        var dessousBarre = DessinerBarre(renderer, Strings.Parties.Title.ToString());

        var membres = Membres();
        if (membres.Count > 0)
        {
            var ligne = _d.Y(23f);
            // The value DessinerBarre returns is used here as an x position. The count text is
            // right-aligned 18 units to its left.
            var horsChamp = dessousBarre - _d.L(18f);
            var largeurRappel = TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(16f), Strings.Parties.Count.ToString(membres.Count, Maximum), horsChamp, ligne, A(TechniqueArt.Text));
            // The "MEMBERS" label is then right-aligned 8 units left of the count, so its position
            // depends on the measured count width.
            horsChamp -= largeurRappel + _d.L(8f);

            var etiquette = Strings.Parties.Members.ToString().ToUpperInvariant();
            var largeurEtiquette = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), etiquette, _d.Em(0.16f, 10f));
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), etiquette, horsChamp - largeurEtiquette, ligne + _d.L(1f), _d.Em(0.16f, 10f), A(TechniqueArt.Dim));
        }

        DrawRail(renderer, membres);
        DrawCentre(renderer, membres);
        DrawFiche(renderer, membres);
    }

    protected override void DessinerDessus(Base renderer, long now) => DessinerEtiquette(renderer, now);

    // ---- Helpers visuels ----

    private void Panel(Base renderer, Rectangle rect) =>
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);

    /// <summary>Portrait dans un hexagone de technologie, la tête du sprite rognée à l'intérieur.</summary>
    private void Portrait(Base renderer, string sprite, Rectangle hex, Color accent, bool eteint)
    {
        // The hexagon is drawn even when no head can be shown, so a member with a blank or unknown
        // sprite still gets a frame.
        Hexagone(renderer, hex, accent, null, TechniqueArt.White, eteint);

        // The inset is applied twice on each side. With a margin of 5 and a 54-wide hex, the head
        // fills a 34-square area offset by 10.
        var marge = Math.Max(2, _d.L(5f));
        var interieur = new Rectangle(hex.X + marge * 2, hex.Y + marge * 2, hex.Width - marge * 4, hex.Height - marge * 4);

        var tete = string.IsNullOrWhiteSpace(sprite) ? null : DungeonEntryWindow.StandingFrame(sprite);
        if (tete == null)
        {
            return;
        }

        // FenetreClan.Tete gives the texture, the top-left UV and a side length in pixels. The
        // right and bottom UVs divide that side by the texture size.
        var (texture, u, v, cote) = FenetreClan.Tete(sprite, tete.Value);
        // Out-of-range members get a greyed tint on their head, matching the greyed hexagon drawn
        // with the same flag.
        var tint = eteint ? new Color(255, 196, 202, 214) : TechniqueArt.White;
        EntityPanel.GalvoriaHud.Draw(renderer, texture,
            interieur.X, interieur.Y, interieur.Width, interieur.Height, A(tint),
            u, v, u + cote / texture.Width, v + cote / texture.Height);
    }

    /// <summary>Silhouette du membre debout, les pieds calés à <paramref name="piedsY"/>.</summary>
    private void Debout(Base renderer, string sprite, int centreX, int piedsY, int hauteur)
    {
        if (string.IsNullOrWhiteSpace(sprite))
        {
            return;
        }

        var frame = DungeonEntryWindow.StandingFrame(sprite);
        if (frame == null)
        {
            return;
        }

        var (texture, sx, sy, sw, sh) = frame.Value;
        // The scale is a whole number of at least 1, so each source pixel covers the same screen
        // area. For example, a target of 150 over a 64-tall frame rounds 2.34 down to 2, giving a
        // figure 128 tall.
        var echelle = Math.Max(1, (int)MathF.Round(hauteur / sh));
        var w = (int)(sw * echelle);
        var h = (int)(sh * echelle);
        // The sprite is centred on centreX with its bottom edge at piedsY, so a taller frame grows
        // upward.
        EntityPanel.GalvoriaHud.Draw(renderer, texture,
            centreX - w / 2, piedsY - h, w, h, A(TechniqueArt.White),
            sx / texture.Width, sy / (float)texture.Height,
            (sx + sw) / texture.Width, (sy + sh) / (float)texture.Height);
    }

    /// <summary>
    /// Jauge de technologie : fond sombre, part remplie selon la valeur, intitulé à gauche et, au
    /// besoin, chiffres à droite sur un voile sombre qui les garde lisibles.
    /// </summary>
    private void Jauge(Base renderer, Rectangle rail, long actuel, long maximum, Color couleur, string? intitule, bool chiffresDedans)
    {
        TechniqueArt.Fill(renderer, rail, A(new Color(255, 7, 10, 18)));
        TechniqueArt.Outline(renderer, rail, A(TechniqueArt.Line));

        // Vital guarantees maximum ≥ 1 and actuel within range. On a 300-wide rail, 25 of 100
        // fills 75 units.
        var remplie = (int)(rail.Width * (actuel / (float)maximum));
        if (actuel > 0)
        {
            // The filled part is inset by 1 on each side and kept at least 2 wide, so any non-zero
            // value stays visible. A value of 0 draws no fill.
            var part = new Rectangle(rail.X + 1, rail.Y + 1, Math.Max(2, remplie - 2), rail.Height - 2);
            TechniqueArt.FillHorizontal(renderer, part, A(couleur, 0.75f), A(couleur), A(couleur, 0.9f));
        }

        if (intitule != null)
        {
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9.5f), intitule, rail.X + _d.L(6f), rail.Y + rail.Height / 2, _d.Em(0.1f, 9.5f), A(TechniqueArt.White, 0.92f));
        }

        if (chiffresDedans)
        {
            var chaine = Chiffres(actuel, maximum);
            var largeur = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(10f), chaine).X;
            // A translucent dark backing sized to the measured numbers sits behind them, running
            // from 10 units plus the text width left of the edge to 1 unit inside it.
            TechniqueArt.Fill(renderer, new Rectangle(rail.Right - _d.L(10f) - largeur, rail.Y + 1, largeur + _d.L(9f), rail.Height - 2), A(new Color(150, 6, 8, 14)));
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(10f), chaine, rail.Right - _d.L(6f), rail.Y + rail.Height / 2, A(TechniqueArt.Text));
        }
    }

    /// <summary>Pastille d'état, pleine ou seulement cernée, calée à droite sur <paramref name="droite"/>.</summary>
    private void Puce(Base renderer, string texte, int droite, int milieu, Color couleur, bool pleine)
    {
        // Width is the spaced text width plus 12 units of padding, and the pill is 18 high centred
        // on milieu. Callers compute the same width to pass a right edge that makes the pill start
        // at their running x.
        var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), texte, _d.Em(0.1f, 10f)) + _d.L(12f);
        var puce = new Rectangle(droite - largeur, milieu - _d.L(9f), largeur, _d.L(18f));
        // A filled pill uses dark text on the colour, while an outlined pill uses the colour for
        // both its border and its text.
        if (pleine)
        {
            TechniqueArt.Fill(renderer, puce, A(couleur));
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10f), texte, puce.X + puce.Width / 2, puce.Y + puce.Height / 2, _d.Em(0.1f, 10f), A(Housing.HouseArt.Dark));
        }
        else
        {
            TechniqueArt.Fill(renderer, puce, A(new Color(178, 6, 8, 14)));
            TechniqueArt.Outline(renderer, puce, A(couleur, 0.6f), 1);
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10f), texte, puce.X + puce.Width / 2, puce.Y + puce.Height / 2, _d.Em(0.1f, 10f), A(couleur));
        }
    }

    // ---- Rail : recensement de l'équipe ----

    private void DrawRail(Base renderer, List<IPartyMember> membres)
    {
        Panel(renderer, _d.R(RailLeft, BodyTop, RailWidth, BodyHeight));

        var gauche = _d.X(30f);
        var largeur = _d.L(192f);
        // y is kept in unscaled units and converted at each draw, so the step sizes below match
        // the other layout constants.
        var y = 80f;

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), Strings.Parties.YourParty.ToString().ToUpperInvariant(), gauche, _d.Y(y), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
        y += 20f;

        // With no party, only the hint is drawn, wrapped to at most 8 lines. There is no share box
        // and no leave button.
        if (membres.Count == 0)
        {
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Parties.AloneHint, largeur, 8))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, gauche, _d.Y(y), A(BodyLight));
                y += 16f;
            }

            return;
        }

        var (part, sansBonus) = Part(membres.Count);

        var bonus = _d.R(24f, y, 204f, 104f);
        TechniqueArt.Fill(renderer, bonus, A(TechniqueArt.White, 0.03f));
        TechniqueArt.Outline(renderer, bonus, A(TechniqueArt.Line));
        TechniqueArt.Fill(renderer, new Rectangle(bonus.X, bonus.Y, _d.L(3f), bonus.Height), A(TechniqueArt.Gold));

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Parties.YourShare.ToString().ToUpperInvariant(), bonus.X + _d.L(14f), bonus.Y + _d.L(16f), _d.Em(0.12f, 10f), A(TechniqueArt.Soft));
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(30f), $"{part} %", bonus.X + _d.L(14f), bonus.Y + _d.L(50f), A(TechniqueArt.Gold));

        // The line without the bonus appears only when the share beats an even split. With a bonus
        // of 0 the two rounded values are equal, so it stays hidden.
        if (part > sansBonus)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), Strings.Parties.WithoutBonus.ToString(sansBonus), bonus.X + _d.L(14f), bonus.Y + _d.L(84f), A(TechniqueArt.Dim));
        }

        y += 116f;

        var portee = _d.R(24f, y, 204f, 84f);
        TechniqueArt.Fill(renderer, portee, A(TechniqueArt.White, 0.03f));
        TechniqueArt.Outline(renderer, portee, A(TechniqueArt.Line));
        TechniqueArt.Fill(renderer, new Rectangle(portee.X, portee.Y, _d.L(3f), portee.Height), A(TechniqueArt.Line2));

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), Strings.Parties.ShareRange.ToString().ToUpperInvariant(), portee.X + _d.L(14f), portee.Y + _d.L(16f), _d.Em(0.12f, 10f), A(TechniqueArt.Soft));

        var rayon = Strings.Parties.Tiles.ToString(Options.Instance.Party.SharedXpRange);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17f), rayon, portee.X + _d.L(14f), portee.Y + _d.L(42f), A(TechniqueArt.Text));

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11f), Strings.Parties.RangeHint, portee.X + _d.L(14f), portee.Y + _d.L(66f), A(TechniqueArt.Dim));

        var quitter = _d.R(30f, 686f, 192f, InviteHeight);
        Housing.HouseArt.Hollow(renderer, _d, quitter, Strings.Parties.Leave.ToString(), IsHot("quitter"), _fade, Rouge);

        if (IsHot("quitter"))
        {
            Etiqueter("quitter", quitter, Strings.Parties.LeaveTip);
        }

        // Clicking sends the leave request directly; hovering only adds the tooltip.
        AddHit(quitter, "quitter", PacketSender.SendPartyLeave);
    }

    // ---- Centre : composition de l'équipe ----

    private void DrawCentre(Base renderer, List<IPartyMember> membres)
    {
        Panel(renderer, _d.R(CenterLeft, BodyTop, CenterWidth, BodyHeight));

        var inviter = _d.R(CenterLeft + 16f, InviteTop, InviteLargeur, InviteHeight);
        TechniqueArt.Fill(renderer, inviter, A(new Color(255, 7, 10, 18)));
        // The outline switches to the Ki colour while the text box has keyboard focus.
        TechniqueArt.Outline(renderer, inviter, A(ChampAuClavier() ? TechniqueArt.Ki : TechniqueArt.Line2));

        var icone = _d.L(14f);
        Lisser("galvoria_amis_icone_groupe.png", new Rectangle(inviter.X + _d.L(10f), inviter.Y + (inviter.Height - icone) / 2, icone, icone), A(TechniqueArt.Soft));

        if (string.IsNullOrEmpty(_invitation.Text))
        {
            // The placeholder is drawn 34 units in, the same x where PlacerChamp places the text
            // box, so typed text replaces it in place.
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(13.5f), Strings.Parties.InviteHint, inviter.X + _d.L(34f), inviter.Y + inviter.Height / 2, A(TechniqueArt.Dim));
        }

        var envoyer = _d.R(CenterLeft + 16f + InviteLargeur + 8f, InviteTop, 128f, InviteHeight);
        // The button looks ready only with non-blank text and a free slot. Its hit zone is added
        // regardless, and Inviter itself ignores blank text.
        var pret = (_invitation.Text?.Trim().Length ?? 0) > 0 && membres.Count < Maximum;
        Housing.HouseArt.Cta(renderer, _d, envoyer, Strings.Parties.InviteButton.ToString(), pret, pret && IsHot("inviter"), _fade);
        AddHit(envoyer, "inviter", Inviter);

        // En-tête de la liste, sous la barre de recherche comme le voudrait une liste de clan.
        var enTete = _d.Y(TitreTop + 17f);
        Intersect.Client.Interface.Game.Dungeons.DungeonHud.Diamond(renderer, _d.X(CenterLeft + 16f) + _d.L(6f), enTete, _d.L(10f), A(TechniqueArt.Green));

        var titre = Strings.Parties.Members.ToString().ToUpperInvariant();
        var largeurTitre = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(22f), titre, _d.X(CenterLeft + 16f) + _d.L(20f), enTete, A(TechniqueArt.Text));
        if (membres.Count > 0)
        {
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(13f), Strings.Parties.Count.ToString(membres.Count, Maximum), _d.X(CenterLeft + 16f) + _d.L(20f) + largeurTitre + _d.L(12f), enTete + _d.L(2f), A(TechniqueArt.Dim));
        }

        if (membres.Count == 0)
        {
            // x 598 is the middle of the centre column, 248 + 700 / 2.
            var cx = _d.X(598f);
            var cy = 320f;

            TechniqueArt.Glow(renderer, cx, _d.Y(cy), _d.L(120f), A(TechniqueArt.Ki, 0.12f), additive: true);
            var embleme = _d.L(44f);
            Lisser("galvoria_carte_icone_groupe.png", new Rectangle(cx - embleme / 2, _d.Y(cy) - embleme / 2, embleme, embleme), A(TechniqueArt.Soft, 0.8f));
            cy += 52f;
            TechniqueArt.TextCenter(renderer, TechniqueArt.Heavy, Pt(18f), Strings.Parties.Alone, cx, _d.Y(cy), A(TechniqueArt.Text));
            cy += 26f;

            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Parties.AloneHint, _d.L(540f), 4))
            {
                TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(12.5f), ligne, cx, _d.Y(cy), A(BodyLight));
                cy += 17f;
            }

            cy += CardGap;
            TechniqueArt.TextCenter(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Parties.FreeSlotHint, cx, _d.Y(cy), A(TechniqueArt.Dim));
            return;
        }

        // Cards step by 106 from 170. With 2 members and a maximum of 4, the cards sit at 170 and
        // 276 and the free slots at 382 and 488.
        var y = ListeTop;
        var jeMene = JeMene(membres);
        foreach (var membre in membres)
        {
            DrawCarte(renderer, membres, membre, CenterLeft + 16f, y, jeMene);
            y += CardHeight + CardGap;
        }

        // Starts where the member cards stopped. If the party is larger than the maximum, no free
        // slot is drawn.
        for (var index = membres.Count; index < Maximum; index++)
        {
            var libre = _d.R(CenterLeft + 16f, y, CardWidth, CardHeight);
            TechniqueArt.Fill(renderer, libre, A(TechniqueArt.White, 0.015f));
            TechniqueArt.Outline(renderer, libre, A(TechniqueArt.Line, 0.7f));

            Hexagone(renderer, _d.R(CenterLeft + 16f + 12f, y + 21f, 54f, 54f), GreyFrame, null, TechniqueArt.White, vide: true);
            var plus = _d.L(16f);
            Lisser("galvoria_amis_icone_ajout.png", new Rectangle(libre.X + _d.L(39f) - plus / 2, libre.Y + _d.L(48f) - plus / 2, plus, plus), A(TechniqueArt.Dim));

            TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(15f), Strings.Parties.FreeSlot, libre.X + _d.L(80f), libre.Y + _d.L(36f), A(TechniqueArt.Dim));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Parties.FreeSlotHint, libre.X + _d.L(80f), libre.Y + _d.L(60f), A(TechniqueArt.Dim, 0.8f));

            y += CardHeight + CardGap;
        }
    }

    private void DrawCarte(Base renderer, List<IPartyMember> membres, IPartyMember membre, float x, float y, bool jeMene)
    {
        var carte = _d.R(x, y, CardWidth, CardHeight);
        var moi = EstMoi(membre);
        var chef = EstChef(membres, membre);
        var horsDePortee = HorsDePortee(membre);
        // The id-based key makes each card's hit zone and its buttons' zones (the key plus
        // ":message" or ":exclure") distinct per member.
        var cle = $"membre-{membre.Id}";
        var retenu = membre.Id == _choisi;
        // The card counts as hovered while the pointer is on the card or either button, so the
        // buttons stay visible while moving onto them.
        var survolee = IsHot(cle) || IsHot(cle + ":message") || IsHot(cle + ":exclure");

        // Selection styling takes the place of the hover tint, so a selected card looks the same
        // whether hovered or not.
        if (retenu)
        {
            TechniqueArt.FillHorizontal(renderer, carte, A(TechniqueArt.Ki, 0.14f), A(TechniqueArt.Ki, 0.06f), A(TechniqueArt.Ki, 0.02f));
            TechniqueArt.Outline(renderer, carte, A(TechniqueArt.Ki));
            TechniqueArt.Fill(renderer, new Rectangle(carte.X, carte.Y, _d.L(3f), carte.Height), A(TechniqueArt.Ki));
        }
        else
        {
            TechniqueArt.FillHorizontal(renderer, carte, A(TechniqueArt.Green, survolee ? 0.1f : 0.06f), A(TechniqueArt.Green, 0.025f), A(TechniqueArt.Green, 0.01f));
            TechniqueArt.Outline(renderer, carte, A(survolee ? TechniqueArt.Line2 : TechniqueArt.Line));
        }

        // Accent priority: leader gold, then the player's own Ki colour, then green for others.
        Portrait(renderer, membre.Sprite, _d.R(x + 12f, y + 21f, 54f, 54f),
            chef ? TechniqueArt.Gold : moi ? TechniqueArt.Ki : TechniqueArt.Green,
            eteint: horsDePortee);

        var texteX = carte.X + _d.L(80f);
        var nom = membre.Name;
        var largeurNom = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(16.5f), nom, texteX, carte.Y + _d.L(22f), A(moi ? TechniqueArt.Gold : TechniqueArt.Text));

        var niveau = Strings.Parties.LevelShort.ToString(membre.Level);
        // bord is a running x position: the level text goes 10 past the name, then each pill is
        // placed after the previous text.
        var bord = texteX + largeurNom + _d.L(10f);
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), niveau, bord, carte.Y + _d.L(22f) + _d.L(1f), A(TechniqueArt.Soft));
        bord += TechniqueArt.Measure(renderer, TechniqueArt.Body, Pt(11.5f), niveau).X + _d.L(14f);

        if (chef)
        {
            var etiquette = Strings.Parties.Leader.ToString().ToUpperInvariant();
            var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), etiquette, _d.Em(0.1f, 10f)) + _d.L(12f);
            // The right edge passed is bord + largeur, computed with the same formula Puce uses,
            // so the pill begins exactly at bord.
            Puce(renderer, etiquette, bord + largeur, carte.Y + _d.L(22f), TechniqueArt.Gold, pleine: true);
            bord += largeur + _d.L(8f);
        }

        if (moi)
        {
            var etiquette = Strings.Parties.You.ToString().ToUpperInvariant();
            var largeur = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), etiquette, _d.Em(0.1f, 10f)) + _d.L(12f);
            Puce(renderer, etiquette, bord + largeur, carte.Y + _d.L(22f), TechniqueArt.Ki, pleine: false);
        }

        if (horsDePortee)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(11f), Strings.Parties.OutOfRange, carte.Right - _d.L(14f), carte.Y + _d.L(22f), A(Rouge));
        }

        // Space from the text column to 14 units inside the right edge, minus a 10 gap, halved
        // into two equal gauge widths.
        var moitie = (carte.Right - _d.L(14f) - texteX - _d.L(10f)) / 2;

        var (vie, vieMax) = Vital(membre, 0);
        var (ki, kiMax) = Vital(membre, 1);

        // Localised vital names are stripped of trailing spaces and colons before being
        // upper-cased as gauge captions.
        Jauge(renderer, new Rectangle(texteX, carte.Y + _d.L(44f), moitie, _d.L(18f)), vie, vieMax, Vie, Strings.Parties.Vital0.ToString().TrimEnd(' ', ':').ToUpperInvariant(), chiffresDedans: true);
        Jauge(renderer, new Rectangle(texteX + moitie + _d.L(10f), carte.Y + _d.L(44f), moitie, _d.L(18f)), ki, kiMax, KiBleu, Strings.Parties.Vital1.ToString().TrimEnd(' ', ':').ToUpperInvariant(), chiffresDedans: true);

        // Actions de carte : révélées au survol.
        var actions = new List<(string Cle, string Icone, string Indice, Color Couleur, Action Acte)>();
        // Copied into locals so the button lambdas keep this member's name and id.
        var nomMembre = membre.Name;
        var idMembre = membre.Id;

        // No actions are offered on the player's own card. Kick is added only when the player
        // leads.
        if (!moi)
        {
            actions.Add((cle + ":message", "galvoria_amis_icone_message.png", Strings.Friends.MessageTip, TechniqueArt.Gold, () => Interface.GameUi?.SetChatboxText("/pm " + nomMembre + " ")));

            if (jeMene)
            {
                actions.Add((cle + ":exclure", "galvoria_amis_icone_retirer.png", Strings.Parties.Kick.ToString(nomMembre), Rouge, () => PacketSender.SendPartyKick(idMembre)));
            }
        }

        // The card's own hit area is added before its buttons, since the zone added last wins
        // where zones overlap.
        AddHit(carte, cle, () => _choisi = idMembre);

        // Buttons are placed right to left from 12 units inside the edge, each 26 square with a 6
        // gap. Reversing the list puts kick at the far right with message to its left.
        var droite = carte.Right - _d.L(12f);
        foreach (var (action, icone, indice, couleur, acte) in actions.AsEnumerable().Reverse())
        {
            var bouton = new Rectangle(droite - _d.L(26f), carte.Bottom - _d.L(8f) - _d.L(26f), _d.L(26f), _d.L(26f));
            var actionSurvolee = IsHot(action);
            // The button frames show only while the card is hovered. The icons are always drawn,
            // dimmed at 60% when the card is not hovered.
            if (survolee)
            {
                TechniqueArt.Fill(renderer, bouton, A(new Color(255, 10, 14, 24)));
                TechniqueArt.Outline(renderer, bouton, A(actionSurvolee ? couleur : TechniqueArt.Line2));
            }

            var taille = _d.L(14f);
            Lisser(icone, new Rectangle(bouton.X + (bouton.Width - taille) / 2, bouton.Y + (bouton.Height - taille) / 2, taille, taille), A(actionSurvolee ? couleur : survolee ? TechniqueArt.Soft : TechniqueArt.Dim, survolee ? 1f : 0.6f));

            if (actionSurvolee)
            {
                Etiqueter(action, bouton, indice);
            }

            // A button click also selects its member, so the sheet follows whatever was acted on.
            AddHit(bouton, action, () =>
            {
                _choisi = idMembre;
                acte();
            });

            droite -= _d.L(26f) + _d.L(6f);
        }
    }

    // ---- Fiche : le membre retenu ----

    private void DrawFiche(Base renderer, List<IPartyMember> membres)
    {
        Panel(renderer, _d.R(FicheLeft, BodyTop, FicheWidth, BodyHeight));

        var x = _d.X(974f);
        var largeur = _d.L(236f);

        // With no party, the sheet shows the lone-player text wrapped to at most 6 lines.
        var membre = Choisi(membres);
        if (membre == null)
        {
            var yVide = 98f;
            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Parties.Alone, largeur, 6))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), ligne, x, _d.Y(yVide), A(BodyLight));
                yVide += 16f;
            }

            return;
        }

        // Writing the id back means that after the selected member leaves, the first member
        // becomes the stored selection.
        _choisi = membre.Id;

        var moi = EstMoi(membre);
        var chef = EstChef(membres, membre);
        var horsDePortee = HorsDePortee(membre);
        // The same role priority as the card portrait drives the glow and pill colour here. The
        // pill is filled only for the leader.
        var membreEtChef = chef ? TechniqueArt.Gold : moi ? TechniqueArt.Ki : TechniqueArt.Green;

        var reserve = _d.R(970f, 70f, 244f, 196f);
        TechniqueArt.FillVertical(renderer, reserve, A(new Color(255, 10, 18, 32)), A(new Color(255, 13, 21, 36)));
        TechniqueArt.Glow(renderer, reserve.X + reserve.Width / 2f, reserve.Bottom - _d.L(50f), _d.L(96f), A(membreEtChef, 0.3f), additive: true);
        TechniqueArt.Outline(renderer, reserve, A(TechniqueArt.Line));
        Debout(renderer, membre.Sprite, reserve.X + reserve.Width / 2, reserve.Bottom - _d.L(12f), _d.L(150f));

        var etiquette = (chef ? Strings.Parties.Leader : moi ? Strings.Parties.You : Strings.Parties.Member).ToString().ToUpperInvariant();
        var largeurPuce = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(10f), etiquette, _d.Em(0.14f, 10f)) + _d.L(12f);
        Puce(renderer, etiquette, reserve.X + _d.L(8f) + largeurPuce, reserve.Y + _d.L(18f), membreEtChef, pleine: chef);

        var y = 288f;
        // The name is cut to the first wrapped line so a long name cannot push the vitals down.
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(23f), TechniqueArt.Wrap(renderer, TechniqueArt.Heavy, Pt(23f), membre.Name, largeur, maxLines: 1).FirstOrDefault(), x, _d.Y(y), A(moi ? TechniqueArt.Gold : TechniqueArt.Text));
        y += 22f;

        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12.5f), Strings.Parties.LevelShort.ToString(membre.Level), x, _d.Y(y), A(TechniqueArt.Gold));
        y += 26f;

        // Each vital adds a caption row with numbers on the right, then a 12-high bar, advancing y
        // by 37 in all.
        foreach (var (indice, couleur, intitule) in new (int, Color, string)[] { (0, Vie, Strings.Parties.Vital0.ToString()), (1, KiBleu, Strings.Parties.Vital1.ToString()) })
        {
            var (actuel, maximum) = Vital(membre, indice);

            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), intitule.TrimEnd(' ', ':').ToUpperInvariant(), x, _d.Y(y), _d.Em(0.14f, 10.5f), A(TechniqueArt.Dim));
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(11f), Chiffres(actuel, maximum), x + largeur, _d.Y(y), A(TechniqueArt.Text));
            y += 13f;

            Jauge(renderer, new Rectangle(x, _d.Y(y), largeur, _d.L(12f)), actuel, maximum, couleur, null, chiffresDedans: false);
            y += 24f;
        }

        // The out-of-range note and up to two lines of the range hint follow the vitals only when
        // HorsDePortee holds.
        if (horsDePortee)
        {
            y += 4f;
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Label, Pt(12f), Strings.Parties.OutOfRange, x, _d.Y(y), A(Rouge));
            y += 16f;

            foreach (var ligne in TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), Strings.Parties.RangeHint, largeur, maxLines: 2))
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), ligne, x, _d.Y(y), A(TechniqueArt.Dim));
                y += 15f;
            }
        }

        // Actions de la fiche.
        var nom = membre.Name;
        var idMembre = membre.Id;

        var actions = new List<(string Cle, string Intitule, Color? Encre, Action Acte)>();
        // As on the cards: message for anyone but the player, kick only when the player leads.
        if (!moi)
        {
            actions.Add(("fiche:message", Strings.Friends.MessageButton.ToString(), null, () => Interface.GameUi?.SetChatboxText("/pm " + nom + " ")));

            if (JeMene(membres))
            {
                actions.Add(("fiche:exclure", Strings.Parties.KickButton.ToString(), Rouge, () => PacketSender.SendPartyKick(idMembre)));
            }
        }

        var bas = 686f;
        // Buttons stack upward from 686 in 42-unit steps. Reversing puts kick at the bottom (686)
        // and message above it (644).
        foreach (var (action, intitule, encre, acte) in actions.AsEnumerable().Reverse())
        {
            var bouton = _d.R(974f, bas, 236f, InviteHeight);
            Housing.HouseArt.Hollow(renderer, _d, bouton, intitule, IsHot(action), _fade, encre);
            AddHit(bouton, action, acte);
            bas -= 42f;
        }
    }
}

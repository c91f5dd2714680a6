/*
 * Draws a full-screen overlay for the world dragon, reading every value from the static
 * BossMondial state on each frame. Update stretches the control over its parent and hides it
 * unless a local player exists and the boss state is nonzero or an announcement or result is still
 * fading. Render shows the large health bar when the state is 2 and the player stands on the boss
 * map, and otherwise shows the compact badge for states 1 or 2. It then layers the announcement
 * banner and the result panel on top while their fades are visible. Every panel shares the Plaque
 * background and places itself through the design object d around design x 800.
 */
using System;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.General;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Network.Packets.Server;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin;

namespace Intersect.Client.Interface.Game.Boss;

/// <summary>HUD du dragon mondial : pastille quand un RB est debout, barre de vie en combat,
/// bandeau pour les grandes annonces, et coup d'œil aux contributions.</summary>
internal sealed class BossHud : Intersect.Client.Framework.Gwen.Control.Base
{
    /// <summary>
    /// Input is disabled so the overlay does not take clicks or keys from the game underneath. The
    /// control starts hidden until Update decides to show it.
    /// </summary>
    public BossHud(Canvas canvas) : base(canvas, nameof(BossHud))
    {
        MouseInputEnabled = false;
        KeyboardInputEnabled = false;
        IsHidden = true;
    }

    /// <summary>
    /// Clipping is turned off for this control.
    /// </summary>
    protected override bool ShouldClip => false;

    /// <summary>Le HUD recolle à la fenêtre pour rester centré sur tous les formats.</summary>
    public void Update()
    {
        var parent = Parent;
        // Bounds are reset only when the size has changed, so no layout work happens on frames
        // where the window is stable.
        if (parent != null && (Width != parent.Width || Height != parent.Height))
        {
            SetBounds(0, 0, parent.Width, parent.Height);
        }

        // The out values are discarded because only visibility matters here. Any one of an active
        // state, a fading banner or a fading result keeps the overlay shown.
        IsHidden = Globals.Me == null
            || (BossMondial.Etat == 0
                && !BossMondial.BandeauVisible(out _, out _, out _)
                && !BossMondial.ResultatVisible(out _));
    }

    protected override void Render(Skin.Base skin)
    {
        // The base control renders first. The hidden check follows, so nothing of the HUD itself
        // is drawn while hidden.
        base.Render(skin);

        if (IsHidden)
        {
            return;
        }

        var renderer = skin.Renderer;
        // d converts design units into pixels for the current size, and every position below goes
        // through d.X, d.Y, d.L and d.Pt.
        var d = CharteScreen.Design.For(Width, Height);

        // Because this is an if/else, the bar and the badge never appear together. State 2 away
        // from the boss map falls through to the badge.
        if (BossMondial.Etat == 2 && BossMondial.SurPlace)
        {
            Barre(renderer, d);
        }
        else if (BossMondial.Etat is 1 or 2)
        {
            Pastille(renderer, d);
        }

        // The banner and the result are checked independently after the bar or badge, so they draw
        // over it and can both show at once.
        if (BossMondial.BandeauVisible(out var fondu, out var titre, out var sous))
        {
            Bandeau(renderer, d, titre, sous, fondu);
        }

        // The pattern match also requires a non-null packet before it is passed to Resultat.
        if (BossMondial.ResultatVisible(out var fonduResultat) && BossMondial.Resultat is { } resultat)
        {
            Resultat(renderer, d, resultat, fonduResultat);
        }
    }

    /// <summary>Une plaque sombre au liseré d'accent, commune à tous les panneaux.</summary>
    private static void Plaque(Base renderer, Rectangle rect, Intersect.Color accent, float alpha = 1f)
    {
        // The background is a vertical gradient whose opacity drops slightly toward the bottom. It
        // is followed by a one-pixel outline and an accent strip across the top that is height/26
        // pixels tall with a floor of 2; a height of 52 gives 2 and a height of 104 gives 4. The
        // alpha argument scales every layer, so a panel fades as a whole.
        TechniqueArt.FillVertical(renderer, rect,
            TechniqueArt.Alpha(new Intersect.Color(255, 6, 8, 14), 0.93f * alpha),
            TechniqueArt.Alpha(new Intersect.Color(255, 6, 8, 14), 0.86f * alpha));
        TechniqueArt.Outline(renderer, rect, TechniqueArt.Alpha(TechniqueArt.Line2, alpha), 1);
        TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Y, rect.Width, Math.Max(2, rect.Height / 26)),
            TechniqueArt.Alpha(accent, alpha));
    }

    /// <summary>La pastille “RB à portée” : un losange, le nom et l'horloge.</summary>
    private static void Pastille(Base renderer, CharteScreen.Design d)
    {
        // State 2 means combat, and the accent turns red; otherwise it is gold.
        var enCombat = BossMondial.Etat == 2;
        var accent = enCombat ? TechniqueArt.Red : TechniqueArt.Gold;
        var barre = d.L(430f);
        var rect = new Rectangle(d.X(800f) - barre / 2, d.Y(14f), barre, d.L(52f));
        Plaque(renderer, rect, accent);

        // y is the vertical middle of the plate. The diamond's left tip sits 16 units in, because
        // its center is placed one radius to the right of x.
        var y = rect.Y + rect.Height / 2;
        var x = rect.X + d.L(16f);
        var rayon = d.L(11f);
        Losange(renderer, x + rayon, y, rayon, accent);

        // The text column starts after the diamond's full width plus a gap of 10. The status label
        // goes above the middle and the name · zone line below it, while the clock is
        // right-aligned on the middle.
        var texte = x + rayon * 2 + d.L(10f);
        TechniqueArt.Spaced(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            (enCombat ? Strings.WorldBoss.BadgeOngoing : Strings.WorldBoss.BadgeSoon).ToString(),
            texte,
            y - d.L(11f),
            d.Em(0.16f, 12f),
            TechniqueArt.Alpha(accent, 0.9f)
        );
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Heavy,
            d.Pt(17f),
            BossMondial.NomAffiche + " · " + BossMondial.ZoneAffichee,
            texte,
            y + d.L(10f),
            TechniqueArt.Text
        );
        TechniqueArt.TextRight(
            renderer,
            TechniqueArt.Heavy,
            d.Pt(21f),
            BossMondial.Horloge(BossMondial.RestantMs),
            rect.Right - d.L(16f),
            y,
            accent
        );
    }

    /// <summary>La barre de vie du dragon : discrète naturellement, agrandie quand un
    /// bouclier croise son chemin.</summary>
    private static void Barre(Base renderer, CharteScreen.Design d)
    {
        // Shield mode lasts while at least one crystal remains. It switches the accent and grows
        // the plate from 76 to 92 units to fit the crystal row drawn at the end.
        var enBouclier = BossMondial.Cristaux > 0;
        var accent = enBouclier ? Cristal : TechniqueArt.Ki;
        var largeur = d.L(760f);
        var hauteur = d.L(enBouclier ? 92f : 76f);
        var rect = new Rectangle(d.X(800f) - largeur / 2, d.Y(14f), largeur, hauteur);
        Plaque(renderer, rect, accent);

        // gauche and droite are the 18-unit inner margins that bound every row of the bar.
        var gauche = rect.X + d.L(18f);
        var droite = rect.Right - d.L(18f);

        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            d.Pt(25f),
            BossMondial.NomAffiche.ToUpperInvariant(),
            gauche, rect.Y + d.L(14f),
            new TechniqueArt.Stops(
                TechniqueArt.White, 0.4f,
                TechniqueArt.Mix(accent, TechniqueArt.White, 0.5f), 1f,
                accent)
        );

        // La difficulté est affichée par un badge bien séparé, complet et lisible d'un
        // coup d'œil.
        if (BossMondial.Paquet is { } paquet)
        {
            // The badge width is the measured label width plus 16 units of padding. It is
            // right-aligned on the name's line, and the player count is right-aligned 14 units to
            // its left.
            var libelle = Strings.WorldBoss.Difficulty.ToString(NomDifficulte(paquet.Difficulte).ToUpperInvariant());
            var largeurBadge = TechniqueArt.Measure(renderer, TechniqueArt.Label, d.Pt(12f), libelle).X + d.L(16f);
            var badge = new Rectangle(droite - largeurBadge, rect.Y + d.L(14f), largeurBadge, d.L(20f));
            TechniqueArt.Fill(renderer, badge, TechniqueArt.Alpha(TechniqueArt.White, 0.06f));
            TechniqueArt.TextCenter(
                renderer,
                TechniqueArt.Label,
                d.Pt(12f),
                libelle,
                badge.X + badge.Width / 2,
                badge.Y + badge.Height / 2,
                Couleur(paquet.Difficulte)
            );
            TechniqueArt.TextRight(
                renderer,
                TechniqueArt.Label,
                d.Pt(12f),
                Strings.WorldBoss.Players.ToString(paquet.Joueurs),
                badge.X - d.L(14f),
                badge.Y + badge.Height / 2,
                TechniqueArt.Soft
            );
        }

        // Une barre volontairement plus épaisse : la vie est l'information principale.
        var vieRect = new Rectangle(gauche, rect.Y + d.L(44f), droite - gauche, d.L(14f));
        TechniqueArt.Fill(renderer, vieRect, new Intersect.Color(255, 10, 14, 24));
        TechniqueArt.Outline(renderer, vieRect, TechniqueArt.Line, 1);

        var vie = BossMondial.Vie;
        // The fill spans the inner width inside the one-pixel border, multiplied by Vie, which is
        // already clamped to 0..1. For an inner width of 758 and Vie 0.5, the fill is 379 pixels.
        // A zero-width fill is skipped.
        var vieFill = new Rectangle(vieRect.X + 1, vieRect.Y + 1, (int)((vieRect.Width - 2) * vie), vieRect.Height - 2);
        if (vieFill.Width > 0)
        {
            // While shielded, the fill uses its own tint instead of Ki. Either color is drawn as a
            // dark-to-base-to-light horizontal gradient.
            var couleur = enBouclier ? new Intersect.Color(255, 120, 150, 178) : TechniqueArt.Ki;
            TechniqueArt.FillHorizontal(
                renderer,
                vieFill,
                TechniqueArt.Mix(couleur, TechniqueArt.Black, 0.55f),
                couleur,
                TechniqueArt.Mix(couleur, TechniqueArt.White, 0.65f)
            );
        }

        // Les jalons de cristaux se voient même plein.
        foreach (var jalon in new[] { 0.75f, 0.50f, 0.25f })
        {
            // The 75, 50 and 25 percent marks stick out 3 units above and below the bar. A mark
            // stays bright only while health is more than 0.001 above it, so at exactly 0.75 the
            // first mark is already dim.
            var mark = vieRect.X + (int)(vieRect.Width * jalon);
            TechniqueArt.Fill(renderer, new Rectangle(mark, vieRect.Y - d.L(3f), Math.Max(1, d.L(2f)), vieRect.Height + d.L(6f)),
                TechniqueArt.Alpha(Cristal, vie > jalon + 0.001f ? 0.85f : 0.30f));
        }

        // The percentage is rounded, so 0.456 shows as 46.
        TechniqueArt.TextCenter(
            renderer,
            TechniqueArt.Heavy,
            d.Pt(13f),
            Strings.WorldBoss.HealthPercent.ToString(Math.Round(vie * 100f)),
            vieRect.X + vieRect.Width / 2,
            vieRect.Y + vieRect.Height / 2,
            TechniqueArt.Text
        );
        // The gold clock sits at +34, right-aligned to droite, just above the bar that starts at
        // +44.
        TechniqueArt.TextRight(
            renderer,
            TechniqueArt.Heavy,
            d.Pt(15f),
            BossMondial.Horloge(BossMondial.RestantMs),
            droite,
            rect.Y + d.L(34f),
            TechniqueArt.Gold
        );

        // Without a shield there is no crystal row, which matches the shorter plate chosen above.
        if (!enBouclier)
        {
            return;
        }

        // La rangée de cristaux : le rôle du combat est nommé tout de suite.
        var rangee = rect.Y + d.L(72f);
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            Strings.WorldBoss.Shield.ToString(BossMondial.Cristaux, BossMondial.CristauxTotal),
            gauche,
            rangee,
            Cristal
        );
        // The diamonds run from right to left, starting 14 units inside droite and spaced 20
        // apart. The first Cristaux indices are filled and the rest are faint, so 2 of 4 fills the
        // two rightmost.
        for (var i = 0; i < BossMondial.CristauxTotal; i++)
        {
            var cx = droite - d.L(14f) - i * d.L(20f);
            Losange(renderer, cx, rangee, d.L(7f), i < BossMondial.Cristaux ? Cristal : TechniqueArt.Alpha(TechniqueArt.White, 0.14f));
        }
    }

    /// <summary>Un bandeau d'annonce, en fondu au milieu de l'écran.</summary>
    private static void Bandeau(Base renderer, CharteScreen.Design d, string titre, string sous, float fondu)
    {
        // The accent follows the title text: shield titles take the crystal color, defeat or
        // victory titles take gold, and any other title uses Ki.
        var accent = titre.Contains("BOUCLIER", StringComparison.OrdinalIgnoreCase) || titre == Traduction.Contenu("BOUCLIER BRISÉ")
            ? Cristal
            : titre.Contains("VAINCU", StringComparison.OrdinalIgnoreCase) || titre == Strings.WorldBoss.Victory.ToString()
                ? TechniqueArt.Gold
                : TechniqueArt.Ki;
        var largeur = d.L(700f);
        // The banner is 700 units wide and 96 tall, with its top at design y 210.
        var rect = new Rectangle(d.X(800f) - largeur / 2, d.Y(210f), largeur, d.L(96f));
        Plaque(renderer, rect, accent, fondu);

        // The title is measured because Styled takes a left x. Centering is done by subtracting
        // half the width, and the glow behind it spans 60% of that width.
        var taille = TechniqueArt.Measure(renderer, TechniqueArt.Display, d.Pt(34f), titre);
        TechniqueArt.Glow(renderer, rect.X + rect.Width / 2f, rect.Y + d.L(40f), taille.X * 0.6f, TechniqueArt.Alpha(accent, 0.25f * fondu), additive: true);
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            d.Pt(34f),
            titre,
            rect.X + rect.Width / 2 - taille.X / 2,
            rect.Y + d.L(20f),
            new TechniqueArt.Stops(
                TechniqueArt.White, 0.4f,
                TechniqueArt.Mix(accent, TechniqueArt.White, 0.5f), 1f,
                accent),
            fondu
        );
        // The subtitle is centered at +74. Like every other layer here, it is scaled by fondu.
        TechniqueArt.TextCenter(
            renderer,
            TechniqueArt.Body,
            d.Pt(15f),
            sous,
            rect.X + rect.Width / 2,
            rect.Y + d.L(74f),
            TechniqueArt.Alpha(TechniqueArt.Text, fondu)
        );
    }

    /// <summary>L'écran de résultat : l'état et la part de chaque contribution, puis le butin.</summary>
    private static void Resultat(Base renderer, CharteScreen.Design d, BossMondialResultPacket resultat, float fondu)
    {
        var accent = resultat.Victoire ? TechniqueArt.Gold : TechniqueArt.Red;
        var largeur = d.L(620f);
        // A null loot array counts as zero lines. The plate grows by 26 units per loot line over a
        // base of 250, so 3 lines give 328.
        var butins = resultat.Butin?.Length ?? 0;
        var hauteur = d.L(250f + butins * 26f);
        var rect = new Rectangle(d.X(800f) - largeur / 2, d.Y(150f), largeur, hauteur);
        Plaque(renderer, rect, accent, fondu);

        var gauche = rect.X + d.L(22f);
        var droite = rect.Right - d.L(22f);
        var titre = resultat.Victoire ? Strings.WorldBoss.Victory.ToString() : Strings.WorldBoss.Retreat.ToString();
        TechniqueArt.Styled(
            renderer,
            TechniqueArt.Display,
            d.Pt(30f),
            titre,
            gauche, rect.Y + d.L(16f),
            new TechniqueArt.Stops(
                TechniqueArt.White, 0.4f,
                TechniqueArt.Mix(accent, TechniqueArt.White, 0.5f), 1f,
                accent),
            fondu
        );
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            Strings.WorldBoss.Summary.ToString(Traduction.Contenu(resultat.Nom), Traduction.Contenu(resultat.Zone), BossMondial.Horloge(resultat.DureeMs), resultat.Joueurs),
            gauche,
            rect.Y + d.L(58f),
            TechniqueArt.Alpha(TechniqueArt.Soft, fondu)
        );
        TechniqueArt.Fill(renderer, new Rectangle(gauche, rect.Y + d.L(70f), droite - gauche, 1), TechniqueArt.Alpha(TechniqueArt.Line, fondu));

        // La part de chaque contribution : dégâts, soins et aggro tenue.
        var total = Math.Max(1, resultat.Degats + resultat.Soins + resultat.Aggro);
        var barreRect = new Rectangle(gauche, rect.Y + d.L(84f), droite - gauche, d.L(16f));
        TechniqueArt.Fill(renderer, barreRect, TechniqueArt.Alpha(new Intersect.Color(255, 10, 14, 24), fondu));
        var x = barreRect.X;
        foreach (var (valeur, couleur) in new[]
        {
            (resultat.Degats, TechniqueArt.Ki),
            (resultat.Soins, new Intersect.Color(255, 143, 208, 138)),
            (resultat.Aggro, Cristal)
        })
        {
            // Segments are laid end to end from the left, and truncation can leave a few pixels
            // unfilled. With width 576 and values 600, 300 and 100, the segments are 345, 172 and
            // 57 pixels, totaling 574.
            var w = (int)(barreRect.Width * (valeur / (float)total));
            if (w > 0)
            {
                TechniqueArt.Fill(renderer, new Rectangle(x, barreRect.Y, w, barreRect.Height), TechniqueArt.Alpha(couleur, fondu));
                x += w;
            }
        }
        TechniqueArt.Outline(renderer, barreRect, TechniqueArt.Alpha(TechniqueArt.Line2, fondu), 1);

        // The legend labels sit at fixed offsets of 0, 90 and 160 under the bar, each in its
        // segment's color.
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            Strings.WorldBoss.Damage.ToString(),
            gauche,
            barreRect.Bottom + d.L(14f),
            TechniqueArt.Alpha(TechniqueArt.Ki, fondu)
        );
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            Strings.WorldBoss.Healing.ToString(),
            gauche + d.L(90f),
            barreRect.Bottom + d.L(14f),
            TechniqueArt.Alpha(new Intersect.Color(255, 143, 208, 138), fondu)
        );
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            Strings.WorldBoss.AggroHeld.ToString(),
            gauche + d.L(160f),
            barreRect.Bottom + d.L(14f),
            TechniqueArt.Alpha(Cristal, fondu)
        );

        // Points are shown with group separators. The rank line is right-aligned on the same row.
        TechniqueArt.TextMiddle(
            renderer,
            TechniqueArt.Heavy,
            d.Pt(21f),
            Strings.WorldBoss.Points.ToString(resultat.Points.ToString("N0")),
            gauche,
            barreRect.Bottom + d.L(42f),
            TechniqueArt.Alpha(TechniqueArt.Text, fondu)
        );
        TechniqueArt.TextRight(
            renderer,
            TechniqueArt.Label,
            d.Pt(12f),
            Strings.WorldBoss.Rank.ToString(resultat.Rang, resultat.Total, resultat.Jetons, resultat.Tirages),
            droite,
            barreRect.Bottom + d.L(42f),
            TechniqueArt.Alpha(TechniqueArt.Soft, fondu)
        );

        var y = barreRect.Bottom + d.L(64f);
        foreach (var ligne in resultat.Butin ?? Array.Empty<string>())
        {
            // Each loot line is pipe-separated as name, quality and level. Split always returns at
            // least one element, and a missing quality becomes empty while a missing or unparsable
            // level becomes 0; "a|b|3" gives level 3.
            var morceaux = ligne.Split('|');
            var nom = morceaux.Length > 0 ? morceaux[0] : ligne;
            var qualite = morceaux.Length > 1 ? morceaux[1] : string.Empty;
            var niveau = morceaux.Length > 2 && int.TryParse(morceaux[2], out var n) ? n : 0;
            // Levels 1 to 3 each get their own tint, and 4 or above share one. Zero or negative
            // levels use the plain text color.
            var teinte = niveau switch
            {
                1 => new Intersect.Color(255, 143, 208, 138),
                2 => new Intersect.Color(255, 111, 168, 255),
                3 => new Intersect.Color(255, 181, 123, 255),
                >= 4 => new Intersect.Color(255, 255, 176, 58),
                _ => TechniqueArt.Text
            };
            // Each row is a faint 22-unit strip with a colored left edge of at least 2 pixels. The
            // name sits on the left and the quality on the right, and rows step down by 26.
            TechniqueArt.Fill(renderer, new Rectangle(gauche, y, droite - gauche, d.L(22f)), TechniqueArt.Alpha(TechniqueArt.White, 0.04f * fondu));
            TechniqueArt.Fill(renderer, new Rectangle(gauche, y, Math.Max(2, d.L(3f)), d.L(22f)), TechniqueArt.Alpha(teinte, fondu));
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, d.Pt(13f), nom, gauche + d.L(12f), y + d.L(11f), TechniqueArt.Alpha(teinte, fondu));
            TechniqueArt.TextRight(renderer, TechniqueArt.Label, d.Pt(12f), qualite, droite - d.L(8f), y + d.L(11f), TechniqueArt.Alpha(TechniqueArt.Dim, fondu));
            y += d.L(26f);
        }
    }

    /// <summary>Une losange pleine, repère commun des pastilles du cartouche.</summary>
    private static void Losange(Base renderer, int centerX, int centerY, int rayon, Intersect.Color couleur)
    {
        // The diamond is built from one-pixel rows. Row i above and below the center is
        // 2·(rayon−i) wide, so rayon 3 gives widths 6, 4 and 2, and the center row is drawn twice.
        for (var i = 0; i < rayon; i++)
        {
            var span = (rayon - i) * 2;
            TechniqueArt.Fill(renderer, new Rectangle(centerX - span / 2, centerY - i, span, 1), couleur);
            TechniqueArt.Fill(renderer, new Rectangle(centerX - span / 2, centerY + i, span, 1), couleur);
        }
    }

    /// <summary>
    /// Names outside the four known ones are shown unchanged.
    /// </summary>
    private static string NomDifficulte(string difficulte) => difficulte switch
    {
        "Normale" => Strings.WorldBoss.DifficultyNormal.ToString(),
        "Renforcée" => Strings.WorldBoss.DifficultyReinforced.ToString(),
        "Élevée" => Strings.WorldBoss.DifficultyHigh.ToString(),
        "Maximale" => Strings.WorldBoss.DifficultyMaximum.ToString(),
        _ => difficulte
    };

    /// <summary>
    /// Any value other than the three listed, including "Maximale", falls to red.
    /// </summary>
    private static Intersect.Color Couleur(string difficulte) => difficulte switch
    {
        "Normale" => new Intersect.Color(255, 143, 208, 138),
        "Renforcée" => TechniqueArt.Gold,
        "Élevée" => new Intersect.Color(255, 255, 155, 74),
        _ => TechniqueArt.Red
    };

    /// <summary>
    /// This is the crystal color shared by the shield accents, the crystal markers and the aggro
    /// share.
    /// </summary>
    private static readonly Intersect.Color Cristal = new(255, 127, 212, 255);
}

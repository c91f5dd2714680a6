using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Framework.Gwen.Renderer;

using Intersect;
using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Interface.Game.EntityPanel;

/// <summary>
/// Bandeau d’indicateurs du joueur : un socle partagé entre la vie et le ki, deux épaules
/// portant les charges de dash et d’esquive avec leurs touches, et la barre d’expérience
/// au bas du socle.
///
/// Les formes sont peintes ligne par ligne sur la surface du HUD via
/// <c>Intersect.Client.Framework.Gwen.Renderer.Base</c> et <c>HudShapes</c>, à l’échelle du joueur ;
/// les textes passent par <c>GalvoriaHud</c>.
/// </summary>
public static class SocleVieEtKi
{
    public const int Largeur = 562;
    public const int Hauteur = 86;

    /// <summary>Centre horizontal et hauteur du blason dans le socle.</summary>
    public const float BlasonX = 281f, BlasonY = 39.2f;

    /// <summary>Échelle du blason dans le socle.</summary>
    public const float BlasonEchelle = 0.6666667f;

    /// <summary>
    /// True en mode aperçu : cette classe coupe alors ses textes, ses lueurs et ses textures
    /// (vie, ki, expérience, libellés, touches) pour cadrer le bandeau seul.
    /// </summary>
    public static bool HorsJeu;

    private static readonly Intersect.Color Noir = new(255, 0, 0, 0);
    private static readonly Intersect.Color Trait = new(255, 59, 69, 99);

    private static readonly HudShapes.Ramp Plaque = new(
        new Intersect.Color(255, 29, 36, 57), new Intersect.Color(255, 16, 20, 34), new Intersect.Color(255, 9, 11, 20), 0.45f
    );

    /// <summary>Section d’une épaule : claire en haut, sombre en bas.</summary>
    private static readonly HudShapes.Ramp Epaule = HudShapes.Ramp.Two(
        new Intersect.Color(255, 42, 51, 80), new Intersect.Color(255, 23, 29, 48)
    );

    private static readonly Intersect.Color PisteVie = new(255, 36, 10, 17);
    private static readonly Intersect.Color BordVie = new(255, 90, 34, 44);
    private static readonly HudShapes.Ramp PleinVie = new(
        new Intersect.Color(255, 255, 132, 108), new Intersect.Color(255, 230, 58, 58), new Intersect.Color(255, 120, 14, 30), 0.45f
    );

    private static readonly HudShapes.Ramp PleinKi = new(
        new Intersect.Color(255, 170, 218, 255), new Intersect.Color(255, 74, 146, 255), new Intersect.Color(255, 30, 62, 184), 0.45f
    );

    private static readonly Intersect.Color CaseVide = new(255, 26, 35, 64);

    private static readonly HudShapes.Ramp JetonDash = HudShapes.Ramp.Two(
        new Intersect.Color(255, 255, 184, 102), new Intersect.Color(255, 255, 122, 26)
    );

    private static readonly Intersect.Color BordDash = new(178, 70, 24, 0);

    private static readonly HudShapes.Ramp JetonEsquive = HudShapes.Ramp.Two(
        new Intersect.Color(255, 200, 242, 255), new Intersect.Color(255, 90, 210, 255)
    );

    private static readonly Intersect.Color BordEsquive = new(178, 0, 40, 70);
    private static readonly Intersect.Color JetonVide = new(255, 14, 18, 32);

    private static readonly Intersect.Color Touche = new(255, 42, 51, 82);
    private static readonly Intersect.Color BordTouche = new(255, 82, 96, 140);
    private static readonly Intersect.Color ToucheRefus = new(255, 201, 55, 44);
    private static readonly Intersect.Color BordToucheRefus = new(255, 255, 123, 107);

    private static readonly Intersect.Color PisteExperience = new(255, 26, 33, 53);
    private static readonly Intersect.Color LibelleKiCouleur = new(255, 170, 212, 255);
    private static readonly Intersect.Color LibelleExperienceCouleur = new(255, 232, 182, 90);

    /// <summary>Géométrie en points.</summary>
    private const float EpauleHaut = 21f, SocleHaut = 47f, SocleBas = 86f;
    private const float VieHaut = 53f, VieBas = 75f;
    private const float KiHaut = 57f, KiBas = 71f;
    private const float JetonHaut = 27.5f, JetonBas = 42.5f;

    /// <summary>Tailles de police disponibles.</summary>
    private static readonly int[] Corps = [8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24, 26, 28, 32];

    /// <summary>
    /// Dessine le bandeau du socle (largeur 562, hauteur 86) : ombres, épaules, charges de dash
    /// et d’esquive, socle, puis les jauges de vie, de ki et d’expérience.
    /// </summary>
    public static void Dessiner(Base renderer, in Etat etat)
    {
        // A scale of zero or below falls back to 1, because Quad and LargeurDuTexte divide by z.
        var z = etat.Echelle <= 0f ? 1f : etat.Echelle;
        var accent = etat.Accent ?? GalvoriaHud.BaseAccent.Main;
        var accentClair = etat.AccentClair ?? GalvoriaHud.BaseAccent.Light;
        // Filet haut du socle et lèvres des pans : voies de l’accent.
        var filet = GalvoriaHud.Lerp(accent, accentClair, 0.3f);
        var rampe = new HudShapes.Ramp(
            GalvoriaHud.Lerp(accentClair, GalvoriaHud.White, 0.12f),
            GalvoriaHud.Lerp(accentClair, accent, 0.5f),
            accent, 0.5f);

        if (etat.VieBasse)
        {
            // The alert tint runs from 0.35 to 1 as Battement goes from 0 to 1, so the red never
            // fades out entirely while health is low.
            var alerte = 0.35f + 0.65f * etat.Battement;
            filet = GalvoriaHud.Lerp(filet, GalvoriaHud.Red, alerte);
            rampe = new HudShapes.Ramp(
                GalvoriaHud.Lerp(rampe.Top, GalvoriaHud.Red, alerte),
                GalvoriaHud.Lerp(rampe.Middle, GalvoriaHud.Red, alerte),
                GalvoriaHud.Lerp(rampe.Bottom, GalvoriaHud.Red, alerte), 0.5f);
        }

        var jetons = etat.Dash.Visibles && etat.Dash.Maximum > 0;
        var renvois = etat.Esquive.Visibles && etat.Esquive.Maximum > 0;

        // Layers are painted back to front: shadows, shoulders, tokens, base, then gauges. Each
        // later layer covers the earlier ones, so reordering changes what shows through.
        DessinerOmbre(renderer, z, jetons, renvois);
        DessinerEpaules(renderer, z, filet, jetons, renvois);
        // The 181.75 and 380.75 centres sit over the left and right shoulders. Dash puts its key
        // on the left and dodge on the right.
        DessinerCharges(renderer, z, etat.Dash, 181.75f, true, JetonDash, BordDash, new Intersect.Color(255, 255, 214, 160));
        DessinerCharges(renderer, z, etat.Esquive, 380.75f, false, JetonEsquive, BordEsquive, new Intersect.Color(255, 214, 246, 255));
        DessinerSocle(renderer, z, rampe, filet, etat);
        DessinerVie(renderer, z, etat);
        DessinerKi(renderer, z, etat);
        DessinerExperience(renderer, z, etat);
    }

    // --------------------------------------------------------------- Formes

    private static void DessinerOmbre(Base renderer, float z, bool gauche, bool droite)
    {
        // Deux passes d’ombre : large et légère, puis serrée et plus dense.
        foreach (var (etalement, opacite) in new[] { (2.5f, 0.13f), (1f, 0.22f) })
        {
            if (gauche)
            {
                Quad(renderer, z, 23 - etalement, 49, 125.7f - etalement, 120f - etalement, 237f + etalement, 237f + etalement, HudShapes.Ramp.Solid(Noir), opacite);
            }

            if (droite)
            {
                Quad(renderer, z, 23 - etalement, 49, 325f - etalement, 325f - etalement, 436.3f + etalement, 442f + etalement, HudShapes.Ramp.Solid(Noir), opacite);
            }

            // Socle central.
            Quad(renderer, z, 49 - etalement, SocleBas, 8.6f - etalement, -etalement, 553.4f + etalement, 562f + etalement, HudShapes.Ramp.Solid(Noir), opacite);
        }
    }

    /// <summary>
    /// Deux épaules au-dessus du socle (21 → 47, gauche 125.7 → 120 / 237 → 237,
    /// droite 325 → 325 / 436.3 → 442), nappées de la rampe d’épaule, bordées d’un trait
    /// et coiffées d’un filet d’accent.
    /// </summary>
    private static void DessinerEpaules(Base renderer, float z, Intersect.Color filet, bool gauche, bool droite)
    {
        if (gauche)
        {
            Quad(renderer, z, EpauleHaut, SocleHaut, 125.7f, 120f, 237f, 237f, Epaule);
            Flanc(renderer, z, 126.1f, 21.5f, 120.4f, SocleHaut, Trait);
            Filet(renderer, z, 125.6f, 237f, 21.5f, 1f, Trait);
            Flanc(renderer, z, 236.5f, 21.5f, 236.5f, SocleHaut, Trait);
            Filet(renderer, z, 126.6f, 236f, 22.4f, 1.8f, filet);
        }

        if (droite)
        {
            Quad(renderer, z, EpauleHaut, SocleHaut, 325f, 325f, 436.3f, 442f, Epaule);
            Flanc(renderer, z, 325.5f, 21.5f, 325.5f, SocleHaut, Trait);
            Filet(renderer, z, 325f, 436.4f, 21.5f, 1f, Trait);
            Flanc(renderer, z, 435.9f, 21.5f, 441.6f, SocleHaut, Trait);
            Filet(renderer, z, 326f, 435.4f, 22.4f, 1.8f, filet);
        }
    }

    /// <summary>
    /// Le socle : x 8.6 → 553.4 en haut, 0 → 562 en bas, à partir de y 47.
    /// Flash de dégât, filet haut, lèvres d’accent des pans inclinés, pulsation rouge
    /// de vie basse et souffle de niveau gagné.
    /// </summary>
    private static void DessinerSocle(Base renderer, float z, HudShapes.Ramp levre, Intersect.Color filet, in Etat etat)
    {
        Quad(renderer, z, SocleHaut, SocleBas, 8.6f, 0f, 553.4f, 562f, Plaque);

        if (etat.Coup > 0f)
        {
            // The damage flash fades with Coup, up to 0.22 opacity at Coup = 1.
            Quad(renderer, z, SocleHaut, SocleBas, 18.1f, 9.5f, 543.9f, 552.5f, HudShapes.Ramp.Solid(GalvoriaHud.Red), 0.22f * etat.Coup);
        }

        // Filet haut : prolongé sous les épaules quand elles sont visibles.
        var filetGauche = etat.Dash.Visibles && etat.Dash.Maximum > 0 ? 120f : 240f;
        // The base's top rule stops at 120 and 442 under visible shoulders, and at 240 and 322
        // otherwise. This must stay in step with the shoulder tests in Dessiner.
        var filetDroit = etat.Esquive.Visibles && etat.Esquive.Maximum > 0 ? 442f : 322f;
        Filet(renderer, z, 18.5f, filetGauche, 47.5f, 1f, Trait);
        Filet(renderer, z, filetDroit, 543.5f, 47.5f, 1f, Trait);

        // Pans inclinés des deux extrémités, teintés de l’accent.
        Quad(renderer, z, SocleHaut, SocleBas, 8.6f, 0f, 13.6f, 5f, levre);
        Quad(renderer, z, SocleHaut, SocleBas, 548.4f, 557f, 553.4f, 562f, levre);

        // Filets d’accent en retrait des pans.
        Quad(renderer, z, SocleHaut, SocleBas, 16.1f, 7.5f, 18.1f, 9.5f, HudShapes.Ramp.Solid(filet), 0.8f);
        Quad(renderer, z, SocleHaut, SocleBas, 543.9f, 552.5f, 545.9f, 554.5f, HudShapes.Ramp.Solid(filet), 0.8f);

        // Pulsation rouge au centre du socle.
        if (etat.VieBasse && !HorsJeu)
        {
            HudShapes.Glow(renderer, BlasonX * z, 66 * z, 300 * z, 40 * z, GalvoriaHud.WithAlpha(GalvoriaHud.Red, 0.3f * etat.Battement));
        }

        // Souffle de niveau gagné, rogné à l’intérieur du socle (19 → 543).
        if (etat.NiveauGagne > 0f && !HorsJeu)
        {
            // The clip keeps the level-up sweep inside x 19 → 543 and y 47 → 86, all in screen
            // pixels.
            var puits = TechniqueArt.BeginClip(renderer, new Rectangle((int)(19 * z), (int)(SocleHaut * z), (int)(524 * z), (int)(39 * z)));
            // As NiveauGagne falls from 1 to 0, the glow centre moves from x −60 to x 620. It
            // starts and ends outside the clip.
            HudShapes.Glow(renderer, (-60f + (1f - etat.NiveauGagne) * 680f) * z, 66 * z, 70 * z, 60 * z, GalvoriaHud.WithAlpha(new Intersect.Color(255, 255, 220, 140), 0.6f * etat.NiveauGagne));
            TechniqueArt.EndClip(renderer, puits);
        }
    }

    /// <summary>
    /// Rangée de jetons de charge centrée sur <paramref name="centre"/>, avec sa touche d’un côté.
    /// Chaque jeton se remplit pendant sa recharge ; une prise le fait clignoter, une charge
    /// revenue ou nouvelle le fait luire.
    /// </summary>
    private static void DessinerCharges(Base renderer, float z, in Charges charges, float centre, bool toucheDAbord, HudShapes.Ramp plein, Intersect.Color bord, Intersect.Color lueur)
    {
        if (!charges.Visibles || charges.Maximum <= 0)
        {
            return;
        }

        // More than two charges switch to narrower tokens and a tighter step so the row still fits
        // on a shoulder.
        var compact = charges.Maximum > 2;
        var largeurJeton = compact ? 12.8f : 18.8f;
        var pas = compact ? 17f : 23f;
        // Ring width covers every step plus the last token and its 3.2 slant. With 2 charges it is
        // 1 × 23 + 18.8 + 3.2 = 45.
        var largeurAnneau = (charges.Maximum - 1) * pas + largeurJeton + 3.2f;
        var avecTouche = charges.Espace || !string.IsNullOrEmpty(charges.Touche);
        var largeurTouche = avecTouche
            ? (charges.Espace ? 25f : MathF.Max(21f, LargeurDuTexte(renderer, PoliceDesValeurs, 9, z, charges.Touche) + 8f))
            : 0f;
        // The gap between key and tokens is 4.5 when the key comes first and 6.5 when it comes
        // last.
        var trait = avecTouche ? (toucheDAbord ? 4.5f : 6.5f) : 0f;
        var largeur = largeurAnneau + trait + largeurTouche;
        float x, premier;
        if (toucheDAbord)
        {
            // Touche à gauche, jetons à droite ; l’ensemble est centré au demi-point.
            x = MathF.Round(centre - largeur / 2f - 0.5f) + 0.5f;
            premier = x + largeurTouche + trait;
        }
        else
        {
            premier = MathF.Round(centre - largeur / 2f);
            x = premier + largeurAnneau + trait;
        }

        for (var i = 0; i < charges.Maximum; i++)
        {
            var bas = premier + i * pas;
            // Tokens below Pleines are full. The token at index Pleines shows its recharge,
            // clamped to 0..1. Tokens after it are empty.
            var recharge = i < charges.Pleines ? 1f : i == charges.Pleines ? Math.Clamp(charges.Recharge, 0f, 1f) : 0f;

            // The NaN ramp bounds make Quad spread the ramp over the token's own height.
            Quad(renderer, z, JetonHaut, JetonBas, bas + 3.2f, bas, bas + 3.2f + largeurJeton, bas + largeurJeton, HudShapes.Ramp.Solid(JetonVide), 1f, float.NaN, float.NaN);
            if (i == charges.Pleines && charges.Prise > 0f)
            {
                Quad(renderer, z, JetonHaut, JetonBas, bas + 3.2f, bas, bas + 3.2f + largeurJeton, bas + largeurJeton, HudShapes.Ramp.Solid(GalvoriaHud.White), 0.75f * charges.Prise, float.NaN, float.NaN);
            }

            if (recharge > 0f)
            {
                // A partly recharged token is drawn at 0.55 opacity, so it reads differently from
                // a full one.
                Quad(renderer, z, JetonHaut, JetonBas, bas + 3.2f, bas, bas + 3.2f + recharge * largeurJeton, bas + recharge * largeurJeton, plein, recharge >= 1f ? 1f : 0.55f);
            }

            var couronne = recharge >= 1f ? bord : GalvoriaHud.WithAlpha(Trait, 0.9f);
            Filet(renderer, z, bas + 2.7f, bas + 3.7f + largeurJeton, JetonHaut, 1f, couronne);
            Filet(renderer, z, bas - 0.5f, bas + 0.5f + largeurJeton, JetonBas, 1f, couronne);
            Flanc(renderer, z, bas + 3.2f, JetonHaut, bas, JetonBas, couronne);
            Flanc(renderer, z, bas + 3.2f + largeurJeton, JetonHaut, bas + largeurJeton, JetonBas, couronne);

            if (!HorsJeu)
            {
                var aCentreX = (bas + (largeurJeton + 3.2f) / 2f) * z;
                var aCentreY = 35f * z;
                // The returned-charge glow goes on the last full token, at index Pleines − 1.
                if (recharge >= 1f && i == charges.Pleines - 1 && charges.Revenue > 0f)
                {
                    HudShapes.Glow(renderer, aCentreX, aCentreY, largeurJeton * z, 15f * z, GalvoriaHud.WithAlpha(GalvoriaHud.White, 0.8f * charges.Revenue));
                }

                // The new-charge glow always goes on the last slot of the row.
                if (i == charges.Maximum - 1 && charges.Nouvelle > 0f)
                {
                    HudShapes.Glow(renderer, aCentreX, aCentreY, 2f * largeurJeton * z, 24f * z, GalvoriaHud.WithAlpha(lueur, 0.9f * charges.Nouvelle));
                }
            }
        }

        if (avecTouche)
        {
            DessinerTouche(renderer, z, x, largeurTouche, in charges);
        }
    }

    private static void DessinerTouche(Base renderer, float z, float x, float largeur, in Charges charges)
    {
        // A pressed key drops one point. Its border and label move with it.
        var descente = charges.Enfoncee ? 1f : 0f;
        var haut = JetonHaut + descente;
        var bas = JetonBas + descente;
        var fond = charges.Refusee ? ToucheRefus : Touche;
        var couronne = charges.Refusee ? BordToucheRefus : BordTouche;
        // Pastille droite bordée d’un trait.
        Quad(renderer, z, haut, bas, x, x, x + largeur, x + largeur, HudShapes.Ramp.Solid(fond));
        Filet(renderer, z, x + 1f, x + largeur - 1f, haut, 1f, couronne);
        Filet(renderer, z, x + 1f, x + largeur - 1f, bas, 1f, couronne);
        Flanc(renderer, z, x, haut + 1f, x, bas - 1f, couronne);
        Flanc(renderer, z, x + largeur, haut + 1f, x + largeur, bas - 1f, couronne);

        if (charges.Espace)
        {
            // Symbole de la barre d’espace : deux montants reliés en bas.
            var gAuteur = x + largeur / 2f - 6f;
            var dAuteur = x + largeur / 2f + 6f;
            Flanc(renderer, z, gAuteur, haut + 5f, gAuteur, haut + 10.8f, GalvoriaHud.White, 1.6f);
            Flanc(renderer, z, dAuteur, haut + 5f, dAuteur, haut + 10.8f, GalvoriaHud.White, 1.6f);
            Filet(renderer, z, gAuteur - 0.8f, dAuteur + 0.8f, haut + 10f, 1.6f, GalvoriaHud.White);
        }
        else
        {
            // The label is centred on the key in screen pixels, and its text shadow is turned off.
            Texte(renderer, PoliceDesValeurs, 9, z, charges.Touche, (x + largeur / 2f) * z, (haut + bas) / 2f * z, 0.5f, GalvoriaHud.White, false);
        }
    }

    /// <summary>
    /// La jauge de vie : piste rouge, lueur d’alarme en vie basse, bouclier en bleu clair,
    /// traînées d’ombre et de soin derrière le plein, tête lumineuse, liserés et repères
    /// de dixièmes.
    /// </summary>
    private static void DessinerVie(Base renderer, float z, in Etat etat)
    {
        if (etat.VieBasse && !HorsJeu)
        {
            HudShapes.Glow(renderer, 138f * z, 64 * z, 140f * z, 28f * z, GalvoriaHud.WithAlpha(GalvoriaHud.Red, 0.8f * etat.Battement));
        }

        // Piste et son bord.
        Quad(renderer, z, VieHaut, VieBas, 23.5f, 18.7f, 245f, 257.6f, HudShapes.Ramp.Solid(PisteVie));
        Filet(renderer, z, 23f, 245.5f, VieHaut, 1f, BordVie);
        Filet(renderer, z, 18.2f, 258.1f, VieBas, 1f, BordVie);
        Flanc(renderer, z, 23.5f, VieHaut, 18.7f, VieBas, BordVie);
        Flanc(renderer, z, 245f, VieHaut, 257.6f, VieBas, BordVie);

        var montree = Math.Clamp(etat.Vie.Montre, 0f, 1f);
        var ombre = Math.Clamp(etat.Vie.Ombre, 0f, 1f);
        var cible = Math.Clamp(etat.Vie.Cible, 0f, 1f);

        // Le bouclier prolonge la vie en bleu clair.
        var bouclier = etat.Bouclier > 0f && montree > 0f ? Math.Min(1f, montree + etat.Bouclier) : 0f;
        if (bouclier > montree)
        {
            Remplir(bouclier, HudShapes.Ramp.Solid(GalvoriaHud.KiLight), 0.85f);
        }

        // The 0.002 margin stops hairline slivers when the trail has nearly caught up.
        if (ombre > montree + 0.002f)
        {
            Remplir(ombre, HudShapes.Ramp.Solid(etat.Vie.Tient
                    ? new Intersect.Color(247, 255, 246, 226)
                    : new Intersect.Color(224, 255, 150, 80)));
        }

        if (cible > montree + 0.002f)
        {
            Remplir(cible, HudShapes.Ramp.Solid(new Intersect.Color(199, 140, 245, 170)));
        }

        Remplir(montree, PleinVie);

        // The head is skipped at full health unless its own flash (Tete) is still running.
        if (montree > 0f && (montree < 0.999f || etat.Vie.Tete > 0.01f))
        {
            // These follow the slanted fill edge. The top goes from x 24.5 to 244.4 and the bottom
            // from 19.9 to 255.8. At half health that is 134.45 and 137.85.
            var x0 = 24.5f + 219.9f * montree;
            var y0 = 19.9f + 235.90001f * montree;
            Quad(renderer, z, 54f, 74f, x0 - 2f, y0 - 2f, x0, y0, HudShapes.Ramp.Solid(new Intersect.Color(255, 255, 236, 226)), 0.55f + 0.45f * etat.Vie.Tete);
            if (!HorsJeu)
            {
                // The glow sits midway between the head's top and bottom x.
                HudShapes.Glow(renderer, (x0 + y0) / 2f * z, 64 * z, 20f * z, 13f * z, GalvoriaHud.WithAlpha(GalvoriaHud.White, 0.2f + 0.6f * etat.Vie.Tete));
            }
        }

        // Liseré clair en haut, ombre en bas.
        Quad(renderer, z, 54f, 55.3f, 24.5f, 24.2f, 244.4f, 245.09999f, HudShapes.Ramp.Solid(new Intersect.Color(128, 255, 235, 225)));
        Quad(renderer, z, 71.5f, 74f, 20.5f, 19.9f, 254.40001f, 255.8f, HudShapes.Ramp.Solid(new Intersect.Color(89, 60, 0, 10)));

        // Repères de dixièmes en pointillés diagonaux.
        var palier = new Intersect.Color(128, 70, 0, 14);
        for (var i = 1; i <= 9; i++)
        {
            // Tenth marks step along the slanted track. Mark 5 runs from 134.25 at the top to
            // 138.15 at the bottom.
            var haut = 23.5f + i * 22.15f;
            var bas = 18.7f + i * 23.89f;
            // Each mark is dashed: 2-point segments every 4 points over the 20-point height.
            for (var o = 0f; o < 20f; o += 4f)
            {
                var y1 = 54f + o;
                // The last dash is clamped so it never passes the bottom of the fill.
                var y2 = MathF.Min(74f, y1 + 2f);
                Flanc(renderer, z, haut + (bas - haut) * (y1 - 54f) / 20f, y1, haut + (bas - haut) * (y2 - 54f) / 20f, y2, palier);
            }
        }

        var yTexte = 64f * z;
        Texte(renderer, PoliceDesLibelles, 8, z, etat.LibelleVie, 33.5f * z, yTexte, 0f, new Intersect.Color(235, 255, 240, 236));
        Texte(renderer, PoliceDesValeurs, 12, z, etat.TexteVie, 239f * z, yTexte, 1f, GalvoriaHud.White);

        void Remplir(float part, HudShapes.Ramp rampe, float alpha = 1f)
        {
            if (part > 0f)
            {
                // Ramp bounds are VieHaut/VieBas, so the gradient spans the whole track and not
                // just the 54–74 fill rows.
                Quad(renderer, z, 54f, 74f, 24.5f, 19.9f, 24.5f + 219.9f * part, 19.9f + 235.90001f * part, rampe, alpha, VieHaut, VieBas);
            }
        }
    }

    /// <summary>
    /// La jauge de ki : dix cases inclinées à partir de x 351 (pas 15.4), traînée d’ombre,
    /// plein à la rampe de ki avec des stries qui défilent, et, quand le ki est plein,
    /// une lueur pulsée et une comète qui traverse les cases.
    /// </summary>
    private static void DessinerKi(Base renderer, float z, in Etat etat)
    {
        var pleinKi = etat.Ki.Cible >= 0.999f;
        var largeurCentre = 154.5f;
        var yCentre = 64 * z;
        if (pleinKi && !HorsJeu)
        {
            // The pulse cycles every 2200 ms, giving opacity between 0.2 and 0.9 times 0.6.
            var souffle = 0.55f + 0.35f * MathF.Sin(etat.Maintenant % 2200 / 2200f * MathF.Tau);
            HudShapes.Glow(renderer, (351f + largeurCentre / 2f) * z, yCentre, (largeurCentre / 2f + 16f) * z, 20f * z, GalvoriaHud.WithAlpha(GalvoriaHud.KiLight, 0.6f * souffle));
        }

        var teteTenue = etat.Ki.Tient;
        var couleurTete = teteTenue ? new Intersect.Color(242, 235, 245, 255) : new Intersect.Color(255, 79, 96, 136);
        var stries = HorsJeu ? null : GalvoriaHud.Texture("hud_joueur_stries.png");

        float x;
        for (var i = 0; i < 10; i++)
        {
            x = 351f + i * 15.4f;
            // Chaque case couvre un dixième du ki.
            var montree = Math.Clamp(etat.Ki.Montre * 10f - i, 0f, 1f);
            var ombre = Math.Clamp(etat.Ki.Ombre * 10f - i, 0f, 1f);

            Quad(renderer, z, KiHaut, KiBas, x + 3.1f, x, x + 3.1f + 12.8f, x + 12.8f, HudShapes.Ramp.Solid(CaseVide));
            if (ombre > montree + 0.01f)
            {
                Quad(renderer, z, KiHaut, KiBas, x + 3.1f, x, x + 3.1f + ombre * 12.8f, x + ombre * 12.8f, HudShapes.Ramp.Solid(couleurTete));
            }

            if (montree <= 0f)
            {
                continue;
            }

            Quad(renderer, z, KiHaut, KiBas, x + 3.1f, x, x + 3.1f + montree * 12.8f, x + montree * 12.8f, PleinKi);
            // Stripes are skipped when the fill is no wider than the cell's 3.1 slant, since the
            // clip width would be zero or less.
            if (stries != null && montree * 12.8f > 3.1f)
            {
                var hauteurStrie = (int)MathF.Round(14 * z);
                // Stripe width keeps the texture's aspect ratio at the scaled height, and is never
                // less than 4 pixels.
                var largeurStrie = Math.Max(4, (int)MathF.Round((float)(stries.Width * hauteurStrie) / stries.Height));
                var zone = TechniqueArt.BeginClip(renderer, new Rectangle((int)MathF.Ceiling((x + 3.1f) * z), (int)MathF.Round(KiHaut * z), (int)((montree * 12.8f - 3.1f) * z), hauteurStrie));
                // Stripes scroll 20 points per second, wrapped to one tile width. Taking the time
                // modulo 60 s keeps the float small.
                var defile = (int)(etat.Maintenant % 60000 / 1000f * 20f * z % largeurStrie);
                var debut = (int)(x * z) - defile;
                // Tiles are laid from just left of the cell until they pass its right edge. The
                // clip trims them to the filled part.
                while (debut < (x + 3.1f + 12.8f) * z)
                {
                    GalvoriaHud.Draw(renderer, stries, debut, (int)MathF.Round(KiHaut * z), largeurStrie, hauteurStrie, GalvoriaHud.WithAlpha(GalvoriaHud.White, 0.7f));
                    debut += largeurStrie;
                }

                TechniqueArt.EndClip(renderer, zone);
            }
        }

        if (pleinKi && !HorsJeu)
        {
            var progression = etat.Maintenant % 2200 / 2200f;
            // Over each 2200 ms cycle the comet runs from x 321 to 535.5. It starts and ends
            // beyond the 351 → 505.5 cells.
            var xComete = (321f + progression * (largeurCentre + 60f)) * z;
            var yBarre = (int)MathF.Round(KiHaut * z);
            var epaisseur = (int)MathF.Round(14 * z);
            for (var ligne = 0; ligne < epaisseur; ligne++)
            {
                var t = (ligne + 0.5f) / epaisseur;
                // A one-pixel-high clip per row follows the 3.1-point slant, so the comet stays
                // inside the slanted band.
                var d = (int)MathF.Ceiling((351f + 3.1f * (1f - t)) * z);
                var f = (int)MathF.Floor((351f + largeurCentre - 3.1f * t) * z);
                // Rows narrower than one pixel are skipped to avoid an empty clip.
                if (f <= d)
                {
                    continue;
                }

                var bandeau = TechniqueArt.BeginClip(renderer, new Rectangle(d, yBarre + ligne, f - d, 1));
                HudShapes.Glow(renderer, xComete, yCentre, 30f * z, epaisseur, GalvoriaHud.WithAlpha(GalvoriaHud.White, 0.6f));
                TechniqueArt.EndClip(renderer, bandeau);
            }
        }

        Texte(renderer, PoliceDesLibelles, 8, z, etat.LibelleKi, 334f * z, yCentre, 0f, LibelleKiCouleur);
        Texte(renderer, PoliceDesValeurs, 10, z, etat.TexteKi, 542f * z, yCentre, 1f, GalvoriaHud.White);
    }

    /// <summary>
    /// La jauge d’expérience : ligne fine de x 20 à 488 au bas du socle, remplissage doré,
    /// éclat qui la parcourt au gain d’expérience, flash au niveau gagné, tête lumineuse
    /// marquée d’une sphère, puis le nombre et le libellé à droite.
    /// </summary>
    private static void DessinerExperience(Base renderer, float z, in Etat etat)
    {
        var montree = Math.Clamp(etat.Experience.Montre, 0f, 1f);
        // The track is 468 points long, from 20 to 488, so a fill of 0.5 reaches x 254.
        var largeur = 468 * montree;

        // Piste.
        Quad(renderer, z, 80f, 83f, 20f, 20f, 488f, 488f, HudShapes.Ramp.Solid(PisteExperience));

        if (largeur > 0f)
        {
            Quad(renderer, z, 80f, 83f, 20f, 20f, 20f + largeur, 20f + largeur, HudShapes.Ramp.Two(new Intersect.Color(255, 255, 238, 176), new Intersect.Color(255, 232, 150, 40)));
            if (etat.EclatExperience > 0f && !HorsJeu)
            {
                // Éclat qui parcourt le remplissage de droite à gauche, rogné à sa longueur.
                var zone = TechniqueArt.BeginClip(renderer, new Rectangle((int)(20 * z), (int)(80 * z), (int)(largeur * z), (int)MathF.Ceiling(3 * z)));
                // As EclatExperience falls from 1 to 0, the glow centre moves from x 20 to the
                // fill's head.
                HudShapes.Glow(renderer, (20f + (1f - etat.EclatExperience) * largeur) * z, 81.5f * z, 30f * z, 4f * z, GalvoriaHud.WithAlpha(GalvoriaHud.White, 0.95f * etat.EclatExperience));
                TechniqueArt.EndClip(renderer, zone);
            }
        }

        if (etat.NiveauGagne > 0f)
        {
            // Flash de toute la barre au niveau gagné.
            Quad(renderer, z, 80f, 83f, 20f, 20f, 488f, 488f, HudShapes.Ramp.Solid(GalvoriaHud.White), 0.85f * etat.NiveauGagne);
        }

        var yCentre = 81.5f * z;
        var tete = 20f + largeur;
        if (!HorsJeu)
        {
            var xTete = tete * z;
            if (etat.Experience.Tete > 0.01f)
            {
                HudShapes.Glow(renderer, xTete, yCentre, 16f * z, 16f * z, GalvoriaHud.WithAlpha(new Intersect.Color(255, 255, 190, 80), 0.9f * etat.Experience.Tete));
            }

            // Sphère posée sur la tête de la barre.
            var cote = Math.Max(10, (int)MathF.Round(12 * z));
            GalvoriaHud.Draw(
                renderer, GalvoriaHud.Texture("hud_joueur_dragonball.png"), (int)MathF.Round(xTete - cote / 2f),
                (int)MathF.Round(yCentre - cote / 2f), cote, cote, GalvoriaHud.White
            );
        }

        // Nombre calé à droite, libellé à sa gauche.
        var largeurValeur = Texte(renderer, PoliceDesValeurs, 9, z, etat.TexteExperience, 540f * z, yCentre, 1f, GalvoriaHud.White);
        if (!string.IsNullOrEmpty(etat.LibelleExperience))
        {
            Texte(renderer, PoliceDesLibelles, 8, z, etat.LibelleExperience, 540f * z - largeurValeur - 5f * z, yCentre, 1f, LibelleExperienceCouleur, false);
        }
    }

    // ------------------------------------------------------------ Utilitaires

    /// <summary>
    /// Un quadrilatère peint ligne par ligne : bord haut à <paramref name="haut"/> entre <paramref name="gaucheHaut"/> et <paramref name="droiteHaut"/>, bord bas à <paramref name="bas"/> entre
    /// <paramref name="gaucheBas"/> et <paramref name="droiteBas"/>. La rampe s’étend de <paramref name="rampeHaut"/> à <paramref name="rampeBas"/>
    /// (par défaut de haut en bas), la couverture partielle des lignes adoucit les bords.
    /// </summary>
    private static void Quad(
        Base renderer,
        float z, float haut, float bas, float gaucheHaut, float gaucheBas, float droiteHaut, float droiteBas,
        HudShapes.Ramp rampe, float alpha = 1f, float rampeHaut = float.NaN, float rampeBas = float.NaN
    )
    {
        // Zero or negative opacity and empty or inverted heights draw nothing.
        if (alpha <= 0f || bas <= haut)
        {
            return;
        }

        if (float.IsNaN(rampeHaut))
        {
            rampeHaut = haut;
            rampeBas = bas;
        }

        var hY = haut * z;
        var bY = bas * z;
        // Rows are whole screen pixels. Partial coverage of the first and last rows becomes
        // opacity, which antialiases the edges.
        var fin = (int)MathF.Ceiling(bY);
        for (var ligne = (int)MathF.Floor(hY); ligne < fin; ligne++)
        {
            var a0 = MathF.Max(ligne, hY);
            var a1 = MathF.Min(ligne + 1, bY);
            var couverture = a1 - a0;
            // Rows covered 2% or less are skipped.
            if (couverture <= 0.02f)
            {
                continue;
            }

            // The row's covered centre is converted back to points so edges and ramp are worked
            // out in layout units.
            var y = (a0 + a1) / 2f / z;
            var t = (y - haut) / (bas - haut);
            // The 1e-4 floor avoids division by zero when the ramp bounds coincide.
            var ramp = Math.Clamp((y - rampeHaut) / Math.Max(1e-4f, rampeBas - rampeHaut), 0f, 1f);
            HudShapes.Span(
                renderer, (gaucheHaut + (gaucheBas - gaucheHaut) * t) * z, (droiteHaut + (droiteBas - droiteHaut) * t) * z,
                ligne, 1, GalvoriaHud.WithAlpha(rampe.At(ramp), alpha * couverture)
            );
        }
    }

    /// <summary>
    /// Un trait de (x0, y0) à (x1, y1) en points, peint ligne par ligne ;
    /// <paramref name="epaisseur"/> en points, jamais moins d’un pixel écran.
    /// </summary>
    private static void Flanc(Base renderer, float z, float x0, float y0, float x1, float y1, Intersect.Color couleur, float epaisseur = 1f)
    {
        var a0 = y0 * z;
        var a1 = y1 * z;
        if (a1 <= a0 || couleur.A <= 0)
        {
            return;
        }

        // Thickness scales with z but never drops below its value at z = 1, so thin lines stay
        // visible when shrunk.
        var demi = epaisseur * Math.Max(1f, z) / 2f;
        var fin = (int)MathF.Ceiling(a1);
        for (var ligne = (int)MathF.Floor(a0); ligne < fin; ligne++)
        {
            var c0 = MathF.Max(ligne, a0);
            var c1 = MathF.Min(ligne + 1, a1);
            var couverture = c1 - c0;
            if (couverture <= 0.02f)
            {
                continue;
            }

            // x is interpolated at the middle of the covered part of each row.
            var t = ((c0 + c1) / 2f - a0) / (a1 - a0);
            var x = (x0 + (x1 - x0) * t) * z;
            HudShapes.Span(renderer, x - demi, x + demi, ligne, 1, GalvoriaHud.WithAlpha(couleur, couverture));
        }
    }

    /// <summary>Un filet horizontal à la hauteur y, d’épaisseur donnée en points.</summary>
    private static void Filet(Base renderer, float z, float x0, float x1, float y, float epaisseur, Intersect.Color couleur)
    {
        var demi = epaisseur * Math.Max(1f, z) / 2f;
        var haut = y * z - demi;
        var bas = y * z + demi;
        var fin = (int)MathF.Ceiling(bas);
        for (var ligne = (int)MathF.Floor(haut); ligne < fin; ligne++)
        {
            var couverture = MathF.Min(ligne + 1, bas) - MathF.Max(ligne, haut);
            if (couverture > 0.02f)
            {
                HudShapes.Span(renderer, x0 * z, x1 * z, ligne, 1, GalvoriaHud.WithAlpha(couleur, couverture));
            }
        }
    }

    /// <summary>
    /// In preview no font is chosen. Texte and LargeurDuTexte return before using it.
    /// </summary>
    private static IFont PoliceDesValeurs => HorsJeu ? null : GalvoriaHud.StrongFont;
    private static IFont PoliceDesLibelles => HorsJeu ? null : TechniqueArt.Body ?? GalvoriaHud.SmallFont;

    /// <summary>La taille disponible la plus proche de la taille en points donnée à l’échelle donnée.</summary>
    private static int Corp(int points, float z)
    {
        var ideal = points * z;
        var meilleur = Corps[0];
        foreach (var candidat in Corps)
        {
            // Strict comparison keeps the smaller size on ties. 9 points at 1.5 gives 13.5, which
            // picks 13 over 14.
            if (MathF.Abs(candidat - ideal) < MathF.Abs(meilleur - ideal))
            {
                meilleur = candidat;
            }
        }

        return meilleur;
    }

    /// <summary>Largeur d’un texte en points (0 hors jeu ou texte vide).</summary>
    private static float LargeurDuTexte(Base renderer, IFont police, int points, float z, string texte)
    {
        // This is divided by z so callers get points, matching the layout constants.
        return HorsJeu || string.IsNullOrEmpty(texte) ? 0f : GalvoriaHud.Measure(renderer, police, Corp(points, z), texte).X / z;
    }

    /// <summary>Texte centré verticalement sur <paramref name="milieu"/> ; <paramref name="ancre"/> cale l’ancrage horizontal (0.5 = centré, 0 = gauche en x, 1 = droite en x). Renvoie sa largeur en pixels.</summary>
    private static int Texte(
        Base renderer,
        IFont police, int points, float z, string texte, float x, float milieu, float ancre,
        Intersect.Color couleur, bool ombre = true
    )
    {
        // Returns 0 in preview or for empty text, so callers can offset by the result without
        // checking.
        if (HorsJeu || string.IsNullOrEmpty(texte))
        {
            return 0;
        }

        int corps = Corp(points, z);
        var mesuree = GalvoriaHud.Measure(renderer, police, corps, texte);
        GalvoriaHud.Text(
            renderer, police, corps, texte,
            (int)MathF.Round(x - mesuree.X * ancre), (int)MathF.Round(milieu - mesuree.Y / 2f), couleur, ombre
        );
        // The width is in screen pixels, not points.
        return mesuree.X;
    }

    /// <summary>État d’une rangée de charges (dash ou esquive) et de sa touche.</summary>
    public struct Charges
    {
        public bool Visibles;
        public int Pleines;
        public int Maximum;
        /// <summary>
        /// Recharge progress of the token at index Pleines, clamped to 0..1 when drawn.
        /// </summary>
        public float Recharge;
        public bool Espace;
        public string Touche;
        public float Prise;
        public float Revenue;
        public float Nouvelle;
        public bool Enfoncee;
        public bool Refusee;
    }

    /// <summary>Tout ce que le bandeau affiche pour une image.</summary>
    public struct Etat
    {
        public float Echelle;
        public Intersect.Color Accent;
        public Intersect.Color AccentClair;
        public Jauge Vie;
        public Jauge Ki;
        public Jauge Experience;
        public float Bouclier;
        public string TexteVie;
        public string TexteKi;
        public string TexteExperience;
        public string LibelleVie;
        public string LibelleKi;
        public string LibelleExperience;
        public Charges Dash;
        public Charges Esquive;
        public bool VieBasse;
        public float Battement;
        public float Coup;
        public float NiveauGagne;
        public float EclatExperience;
        /// <summary>
        /// Time in milliseconds, used modulo for the ki pulse, comet and stripe scroll.
        /// </summary>
        public long Maintenant;
    }

    /// <summary>Parts affichées d’une jauge.</summary>
    public struct Jauge
    {
        /// <summary>
        /// Montre, Ombre and Cible are fractions clamped to 0..1 when drawn. Ombre and Cible only
        /// show where they exceed Montre.
        /// </summary>
        public float Montre;
        public float Ombre;
        public float Cible;
        public float Tete;
        public bool Tient;
    }
}

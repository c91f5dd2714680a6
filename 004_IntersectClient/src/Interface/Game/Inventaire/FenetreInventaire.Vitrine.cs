/*
 * Draws the character side of the inventory window: equipment hexagons around the warrior, the
 * name plate with any trial title or ornament, and the power and vital readouts below.
 * DessinerEmplacements works out a state for each configured slot from the piece being held or
 * dragged, the piece being tried, the bag filter, a rejection shake and a flash, then hands the
 * resolved colours to Alveole. DessinerReperes asks Ecarts for the deltas to show, which compares
 * projected contributions against the _apports field or applies pending points from _attente.
 * Puissance turns either case into a power value, and DessinerVital and TailleQuiTient fit the
 * numbers into their boxes.
 */
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Framework.Core.GameObjects.Ornaments;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Models;

namespace Intersect.Client.Interface.Game.Inventaire;

using Framework;
using Framework.Content;
using Framework.Gwen.Renderer;
using Framework.GenericClasses;
using Framework.Graphics;
using Entities;
using EntityPanel;
using Framework.File_Management;
using General;
using Localization;
using Networking;

using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Network.Packets.Client;

using Options = Intersect.Options;
using Color = Intersect.Color;

/// <summary>
/// La fenêtre d'inventaire : le guerrier dans sa vitrine, ses emplacements d'équipement autour de
/// lui, et sous lui les repères de puissance et de vitaux, avec l'écart qu'apporterait la pièce
/// essayée ou les points encore en attente.
/// </summary>
internal sealed partial class FenetreInventaire : FenetreCharte
{
    /// <summary>
    /// Les emplacements d'équipement en alvéoles hexagonales autour du guerrier, chacun avec
    /// l'objet qu'il porte ou le pictogramme de l'emplacement vide.
    /// </summary>
    private void DessinerEmplacements(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Player me, long now)
    {
        var souris = LocalMouse();
        var survol = Survolee;
        var emplacements = Options.Instance.Equipment.Slots;
        // The held piece drives the drag states: its EquipmentSlot marks the target slot (-1 when
        // nothing is held), and manque is true when the player's level is below the piece's
        // required level.
        var prise = PiecePrise(me);
        var porte = prise?.Objet.EquipmentSlot ?? -1;
        var manque = prise is { NiveauRequis: var requis } && requis > me.Level;
        // A tried piece is looked up only when nothing is held and no drag is in progress, so a
        // hover suggestion never competes with a drag target.
        var essayee = prise == null && !_glisse ? PieceEssayee(me) : null;
        int aVoir = essayee?.Objet.EquipmentSlot ?? -1;
        // Both waves use 0.5 - 0.5·cos, which runs from 0 up to 1 and back. For example, with now
        // % 1400 = 700 the cosine is -1 and respiration is 1, while at 0 it is 0. They have
        // periods of 1400 and 1800 units of now.
        var respiration = 0.5f - 0.5f * MathF.Cos(now % 1400 / 1400f * 6.2831855f);
        var vague = 0.5f - 0.5f * MathF.Cos(now % 1800 / 1800f * 6.2831855f);

        for (var i = 0; i < emplacements.Count; i++)
        {
            // Slots with no entry in PlacesEmplacements are skipped entirely, so they are neither
            // drawn nor added to the hit list.
            if (!PlacesEmplacements.TryGetValue(PersonnageScreen.Normaliser(emplacements[i]), out var place))
                continue;

            var hex = _d.R(GuerrierX + place.Item1, 98f + place.Item2, 52f, 58f);
            // The unshaken, uninflated hexagon is recorded with its slot index, so the clickable
            // area does not move with the shake or drop animations.
            _hexagones.Add((hex, i));
            var objet = PersonnageScreen.ObjetPorte(me, i, out var marque);
            var survole = survol && hex.Contains(souris.X, souris.Y);
            var sous = i == porte;
            // While a piece is held, every other slot is marked dessous and drawn at 0.3 opacity,
            // so only the target slot stands out.
            var dessous = porte >= 0 && !sous;
            // The drop highlight needs the target slot, a met level requirement, an active drag
            // and the cursor inside the hexagon.
            var depose = sous && !manque && _glisse && hex.Contains(souris.X, souris.Y);
            var suggere = i == aVoir;
            var filtre = i == _filtreEmplacement && _onglet == Onglet.Sac;
            var contour = hex;

            // A rejected slot shakes for 450 units of now after _refusA. The sine covers two full
            // cycles in that time, and the scaled offset moves only the drawn contour, not the hit
            // box.
            if (i == _refusEmplacement && now - _refusA < 450)
                contour.X -= (int)MathF.Round(MathF.Sin((now - _refusA) / 450f * 6.2831855f * 2f) * _d.L(4f));

            if (depose)
            {
                // The slot grows by 6% on each side around the same centre. For example, a 100×100
                // hexagon becomes 112×112 with X and Y moved back by 6.
                var gonfle = hex.Width * 6 / 100;
                var vase = hex.Height * 6 / 100;
                contour = new Framework.GenericClasses.Rectangle(hex.X - gonfle, hex.Y - vase, hex.Width + gonfle * 2, hex.Height + vase * 2);
            }

            var cx = contour.X + contour.Width / 2f;
            var cy = contour.Y + contour.Height / 2f;
            var opacite = dessous ? 0.3f : 1f;
            Color bord, reflet;
            if (sous)
            {
                // Border colour for the target slot: red when the level is too low, a fixed
                // white-gold mix under a valid drop, and otherwise a colour that pulses with
                // respiration.
                bord = manque ? Rouge
                                : depose ? TechniqueArt.Mix(TechniqueArt.White, TechniqueArt.Gold, 0.45f)
                                    : TechniqueArt.Mix(new Color(255, 255, 241, 192), new Color(255, 255, 176, 46), 0.35f + 0.4f * respiration);
                reflet = manque ? TechniqueArt.Mix(Rouge, new Color(255, 11, 15, 25), 0.3f)
                                    : TechniqueArt.Mix(TechniqueArt.Gold, new Color(255, 11, 15, 25), 0.32f);
                TechniqueArt.Glow(renderer, cx, cy, _d.L(PasCase), A(manque ? Rouge : TechniqueArt.Gold, manque ? 0.45f : 0.4f + 0.3f * respiration), true);
            }
            else if (objet != null)
            {
                // A filled slot takes its tint from the rarity of the worn item, computed with the
                // properties attached to its marker.
                var teinte = PersonnageScreen.CouleurRarete(JetDObjet.Rarete(objet, PersonnageScreen.ProprietesDe(me, marque)));
                if (dessous)
                    teinte = TechniqueArt.Mix(teinte, new Color(255, 120, 126, 140), 0.2f);
                // A suggested slot moves its border toward white in step with vague, while plain
                // hover uses a fixed 0.7 mix. The default 0.95 mix keeps only a trace of the
                // rarity tint.
                bord = survole || suggere ? TechniqueArt.Mix(teinte, TechniqueArt.White, suggere ? 0.75f - 0.35f * vague : 0.7f) : TechniqueArt.Mix(teinte, TechniqueArt.White, 0.95f);
                reflet = TechniqueArt.Mix(teinte, new Color(255, 24, 32, 51), 0.24f);
                if (survole)
                {
                    TechniqueArt.Glow(renderer, cx, cy, _d.L(40f), A(teinte, 0.28f), true);
                }
            }
            else
            {
                bord = survole || suggere ? TechniqueArt.Mix(BordVide, TechniqueArt.White, 0.7f) : BordVide;
                reflet = null;
            }

            // L'emplacement que filtre le sac luit d'or.
            if (filtre && !sous)
            {
                // These glows are drawn before Alveole, so the hexagon is painted over their
                // centre and only the surrounding halo stays visible.
                TechniqueArt.Glow(renderer, cx, cy, _d.L(44f), A(TechniqueArt.Gold, 0.35f * opacite), true);
                bord = TechniqueArt.Mix(TechniqueArt.White, TechniqueArt.Gold, 0.35f);
            }

            // L'emplacement de la pièce essayée pulse doucement.
            if (suggere && !sous)
            {
                TechniqueArt.Glow(renderer, cx, cy, _d.L(44f), A(TechniqueArt.Gold, 0.12f + 0.3f * vague), true);
            }

            // The flash strength decides both the halo alpha and how far the border is pulled
            // toward white. At eclat 1 the border becomes pure white.
            var eclat = Eclat(now, i == _eclatEmplacement);
            if (eclat > 0)
            {
                TechniqueArt.Glow(renderer, cx, cy, _d.L(50f), A(TechniqueArt.Gold, 0.8f * eclat), true);
                bord = TechniqueArt.Mix(TechniqueArt.White, bord, eclat);
            }

            Alveole(renderer, contour, bord, reflet, opacite);

            if (objet != null)
            {
                // The icon is dimmed only in the slot the drag started from, and only while the
                // drag is active.
                var enfoncee = _glisse && _appuiEmplacement == i;
                // L'icône s'estompe tant qu'on la tient en glissant.
                var icone = Globals.ContentManager.GetTexture(TextureType.Item, objet.Icon);
                if (icone != null)
                {
                    var taille = TailleIcone(icone.Width);
                    var teinte = A(objet.Color, (enfoncee ? 0.35f : 1f) * opacite);

                    GalvoriaHud.Draw(renderer, icone, (int)cx - taille / 2, (int)cy - taille / 2, taille, taille, teinte);
                }
            }
            else
            {
                // For an empty slot, the pictogram colour follows the same order as the border:
                // target slot (red if the level is too low), then filter gold, then hover or
                // suggestion lightening.
                var cyang = sous
                    ? (manque ? RougePale : TechniqueArt.Gold)
                    : filtre ? TechniqueArt.Gold : (survole || suggere ? TechniqueArt.Mix(DessinVide, TechniqueArt.White, 0.7f) : DessinVide);
                var taille = _d.L(24f);

                // The pictogram file name is built from the normalised slot name, so each slot
                // needs a matching inventory image.
                Lisser($"inv_emplacement_{PersonnageScreen.Normaliser(emplacements[i])}.png", new Framework.GenericClasses.Rectangle((int)cx - taille / 2, (int)cy - taille / 2, taille, taille), A(cyang, opacite));
            }

            // Le nom de l'emplacement sous lui, ou le niveau requis quand la pièce prise ne peut
            // pas encore y entrer.
            if (survole || sous || filtre)
            {
                // The HasValue check guards prise.Value. The level text replaces the slot name
                // only on the target slot when the requirement is not met.
                var label = sous && manque && prise.HasValue
                    ? Strings.Inventaire.LevelShort.ToString(prise.Value.NiveauRequis)
                    : Traduction.Contenu(emplacements[i]);
                var couleur = sous
                    ? (manque ? RougePale : TechniqueArt.Gold)
                    : filtre ? TechniqueArt.Gold : TechniqueArt.Soft;
                // The label is centred under the unanimated hex, so it stays still while the
                // contour shakes or grows.
                TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(9.5f), label.ToUpperInvariant(), hex.X + hex.Width / 2, hex.Bottom + _d.L(7f), _d.Em(0.16f, 9.5f), A(couleur));
            }
        }
    }

    /// <summary>
    /// Une alvéole hexagonale : le bord teinté, le corps sombre aminci de deux traits, puis le
    /// reflet s'il y en a un.
    /// </summary>
    private void Alveole(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Framework.GenericClasses.Rectangle hex, Color bord, Color reflet, float opacite)
    {
        TechniqueArt.Image(renderer, "tech_hexa_bord.png", hex, A(bord, opacite));
        // The inset is at least one pixel, so a small scale still leaves a visible border ring
        // around the dark body.
        var trait = Math.Max(1, _d.L(2f));
        var corps = new Framework.GenericClasses.Rectangle(hex.X + trait, hex.Y + trait, hex.Width - trait * 2, hex.Height - trait * 2);

        TechniqueArt.Image(renderer, "tech_hexa.png", corps, A(new Color(255, 8, 12, 21)));

        if (reflet != null)
            TechniqueArt.Image(renderer, "tech_hexa_radial.png", corps, A(reflet, opacite));
    }

    /// <summary>
    /// Le contenu de la plaque du joueur, avec le titre et la parure essayés à la place des siens ;
    /// un essai vide les retire.
    /// </summary>
    private NamePlate.Content PlaqueEssayee(Player me)
    {
        // A null trial id keeps the player's own title or ornament. Guid.Empty or an unknown id
        // clears it, and a known id replaces it.
        TitleDescriptor titre = _essaiTitre is { } idTitre
            ? (idTitre != Guid.Empty && TitleDescriptor.TryGet(idTitre, out var trouveTitre) ? trouveTitre : null)
            : me.Title;
        OrnamentDescriptor ornement = _essaiOrnement is { } idOrnement
            ? (idOrnement != Guid.Empty && OrnamentDescriptor.TryGet(idOrnement, out var trouveOrnement) ? trouveOrnement : null)
            : me.Ornament;

        // The record copy from with changes only the title and ornament, so the rest of the plate
        // content still comes from the player.
        return NamePlate.ContentOf(me, me.NamePlateColor()) with { Title = titre, Ornament = ornement };
    }

    /// <summary>
    /// La plaque essayée au-dessus du guerrier, jamais plus haut que le haut de la vitrine, et une
    /// ligne en or au-dessus quand un titre ou une parure est essayé.
    /// </summary>
    private void DessinerPlaqueTete(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Player me, int zoom, int sol)
    {
        var plaque = PlaqueEssayee(me);
        var taille = 0.95f * _d.S;
        var mesure = NamePlate.MeasureInterface(plaque, renderer, taille);
        var interieur = _d.R(GuerrierX, 98f, GuerrierLargeur, SceneHauteur);
        // The bottom edge of the plate is placed from the ground line, the plate body height plus
        // 6 scaled by zoom, and 2 more pixels.
        var bord = sol - 2 - (me.NamePlateBodyHeight + 6) * zoom;

        // Jamais au-dessus du haut du panneau — un long titre grandit sa plaque, et posée là-haut
        // elle y resterait coupée.
        bord = Math.Max(bord, interieur.Y + _d.L(24f) + mesure.Y);
        // Clipping to the scene rectangle keeps any part of the plate that still overflows from
        // spilling over the rest of the window.
        var clip = TechniqueArt.BeginClip(renderer, interieur);
        NamePlate.DrawInterface(plaque, renderer, _d.X(144f), bord, taille);
        TechniqueArt.EndClip(renderer, clip);

        // Ce qu'on essaie est dit, une ligne en or au-dessus.
        if (_essaiTitre != null || _essaiOrnement != null)
        {
            var essayer = Strings.Inventaire.Trying.ToString().ToUpperInvariant();
            // The trial caption sits the scaled 10 above the plate's top edge, which is bord minus
            // the measured height.
            TechniqueArt.SpacedCenter(renderer, TechniqueArt.Label, Pt(10f), essayer, _d.X(144f), bord - mesure.Y - _d.L(10f), _d.Em(0.16f, 10f), A(TechniqueArt.Gold));
        }
    }

    /// <summary>
    /// Returns the power, health and ki deltas to show, plus the caption under the power heading. A
    /// tried piece takes priority over pending points, but not on the Appearance tab. A zero delta
    /// becomes null, so nothing is drawn for it.
    /// </summary>
    private (Ecart? Puissance, Ecart? Vie, Ecart? Ki, string Quand) Ecarts(Player me)
    {
        Ecart? Dorer(long valeur) => valeur != 0 ? new Ecart(valeur, TechniqueArt.Gold) : null;

        var quand = Strings.Inventaire.PowerScouter.ToString();

        if (PieceEssayee(me) is { } piece && _onglet != Onglet.Apparence)
        {
            // The stat deltas are the projected contributions with the tried piece worn, minus the
            // current contributions held in _apports.
            var apres = PersonnageScreen.ApportsDe(PersonnageScreen.Portes(me, piece.Objet, piece.Case));
            var ecarts = new int[apres.Stats.Length];
            for (var i = 0; i < ecarts.Length; i++)
                ecarts[i] = apres.Stats[i] - _apports.Stats[i];

            var dv = VitalEcart(apres, 0);
            var dk = VitalEcart(apres, 1);
            // Pending vital points are added on both sides, so the power difference comes only
            // from the tried piece and not from unspent points.
            var puissance = Puissance(me, ecarts, dv + VitauxEnAttente(0), dk + VitauxEnAttente(1))
                          - Puissance(me, null, VitauxEnAttente(0), VitauxEnAttente(1));
            var plusTard = piece.NiveauRequis > me.Level;

            // Deltas for a piece still above the player's level are dimmed. Otherwise gains are
            // green and losses red.
            Ecart? Teinter(long valeur) => valeur != 0
                ? new Ecart(valeur, plusTard ? TechniqueArt.Dim : valeur > 0 ? TechniqueArt.Green : TechniqueArt.Red)
                : null;

            quand = plusTard
                ? Strings.Inventaire.PowerAtLevel.ToString(piece.NiveauRequis)
                : Strings.Inventaire.PowerIfEquipped.ToString();
            return (Teinter(puissance), Teinter(dv), Teinter(dk), quand);
        }

        if (PointsEnAttente > 0)
        {
            // Pending stats are copied up to the shorter of the two arrays, and any stat beyond
            // _attente gets a delta of 0.
            var ecarts = new int[me.Stat.Length];
            for (var i = 0; i < Math.Min(ecarts.Length, _attente.Length); i++)
                ecarts[i] = _attente[i];

            var dv = VitauxEnAttente(0);
            var dk = VitauxEnAttente(1);
            // The pending case compares against the plain current power, and every non-zero delta
            // is drawn in gold.
            var puissance = Puissance(me, ecarts, dv, dk) - Puissance(me);
            return (Dorer(puissance), Dorer(dv), Dorer(dk), quand);
        }

        return (null, null, null, quand);
    }

    /// <summary>
    /// L'écart d'un vital entre l'équipement projeté et l'actuel.
    /// </summary>
    private long VitalEcart(PersonnageScreen.Apports apres, int vital)
    {
        // A vital index missing from either contribution array gives 0, not an out-of-range error.
        if (vital >= apres.Vitaux.Length || vital >= _apports.Vitaux.Length)
            return 0;

        return apres.Vitaux[vital] - _apports.Vitaux[vital];
    }

    /// <summary>
    /// Le niveau de puissance du joueur, d'après son niveau, ses stats et ses deux vitaux maximaux,
    /// avec des écarts de stats et de vitaux facultatifs.
    /// </summary>
    private static long Puissance(Player me, int[] ecartsStats = null, long ecartVie = 0, long ecartKi = 0)
    {
        var stats = new int[me.Stat.Length];
        for (var i = 0; i < stats.Length; i++)
            stats[i] = me.Stat[i] + (ecartsStats != null && i < ecartsStats.Length ? ecartsStats[i] : 0);

        // Health is vital 0 and ki is vital 1. A missing maximum counts as 0 before its delta is
        // added.
        var vie = (me.MaxVital.Length > 0 ? me.MaxVital[0] : 0) + ecartVie;
        var ki = (me.MaxVital.Length > 1 ? me.MaxVital[1] : 0) + ecartKi;

        return Intersect.Framework.Core.Entities.PowerLevel.Of(me.Level, stats, vie, ki);
    }

    /// <summary>
    /// Draws the power band, the two vital boxes and the level row, each with its tooltip. After
    /// _valideA is set, a cyan glow fades out linearly over 450 units of now.
    /// </summary>
    private void DessinerReperes(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Player me, long now)
    {
        var (puissance, vie, ki, quand) = Ecarts(me);
        var piste = _d.R(GuerrierX, 390f, GuerrierLargeur, PasCase);
        TechniqueArt.FillHorizontal(renderer, piste, A(TechniqueArt.Cyan, 0.12f), A(new Intersect.Color(102, 10, 14, 24)), A(new Intersect.Color(102, 10, 14, 24)));
        TechniqueArt.Fill(renderer, new Framework.GenericClasses.Rectangle(piste.X, piste.Y, Math.Max(2, _d.L(2f)), piste.Height), A(TechniqueArt.Cyan));

        if (_valideA > 0 && now - _valideA < 450)
            TechniqueArt.GlowRect(renderer, piste, A(TechniqueArt.Cyan, 0.5f * (1 - (now - _valideA) / 450f)));
        var x = piste.X + _d.L(12f);
        var etiquette = Strings.Personnage.PowerHeading.ToString().ToUpperInvariant();
        var lx = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10.5f), etiquette, x, piste.Y + _d.L(16f), _d.Em(0.2f, 10.5f), A(TechniqueArt.Soft));
        var ly = TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(10f), quand, x, piste.Y + _d.L(30f), A(TechniqueArt.Dim));

        var droite = piste.Right - _d.L(12f);
        var valeur = GalvoriaHud.Amount(Puissance(me));
        // The space left for the big number is the band's inner width, minus the larger of the
        // widths returned for the heading and the caption, minus a gap.
        var budget = droite - x - Math.Max(lx, ly) - _d.L(10f);
        var dit = puissance is { } pvaut ? EcrireEcart(pvaut.Valeur) : null;
        // The delta width and its gap come off the budget first, so the chosen font size lets the
        // value and its delta fit together.
        var grand = TailleQuiTient(renderer, TechniqueArt.Display, new[] { 32f, 28f, 24f, 20f },
            valeur, budget - (dit != null ? TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(14f), dit).X + _d.L(6f) : 0));
        var casseV = TechniqueArt.Measure(renderer, TechniqueArt.Display, grand, valeur);
        var fonce = piste.Y + piste.Height / 2;
        TechniqueArt.Glow(renderer, droite - casseV.X / 2f, fonce, _d.L(28f), A(TechniqueArt.Cyan, 0.14f), true);
        TechniqueArt.Italic(renderer, TechniqueArt.Display, grand, valeur, droite - casseV.X, fonce - casseV.Y / 2, A(TechniqueArt.Cyan));

        if (dit != null && puissance is { } p)
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14f), dit, droite - casseV.X - _d.L(6f), fonce + _d.L(2f), A(p.Couleur));

        // Chaque repère a sa bulle : la puissance, puis les deux vitaux.
        BulleSur(piste, "repere:puissance", () => BullePuissance(me));
        const float large = 125f;

        DessinerVital(renderer, _d.R(GuerrierX, 444f, large, 34f), Strings.Inventaire.MaxHealth, VitalMax(me, 0), vie, new Intersect.Color(255, 255, 210, 212), "repere:vie", () => BulleVital(me, 0));
        DessinerVital(renderer, _d.R(GuerrierX + large + 6f, 444f, large, 34f), Strings.Inventaire.MaxKi, VitalMax(me, 1), ki, new Intersect.Color(255, 207, 230, 255), "repere:ki", () => BulleVital(me, 1));

        DessinerNiveau(renderer, me, _d.R(GuerrierX, 488f, GuerrierLargeur, 30f));
    }

    /// <summary>
    /// A vital index beyond MaxVital shows 0.
    /// </summary>
    private static long VitalMax(Player me, int vital) => vital < me.MaxVital.Length ? me.MaxVital[vital] : 0;

    /// <summary>
    /// The sign is written in front of the absolute amount, so -1500 becomes "-" followed by the
    /// formatted 1500. Callers pass only values wrapped in an Ecart, which is created only for
    /// non-zero values.
    /// </summary>
    private static string EcrireEcart(long valeur) => (valeur > 0 ? "+" : "-") + GalvoriaHud.Amount(Math.Abs(valeur));

    /// <summary>
    /// La plus grande des tailles données dont le texte tient dans la largeur, sinon la dernière.
    /// </summary>
    private int TailleQuiTient(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Intersect.Client.Framework.Graphics.IFont police, float[] tailles, string texte, int largeur)
    {
        // Sizes are tried in the given order and the first one that fits is returned, so callers
        // list them from largest to smallest. For example, if 32 measures wider than the budget
        // and 28 fits, Pt(28) is returned.
        foreach (var pixels in tailles)
        {
            var pt = Pt(pixels);
            if (TechniqueArt.Measure(renderer, police, pt, texte).X <= largeur)
                return pt;
        }

        // When nothing fits, the last and smallest size is used even though it overflows.
        return Pt(tailles[tailles.Length - 1]);
    }

    /// <summary>
    /// Une cartouche de vital : son nom à gauche, puis à droite l'écart éventuel et la valeur dans
    /// le plus grand corps qui tient.
    /// </summary>
    private void DessinerVital(Intersect.Client.Framework.Gwen.Renderer.Base renderer, Framework.GenericClasses.Rectangle cadre, string nom, long valeur, Ecart? ecart, Color encre, string cle, Func<FenetreCharte.Bulle> bulle)
    {
        TechniqueArt.Fill(renderer, cadre, A(new Color(179, 7, 10, 18)));
        TechniqueArt.Outline(renderer, cadre, A(TechniqueArt.Line), 1);

        var fonce = cadre.Y + cadre.Height / 2;
        var gauche = cadre.X + _d.L(10f);
        var droite = cadre.Right - _d.L(10f);

        var largeur = TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(10f), nom.ToUpperInvariant(), gauche, fonce, _d.Em(0.14f, 10f), A(TechniqueArt.Dim));

        var dit = ecart is { } d ? EcrireEcart(d.Valeur) : null;
        // The delta's width and its gap are set aside before the value's size is chosen.
        var largeurEcart = dit != null ? TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(14f), dit).X + _d.L(4f) : 0;

        // La valeur prend la plus grande taille qui tient dans ce qu'il reste après le nom et son écart.
        var texte = GalvoriaHud.Amount(valeur);
        var grand = TailleQuiTient(renderer, TechniqueArt.Heavy, new[] { 20f, 17f, 15f },
            texte, droite - gauche - largeur - _d.L(6f) - largeurEcart);

        if (dit != null && ecart is { } de)
            droite -= TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(14f), dit, droite, fonce + _d.L(1f), A(de.Couleur)) + _d.L(4f);

        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, grand, texte, droite, fonce, A(encre));
        // The tooltip is attached to the whole box under the given key, as the power band is under
        // its own key.
        BulleSur(cadre, cle, bulle);
    }
}

/*
 * Draws the stat-allocation side of the inventory window. It paints one row per stat with a
 * stacked bar and a gold "+" button, a strip of four derived-value tiles, a row of gear-bonus
 * chips, and an action row that offers either reset or validate and cancel. Each drawer paints
 * through the renderer and also registers hit zones with AddHit and tooltips with BulleSur under
 * string keys, and IsHot reads those same keys to choose hover colours, so keys such as
 * "plus:{index}", "valider" and "reinitialiser" must match between the two calls. Pending points
 * are read from _attente and gear contributions from _apports. Reset needs two presses, timed
 * through _reinitialiserDemandeA.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Intersect;

using Intersect.Client.Entities;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Input;
using Intersect.Enums;
using Intersect.Client.Interface.Game.EntityPanel;
using Intersect.Client.Interface.Game.Personnage;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Client.Maps;
using System.Globalization;
using Intersect.Framework.Core;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Localization;

namespace Intersect.Client.Interface.Game.Inventaire;

internal sealed partial class FenetreInventaire
{
    /// <summary>Bouton « + » doré d'une statistique, éteint quand le point ne peut plus s'y poser.</summary>
    private void BoutonPlus(Base renderer, Rectangle bouton, string cle, bool actif)
    {
        // cran is the slant handed to Biais; an active button gets a gold gradient face, brighter
        // when hovered, and an inactive one a flat dark face because its top and bottom colours
        // are equal.
        var cran = _d.L(5f);
        // Hover only counts on an active button, so a disabled "+" never brightens.
        var actifSurvole = actif && IsHot(cle);
        if (actif)
        {
            Biais(renderer, bouton, cran, actifSurvole ? new Color(255, 255, 236, 164) : new Color(255, 255, 224, 138), actifSurvole ? new Color(255, 255, 190, 70) : new Color(255, 255, 176, 46));
        }
        else
        {
            Biais(renderer, bouton, cran, new Color(255, 26, 33, 49), new Color(255, 26, 33, 49));
        }
        // The stroke is at least 2 px thick so the cross stays visible when the layout scale is
        // small.
        var traitEpaisseur = Math.Max(2, _d.L(3f));
        var traitMoitie = _d.L(6f);
        var encreBouton = A(actif ? new Color(255, 26, 18, 6) : new Color(255, 62, 74, 100));
        // Two strokes centred on the button form the plus. Subtracting half the thickness centres
        // each stroke; with a thickness of 3 the offset is 1 px, so odd thicknesses sit half a
        // pixel off true centre.
        var centreX = bouton.X + bouton.Width / 2;
        var centreY = bouton.Y + bouton.Height / 2;
        TechniqueArt.Fill(renderer, new Rectangle(centreX - traitMoitie, centreY - traitEpaisseur / 2, traitMoitie * 2, traitEpaisseur), encreBouton);
        TechniqueArt.Fill(renderer, new Rectangle(centreX - traitEpaisseur / 2, centreY - traitMoitie, traitEpaisseur, traitMoitie * 2), encreBouton);
        // The zone is registered under the same key IsHot reads on every draw, disabled or not,
        // with no action attached here.
        AddHit(bouton, cle, null);
    }

    /// <summary>Face biseautée, en dégradé du haut vers le bas, ligne à ligne.</summary>
    private void Biais(Base renderer, Rectangle rect, int biais, Color haut, Color bas)
    {
        // The face is painted as one 1-px span per row. The left edge moves from X+biais at the
        // top to X at the bottom, and the right edge moves from Right to Right-biais, which gives
        // a slanted parallelogram. With a height of 28 and biais 8, row 0 spans X+8 to Right and
        // row 27 spans X to Right-8.
        for (var ligne = 0; ligne < rect.Height; ligne++)
        {
            // t runs from 0 on the top row to 1 on the bottom row and drives both the slant and
            // the colour blend; Max(1, …) keeps a 1-px-tall rect from dividing by zero, leaving t
            // at 0.
            var t = (float)ligne / Math.Max(1, rect.Height - 1);
            HudShapes.Span(renderer, rect.X + biais * (1f - t), rect.Right - biais * t, rect.Y + ligne, 1, A(GalvoriaHud.Lerp(haut, bas, t)), false);
        }
    }

    /// <summary>Pictogramme de famille, découpé dans la planche de 40 pixels par case.</summary>
    private void Pictogramme(Base renderer, int index, Rectangle rect, Color encre)
    {
        var planche = TechniqueArt.Tex("tech_familles.png");
        // A missing or zero-width sheet draws nothing, which also keeps the divisions by
        // planche.Width below from dividing by zero.
        if (planche is null || planche.Width <= 0)
        {
            return;
        }

        // The index selects a 40-px column, and the half-pixel inset on each side keeps
        // neighbouring pictograms from bleeding in. For index 2 on a 400-px sheet, u runs from
        // 80.5/400 = 0.20125 to 119.5/400 = 0.29875, over the full height.
        Lisser(planche, rect, encre, (index * 40 + 0.5f) / planche.Width, 0f, ((index + 1) * 40 - 0.5f) / planche.Width, 1f);
    }

    /// <summary>
    /// Draws one stat row. echelle is the value that fills the whole bar, possible says whether any
    /// point may be placed at all, and rang is passed to DessinerCase.
    /// </summary>
    private void DessinerStat(
        Base renderer, Player me, Stat stat, int rang, Rectangle ligne, float echelle, bool possible
    )
    {
        var index = (int)stat;
        var couleur = PersonnageScreen.CouleurStat(stat);
        var pointeur = LocalMouse();
        if (Survolee && ligne.Contains(pointeur.X, pointeur.Y))
        {
            // Au survol, la ligne s'éclaircit d'un souffle.
            TechniqueArt.Fill(renderer, ligne, A(TechniqueArt.White, 0.03f));
        }

        // A faint 1-px separator along the row's bottom edge.
        TechniqueArt.Fill(renderer, new Rectangle(ligne.X, ligne.Bottom - 1, ligne.Width, 1), A(TechniqueArt.White, 0.05f));

        var centreY = ligne.Y + ligne.Height / 2;
        // The hexagon badge is tinted with the stat colour mixed 22 % toward a dark tone, and the
        // 18-unit pictogram is centred horizontally inside it.
        var hexaCote = new Rectangle(
            ligne.X + _d.L(4f), centreY - _d.L(19f), _d.L(34f), _d.L(38f)
        );
        TechniqueArt.Image(renderer, "tech_hexa.png", hexaCote, A(TechniqueArt.Mix(couleur, new Color(255, 10, 14, 24), 0.22f)));
        Pictogramme(renderer, PersonnageScreen.GlypheStat(stat), new Rectangle(hexaCote.X + (hexaCote.Width - _d.L(18f)) / 2, centreY - _d.L(9f), _d.L(18f), _d.L(18f)), A(couleur));

        var abscisseTexte = ligne.X + _d.L(50f);
        var largeurDescriptif = _d.L(160f);
        // The name comes from the item-description stats table, with trailing spaces and colons
        // trimmed off.
        var nom = PersonnageScreen.Texte(Strings.ItemDescription.Stats, index).TrimEnd(' ', ':', ' ');
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(18f), nom, abscisseTexte, ligne.Y + _d.L(12f), A(TechniqueArt.Text));
        // The role text is wrapped to the bar width with a one-line limit, and only that first
        // line is kept; FirstOrDefault yields null when Wrap returns no lines.
        var role = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(11.5f), PersonnageScreen.Texte(Strings.Character.StatRoles, index), largeurDescriptif, 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(11.5f), role, abscisseTexte, ligne.Y + _d.L(28f), A(TechniqueArt.Dim));

        // La valeur se répartit entre les apports de l'équipement, la base et
        // la maîtrise ; les points en attente s'y ajoutent.
        var valeur = me.Stat[index];
        // The stat value is split so the three shares add up to valeur when valeur is not
        // negative. The gear share is clamped into [0, valeur] and is 0 when the index lies past
        // the array. The base takes what remains, and mastery takes the rest. For valeur 50, gear
        // 12 and base 30, this gives issu 12, socle 30 and maitrise 8. If the base were 45, it
        // would clamp to 38 and leave maitrise at 0.
        var issu = Math.Clamp(index < _apports.Stats.Length ? _apports.Stats[index] : 0, 0, valeur);
        var socle = Math.Clamp(BaseDe(me, stat), 0, valeur - issu);
        var maitrise = Math.Max(0, valeur - issu - socle);
        // Pending points are not part of valeur; they are drawn as an extra segment after the
        // others.
        var attente = _attente[index];

        // La barre empile la base, la maîtrise, les apports puis l'attente.
        var barre = new Rectangle(abscisseTexte, ligne.Y + _d.L(37f), largeurDescriptif, Math.Max(4, _d.L(6f)));
        // The dark track is drawn first, and the segments sit 1 px inside it.
        TechniqueArt.Fill(renderer, barre, A(new Color(255, 7, 10, 18)));
        var x = barre.X + 1;
        var largeurUtile = barre.Width - 2;
        foreach (var (segment, teinte) in new (int Valeur, Color Couleur)[]
        {
            (socle, new Color(255, 75, 86, 115)),
            (maitrise, TechniqueArt.Ki),
            (issu, TechniqueArt.Cyan),
            (attente, TechniqueArt.Gold),
        })
        {
            // Each segment's width is proportional to segment/echelle, clamped to a full bar; with
            // largeurUtile 158 and echelle 100, a base of 30 gives 47.4, which rounds to 47. The
            // cap on the next line stops the stack at the track's inner right edge, so later
            // segments shrink to fit or disappear.
            var largeur = (int)MathF.Round(largeurUtile * Math.Clamp(segment / echelle, 0f, 1f));
            largeur = Math.Min(largeur, barre.X + 1 + largeurUtile - x);
            // Zero-width segments are skipped and x does not advance.
            if (largeur > 0)
            {
                var segmentRect = new Rectangle(x, barre.Y + 1, largeur, barre.Height - 2);
                TechniqueArt.Fill(renderer, segmentRect, A(teinte));
                // The pending segment is recognised by its gold tint and hatched with 3-px darker
                // stripes every 6 px, starting 3 px in; the last stripe is clipped to the
                // segment's edge.
                if (teinte == TechniqueArt.Gold)
                {
                    for (int sat = segmentRect.X + 3; sat < segmentRect.Right; sat += 6)
                    {
                        TechniqueArt.Fill(renderer, new Rectangle(sat, segmentRect.Y, Math.Min(3, segmentRect.Right - sat), segmentRect.Height), A(new Color(255, 201, 144, 42)));
                    }
                }

                x += largeur;
            }
        }

        // The outline is drawn after the fills so it stays on top of them.
        TechniqueArt.Outline(renderer, barre, A(TechniqueArt.Line), 1);

        var droite = ligne.X + _d.L(280f);
        // The large number includes pending points. When there are any, it moves up and the gold
        // "+n" is drawn beneath it; otherwise it is centred vertically.
        TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(24f), GalvoriaHud.Amount(valeur + attente), droite, attente > 0 ? ligne.Y + _d.L(19f) : centreY, A(TechniqueArt.Text));
        if (attente > 0)
        {
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(13f), "+" + GalvoriaHud.Amount(attente), droite, ligne.Y + _d.L(37f), A(TechniqueArt.Gold));
        }

        var bouton = new Rectangle(ligne.X + _d.L(342f), centreY - _d.L(14f), _d.L(28f), _d.L(28f));
        // "+" stays usable only while placing is allowed and the total including pending points is
        // below MaxStat. With MaxStat 255, valeur 254 and attente 1, the button turns off.
        var plusPossible = possible && valeur + attente < Options.Instance.Player.MaxStat;
        // The row's box stays lit while points can be added or some are still pending, so a capped
        // stat with pending points remains marked.
        DessinerCase(renderer, rang, plusPossible || attente > 0);
        BoutonPlus(renderer, bouton, $"plus:{index}", plusPossible);

        // Only usable buttons are recorded in _boutonsPlus, each paired with its stat.
        if (plusPossible)
        {
            _boutonsPlus.Add((bouton, stat));
        }

        // The tooltip is built by a lambda, and only that lambda is handed to BulleSur.
        BulleSur(ligne, $"stat:{index}", () => BulleStat(me, stat));
    }

    // Les valeurs dérivées : vie, ki, chance et dégâts critiques, avec leur part en attente.
    private void DessinerDerives(Base renderer, Player me)
    {
        // Both critical tiles derive from the MagicResist value and its pending points, multiplied
        // by the per-point constants. The " %" is stripped from the pending suffix because the
        // main value already shows it.
        var resistance = me.Stat[(int)Stat.MagicResist];
        var attente = _attente[(int)Stat.MagicResist];
        // Each tile holds a label, its value text, an optional gold suffix (null hides it), a
        // hover key, and a tooltip factory.
        var derives = new (
            string Libelle,
            string Valeur,
            string? Choix,
            string Cle,
            Func<Bulle> Info
            )[]
        {
            (
                Strings.Inventaire.MaxHealth,
                GalvoriaHud.Amount(VitalMax(me, (int)Vital.Health)),
                VitauxEnAttente((int)Vital.Health) > 0
                    ? "+" + GalvoriaHud.Amount(VitauxEnAttente((int)Vital.Health))
                    : null,
                "derive:vie",
                () => BulleVital(me, (int)Vital.Health)
            ),
            (
                Strings.Inventaire.MaxKi,
                GalvoriaHud.Amount(VitalMax(me, (int)Vital.Mana)),
                VitauxEnAttente((int)Vital.Mana) > 0
                    ? "+" + GalvoriaHud.Amount(VitauxEnAttente((int)Vital.Mana))
                    : null,
                "derive:ki",
                () => BulleVital(me, (int)Vital.Mana)
            ),
            (
                Strings.Inventaire.CritChance,
                Pourcent(resistance * CritiqueParPointDeMaitrise),
                attente > 0
                    ? "+" + Pourcent(attente * CritiqueParPointDeMaitrise).Replace(" %", string.Empty)
                    : null,
                "derive:critique",
                () => BulleStat(me, Stat.MagicResist)
            ),
            (
                Strings.Inventaire.CritDamage,
                "+" + Pourcent(resistance * DegatsCritiquesParPointDeMaitrise),
                attente > 0
                    ? "+" + Pourcent(attente * DegatsCritiquesParPointDeMaitrise).Replace(" %", string.Empty)
                    : null,
                "derive:degats",
                () => BulleStat(me, Stat.MagicResist)
            ),
        };
        // This constant serves as each tile's width: tiles step by width + 4 from PanneauX, all at
        // y 406 with height 38 in layout units.
        const float paraboleHauteur = 91f;
        for (var indexCrystal = 0; indexCrystal < derives.Length; indexCrystal++)
        {
            var (libelle, valeur, choix, cle, info) = derives[indexCrystal];
            var parure = _d.R(PanneauX + indexCrystal * (paraboleHauteur + 4f), 406f, paraboleHauteur, 38f);
            TechniqueArt.Fill(renderer, parure, A(new Color(179, 7, 10, 18)));
            TechniqueArt.Outline(renderer, parure, A(TechniqueArt.Line), 1);
            var corniche = parure.X + _d.L(8f);
            var etiquette = libelle.ToUpperInvariant();
            var espaceEtiq = _d.Em(0.14f, 9.5f);
            // If the uppercase label at 0.14 em letter-spacing would overflow the tile minus 14
            // units, spacing tightens to 0.04 em; there is no further shrinking.
            if (TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(9.5f), etiquette, espaceEtiq) > parure.Width - _d.L(14f))
            {
                espaceEtiq = _d.Em(0.04f, 9.5f);
            }
            TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(9.5f), etiquette, corniche, parure.Y + _d.L(10f), espaceEtiq, A(TechniqueArt.Dim));
            // TextMiddle returns the drawn width, which places the gold suffix 3 units after the
            // value.
            var largeur = TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(17f), valeur, corniche, parure.Y + _d.L(HauteurParure), A(TechniqueArt.Text));
            if (choix is not null)
            {
                TechniqueArt.TextMiddle(renderer, TechniqueArt.Heavy, Pt(13f), choix, corniche + largeur + _d.L(3f), parure.Y + _d.L(27f), A(TechniqueArt.Gold));
            }
            BulleSur(parure, cle, info);
        }
    }

    /// <summary>
    /// Les bonus de l'équipement se lisent sous la rangée des points : chaque
    /// bonus en sa puce, accolée à la suivante sur deux lignes au plus —
    /// l'excédent s'inscrit dans une puce « +n » ; la bulle reste l'inventaire
    /// détaillé. Sans bonus, une simple mention.
    /// </summary>
    private void DessinerBonusPortes(Base renderer)
    {
        // The 44-unit zone holds two 20-unit rows stepped 24 apart.
        var zone = _d.R(PanneauX, 450f, PanneauLargeur, 44f);
        var hauteurLigne = _d.L(20f);
        var pasLigne = _d.L(24f);
        var ecart = _d.L(4f);
        var milieu = zone.Y + hauteurLigne / 2;

        var effets = BonusPortes();
        // With no bonus, a plain message and a one-row tooltip are drawn, and the method returns
        // early.
        if (effets.Count == 0)
        {
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, Pt(12f), Strings.Inventaire.NoBonusFromGear.ToString(),
                zone.X, milieu, A(TechniqueArt.Dim)
            );
            BulleSur(new Rectangle(zone.X, zone.Y, zone.Width, hauteurLigne), "bonus", BulleBonus);
            return;
        }

        var libelles = effets.Select(
            effet => $"{effet.Label} {PersonnageScreen.Signe(effet.Amount, true)}"
        ).ToList();
        var etiquette = new EtiquetteBonus { renderer = renderer, fenetre = this, hauteur = hauteurLigne };
        var largeurs = libelles.Select(etiquette.LargeurTexte).ToList();
        // Largeur de la puce « +n » qui résume l'excédent.
        int Largeur(int n) => etiquette.LargeurBonus(n);

        // The intro label is drawn first; its returned width plus 6 sets where the first chip
        // starts on row 0, while row 1 starts at zone.X.
        var depart = zone.X + TechniqueArt.TextMiddle(
            renderer, TechniqueArt.Body, Pt(12f), Strings.Inventaire.BonusFromGear.ToString(),
            zone.X, milieu, A(TechniqueArt.Dim)
        ) + _d.L(6f);

        // Chips flow greedily, and a chip that would pass zone.Right wraps to the next row. The
        // fit test ignores the gap. When a chip would open a third row, it and every chip after it
        // are counted in reste instead of being placed.
        var ligne = 0;
        var placer = new List<(int Item, int X, int Ligne)>();
        var reste = 0;
        for (var i = 0; i < libelles.Count; i++)
        {
            if (depart + largeurs[i] > zone.Right)
            {
                ligne++;
                depart = zone.X;
            }
            if (ligne > 1)
            {
                reste = libelles.Count - i;
                break;
            }
            placer.Add((i, depart, ligne));
            depart += largeurs[i] + ecart;
        }

        var puce = zone.X;
        if (reste > 0)
        {
            // To fit the "+n" chip on row 1, it is tried right after the last row-1 chip. If it
            // does not fit, that chip is dropped and reste grows by one, so the needed width is
            // recomputed. For example, reste 2 not fitting removes one chip and retries with "+3".
            // If row 1 empties, the chip falls back to zone.X.
            while (placer.Count > 0 && placer[^1].Ligne == 1)
            {
                var posee = placer[^1];
                var apres = posee.X + largeurs[posee.Item] + ecart;
                if (apres + Largeur(reste) <= zone.Right)
                {
                    puce = apres;
                    break;
                }
                placer.RemoveAt(placer.Count - 1);
                reste++;
            }
        }
        // Placed chips are drawn at their row's vertical offset with their measured widths.
        foreach (var (item, x, ligneInscrite) in placer)
        {
            etiquette.Dessiner(
                libelles[item], x, zone.Y + ligneInscrite * pasLigne, largeurs[item]
            );
        }
        // The overflow chip is always drawn on row 1, at the position the loop above found.
        if (reste > 0)
        {
            etiquette.Dessiner(
                "+" + reste.ToString(CultureInfo.InvariantCulture), puce,
                zone.Y + pasLigne, Largeur(reste)
            );
        }

        // The tooltip covers two rows whenever wrapping or overflow happened, otherwise one.
        BulleSur(
            new Rectangle(
                zone.X, zone.Y,
                zone.Width, ligne > 0 || reste > 0 ? pasLigne + hauteurLigne : hauteurLigne
            ), "bonus", BulleBonus
        );
    }

    private List<(string Label, int Amount)> BonusPortes()
    {
        var effets = new List<(string Label, int Amount)>();
        // Effects are taken in the order of EffetsMontres; GetValueOrDefault gives 0 for absent
        // effects, so they are skipped like zero amounts.
        foreach (var effet in PersonnageScreen.EffetsMontres)
        {
            var montant = _apports.Effets.GetValueOrDefault(effet);
            if (montant == 0) continue;
            string libelle;
            LocalizedString libelleEffet;
            // EXP uses the experience label. Other effects are looked up by their byte value in
            // the bonus-effects table, and the enum name is the fallback when there is no entry.
            libelle = effet == ItemEffect.EXP ? Strings.Character.ExperienceBonus.ToString() : Strings.ItemDescription.BonusEffects.TryGetValue((int)(byte)effet, out libelleEffet) ? PersonnageScreen.Libelle(libelleEffet) : effet.ToString();
            effets.Add((libelle, montant));
        }

        return effets;
    }

    /// <summary>
    /// Rangée des actions : sans points en attente, l'invite et la
    /// réinitialisation ; sinon Valider, Annuler et le rappel des points
    /// en attente.
    /// </summary>
    private void DessinerActions(Base renderer, Player me, int libres, int enAttente)
    {
        // The action row sits at y 498 across the panel width.
        var hanches = _d.R(PanneauX, 498f, PanneauLargeur, 30f);
        var milieu = hanches.Y + hanches.Height / 2;
        // With nothing pending, the prompt depends on whether free points remain.
        if (enAttente <= 0)
        {
            var message = libres > 0
                ? Strings.Inventaire.TypeOrHold.ToString()
                : Strings.Inventaire.PointAStat.ToString();
            var largeur = hanches.Width;
            var couleur = TechniqueArt.Dim;

            // Reset only appears once some points have been placed. The prompt is then limited to
            // the space left of the button minus 8, and a reset hint replaces it: gold while
            // confirmation is awaited, soft otherwise.
            if (PointsPlaces(me) > 0)
            {
                var (limite, maitriseRemise, seConfirme) = DessinerReinitialiser(renderer, me, hanches, milieu);
                largeur = limite - _d.L(8f) - hanches.X;
                if (maitriseRemise is not null)
                {
                    message = maitriseRemise;
                    couleur = seConfirme ? TechniqueArt.Gold : TechniqueArt.Soft;
                }
            }

            // The message is cut to a single wrapped line before drawing.
            var libelle = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), message, largeur, 1).FirstOrDefault();
            TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), libelle, hanches.X, milieu, A(couleur));
            return;
        }

        // With pending points, the row is laid out from the right: Validate against the right
        // edge, Cancel 8 units to its left, and the reminder filling what remains.
        var valider = Strings.Inventaire.Validate.ToString().ToUpperInvariant();
        var largeurValider = TechniqueArt.SpacedWidth(
            renderer, TechniqueArt.Display, Pt(17f), valider, _d.Em(0.08f, 17f)
        ) + _d.L(36f);
        var boutonValider = new Rectangle(
            hanches.Right - largeurValider, milieu - _d.L(14f), largeurValider, _d.L(28f)
        );
        var survoleValider = IsHot("valider");
        Biais(
            renderer, boutonValider, _d.L(8f),
            survoleValider ? TechniqueArt.White : new Color(255, 255, 241, 192),
            survoleValider ? new Color(255, 255, 150, 40) : new Color(255, 255, 138, 26)
        );
        TechniqueArt.SpacedCenter(
            renderer, TechniqueArt.Display, Pt(17f), valider, boutonValider.X + boutonValider.Width / 2,
            milieu, _d.Em(0.08f, 17f), A(new Color(255, 20, 10, 2))
        );
        // A click on Validate calls Valider with the current player.
        AddHit(boutonValider, "valider", () => Valider(me), string.Empty);

        var annuler = Strings.Inventaire.Cancel.ToString().ToUpperInvariant();
        var largeurAnnuler = TechniqueArt.SpacedWidth(
            renderer, TechniqueArt.Label, Pt(12f), annuler, _d.Em(0.12f, 12f)
        ) + _d.L(28f);
        var boutonAnnuler = new Rectangle(
            boutonValider.X - _d.L(8f) - largeurAnnuler, milieu - _d.L(14f), largeurAnnuler,
            _d.L(28f)
        );
        var survoleAnnuler = IsHot("annuler");
        TechniqueArt.Fill(renderer, boutonAnnuler, A(new Color(255, 18, 26, 42)));
        TechniqueArt.Outline(
            renderer, boutonAnnuler,
            A(survoleAnnuler ? TechniqueArt.Soft : TechniqueArt.Line2), 1
        );
        TechniqueArt.SpacedCenter(
            renderer, TechniqueArt.Label, Pt(12f), annuler, boutonAnnuler.X + boutonAnnuler.Width / 2,
            milieu, _d.Em(0.12f, 12f), A(survoleAnnuler ? TechniqueArt.White : TechniqueArt.Soft)
        );
        // Cancel drops every pending point and plays the removal sound.
        AddHit(
            boutonAnnuler, "annuler", () =>
            {
                AnnulerPoints();
                Son("retirer", 0f);
            }, string.Empty
        );

        // Le rappel des points en attente ferme la rangée, à gauche de l'annulation.
        var rappel = (enAttente > 1 ? Strings.Inventaire.PendingMany : Strings.Inventaire.PendingOne).ToString(enAttente);
        // The reminder, singular or plural depending on enAttente, is clipped to one line ending 8
        // units before Cancel.
        var largeurPending = boutonAnnuler.X - _d.L(8f) - hanches.X;
        var libellePending = TechniqueArt.Wrap(renderer, TechniqueArt.Body, Pt(12f), rappel, largeurPending, 1).FirstOrDefault();
        TechniqueArt.TextMiddle(renderer, TechniqueArt.Body, Pt(12f), libellePending, hanches.X, milieu, A(TechniqueArt.Gold));
    }

    // Réinitialiser se confirme d'un second appui dans le délai imparti. Rend
    // le bord gauche du bouton et, le cas échéant, le message à afficher à sa
    // gauche, doré quand la confirmation est attendue.
    private (int Limite, string? MaitriseRemise, bool SeConfirme) DessinerReinitialiser(
        Base renderer, Player me, Rectangle hanches, int milieu
    )
    {
        // Reset is affordable only when the player's Zeni reaches the price.
        var prix = PrixPourReinitialiser(me);
        var montant = GalvoriaHud.Amount(prix);
        var assez = me.Zeni >= prix;
        // Confirmation is awaited only when reset is affordable, a first press was stamped (0
        // means none), and less than ReinitialiserConfirmationMs has passed; once that lapses the
        // button reverts without any state being cleared.
        var demande = assez && _reinitialiserDemandeA != 0 &&
                      Timing.Global.MillisecondsUtc - _reinitialiserDemandeA < ReinitialiserConfirmationMs;
        // While awaiting confirmation, the label switches to the confirm text that carries the
        // price.
        var libelle = (demande ? Strings.Inventaire.ResetConfirm.ToString(montant) : Strings.Inventaire.ResetPoints.ToString()).ToUpperInvariant();
        var largeur = TechniqueArt.SpacedWidth(
            renderer, TechniqueArt.Label, Pt(12f), libelle, _d.Em(0.12f, 12f)
        ) + _d.L(28f);
        var bouton = new Rectangle(
            hanches.Right - largeur, milieu - _d.L(14f), largeur, _d.L(28f)
        );
        var survole = IsHot("reinitialiser");

        if (demande)
        {
            // En attente de confirmation : face dorée, texte sombre, sans bordure.
            Biais(
                renderer, bouton, _d.L(8f),
                survole ? TechniqueArt.White : new Color(255, 255, 241, 192),
                survole ? new Color(255, 255, 150, 40) : new Color(255, 255, 138, 26)
            );
            TechniqueArt.SpacedCenter(
                renderer, TechniqueArt.Label, Pt(12f), libelle, bouton.X + bouton.Width / 2, milieu,
                _d.Em(0.12f, 12f), A(new Color(255, 20, 10, 2))
            );
        }
        else
        {
            // The normal face is dark. Its text is dim when unaffordable, and the brighter outline
            // and text on hover apply only when reset is affordable.
            TechniqueArt.Fill(renderer, bouton, A(new Color(255, 18, 26, 42)));
            TechniqueArt.Outline(
                renderer, bouton,
                A(survole && assez ? TechniqueArt.Soft : TechniqueArt.Line2), 1
            );
            TechniqueArt.SpacedCenter(
                renderer, TechniqueArt.Label, Pt(12f), libelle, bouton.X + bouton.Width / 2, milieu,
                _d.Em(0.12f, 12f), A(
                    !assez ? TechniqueArt.Dim : survole ? TechniqueArt.White : TechniqueArt.Soft
                )
            );
        }

        // The first press only stamps the time, and a second press within the window performs the
        // reset; an unaffordable press just plays the refusal sound.
        AddHit(
            bouton, "reinitialiser", () =>
            {
                if (!assez)
                {
                    Son("refus", 0f);
                    return;
                }
                if (!demande)
                {
                    _reinitialiserDemandeA = Timing.Global.MillisecondsUtc;
                    Son("point", 0f);
                    return;
                }
                // The stamp is cleared first, so the next press starts a fresh confirmation.
                _reinitialiserDemandeA = 0;
                // Les points en attente sont annulés avant la réinitialisation.
                AnnulerPoints();
                // The reset request is sent only after the pending points have been cancelled.
                PacketSender.SendReinitialiserLesPoints();
                Son("retirer", 0f);
            }, string.Empty
        );

        // The button's left edge is always returned, for DessinerActions to size its message. The
        // message is the gold confirm hint, the hover hint or the missing-Zeni notice, or null
        // when idle and not hovered.
        if (demande)
        {
            return (bouton.X, Strings.Inventaire.ResetConfirmHint.ToString(montant), true);
        }
        if (!survole)
        {
            return (bouton.X, null, false);
        }

        // Au survol : le prix de la réinitialisation, ou le manque de Zeni.
        return (
            bouton.X,
            (assez ? Strings.Inventaire.ResetHint : Strings.Inventaire.ResetNeedZeni).ToString(montant),
            false
        );
    }
}

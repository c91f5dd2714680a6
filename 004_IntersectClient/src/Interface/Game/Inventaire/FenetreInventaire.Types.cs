/*
 * Declares the window's nested tab, category and pointer enums, a value-with-colour record, and a
 * helper that measures and draws one bonus label. EtiquetteBonus uses the owning window's Pt and
 * _d.L values and the TechniqueArt drawing calls. Callers can size labels with LargeurTexte or
 * LargeurBonus, then draw them with Dessiner.
 */
using System.Globalization;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Gwen;
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Control.EventArguments;
using Intersect.Client.Framework.Gwen.Renderer;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Client.Localization;
using Intersect.Core;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Client.Interface.Game.Inventaire;

internal sealed partial class FenetreInventaire : FenetreCharte
{
    internal enum Onglet { Sac, Caracteristiques, Apparence }

    private enum Categorie { Tout, Equipement, Consommables, Ressources, Sacs, Quete, Techniques }

    private enum Pointe { Rien, Sac, Porte, Vide, Panoplie, Autre }


    private readonly record struct Ecart(long Valeur, Color Couleur);

    /// <summary>
    /// renderer, fenetre and hauteur must be set before any method runs; hauteur fixes every drawn
    /// box's height.
    /// </summary>
    private sealed class EtiquetteBonus
    {
        public Framework.Gwen.Renderer.Base renderer;
        public FenetreInventaire fenetre;
        public int hauteur;

        internal int LargeurTexte(string texte) => TechniqueArt.Measure(
                renderer, TechniqueArt.Body, fenetre.Pt(12f), texte).X +
            fenetre._d.L(FenetreInventaire.GuerrierX);

        /// <summary>
        /// The invariant culture keeps the digits unlocalised, so 5 measures as "+5".
        /// </summary>
        internal int LargeurBonus(int nombre) => TechniqueArt.Measure(
                renderer, TechniqueArt.Body, fenetre.Pt(12f),
                "+" + nombre.ToString(CultureInfo.InvariantCulture)).X +
            fenetre._d.L(FenetreInventaire.GuerrierX);

        internal void Dessiner(string texte, int gauche, int haut, int largeur)
        {
            var zone = new Framework.GenericClasses.Rectangle(gauche, haut, largeur, hauteur);

            // The fill is drawn first, so the outline and text are painted over it.
            TechniqueArt.Fill(
                renderer, zone,
                fenetre.A(TechniqueArt.Cyan, 0.1f)
            );
            TechniqueArt.Outline(
                renderer, zone,
                fenetre.A(TechniqueArt.Cyan, 0.35f), 1
            );
            // The text is centred vertically: with Y 100 and hauteur 24 it sits at 112.
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, fenetre.Pt(12f), texte,
                zone.X + fenetre._d.L(8f), zone.Y + hauteur / 2,
                fenetre.A(new Color(255, 207, 238, 255))
            );
        }
    }

}

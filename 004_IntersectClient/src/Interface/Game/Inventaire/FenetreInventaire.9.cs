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

    private readonly partial struct Entree : IEquatable<Entree>
    {
        /// <summary>
        /// Relies on the struct's own Equals, so it matches field-by-field comparison rather than
        /// reference identity.
        /// </summary>
        public static bool operator ==(Entree left, Entree right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Fields are mixed in the same order Equals compares them, so entries equal under
            // Equals always produce the same hash.
            var hash = EqualityComparer<int>.Default.GetHashCode(etx);
            // Each step multiplies by a fixed odd constant before adding the next field, so
            // swapping two field values usually changes the result; int overflow wraps silently in
            // the default unchecked context.
            hash = hash * -1521134295 + EqualityComparer<ItemDescriptor>.Default.GetHashCode(ety);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(etz);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(eua);
            hash = hash * -1521134295 + EqualityComparer<Categorie>.Default.GetHashCode(eub);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(euc);
            hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(eud);
            return hash;
        }

        public override bool Equals(object obj) => obj is Entree autre && Equals(autre);

        /// <summary>
        /// Equality covers all seven fields; two entries for the same item in different slots or
        /// with different quantities are not equal.
        /// </summary>
        public bool Equals(Entree other) =>
            EqualityComparer<int>.Default.Equals(etx, other.etx) &&
            EqualityComparer<ItemDescriptor>.Default.Equals(ety, other.ety) &&
            EqualityComparer<int>.Default.Equals(etz, other.etz) &&
            EqualityComparer<int>.Default.Equals(eua, other.eua) &&
            EqualityComparer<Categorie>.Default.Equals(eub, other.eub) &&
            EqualityComparer<bool>.Default.Equals(euc, other.euc) &&
            EqualityComparer<int>.Default.Equals(eud, other.eud);

        /// <summary>
        /// Out parameters follow declaration order, so positional patterns on Entree depend on this
        /// ordering.
        /// </summary>
        public void Deconstruct(
            out int Case,
            out ItemDescriptor Objet,
            out int Quantite,
            out int Rarete,
            out Categorie Categorie,
            out bool Meilleur,
            out int NiveauRequis)
        {
            Case = this.Case;
            Objet = this.Objet;
            Quantite = this.Quantite;
            Rarete = this.Rarete;
            Categorie = this.Categorie;
            Meilleur = this.Meilleur;
            NiveauRequis = this.NiveauRequis;
        }
    }

    private readonly record struct Ecart(long Valeur, Color Couleur);

    private sealed class EtiquetteBonus
    {
        public Framework.Gwen.Renderer.Base renderer;
        public FenetreInventaire fenetre;
        public int hauteur;

        /// <summary>
        /// Width includes a fixed padding from the window's layout, so labels keep the same margin
        /// around the text.
        /// </summary>
        internal int LargeurTexte(string texte) => TechniqueArt.Measure(
                renderer, TechniqueArt.Body, fenetre.Pt(12f), texte).X +
            fenetre._d.L(FenetreInventaire.GuerrierX);

        /// <summary>
        /// Formats with the invariant culture so the "+" number width does not change with the
        /// player's locale.
        /// </summary>
        internal int LargeurBonus(int nombre) => TechniqueArt.Measure(
                renderer, TechniqueArt.Body, fenetre.Pt(12f),
                "+" + nombre.ToString(CultureInfo.InvariantCulture)).X +
            fenetre._d.L(FenetreInventaire.GuerrierX);

        internal void Dessiner(string texte, int gauche, int haut, int largeur)
        {
            var zone = new Framework.GenericClasses.Rectangle(gauche, haut, largeur, hauteur);

            TechniqueArt.Fill(
                renderer, zone,
                fenetre.A(TechniqueArt.Cyan, 0.1f)
            );
            TechniqueArt.Outline(
                renderer, zone,
                fenetre.A(TechniqueArt.Cyan, 0.35f), 1
            );
            // Text is centered vertically using integer division of hauteur, so an odd height
            // rounds the midpoint down by half a pixel.
            TechniqueArt.TextMiddle(
                renderer, TechniqueArt.Body, fenetre.Pt(12f), texte,
                zone.X + fenetre._d.L(8f), zone.Y + hauteur / 2,
                fenetre.A(new Color(255, 207, 238, 255))
            );
        }
    }

}

namespace Intersect.Client.Interface.Game.Quetes;

using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Interface.Game.Techniques;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
using Base = Intersect.Client.Framework.Gwen.Renderer.Base;

/// <summary>
/// Journal de quêtes/primes/rubans montrant ce qui est encore à faire,
/// en cours et accompli.
/// </summary>
internal sealed partial class FenetreJournal : FenetreCharte
{
    private static readonly Color Muted = new(0xFF, 0x7D, 0x88, 0x9F);
    private static readonly Color Eteint = new(0xFF, 0x4A, 0x55, 0x6C);
    private static readonly Color Rouge = new(0xFF, 0xFF, 0x8A, 0x96);
    private static readonly Color KiClair = new(0xFF, 0xFF, 0xAC, 0x52);
    private static readonly Color Case = new(0xFF, 0x0A, 0x0E, 0x18);
    private static readonly Color Violet = new(0xFF, 0xC7, 0x9B, 0xFF);
    private static readonly Color BleuPolice = new(0xFF, 0x6F, 0xB6, 0xFF);
    private static readonly Color Brun = new(0xFF, 0xD6, 0x96, 0x60);

    private enum Etat
    {
        EnCours,
        AFaire,
        Terminee,
    }

    internal enum Genre
    {
        Histoire,
        Enseignement,
        Annexe,
        Quotidienne,
    }

    private enum Categorie
    {
        EnCours,
        Histoire,
        Enseignements,
        Annexes,
        Quotidiennes,
        Contrats,
        AFaire,
        Terminees,
    }

    private enum Sorte
    {
        Quete,
        Prime,
        Criminel,
        Ruban,
    }

    /// <summary>Une ligne du journal, soit une quête, soit un contrat de chasse, soit un ruban.</summary>
    private sealed record Entree(
        string Cle,
        Sorte Sorte,
        string Cherche
    )
    {
        public QuestDescriptor? Quete { get; init; }

        public QuestProgress? Progres { get; init; }

        public Etat Etat { get; init; }

        public Genre Genre { get; init; }

        public WantedContractEntryPacket? Contrat { get; init; }

        public RibbonContractEntryPacket? Ruban { get; init; }

        /// <summary>Vrai pour tout ce qui n’est pas une quête.</summary>
        public bool EstUnContrat => Sorte != Sorte.Quete;
    }

    /// <summary>Une ligne affichée, soit une entrée du journal, soit un titre de groupe.</summary>
    private readonly record struct Element(Entree? Entree, string Titre, string Detail, Color Couleur)
    {
        /// <summary>
        /// A group heading has no entry. Only the title, detail and colour are used.
        /// </summary>
        public bool EstUnGroupe => Entree is null;
    }

    /// <summary>Une pastille (icône + valeur [+ unité]) à la droite d’une ligne.</summary>
    private sealed record Pastille(
        IGameTexture? Icone,
        string Valeur,
        string? Unite,
        Color Couleur,
        ItemDescriptor? Objet,
        bool Piece = false
    );

    /// <summary>Glyphe de cible : contour central, gros point au centre et quatre traits venant des bords.</summary>
    private void GlypheCible(Base renderer, Rectangle carre, Color couleur)
    {
        // The stroke is at least 1 px at any scale, so the outline never disappears.
        var cote = Math.Max(1, _d.L(2f));
        var centreX = carre.X + (carre.Width / 2);
        var centreY = carre.Y + (carre.Height / 2);

        // Le contour central.
        var cercle = new Rectangle(carre.X + (carre.Width / 6), carre.Y + (carre.Height / 6), carre.Width * 2 / 3, carre.Height * 2 / 3);
        TechniqueArt.Outline(renderer, cercle, couleur, cote);

        // Gros point central, plus visible que les traits.
        var point = Math.Max(2, carre.Width / 6);
        TechniqueArt.Fill(renderer, new Rectangle(centreX - (point / 2), centreY - (point / 2), point, point), couleur);

        // Les quatre traits, de chaque bord jusqu’au contour.
        TechniqueArt.Fill(renderer, new Rectangle(centreX - (cote / 2), carre.Y, cote, (carre.Height / 6) + cote), couleur);
        TechniqueArt.Fill(renderer, new Rectangle(centreX - (cote / 2), carre.Bottom - (carre.Height / 6) - cote, cote, (carre.Height / 6) + cote), couleur);
        TechniqueArt.Fill(renderer, new Rectangle(carre.X, centreY - (cote / 2), (carre.Width / 6) + cote, cote), couleur);
        TechniqueArt.Fill(renderer, new Rectangle(carre.Right - (carre.Width / 6) - cote, centreY - (cote / 2), (carre.Width / 6) + cote, cote), couleur);
    }

    /// <summary>
    /// Œil : une amande dont seuls les bords sont tracés, avec un iris plein au centre.
    /// </summary>
    private static void GlypheOeil(Base renderer, Rectangle carre, Color couleur)
    {
        // Amande : 62 % de la hauteur, toute la largeur.
        var haut = carre.Height * 0.62f;
        var large = (float)carre.Width;
        var bas = carre.Y + ((carre.Height - haut) / 2f);
        var centreX = carre.X + (large / 2f);
        // Ceiling adds a final row for a partial height, so 12.4 px gives 13 rows.
        var lignes = (int)MathF.Ceiling(haut);
        var rayonIris = haut * 0.36f;

        for (var index = 0; index < lignes; index++)
        {
            // Maps the row's middle to a position from -1 (top) to +1 (bottom) of the almond. With
            // a 20 px square, haut = 12.4, and row 0 gives 0.5 / 12.4 * 2 - 1 ≈ -0.92.
            var distance = ((index + 0.5f) / haut * 2f) - 1f;
            // Half-width of an ellipse at that row. Max(0) keeps the square root defined when the
            // last row, added by Ceiling, passes the bottom edge. The 0.98 factor pulls the tips
            // slightly in from the square's sides.
            var demi = large / 2f * MathF.Sqrt(Math.Max(0, 1 - (distance * distance))) * 0.98f;
            // bas is rounded once and the row index is added to it, so the rows stack with no gap
            // or overlap.
            var y = (int)MathF.Round(bas) + index;

            // Première et dernière lignes, ou lignes trop étroites : tracées pleines.
            var ecart = Math.Max(0, demi - 1.6f);
            // A row whose hollow would be half a pixel or less is filled across, so the tips do
            // not break into stray dots.
            if (index == 0 || index == lignes - 1 || ecart <= 0.5f)
            {
                // Max(1) keeps very narrow rows at one pixel wide so they are not dropped.
                TechniqueArt.Fill(renderer, new Rectangle((int)MathF.Round(centreX - demi), y, Math.Max(1, (int)MathF.Round(demi * 2f)), 1), couleur);
                continue;
            }

            // Ailleurs, seuls les bords gauche et droit sont tracés.
            TechniqueArt.Fill(renderer, new Rectangle((int)MathF.Round(centreX - demi), y, Math.Max(1, (int)MathF.Round(demi - ecart)), 1), couleur);
            TechniqueArt.Fill(renderer, new Rectangle((int)MathF.Round(centreX + ecart), y, Math.Max(1, (int)MathF.Round(demi - ecart)), 1), couleur);

            // Iris : disque plein au centre de l’amande.
            var dansL_iris = (index + 0.5f) - (haut / 2f);
            // Rows farther than the radius from the almond's middle carry no iris. At haut = 12.4,
            // the radius is about 4.46 px, so about 9 central rows get one.
            if (Math.Abs(dansL_iris) >= rayonIris)
            {
                continue;
            }

            // This is the half-chord of the iris circle at this row's distance from the centre.
            var demiIris = MathF.Sqrt((rayonIris * rayonIris) - (dansL_iris * dansL_iris));
            TechniqueArt.Fill(renderer, new Rectangle((int)MathF.Round(centreX - demiIris), y, Math.Max(1, (int)MathF.Round(demiIris * 2f)), 1), couleur);
        }
    }
}

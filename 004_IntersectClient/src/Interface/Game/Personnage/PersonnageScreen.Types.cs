/*
 * Declares the nested value types of PersonnageScreen: an empty partial line record, a public tab
 * enum, private category and sort enums, and a private record describing one selectable choice.
 * None of them hold shared state or call any methods.
 */
using Intersect.Client.Interface.Game.Techniques;
using Color = Intersect.Color;

namespace Intersect.Client.Interface.Game.Personnage;

public sealed partial class PersonnageScreen : CharteScreen
{
    internal readonly partial record struct Ligne
    {
    }

    public enum Onglet
    {
        Equipement,
        Caracteristiques,
        Personnalisation
    }

    private enum Categorie
    {
        /// <summary>
        /// Tout is the zero value, so an unset Categorie means every category.
        /// </summary>
        Tout,
        Equipement,
        Consommables,
        Techniques,
        Ressources,
        Quete,
        Sacs,
    }

    private enum Tri
    {
        /// <summary>
        /// Aucun is the zero value, so default(Tri) applies no sorting.
        /// </summary>
        Aucun,
        Rarete,
        Nom,
        Type,
        Quantite,
        Valeur,
    }

    /// <summary>
    /// Each positional parameter is redeclared as an init property set from it, so with-expressions
    /// can change any member. Record equality compares all nine values, and omitted optional
    /// arguments give empty strings, false and zero.
    /// </summary>
    private readonly record struct Choix(
        Guid Id,
        string Nom,
        Color Couleur,
        string Note = "",
        string Dossier = "",
        bool Debloque = false,
        bool Porte = false,
        string Style = "",
        int Niveau = 0
    ) : IEquatable<Choix>
    {
        public Guid Id { get; init; } = Id;
        public string Nom { get; init; } = Nom;
        public Color Couleur { get; init; } = Couleur;
        public string Note { get; init; } = Note;
        public string Dossier { get; init; } = Dossier;
        public bool Debloque { get; init; } = Debloque;
        public bool Porte { get; init; } = Porte;
        public string Style { get; init; } = Style;
        public int Niveau { get; init; } = Niveau;
    }
}

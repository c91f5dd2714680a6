using Intersect.Enums;
using Intersect.Models;
using Newtonsoft.Json;

namespace Intersect.Framework.Core.GameObjects.Housing;

/// <summary>Modèle de capsule (maison), avec sa carte intérieure liée et la taille de sa pièce.</summary>
public class CapsuleDescriptor : DatabaseObject<CapsuleDescriptor>, IFolderable
{
    /// <summary>
    /// Hard limit, in tiles, that capsule dimensions are expected to respect; these properties
    /// themselves do not enforce it.
    /// </summary>
    public const int MaxSize = 8; // borne dure en tuiles

    /// <summary>
    /// Used by Newtonsoft.Json to rebuild a saved capsule with its existing id.
    /// </summary>
    [JsonConstructor]
    public CapsuleDescriptor(Guid id) : base(id)
    {
        Name = "Nouvelle capsule";
    }

    /// <summary>
    /// Parameterless construction leaves the id to the base class.
    /// </summary>
    public CapsuleDescriptor()
    {
        Name = "Nouvelle capsule";
    }

    /// <summary>Prix d'achat en pièces.</summary>
    public long Price { get; set; } = 20000;

    /// <summary>Carte intérieure liée.</summary>
    public Guid InteriorMapId { get; set; }

    /// <summary>Coordonnées de la pièce habitable dans la carte intérieure.</summary>
    public int InteriorX { get; set; }

    public int InteriorY { get; set; }

    /// <summary>
    /// RoomX and RoomY place the room's top-left tile; RoomWidth and RoomHeight give its size.
    /// </summary>
    public int RoomX { get; set; }

    public int RoomY { get; set; }

    /// <summary>Largeur de la pièce habitable en tuiles.</summary>
    public int RoomWidth { get; set; } = 16;

    /// <summary>Hauteur de la pièce habitable en tuiles.</summary>
    public int RoomHeight { get; set; } = 10;

    /// <summary>Rangées-murs du haut de la pièce.</summary>
    public int WallRows { get; set; } = 2;

    /// <summary>Plafond de meubles dans cette pièce.</summary>
    public int MaxFurniture { get; set; } = 40;

    /// <summary>Le propriétaire peut-il décorer ? Permis par défaut.</summary>
    public bool OwnerCanDecorate { get; set; } = true;

    /// <summary>Texture dessinée à l'emplacement.</summary>
    public string Texture { get; set; } = string.Empty;

    /// <summary>Largeur et hauteur de la capsule en tuiles.</summary>
    public int Width { get; set; } = 5;

    public int Height { get; set; } = 5;

    /// <summary>Colonne de la porte.</summary>
    public int DoorX { get; set; } = 2;

    public string Folder { get; set; } = string.Empty;
}

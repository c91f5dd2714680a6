using System;

using Intersect.Models;

using System.ComponentModel.DataAnnotations.Schema;

namespace Intersect.Framework.Core.GameObjects.Titles;

/// <summary>
/// One persistent player title: a name shown under the name (and in the chat)
/// plus a colour. Granted by a script or a ranking.
/// </summary>
public class TitleDescriptor : DatabaseObject<TitleDescriptor>, IFolderable
{
    /// <summary>Default colour of the name line under the name and of the chat prefix.</summary>
    public static Color DefaultColor => new(255, 176, 186, 206);

    /// <summary>
    /// Stored as its own column, unlike Color, which is stored through JsonColor.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Name line colour. The current title's colour shows in the chat prefix too.</summary>
    [NotMapped]
    public Color Color { get; set; } = DefaultColor;

    /// <summary>Editor folder path.</summary>
    public string Folder { get; set; } = string.Empty;

    /// <summary>
    /// Used by JSON deserialisation to keep the stored id.
    /// </summary>
    [Newtonsoft.Json.JsonConstructor]
    public TitleDescriptor(Guid id) : base(id)
    {
        Name = "Nouveau titre";
    }

    public TitleDescriptor()
    {
        Name = "Nouveau titre";
    }

    /// <summary>
    /// Holds Color in the database's "Color" column as JSON text.
    /// </summary>
    [Column("Color"), Newtonsoft.Json.JsonIgnore]
    public string JsonColor
    {
        get => Newtonsoft.Json.JsonConvert.SerializeObject(Color);
        // An empty or blank stored value restores DefaultColor rather than failing to parse.
        set => Color = !string.IsNullOrWhiteSpace(value)
            ? Newtonsoft.Json.JsonConvert.DeserializeObject<Color>(value)
            : DefaultColor;
    }
}

namespace Intersect.Client.Entities;

/// <summary>Les étiquettes écrites au-dessus d'une entité.</summary>
public enum LabelType
{
    Name,

    Header,

    Footer,
}

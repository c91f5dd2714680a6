namespace Intersect.Client.Entities;

/// <summary>Un raccourci de la barre : l'objet ou la technique qu'il lance.</summary>
public sealed class HotbarInstance
{
    public Guid ItemOrSpellId { get; set; }
}

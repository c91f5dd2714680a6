/*
 * Defines two MessagePack messages, not shown in use here, that carry one entity's crafting
 * activity: recipe, profession, duration, an index and count, and a finished flag.
 */
using MessagePack;
using Intersect.Network;

namespace Intersect.Network.Packets.Server;

/// <summary>Fabrication en cours d'une entité, pour l'afficher aux joueurs proches.</summary>
[MessagePackObject]
public class CraftingActivityPacket : IntersectPacket
{
    public CraftingActivityPacket()
    {
    }

    public CraftingActivityPacket(Guid entityId, Guid recipeId, int profession, long duration, int index, int count, bool finished)
    {
        EntityId = entityId;
        RecipeId = recipeId;
        Profession = profession;
        Duration = duration;
        Index = index;
        Count = count;
        Finished = finished;
    }

    /// <summary>
    /// Key numbers fix each field's slot in the serialized message, so sender and receiver must
    /// keep them identical.
    /// </summary>
    [Key(0)]
    public Guid EntityId { get; set; }

    [Key(1)]
    public Guid RecipeId { get; set; }

    /// <summary>
    /// Stays -1 only when the parameterless constructor is used; the full constructor always
    /// replaces it.
    /// </summary>
    [Key(2)]
    public int Profession { get; set; } = -1;

    [Key(3)]
    public long Duration { get; set; }

    [Key(4)]
    public int Index { get; set; }

    [Key(5)]
    public int Count { get; set; }

    [Key(6)]
    public bool Finished { get; set; }
}

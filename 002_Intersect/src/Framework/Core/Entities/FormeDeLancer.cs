namespace Intersect.Framework.Core.Entities;

[Flags]
public enum FormeDeLancer : byte
{
    /// <summary>
    /// Flags combine; Long swaps in the long throw distances.
    /// </summary>
    Simple = 0,

    Long = 1 << 0,

    Critique = 1 << 1,

    Cueilli = 1 << 2,

    Technique = 1 << 3,

    Lourd = 1 << 4,

    DeLHeritage = 1 << 7,

    Aucune = Simple,

    Heritage = DeLHeritage,

    Premiere = Long,

    Froide = Critique,

    Refraichie = Cueilli,
}

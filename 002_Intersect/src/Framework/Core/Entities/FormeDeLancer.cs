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

    // Lien compares the consumed form with it for none, Simple.
    Aucune = Simple,

    // Heritage.Moment tests the slide's heritage flag with it.
    Heritage = DeLHeritage,

    // Lien.FormesConsommees keeps it for HeritageRegles.Moments, which reads it as Long.
    Premiere = Long,

    // Lien.FormesConsommees: read by HeritageRegles.Moments as Critique.
    Froide = Critique,

    // Lien.FormesConsommees: read by HeritageRegles.Moments as Cueilli.
    Refraichie = Cueilli,
}

namespace Intersect.Config;

/// <summary>How a body striking the scenery is shown: stops, shakes, splinters, leaves, marks.</summary>
public class HeritageDecorVuOptions
{
    public bool Marques { get; set; } = true;

    public int ArretArbreMs { get; set; } = 70;

    public int ArretRocherMs { get; set; } = 90;

    public int ArretFalaiseMs { get; set; } = 110;

    public int ArretPetitMs { get; set; } = 40;

    public int SecousseArbreDixiemes { get; set; } = 20;

    public int SecousseRocherDixiemes { get; set; } = 30;

    public int SecousseFalaiseDixiemes { get; set; } = 40;

    public int SecousseMs { get; set; } = 180;

    public int EclatsVieMs { get; set; } = 900;

    /// <summary>The leaves shaken from a tree, and the time they take to fall from its top.</summary>
    public int Feuilles { get; set; } = 8;

    public int CimeMs { get; set; } = 600;

    /// <summary>How many voices the impact sounds may use at once.</summary>
    public int SonVoix { get; set; } = 3;

    internal void Borner()
    {
        ArretArbreMs = Math.Max(0, ArretArbreMs);
        ArretRocherMs = Math.Max(0, ArretRocherMs);
        ArretFalaiseMs = Math.Max(0, ArretFalaiseMs);
        ArretPetitMs = Math.Max(0, ArretPetitMs);
        SecousseArbreDixiemes = Math.Max(0, SecousseArbreDixiemes);
        SecousseRocherDixiemes = Math.Max(0, SecousseRocherDixiemes);
        SecousseFalaiseDixiemes = Math.Max(0, SecousseFalaiseDixiemes);
        SecousseMs = Math.Max(0, SecousseMs);
        EclatsVieMs = Math.Max(0, EclatsVieMs);
        Feuilles = Math.Max(0, Feuilles);
        CimeMs = Math.Max(0, CimeMs);
        SonVoix = Math.Max(0, SonVoix);
    }
}

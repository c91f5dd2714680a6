namespace Intersect.Config;

/// <summary>
/// One strike of the heritage melee: its timing, damage and ki share, recoil, lunge, impact stop,
/// shake and sound. The starting values of each strike are in <see cref="CoupsHeritageOptions"/>.
/// </summary>
public class CoupHeritageOptions
{
    public int NiveauRequis { get; set; } = 1;

    /// <summary>The strike's length, in percent of the attack time.</summary>
    public int DureePourcent { get; set; } = 100;

    /// <summary>The strike never lasts less than this.</summary>
    public int PlancherMs { get; set; } = 280;

    /// <summary>When the blow lands, from the start of the strike.</summary>
    public int ImpactMs { get; set; } = 100;

    /// <summary>How long the last pose is held after the strike.</summary>
    public int TenueMs { get; set; } = 100;

    /// <summary>How long the wind-up pose is held before the strike.</summary>
    public int ArmementTenuMs { get; set; }

    /// <summary>How long the striker may not walk after the strike.</summary>
    public int SansMarcheMs { get; set; }

    public int DegatsPourcent { get; set; } = 100;

    public int KiPourcent { get; set; } = 10;

    /// <summary>How far the target is pushed back, and in what time.</summary>
    public int ReculPx { get; set; }

    public int ReculMs { get; set; }

    /// <summary>How far the target is pushed to the side.</summary>
    public int ReculCotePx { get; set; }

    /// <summary>The push back of a target too heavy to be moved.</summary>
    public int ReculLourdPx { get; set; }

    /// <summary>True when the client moves the target before the server says so.</summary>
    public bool PousseePredite { get; set; }

    /// <summary>The lunge toward the target: its length and time.</summary>
    public int ElanPx { get; set; }

    public int ElanMs { get; set; }

    /// <summary>The gap kept between the striker and the target at the end of the lunge.</summary>
    public int EcartPx { get; set; }

    /// <summary>The extra reach of the strike.</summary>
    public int AllongePx { get; set; }

    /// <summary>The pause of both bodies when the blow lands.</summary>
    public int ArretMs { get; set; }

    /// <summary>The screen shake, in tenths of a pixel, and its length.</summary>
    public int SecousseDixiemes { get; set; }

    public int SecousseMs { get; set; }

    /// <summary>The pitch of the blow's sound, in hundredths; may be negative.</summary>
    public int SonCentiemes { get; set; }

    /// <summary>Whether the swing is heard, and its pitch in hundredths.</summary>
    public bool Souffle { get; set; }

    public int SouffleCentiemes { get; set; }

    /// <summary>Times, distances and shares are kept at zero or above; the level at one or above.</summary>
    internal void Borner()
    {
        NiveauRequis = Math.Max(1, NiveauRequis);
        DureePourcent = Math.Max(0, DureePourcent);
        PlancherMs = Math.Max(0, PlancherMs);
        ImpactMs = Math.Max(0, ImpactMs);
        TenueMs = Math.Max(0, TenueMs);
        ArmementTenuMs = Math.Max(0, ArmementTenuMs);
        SansMarcheMs = Math.Max(0, SansMarcheMs);
        DegatsPourcent = Math.Max(0, DegatsPourcent);
        KiPourcent = Math.Max(0, KiPourcent);
        ReculPx = Math.Max(0, ReculPx);
        ReculMs = Math.Max(0, ReculMs);
        ReculCotePx = Math.Max(0, ReculCotePx);
        ReculLourdPx = Math.Max(0, ReculLourdPx);
        ElanPx = Math.Max(0, ElanPx);
        ElanMs = Math.Max(0, ElanMs);
        EcartPx = Math.Max(0, EcartPx);
        AllongePx = Math.Max(0, AllongePx);
        ArretMs = Math.Max(0, ArretMs);
        SecousseDixiemes = Math.Max(0, SecousseDixiemes);
        SecousseMs = Math.Max(0, SecousseMs);
    }
}

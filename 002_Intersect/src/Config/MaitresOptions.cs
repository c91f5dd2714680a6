/*
 * Holds server settings for three techniques, each tied to a spell id, plus helpers that connect
 * them. After deserialization, OnDeserializedMethod clamps the numeric settings into fixed ranges.
 * Values assigned through the setters afterwards are not clamped. TechniqueDe maps a spell id to
 * its technique, and SortDe maps a technique back to its id. Angles are carried as whole
 * hundredths of a degree through AngleEnCentiemes and AngleDepuisCentiemes.
 */
using System.Runtime.Serialization;

namespace Intersect.Config;

/// <summary>
/// Réglages serveur des Maîtres du Manoir.
/// </summary>
public class MaitresOptions
{
    /// <summary>
    /// The serializer calls this once the properties are filled in. Formation and charge times are
    /// clamped before the forced-departure times, because the departure bound uses the clamped
    /// value. For example, KienzanFormationMs 8000 becomes 5000, which then lifts a
    /// KienzanDepartForceMs of 2000 to 5000. A non-finite EblouissementRegard is reset to 0.3.
    /// </summary>
    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        EblouissementRayonPx = Math.Clamp(EblouissementRayonPx, 16, 400);
        EblouissementRegard = float.IsFinite(EblouissementRegard) ? Math.Clamp(EblouissementRegard, -1f, 1f) : 0.3f;
        EblouissementAveugleMs = Math.Clamp(EblouissementAveugleMs, 0, 10_000);
        EblouissementAveuglePleinMs = Math.Clamp(EblouissementAveuglePleinMs, 0, 10_000);
        // This has a floor of 1 and no upper bound.
        EblouissementPleinMinimum = Math.Max(1, EblouissementPleinMinimum);
        EblouissementJoueurMs = Math.Clamp(EblouissementJoueurMs, 0, 5_000);

        KienzanFormationMs = Math.Clamp(KienzanFormationMs, 0, 5_000);
        KienzanDepartForceMs = Math.Max(KienzanFormationMs, KienzanDepartForceMs);
        KienzanVitessePx = Math.Clamp(KienzanVitessePx, 32, 2_000);
        KienzanPorteePx = Math.Clamp(KienzanPorteePx, 32, 1_000);
        KienzanLargeurPx = Math.Clamp(KienzanLargeurPx, 2, 64);
        KienzanArbresPx = Math.Clamp(KienzanArbresPx, 0, 64);
        KienzanLancerMs = Math.Clamp(KienzanLancerMs, 0, 2_000);

        MakankoChargeMs = Math.Clamp(MakankoChargeMs, 0, 10_000);
        MakankoDepartForceMs = Math.Max(MakankoChargeMs, MakankoDepartForceMs);
        MakankoPorteePx = Math.Clamp(MakankoPorteePx, 32, 1_000);
        MakankoLargeurPx = Math.Clamp(MakankoLargeurPx, 2, 64);
        MakankoArbresPx = Math.Clamp(MakankoArbresPx, 0, 64);
        MakankoSonnePleinMs = Math.Clamp(MakankoSonnePleinMs, 0, 10_000);
        MakankoReculPx = Math.Clamp(MakankoReculPx, 0, 64);
        MakankoTenueMs = Math.Clamp(MakankoTenueMs, 100, 5_000);
    }

    /// <summary>
    /// When Actif is false, every spell maps to Aucune. An empty id never matches, even if a
    /// setting is empty. If two settings hold the same id, the earlier test wins, so Eblouissement
    /// comes first.
    /// </summary>
    public TechniqueDeMaitre TechniqueDe(Guid spellId)
    {
        if (!Actif || spellId == Guid.Empty)
        {
            return TechniqueDeMaitre.Aucune;
        }
        if (spellId == EblouissementSortId)
        {
            return TechniqueDeMaitre.Eblouissement;
        }
        if (spellId == KienzanSortId)
        {
            return TechniqueDeMaitre.Kienzan;
        }
        if (spellId == MakankosappoSortId)
        {
            return TechniqueDeMaitre.Makankosappo;
        }
        return TechniqueDeMaitre.Aucune;
    }

    /// <summary>Le sort-technique d'une technique, <see cref="Guid.Empty" /> pour les autres.</summary>
    public Guid SortDe(TechniqueDeMaitre technique) => technique switch
    {
        TechniqueDeMaitre.Eblouissement => EblouissementSortId,
        TechniqueDeMaitre.Kienzan => KienzanSortId,
        TechniqueDeMaitre.Makankosappo => MakankosappoSortId,
        _ => Guid.Empty,
    };

    /// <summary>Une technique qui se tient (le Kienzan et le Makankosappo).</summary>
    public static bool SeTient(TechniqueDeMaitre technique) =>
        technique is TechniqueDeMaitre.Kienzan or TechniqueDeMaitre.Makankosappo;

    /// <summary>
    /// Les angles voyagent en centièmes de degré.
    /// </summary>
    public static int AngleEnCentiemes(float degres)
    {
        // NaN and infinities become 0, so they never reach the integer cast.
        if (!float.IsFinite(degres))
        {
            return 0;
        }
        // The value is rounded to the nearest hundredth before the cast, so 90.25 becomes 9025 and
        // -45.5 becomes -4550. MathF.Round sends exact midpoints to the even neighbour.
        return (int)MathF.Round(degres * 100f);
    }

    /// <summary>
    /// This reverses AngleEnCentiemes, so 9025 gives 90.25. Anything finer than a hundredth of a
    /// degree is lost on the round trip.
    /// </summary>
    public static float AngleDepuisCentiemes(int centiemes) => centiemes / 100f;

    public bool Actif
    {
        get; set;
    } = true;

    public Guid EblouissementSortId
    {
        get; set;
    } = new("8A6C1E40-5D2B-4F79-9E13-7C4A2B6D0F01");

    public Guid KienzanSortId
    {
        get; set;
    } = new("8A6C1E40-5D2B-4F79-9E13-7C4A2B6D0F02");

    public Guid MakankosappoSortId
    {
        get; set;
    } = new("8A6C1E40-5D2B-4F79-9E13-7C4A2B6D0F03");

    public int EblouissementRayonPx
    {
        get; set;
    } = 96;

    public float EblouissementRegard
    {
        get; set;
    } = 0.3f;

    public int EblouissementAveugleMs
    {
        get; set;
    } = 1_500;

    public int EblouissementAveuglePleinMs
    {
        get; set;
    } = 2_500;

    public int EblouissementPleinMinimum
    {
        get; set;
    } = 2;

    public int EblouissementJoueurMs
    {
        get; set;
    } = 300;

    public int KienzanFormationMs
    {
        get; set;
    } = 500;

    public int KienzanDepartForceMs
    {
        get; set;
    } = 2_000;

    public int KienzanVitessePx
    {
        get; set;
    } = 256;

    public int KienzanPorteePx
    {
        get; set;
    } = 288;

    public int KienzanLargeurPx
    {
        get; set;
    } = 14;

    public int KienzanArbresPx
    {
        get; set;
    } = 16;

    public int KienzanLancerMs
    {
        get; set;
    } = 280;

    public int MakankoChargeMs
    {
        get; set;
    } = 1_500;

    public int MakankoDepartForceMs
    {
        get; set;
    } = 3_000;

    public int MakankoPorteePx
    {
        get; set;
    } = 320;

    public int MakankoLargeurPx
    {
        get; set;
    } = 12;

    public int MakankoArbresPx
    {
        get; set;
    } = 12;

    public int MakankoSonnePleinMs
    {
        get; set;
    } = 1_000;

    public int MakankoReculPx
    {
        get; set;
    } = 8;

    public int MakankoTenueMs
    {
        get; set;
    } = 650;
}

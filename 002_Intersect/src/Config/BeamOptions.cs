/*
 * Tunes a charged beam whose values are mostly arrays indexed by charge level; a level is valid
 * only up to the shortest of the six per-level arrays. After JSON loading, null or empty arrays
 * revert to a fresh instance's defaults and the curve settings are bounded. LevelFor turns held
 * charge time into a level. It takes thresholds from the global heritage technique options when
 * that rule is on and their second threshold is positive, and from ChargeMs otherwise.
 */
using System.Runtime.Serialization;
using Intersect.Framework.Core.Entities;
using Newtonsoft.Json;

namespace Intersect.Config;

public class BeamOptions
{
    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        // Each null or empty array falls back to the matching default, so later level indexing
        // never meets an empty table.
        var defaults = new BeamOptions();
        SpellIds ??= [];
        ChargeMs = ChargeMs is { Length: > 0 } ? ChargeMs : defaults.ChargeMs;
        RangeTiles = RangeTiles is { Length: > 0 } ? RangeTiles : defaults.RangeTiles;
        HoldMs = HoldMs is { Length: > 0 } ? HoldMs : defaults.HoldMs;
        DamagePercent = DamagePercent is { Length: > 0 } ? DamagePercent : defaults.DamagePercent;
        KiCostPercent = KiCostPercent is { Length: > 0 } ? KiCostPercent : defaults.KiCostPercent;
        PushEveryMs = PushEveryMs is { Length: > 0 } ? PushEveryMs : defaults.PushEveryMs;
        // A non-finite angle reverts to 60, and finite ones are clamped to 0–170 degrees.
        CourbeMaxDegres = float.IsFinite(CourbeMaxDegres) ? Math.Clamp(CourbeMaxDegres, 0f, 170f) : defaults.CourbeMaxDegres;
        CourbeDegresParSeconde = float.IsFinite(CourbeDegresParSeconde) && CourbeDegresParSeconde > 0f ? CourbeDegresParSeconde : defaults.CourbeDegresParSeconde;
    }

    public float Courbure(float degres, int level, int tileWidth)
    {
        if (!float.IsFinite(degres) || RangeTiles.Length == 0)
        {
            return 0f;
        }

        // The level is clamped into the table and the tile width is floored at 1, so level 1 with
        // 32-pixel tiles gives 6 × 32 = 192 pixels.
        var radius = RangeTiles[Math.Clamp(level, 0, RangeTiles.Length - 1)] * Math.Max(1, tileWidth);
        var borne = MathF.Abs(CourbeMaxDegres);
        // Returns radians per pixel of radius: 60 degrees over 192 pixels gives about 0.00545, and
        // a zero radius yields 0.
        return radius > 0 ? Math.Clamp(degres, -borne, borne) * MathF.PI / 180f / radius : 0f;
    }

    public int LevelFor(long chargedMs)
    {
        var paliers = PaliersHeritage;
        if (paliers != null)
        {
            return Math.Clamp(HeritageRegles.PalierDuRayon(chargedMs, paliers.RayonPalier2Ms, paliers.RayonPalier3Ms), 0, LevelCount - 1);
        }

        var level = 0;
        // Index 0 is never tested, so any charge below ChargeMs[1] stays at level 0; with [0, 900,
        // 1800], 1000 ms gives level 1.
        for (var next = 1; next < ChargeMs.Length; next++)
        {
            if (chargedMs >= ChargeMs[next])
            {
                level = next;
            }
        }

        return Math.Clamp(level, 0, LevelCount - 1);
    }

    [JsonIgnore]
    public int LevelCount => Math.Max(1, new[] { ChargeMs.Length, RangeTiles.Length, HoldMs.Length, DamagePercent.Length, KiCostPercent.Length, PushEveryMs.Length }.Min());

    private static HeritageTechniquesOptions? PaliersHeritage
    {
        get
        {
            var paliers = Framework.Core.Entities.HeritageRegles.Actif ? Intersect.Options.Instance.Combat.Heritage.Techniques : null;

            return paliers != null && paliers.RayonPalier2Ms > 0 ? paliers : null;
        }
    }

    [JsonIgnore]
    public int DepartForce => PaliersHeritage is { RayonDepartForceMs: > 0 } avecBouclier ? avecBouclier.RayonDepartForceMs : MaxChargeMs;

    [JsonIgnore]
    public int DernierPalier => PaliersHeritage is { } avecBouclier ? avecBouclier.RayonPalier3Ms : ChargeMs[^1];

    public long TravelMs(int tiles)
    {
        // Speed is floored at 1 tile per second and the time is rounded up, so 8 tiles at 47 give
        // 8000 / 47 ≈ 170.2, which becomes 171 ms.
        return (long)Math.Ceiling((double)(tiles * 1000f / Math.Max(1f, HeadTilesPerSecond)));
    }

    public bool IsBeamSpell(Guid spellId)
    {
        return spellId != Guid.Empty && Array.IndexOf(SpellIds, spellId) >= 0;
    }

    public Guid[] SpellIds { get; set; } = [Guid.Parse("7C1D5A3E-4F21-4B6D-9A83-5E1C0D2E3F10")];

    /// <summary>Cumul de maintien à partir duquel chaque palier est tenable, en ms. Le premier vaut 0.</summary>
    public int[] ChargeMs { get; set; } = [0, 900, 1800];

    public int MaxChargeMs { get; set; } = 3000;

    public int[] RangeTiles { get; set; } = [4, 6, 8];

    public int[] HoldMs { get; set; } = [900, 1500, 2300];

    public float HeadTilesPerSecond { get; set; } = 47f;

    public int TickMs { get; set; } = 300;

    public int[] DamagePercent { get; set; } = [45, 55, 70];

    public float[] KiCostPercent { get; set; } = [12f, 20f, 30f];

    public int[] PushEveryMs { get; set; } = [900, 600, 450];

    public int MaxPushTiles { get; set; } = 3;

    public int FadeMs { get; set; } = 260;

    public float CourbeMaxDegres { get; set; } = 60f;

    public float CourbeDegresParSeconde { get; set; } = 180f;
}

/*
 * Root heritage settings: top-level timings and flags plus eight sub-sections. Once Json.NET loads
 * it, Borner clamps the timings, replaces any null sub-section with a new default and has each
 * sub-section bound itself. As a result, code reading these options never meets a null section.
 * The Order values 1 to 7 fix where seven of the sub-sections appear in serialized output.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Intersect.Config;

public class HeritageOptions
{
    /// <summary>
    /// These five start at false or 0 because they have no initializer, and of them only
    /// ElanSuiteMs is bounded.
    /// </summary>
    public bool Actif { get; set; }

    public int MargeClientMs { get; set; }

    public int ElanSuiteMs { get; set; }

    public bool SouleveMalgreLaProtection { get; set; }

    public bool Remanences { get; set; }

    [JsonProperty(Order = 4)]
    public HeritageAllureOptions Allure { get; set; } = new();

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        Borner();
    }

    /// <summary>
    /// Called on load and can safely be called again: each clamp is idempotent, and ??= creates a
    /// sub-section only when it is null, before calling its own Borner.
    /// </summary>
    internal void Borner()
    {
        // A DirectionTapeeMs of 900 is clamped to 600. PousseeAttenteMs has the only non-zero
        // floor, so 0 becomes 100.
        DirectionTapeeMs = Math.Clamp(DirectionTapeeMs, 0, 600);
        DirectionEnMemeTempsMs = Math.Max(0, DirectionEnMemeTempsMs);
        MemoireAppuiMs = Math.Clamp(MemoireAppuiMs, 0, 500);
        ArmementPendantLAppuiMs = Math.Clamp(ArmementPendantLAppuiMs, 0, 60);
        CompensationImpactMaxMs = Math.Max(0, CompensationImpactMaxMs);
        ElanSuiteMs = Math.Max(0, ElanSuiteMs);
        EnCombatMs = Math.Max(0, EnCombatMs);
        PousseeMs = Math.Max(0, PousseeMs);
        PousseeAttenteMs = Math.Clamp(PousseeAttenteMs, 100, 1000);
        SouleveMs = Math.Clamp(SouleveMs, 0, 1500);
        SoulevePx = Math.Max(0, SoulevePx);
        SouleveRepitMs = Math.Max(0, SouleveRepitMs);
        MontantBondPx = Math.Clamp(MontantBondPx, 0, 16);
        SonHasardCentiemes = Math.Max(0, SonHasardCentiemes);
        (Coups ??= new()).Borner();
        (Etats ??= new()).Borner();
        (Decor ??= new()).Borner();
        (DecorVu ??= new()).Borner();
        (Allure ??= new()).Borner();
        (Techniques ??= new()).Borner();
        (TechniquesVu ??= new()).Borner();
        (Riposte ??= new()).Borner();
    }

    public int DirectionTapeeMs { get; set; } = 300;

    public int DirectionEnMemeTempsMs { get; set; } = 50;

    /// <summary>
    /// MemoireAppuiMs is kept within 0–500 and ArmementPendantLAppuiMs within 0–60, so the default
    /// of 60 sits at its cap.
    /// </summary>
    public int MemoireAppuiMs { get; set; } = 300;

    public int ArmementPendantLAppuiMs { get; set; } = 60;

    public int CompensationImpactMaxMs { get; set; } = 150;

    public int EnCombatMs { get; set; } = 3000;

    public bool RegardTenu { get; set; } = true;

    public int PousseeMs { get; set; } = 100;

    public int PousseeAttenteMs { get; set; } = 250;

    public int SouleveMs { get; set; } = 280;

    public int SoulevePx { get; set; } = 8;

    public int SouleveRepitMs { get; set; } = 1500;

    public int MontantBondPx { get; set; } = 10;

    public bool DevantSaCible { get; set; } = true;

    public bool CacherCoupFinal { get; set; } = true;

    public bool CacherVolDeVie { get; set; } = true;

    public int SonHasardCentiemes { get; set; } = 4;

    public int RefusSonCentiemes { get; set; } = -50;

    public bool JournalDEssai { get; set; } = true;

    public bool JournalDesAppuis { get; set; } = true;

    [JsonProperty(Order = 1)]
    public HeritageEtatsOptions Etats { get; set; } = new();

    [JsonProperty(Order = 2)]
    public HeritageDecorOptions Decor { get; set; } = new();

    [JsonProperty(Order = 3)]
    public HeritageDecorVuOptions DecorVu { get; set; } = new();

    [JsonProperty(Order = 5)]
    public HeritageTechniquesOptions Techniques { get; set; } = new();

    [JsonProperty(Order = 6)]
    public HeritageTechniquesVuOptions TechniquesVu { get; set; } = new();

    [JsonProperty(Order = 7)]
    public HeritageRiposteOptions Riposte { get; set; } = new();

    /// <summary>
    /// Coups has no Order, unlike the other sub-sections.
    /// </summary>
    public CoupsHeritageOptions Coups { get; set; } = new();
}

/*
 * Holds ki and timing settings for transformations and picks a sequence duration from the sprite
 * name. Kaioken sprites are checked first, then ultra sprites, which get separate durations in and
 * out of combat. All other sprites use SequenceDuration.
 */
namespace Intersect.Config;

public class TransformationOptions
{
    public bool RegenKiWhileTransformed
    {
        get; set;
    }

    /// <summary>
    /// A sprite counts as ultra if its file name without extension ends in "_ui" in any case, as in
    /// "goku_UI.png". It also counts if "ultra" appears anywhere in the full string, folders
    /// included.
    /// </summary>
    public static bool IsUltraSprite(string transformSprite)
    {
        if (string.IsNullOrEmpty(transformSprite))
        {
            return false;
        }

        return Path.GetFileNameWithoutExtension(transformSprite)
                .EndsWith("_ui", StringComparison.OrdinalIgnoreCase) ||
            transformSprite.Contains("ultra", StringComparison.OrdinalIgnoreCase);
    }

    public int SequenceDurationFor(string transformSprite, bool inCombat = false)
    {
        // This check comes before the ultra check, so "ultra_kaioken" gets
        // KaiokenSequenceDuration. A null sprite fails both checks and gets SequenceDuration.
        if (transformSprite?.Contains("kaioken", StringComparison.OrdinalIgnoreCase) == true)
        {
            return KaiokenSequenceDuration;
        }

        if (!IsUltraSprite(transformSprite))
        {
            return SequenceDuration;
        }
        if (!inCombat)
        {
            return UltraSequenceDuration;
        }

        return UltraCombatSequenceDuration;
    }

    public float KiCostPercent
    {
        get; set;
    } = 30f;

    public float KiDrainPercentPerSecond
    {
        get; set;
    } = 1.2f;

    public int SequenceDuration
    {
        get; set;
    } = 2000;

    public int KaiokenSequenceDuration
    {
        get; set;
    } = 750;

    public int UltraSequenceDuration
    {
        get; set;
    } = 3200;

    public int UltraCombatSequenceDuration
    {
        get; set;
    } = 500;
}

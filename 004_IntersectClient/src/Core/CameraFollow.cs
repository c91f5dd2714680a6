using System;
using System.Diagnostics;
using System.Numerics;
using Intersect.Client.Entities;
using Intersect.Client.General;

namespace Intersect.Client.Core;

/// <summary>
/// Fait suivre la caméra avec un instant de retard.
/// Le joueur reste droit dans l'objectif : c'est la caméra qui le rattrape.
/// Se coupe avec le réglage des effets de caméra.
/// </summary>
public static class CameraFollow
{
    private static readonly Stopwatch Montre = Stopwatch.StartNew();

    // Le temps au bout duquel il ne reste que 37 % de l'écart. Assez court pour ne jamais laisser
    // le personnage hors-champ.
    private const float CatchUpMs = 60f;

    // Retard maximal, en pixels de jeu.
    private const float MaxLag = 4f;

    private static float _lastX = float.NaN;
    private static float _lastY = float.NaN;
    private static double _lastAt;
    private static float _lagX;
    private static float _lagY;

    /// <summary>
    /// Décalage à ajouter à la caméra pour que l'entité reste au même endroit de l'écran quand le
    /// jeu est recentré sur elle. En pixels de jeu, déjà arrondis au pixel.
    /// </summary>
    public static (float X, float Y) Lag(Entity entity)
    {
        var maintenant = Montre.Elapsed.TotalMilliseconds;
        // Le centre de l'entité, comme le recentrage du jeu.
        var centre = entity.Center;
        // Elapsed time is clamped to 0–100 ms, so after a long pause the lag decays fully instead
        // of the exponent running away; a negative gap never grows the lag.
        var ecoule = (float)Math.Clamp(maintenant - _lastAt, 0, 100);
        _lastAt = maintenant;

        // The first call, or camera effects turned off, only records the position; the lag stays
        // zero until there is a previous centre to compare against.
        if (Intersect.Client.General.Globals.Database?.CameraEffects == false || float.IsNaN(_lastX))
        {
            Reset(centre.X, centre.Y);
            return (0, 0);
        }

        var dx = centre.X - _lastX;
        var dy = centre.Y - _lastY;
        _lastX = centre.X;
        _lastY = centre.Y;

        // Sur un bond de plus de deux tuiles — changement de carte, téléportation — la caméra saute
        // droit, sans retard ajouté.
        var limite = Options.Instance.Map.TileWidth * 2;
        // Over two tiles (for example 64 px with 32 px tiles) counts as a jump: the position is
        // still recorded but adds no lag.
        if (Math.Abs(dx) > limite || Math.Abs(dy) > limite)
        {
            dx = 0;
            dy = 0;
        }

        // Decay factor for this frame: at 16 ms it is exp(-16/60) ≈ 0.77, so about 23 % of the gap
        // is caught up each frame.
        var rattrape = MathF.Exp(-ecoule / CatchUpMs);
        // The movement is added before decaying, then the total is clamped to ±4 px, so fast
        // motion never trails more than four pixels.
        _lagX = Math.Clamp((_lagX + dx) * rattrape, -MaxLag, MaxLag);
        _lagY = Math.Clamp((_lagY + dy) * rattrape, -MaxLag, MaxLag);

        // Arrondi au pixel.
        return (MathF.Round(_lagX), MathF.Round(_lagY));
    }

    private static void Reset(float x, float y)
    {
        _lagX = 0;
        _lagY = 0;
        _lastX = x;
        _lastY = y;
    }
}

using Intersect.Client.Core;
using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Enums;
using Intersect.Framework.Core.Timing;

namespace Intersect.Client.Entities;

/// <summary>
///     Le coeur du joueur se met a battre quand ses PV deviennent bas : un flash de cadre
///     a chaque battement, assez pour que l'alerte se sente sans jamais gener le jeu, et
///     qui s'eteint tout seul des que les PV remontent — aucun mot, aucun nombre ne vient
///     doubler l'alerte.
/// </summary>
/// <remarks>
///     On le dessine par-dessus la vue du jeu. Le rythme suit le ratio de PV, lisse,
///     plus vite quand la vie chute.
/// </remarks>
public static class LowHealth
{
    /// <summary>
    ///     Au-dela de ce ratio l'alerte est eteinte et n'aura aucune incidence.
    /// </summary>
    private const float Start = 0.30f;

    /// <summary>
    ///     En dessous, l'effet a sa pleine intensite et sa cadence la plus vive.
    /// </summary>
    private const float Full = 0.10f;

    /// <summary>
    ///     Cadence au repos, juste sous le seuil.
    /// </summary>
    private const float SlowBpm = 70f;

    /// <summary>
    ///     Cadence a plein effet : plus pressante, mais pas trepidante.
    /// </summary>
    private const float FastBpm = 130f;

    /// <summary>
    ///     Assombrit legerement la vue du jeu, sous les bords.
    /// </summary>
    private const float DullAlpha = 0.30f;

    /// <summary>
    ///     Un coup recu se marque d'un bref flash du bord sur son cote.
    /// </summary>
    private const long HitEdgeMs = 320;

    /// <summary>
    ///     Ratio de PV lisse, pour que l'alerte ne s'allume ni ne s'eteigne net.
    /// </summary>
    private static float _shown = 1f;

    /// <summary>
    /// A beat counter with a fractional part. The integer part numbers the beats and the fraction
    /// is the position within the current beat, from 0 to 1.
    /// </summary>
    private static double _clock;

    private static long _lastBeat = -1;

    /// <summary>
    ///     Instant du second coup du battement en cours. Negatif quand rien n'est en attente.
    /// </summary>
    private static long _dubAt = -1;

    /// <summary>
    ///     Instant de la derniere mise a jour, pour calculer le pas de temps.
    /// </summary>
    private static long _lastUpdate;

    private static float _lastLowness;

    private static readonly Color Dull = new(255, 112, 112, 118);

    private static readonly Color Veil = new(255, 150, 06, 18);

    private static readonly Color HitEdge = new(255, 230, 20, 30);

    /// <summary>
    /// This starts far in the past, so no hit flash appears before the first hit. The division by
    /// four leaves room for subtraction without overflow.
    /// </summary>
    private static long _hitAt = long.MinValue / 4;

    private static int _hitSide;

    /// <summary>
    ///     Le joueur vient d'encaisser un coup : on allume le bord du cote d'ou vient le
    ///     coup, deduit du recul subi, ou les deux bords si le recul est trop faible.
    /// </summary>
    public static void OnLocalHit(float recoilX)
    {
        _hitAt = Timing.Global.Milliseconds;
        // Recoil to the right lights the left edge. Recoil within ±0.25 lights both edges.
        _hitSide = recoilX > 0.25f ? -1 : recoilX < -0.25f ? 1 : 0;
    }

    public static void Draw()
    {
        if (Globals.Me is not { } player || Core.Graphics.Renderer?.WhitePixel is not { } white)
        {
            return;
        }

        var now = Timing.Global.Milliseconds;

        // The step is capped at 100 ms, so a stall or the first frame cannot jump the smoothing or
        // the heartbeat forward.
        var dt = Math.Clamp(now - _lastUpdate, 0, 100);

        _lastUpdate = now;

        var maxHp = player.MaxVital[(int)Vital.Health];
        var curHp = player.Vital[(int)Vital.Health];
        // A dead player or a zero maximum counts as full health, which turns the alert off.
        var ratio = maxHp > 0 && curHp > 0 ? Math.Clamp(curHp / (float)maxHp, 0f, 1f) : 1f;

        // Exponential smoothing with about a 180 ms time constant, so the alert eases in and out.
        _shown += (ratio - _shown) * Math.Min(1f, dt / 180f);

        // For example, a smoothed ratio of 0.20 gives lowness 0.5, which is 100 BPM and a period
        // of 600 ms.
        var lowness = Math.Clamp((Start - _shown) / (Start - Full), 0f, 1f);
        var period = 60000 / (SlowBpm + (FastBpm - SlowBpm) * lowness);

        if (lowness > 0 && _lastLowness <= 0)
        {
            // Premier instant sous le seuil : le premier battement suit de près,
            // comme un vrai cœur pris au dépourvu.
            _clock = Math.Ceiling(_clock) - 0.001;
        }

        _lastLowness = lowness;
        _clock += dt / period;

        // Un battement, comme un vrai cœur : toc, toc, puis un silence, au lieu
        // d'une pulsation ronde et métronomique.
        var beat = (long)Math.Floor(_clock);
        var t = (float)(_clock - beat);
        // The gap between the two knocks is 30% of the period in seconds, clamped. A 600 ms period
        // gives 0.18, so the second knock comes 180 ms after the first.
        var gapRatio = Math.Clamp(0.30f * period / 1000f, 0.15f, 0.30f);

        var lub = MathF.Exp(-t * period / 90f);
        // The gap converted into a fraction of the beat. For the 600 ms period, 180 / 600 = 0.3.
        var tDub = t - (gapRatio * 1000f / period);
        var dub = tDub > 0 ? 0.7f * MathF.Exp(-tDub * period / 90f) : 0f;


        var pulse = Math.Min(1f, lub + dub);

        // Chaque battement joue son son, qui s'accélère avec le dessin.
        if (lowness > 0 && beat != _lastBeat)
        {
            _lastBeat = beat;

            Core.Audio.AddGameSound("coeur_pv_bas_1", false);

            // Le deuxième toc est programmé juste après le premier.
            _dubAt = now + (long)(gapRatio * 1000f);
        }
        else if (lowness <= 0)
        {
            // Above the threshold, the beat is only tracked, so no sound plays and crossing back
            // under does not play a stale beat.
            _lastBeat = beat;
        }

        if (_dubAt > 0 && now >= _dubAt)
        {
            _dubAt = -1;

            // A pending second knock is dropped silently if health has recovered in the meantime.
            if (lowness > 0)
            {
                Core.Audio.AddGameSound("coeur_pv_bas_2", false);
            }
        }

        var view = Core.Graphics.WorldViewport;

        if (lowness > 0.01f)
        {
            Graphics.DrawGameTexture(
                white,
                new FloatRect(0, 0, 1, 1),
                view,
                Tint(Dull, DullAlpha * lowness)
            );

            // Sur les bords, un voile rouge qui pulse au rythme du battement.
            if (Globals.ContentManager.GetTexture(TextureType.Misc, "pv_bord_cote.png") is { } vignette)
            {
                DrawSoftEdges(
                    vignette,
                    view,
                    MathF.Min(view.Width, view.Height) * 0.3f,
                    Tint(Veil, lowness * (0.28f + 0.4f * pulse))
                );
            }
        }

        // The flash fades linearly from 1 to 0 over 320 ms after the hit, and is negative after
        // that.
        var hit = 1f - ((now - _hitAt) / (float)HitEdgeMs);

        if (hit > 0 && Globals.ContentManager.GetTexture(TextureType.Misc, "pv_bord_cote.png") is { } edge)
        {
            var side = view.Width * 0.23f;
            // Lighting both edges is dimmer, at 60% of the strength of a one-sided flash.
            var alpha = 0.6f * hit * (_hitSide == 0 ? 0.6f : 1f);
            var whole = new FloatRect(0, 0, edge.Width, edge.Height);

            if (_hitSide <= 0)
            {
                Graphics.DrawGameTexture(
                    edge,
                    whole,
                    new FloatRect(view.X, view.Y, side, view.Height),
                    Tint(HitEdge, alpha)
                );
            }

            if (_hitSide >= 0)
            {
                // The texture is rotated 180 degrees so that its soft side faces inward on the
                // right edge too.
                Graphics.DrawGameTexture(
                    edge,
                    whole,
                    new FloatRect(view.X + view.Width - side, view.Y, side, view.Height),
                    Tint(HitEdge, alpha),
                    null,
                    GameBlendModes.Alpha,
                    null,
                    180,
                    false
                );
            }
        }
    }

    /// <summary>
    ///     Le même liseré curviligne, posé sur les quatre côtés : gauche, droite, haut,
    ///     bas. Pour tout ce qui veut une frontière douce d'un écran.
    /// </summary>
    public static void DrawSoftEdges(IGameTexture edge, FloatRect view, float thickness, Color color)
    {
        var whole = new FloatRect(0, 0, edge.Width, edge.Height);

        Graphics.DrawGameTexture(edge, whole, new FloatRect(view.X, view.Y, thickness, view.Height), color);

        Graphics.DrawGameTexture(
            edge,
            whole,
            new FloatRect(view.X + view.Width - thickness, view.Y, thickness, view.Height),
            color,
            null,
            GameBlendModes.Alpha,
            null,
            180,
            false
        );

        var cx = view.X + view.Width / 2f;
        var top = view.Y + thickness / 2f;
        var bottom = view.Y + view.Height - thickness / 2f;

        // The top and bottom strips are the side strip turned 90 degrees. That is why the
        // rectangle is thickness wide and view.Width tall, centered so that after rotation it
        // spans the full width.
        Graphics.DrawGameTexture(
            edge,
            whole,
            new FloatRect(cx - thickness / 2f, top - view.Width / 2f, thickness, view.Width),
            color,
            null,
            GameBlendModes.Alpha,
            null,
            90,
            false
        );

        Graphics.DrawGameTexture(
            edge,
            whole,
            new FloatRect(cx - thickness / 2f, bottom - view.Width / 2f, thickness, view.Width),
            color,
            null,
            GameBlendModes.Alpha,
            null,
            -90,
            false
        );
    }

    /// <summary>
    ///     Allume un ton d'une seule tenue, l'opacité posée à part en alpha : une couleur
    ///     ne passe jamais à travers du blanc quand son opacité descend.
    /// </summary>
    private static Color Tint(Color color, float alpha) => new((int)Math.Clamp(alpha * 255f, 0, 255), color.R, color.G, color.B);
}

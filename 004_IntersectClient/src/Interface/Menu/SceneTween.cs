/*
 * Computes an eased value between a start and a target from a caller-supplied clock, so nothing
 * needs stepping per frame; Set restarts from the current value and Snap jumps there without
 * animating.
 */
namespace Intersect.Client.Interface.Menu;

/// <summary>A single animated scalar, restartable from wherever it currently is so interrupted transitions can't pop.</summary>
internal sealed class SceneTween
{
    private float _from;
    private float _to;
    /// <summary>
    /// Far in the past, so Value returns the target at once; the division by 4 keeps now - _start
    /// from overflowing.
    /// </summary>
    private long _start = long.MinValue / 4;
    private float _duration = 1f;
    private float _delay;
    private Func<float, float> _ease;

    public SceneTween(float initial)
    {
        _from = initial;
        _to = initial;
        _ease = MenuDraw.EaseOut;
    }

    public float Target => _to;

    public void Set(float target, long now, float durationMs, float Delay = 0f, Func<float, float>? Ease = null)
    {
        // Repeating the same target each frame doesn't restart the tween.
        if (MathF.Abs(target - _to) < 0.0001f)
        {
            return;
        }

        _from = Value(now);
        _to = target;
        _start = now;
        _duration = MathF.Max(1f, durationMs);
        _delay = Delay;
        _ease = Ease ?? MenuDraw.EaseOut;
    }

    public void Snap(float value)
    {
        _from = value;
        _to = value;
        _start = long.MinValue / 4;
    }

    public float Value(long now)
    {
        var t = (now - _start - _delay) / _duration;

        if (t <= 0f)
        {
            return _from;
        }

        if (t >= 1f)
        {
            return _to;
        }

        return _from + (_to - _from) * _ease(t);
    }
}

/*
 * Draws two horizontal bars across the top and bottom of the game canvas that slide in while any
 * event hold exists and slide out once none remain. Update is meant to run every frame: it keeps
 * one instance per canvas, and Avancer moves an openness value between 0 and 1 by elapsed time,
 * which Render turns into bar height.
 */
using Intersect.Client.Framework.Gwen.Control;
using Intersect.Framework.Core;

using Rectangle = Intersect.Client.Framework.GenericClasses.Rectangle;
using Systeme = System.Math;

namespace Intersect.Client.Interface.Game;

internal sealed class BandesDeCinema : Base
{
    /// <summary>
    /// Bar height as a fraction of canvas height when fully open, e.g. 0.11 × 720 ≈ 79 pixels.
    /// </summary>
    private const float Hauteur = .11f;
    /// <summary>
    /// Milliseconds for a full slide from 0 to 1 openness.
    /// </summary>
    private const float GlissementMs = 380f;

    private static Canvas? _canvas;
    private static BandesDeCinema? _bandes;

    private float _ouverture;
    private long _derniere;

    private BandesDeCinema(Canvas canvas) : base(canvas, "BandesDeCinema")
    {
        MouseInputEnabled = false;
        KeyboardInputEnabled = false;
        IsHidden = true;
        SetBounds(0, 0, canvas.Width, canvas.Height);
    }

    protected override bool ShouldClip => false;

    public static bool InterfaceEscamotee =>
        Intersect.Client.General.Globals.EventHolds.Count > 0 ||
        _bandes is { } bandes && bandes._ouverture > .001f;

    public static void Update()
    {
        if (!Interface.HasInGameUI || Interface.GameUi?.GameCanvas is not { } canvas)
        {
            return;
        }

        // A different canvas instance gets its own fresh bars, starting closed.
        if (!ReferenceEquals(canvas, _canvas))
        {
            _canvas = canvas;
            _bandes = new BandesDeCinema(canvas);
        }

        _bandes?.Avancer();
    }

    private void Avancer()
    {
        if (Parent is { } parent && (Width != parent.Width || Height != parent.Height))
        {
            SetBounds(0, 0, parent.Width, parent.Height);
        }

        var maintenant = Timing.Global.MillisecondsUtc;
        // The first frame yields zero; clamping to 100 ms keeps a stalled frame from moving
        // openness more than about 0.26 in one step.
        var delta = _derniere == 0 ? 0 : Systeme.Clamp(maintenant - _derniere, 0, 100);
        _derniere = maintenant;

        var cible = Intersect.Client.General.Globals.EventHolds.Count > 0 ? 1f : 0f;
        _ouverture = cible > _ouverture
            ? Systeme.Min(cible, _ouverture + delta / GlissementMs)
            : Systeme.Max(cible, _ouverture - delta / GlissementMs);
        IsHidden = _ouverture <= .001f;
    }

    protected override void Render(Framework.Gwen.Skin.Base skin)
    {
        base.Render(skin);
        // Smoothstep easing, e.g. openness 0.25 gives 0.156, so bars ease in and out.
        var portee = _ouverture * _ouverture * (3f - 2f * _ouverture);
        var hauteur = (int)MathF.Round(Height * Hauteur * portee);

        if (hauteur <= 0)
        {
            return;
        }

        Techniques.TechniqueArt.Fill(skin.Renderer, new Rectangle(0, 0, Width, hauteur), new Color(255, 0, 0, 0));
        Techniques.TechniqueArt.Fill(skin.Renderer, new Rectangle(0, Height - hauteur, Width, hauteur), new Color(255, 0, 0, 0));
    }
}

// Cadre commun des écrans plein écran de la charte T4 : fond sombre, barre haute
// (titre + jauges), fermeture.

using Intersect.Client.Framework.Gwen.Control;
using Intersect.Client.Framework.Gwen.Input;
using Intersect.Client.Core;
using Intersect.Client.Framework.Input;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Framework.Core;
using Renderer = Intersect.Client.Framework.Gwen.Renderer.Base;
using Skin = Intersect.Client.Framework.Gwen.Skin.Base;

namespace Intersect.Client.Interface.Game.Techniques;

/// <summary>
/// Base d'un écran plein écran : affiché/masqué comme une fenêtre (<see cref="IsHidden"/>),
/// avec fondu, zones cliquables déclarées pendant le rendu, et attribut
/// global <see cref="Ouvert"/> pour que les autres interfaces ne s'ouvrent pas par-dessus.
/// </summary>
public abstract class CharteScreen : Base
{
    /// <summary>Jauge de la barre haute : libellé, valeur et couleur.</summary>
    protected readonly record struct Gauge(string Label, string Value, Intersect.Color Color);

    /// <summary>
    /// Échelle et décalage d'un design conçu pour 1600 × 900 CSS. Le texte a besoin du même
    /// facteur que les rectangles : sinon les encadrés suivent le cadre 1600 × 900 centré
    /// pendant que les libellés restent d'une taille fixe.
    /// </summary>
    protected internal readonly record struct Design(float S, float OriginX, float OriginY)
    {
        public const float Width = 1600;
        public const float Height = 900;

        public static Design For(int width, int height)
        {
            // Fits the 1600 × 900 frame inside the canvas without distortion and never below 0.4;
            // on 1280 × 720 the scale is 0.8 with zero offsets, on 1920 × 1080 it is 1.2. Under
            // 0.4 the frame overflows and the origin goes negative.
            var scale = Math.Max(0.4f, Math.Min(width / Width, height / Height));

            // Centres the scaled frame: on 1920 × 900 the scale is 1 and OriginX is (1920 - 1600)
            // / 2 = 160.
            return new Design(scale, (width - Width * scale) / 2f, (height - Height * scale) / 2f);
        }

        public int X(float x) => (int)MathF.Round(OriginX + x * S);

        public int Y(float y) => (int)MathF.Round(OriginY + y * S);

        /// <summary>
        /// Lengths are relative, with no origin offset; use X/Y for positions.
        /// </summary>
        public int L(float length) => (int)MathF.Round(length * S);

        public Rectangle R(float x, float y, float width, float height)
        {
            var left = X(x);
            var top = Y(y);

            // Width and height come from rounding both edges rather than rounding width × S, so
            // adjacent rectangles share an edge with no one-pixel gap or overlap.
            return new Rectangle(left, top, X(x + width) - left, Y(y + height) - top);
        }

        /// <summary>Taille de police (points) de <paramref name="cssPixels"/> CSS mis à l'échelle.</summary>
        public int Pt(float cssPixels) => Math.Max(7, (int)MathF.Round(cssPixels * S * 0.75f));

        /// <summary>Crénage (px) exprimé en em CSS à la taille <paramref name="cssPixels"/>.</summary>
        public float Em(float em, float cssPixels) => em * cssPixels * S;
    }

    protected Design _d = Design.For(1600, 900);

    protected float _fade = 1f;

    protected long _openedAt;

    /// <summary>Zones cliquables, reconstruites à chaque image.</summary>
    private readonly record struct Hit(Rectangle Rect, string Key, Action Action);

    private List<Hit> _hits = new();

    private List<Hit> _drawingHits = new();

    private bool? _details;

    /// <summary>Clé de préférence persistante (<c>Database.SavePreference</c>) de la vue détaillée ;
    /// <c>null</c> : l'écran n'a pas de vue détaillée (T2-T5).</summary>
    protected virtual string? DetailsKey => null;

    /// <summary>Lecture paresseuse : la base locale n'est accessible qu'en cours de jeu.</summary>
    protected bool Details
    {
        get
        {
            // Loaded once and cached; screens without a DetailsKey or without a database read as
            // false. A false caused by a missing database is also cached until the next toggle.
            return _details ??= DetailsKey is { } key && Globals.Database?.LoadPreference(key) == "1";
        }
    }

    protected virtual void ToggleDetails()
    {
        if (DetailsKey is not { } key)
        {
            return;
        }

        // Assigning first makes the following Details read return the new value, which is what
        // gets saved as "1" or "0".
        _details = !Details;
        Globals.Database?.SavePreference(key, Details ? "1" : "0");
        Audio.AddGameSound("menu_click.wav", false);
    }

    /// <summary>
    /// Raccourci D (maquette BV-7) : tout écran qui a une vue détaillée a le même bouton.
    /// </summary>
    internal virtual bool HandleKey(Keys modifier, Keys key)
    {
        // Only a bare D toggles; with any modifier or on screens without a detailed view the key
        // is left to the caller.
        if (modifier == Keys.None && key == Keys.D && DetailsKey != null)
        {
            ToggleDetails();
            return true;
        }

        return false;
    }

    private string DetailsToggleText =>
        (Details ? Strings.Techniques.Simple : Strings.Techniques.Details).ToString().ToUpperInvariant();

    /// <summary>
    /// Largeur de la pastille D + libellé : le même premier cran d'espacement que les boutons
    /// d'action, une seule formule partagée entre les en-têtes (côté droit) et le gabarit
    /// (côté gauche).
    /// </summary>
    protected int DetailsToggleWidth(Renderer renderer) =>
        _d.L(12) + TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(13), DetailsToggleText, _d.Em(0.08f, 13)) +
        _d.L(10) + KeyChipWidth(renderer, "D") + _d.L(12);

    /// <summary>
    /// Converts a left edge into the right edge DrawDetailsToggle expects, using the same width
    /// formula so both placements match.
    /// </summary>
    protected int DrawDetailsToggleLeft(Renderer renderer, int left, int centerY) =>
        DrawDetailsToggle(renderer, left + DetailsToggleWidth(renderer), centerY);

    protected int DrawDetailsToggle(Renderer renderer, int right, int centerY)
    {
        var label = DetailsToggleText;
        var hot = IsHot("details");
        var labelWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(13), label, _d.Em(0.08f, 13));
        var width = DetailsToggleWidth(renderer);
        // 28 design px tall, centred on centerY.
        var bounds = new Rectangle(right - width, centerY - _d.L(14), width, _d.L(28));

        TechniqueArt.Patch(renderer, "tech_chanfrein8.png", bounds, A(new Intersect.Color(204, 12, 17, 28)), 10);
        TechniqueArt.Patch(renderer, "tech_chanfrein8_bord.png", bounds, A(hot ? TechniqueArt.Gold : TechniqueArt.Line2), 10);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(13), label, bounds.X + _d.L(12), centerY,
            _d.Em(0.08f, 13), A(hot ? TechniqueArt.Text : TechniqueArt.Soft));
        KeyChip(renderer, "D", bounds.X + _d.L(12) + labelWidth + _d.L(10), centerY, hot);
        AddHit(bounds, "details", ToggleDetails);

        return width;
    }

    /// <summary>Vrai si l'écran n'est pas masqué.</summary>
    public bool IsVisible() => !IsHidden;

    /// <summary>L'écran affiché, ou null.</summary>
    public static CharteScreen? Ouvert { get; private set; }

    public static bool EstOuvert => Ouvert?.IsVisibleInTree == true;

    protected CharteScreen(Canvas gameCanvas, string name) : base(gameCanvas, name)
    {
        MouseInputEnabled = true;
        SetBounds(0, 0, gameCanvas.Width, gameCanvas.Height);
        IsHidden = true;
    }

    /// <summary>Occupe tout le canvas parent.</summary>
    protected void FitCanvas()
    {
        if (Parent is not { } canvas)
        {
            return;
        }

        // Only resizes when something differs, avoiding a layout pass every frame.
        if (Width != canvas.Width || Height != canvas.Height || X != 0 || Y != 0)
        {
            SetBounds(0, 0, canvas.Width, canvas.Height);
        }
    }

    public override void Show()
    {
        // Set before base.Show so other interfaces checking EstOuvert already see this screen; a
        // newer screen simply replaces the previous one.
        Ouvert = this;
        FitCanvas();
        // Restarts the fade-in from zero on every show.
        _openedAt = Timing.Global.MillisecondsUtc;
        base.Show();
        BringToFront();
        Audio.AddGameSound("menu_open.wav", false);
    }

    public override void Hide()
    {
        // Only clears the global when this screen is the one registered, so hiding an older screen
        // never clears a newer one.
        if (ReferenceEquals(Ouvert, this))
        {
            Ouvert = null;
        }

        base.Hide();
    }

    /// <summary>Opacité de base ×  le fondu (0..1).</summary>
    protected Intersect.Color A(Intersect.Color color) => TechniqueArt.Alpha(color, _fade);

    protected Intersect.Color A(Intersect.Color color, float alpha) => TechniqueArt.Alpha(color, alpha * _fade);

    protected int Pt(float cssPixels) => _d.Pt(cssPixels);

    protected void AddHit(Rectangle rect, string key, Action action) => _drawingHits.Add(new Hit(rect, key, action));

    protected Point LocalMouse() => CanvasPosToLocal(InputHandler.MousePosition);

    /// <summary>Vrai si la souris est sur la zone avec cette clé (jamais pendant un survol masqué).</summary>
    protected bool IsHot(string key)
    {
        // No highlight when the mouse is outside the screen or a subclass is showing an overlay
        // that owns hover.
        if (!IsHovered || BlocksHover)
        {
            return false;
        }

        var mouse = LocalMouse();
        // Walks from the end because later AddHit calls are drawn on top; the topmost zone under
        // the mouse decides, so an overlapped zone underneath is never reported hot.
        for (var index = _hits.Count - 1; index >= 0; index--)
        {
            if (_hits[index].Rect.Contains(mouse.X, mouse.Y))
            {
                return _hits[index].Key == key;
            }
        }

        return false;
    }

    /// <summary>La clé de la zone cliquable sous un point donné (coordonnées locales), ou null —
    /// sert aux écrans qui branchent un survol propre (tooltips) par-dessus leurs zones cliquables.</summary>
    protected string? HitKeyAt(Point local)
    {
        for (var index = _hits.Count - 1; index >= 0; index--)
        {
            if (_hits[index].Rect.Contains(local.X, local.Y))
            {
                return _hits[index].Key;
            }
        }

        return null;
    }

    protected virtual bool BlocksHover => false;

    protected virtual bool InterceptClick() => false;

    protected override void OnMouseClicked(MouseButton mouseButton, Point mousePosition, bool userAction = true)
    {
        base.OnMouseClicked(mouseButton, mousePosition, userAction);
        var local = CanvasPosToLocal(mousePosition);

        // Tout bouton autre que le gauche passe par OnEmptyClick.
        if (mouseButton != MouseButton.Left)
        {
            OnEmptyClick(mouseButton, local);

            return;
        }

        // A subclass can take the left click before any zone (for example a modal layer); when it
        // returns true neither a zone action nor OnEmptyClick runs.
        if (InterceptClick())
        {
            return;
        }

        // Same top-down order as IsHot so the highlighted zone is the one that fires; only the
        // first match runs and the click stops there.
        for (var index = _hits.Count - 1; index >= 0; index--)
        {
            if (_hits[index].Rect.Contains(local.X, local.Y))
            {
                Audio.AddGameSound("menu_click.wav", false);
                _hits[index].Action();

                return;
            }
        }

        OnEmptyClick(mouseButton, local);
    }

    /// <summary>Les clics DANS la coque mais PAS sur une zone cliquable d'écran (vide droit/gauche
    /// de la T4, entre deux chapitres ou losanges de la T3) — par défaut sans effet.</summary>
    protected virtual void OnEmptyClick(MouseButton mouseButton, Point local)
    {
    }

    /// <summary>Vrai si un point donné est sur une zone cliquable.</summary>
    protected bool IsOverHit(Point local)
    {
        // Order does not matter here since only presence is tested.
        foreach (var hit in _hits)
        {
            if (hit.Rect.Contains(local.X, local.Y))
            {
                return true;
            }
        }

        return false;
    }

    protected sealed override void Render(Skin skin)
    {
        base.Render(skin);
        var renderer = skin.Renderer;
        var now = Timing.Global.MillisecondsUtc;

        // Zones are collected into a fresh list and only published after drawing, so IsHot,
        // HitKeyAt and clicks during this frame still see the previous frame's complete set, never
        // a half-built one.
        _drawingHits = new List<Hit>();
        _d = Design.For(Width, Height);
        // Eases out over 240 ms from the open time: at 120 ms linear is 0.5 and the fade is 1 -
        // 0.25 = 0.75; from 240 ms on it stays at 1, and a clock before the open time clamps to 0.
        var linear = Math.Clamp((now - _openedAt) / 240.0f, 0f, 1f);
        _fade = 1f - (1f - linear) * (1f - linear);

        DrawScreen(renderer, now);

        // Swapping the reference instead of clearing keeps the old list intact for anything still
        // iterating it; hits therefore always lag the drawing by one frame.
        _hits = _drawingHits;
    }

    protected abstract void DrawScreen(Renderer renderer, long now);

    // -- Primitives partagées ------------------------------------------------------------------

    /// <summary>Panneau : patch 9 tranches de la bordure or (tech_panneau.png).</summary>
    protected void Panel(Renderer renderer, Rectangle rect) =>
        TechniqueArt.Patch(renderer, "tech_panneau.png", rect, A(TechniqueArt.White), 12);

    /// <summary>En-tête de section : libellé espacé capitales, détail à droite (dim).</summary>
    protected void Heading(Renderer renderer, float x, float y, float width, string title, string? detail = null, Intersect.Color? detailColor = null)
    {
        var cy = _d.Y(y + 9.4f);
        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(13), title.ToUpperInvariant(), _d.X(x), cy, _d.Em(0.16f, 13), A(TechniqueArt.Soft));
        if (!string.IsNullOrEmpty(detail))
        {
            TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(13), detail.ToUpperInvariant(), _d.X(x + width), cy, _d.Em(0.1f, 13), A(detailColor ?? TechniqueArt.Dim));
        }
    }

    /// <summary>Pastille-touche bordée (ki si <paramref name="hot"/>) ; renvoie sa largeur.</summary>
    protected int KeyChip(Renderer renderer, string text, int x, int centerY, bool hot = false)
    {
        var width = KeyChipWidth(renderer, text);
        var height = _d.L(24);
        var rect = new Rectangle(x, centerY - height / 2, width, height);
        TechniqueArt.Fill(renderer, rect, A(new Intersect.Color(255, 17, 24, 39)));
        TechniqueArt.Outline(renderer, rect, A(hot ? TechniqueArt.Ki : TechniqueArt.Line2), 1);
        // Socle : filet de 3 px en bas, couleur ki si la pastille est active.
        TechniqueArt.Fill(renderer, new Rectangle(rect.X, rect.Bottom - _d.L(3), rect.Width, _d.L(3)), A(hot ? TechniqueArt.Ki : TechniqueArt.Line2));
        // Centred 2 design px higher to leave room for the 3 px base strip.
        TechniqueArt.TextCenter(renderer, TechniqueArt.Label, Pt(12), text, rect.X + rect.Width / 2, rect.Y + (rect.Height - _d.L(2)) / 2, A(TechniqueArt.Text));

        return width;
    }

    /// <summary>
    /// At least 30 design px wide so single letters like D give a square-ish chip.
    /// </summary>
    protected int KeyChipWidth(Renderer renderer, string text) =>
        Math.Max(_d.L(30), TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(12), text).X + _d.L(14));

    /// <summary>Fond : voile sombre et lueur de la couleur d'accent.</summary>
    protected void DrawBackdrop(Renderer renderer, Intersect.Color accent)
    {
        var bounds = new Rectangle(0, 0, Width, Height);

        TechniqueArt.Fill(renderer, bounds, A(TechniqueArt.Black, 0.55f));
        TechniqueArt.Image(renderer, "tech_voile.png", bounds, A(TechniqueArt.White));
        TechniqueArt.Image(renderer, "tech_voile_haut.png", bounds, A(TechniqueArt.White));
        TechniqueArt.GlowRect(renderer, _d.R(560, 120, 700, 520), A(accent, 0.3f), false, "tech_lueur.png");
    }

    /// <summary>Barre haute : titre gradient + fil conducteur + jauges alignées à droite + fermeture.</summary>
    protected void DrawTopBar(Renderer renderer, string title, string thread, IReadOnlyList<Gauge> gauges)
    {
        // Spans the full control width, not the design frame, while its height and vertical
        // position follow the scale.
        var bar = new Rectangle(0, _d.Y(0), Width, _d.L(74));
        TechniqueArt.FillVertical(renderer, bar, A(new Intersect.Color(230, 6, 8, 14)), A(new Intersect.Color(102, 6, 8, 14)));
        TechniqueArt.Fill(renderer, new Rectangle(0, bar.Bottom - 1, Width, 1), A(TechniqueArt.White, 0.06f));

        var cy = _d.Y(37);
        var titleText = title.ToUpperInvariant();
        var titleSize = TechniqueArt.Measure(renderer, TechniqueArt.Display, Pt(40), titleText);
        var titleX = _d.X(36);

        TechniqueArt.GlowRect(renderer, new Rectangle(titleX - _d.L(18), cy - _d.L(30), titleSize.X + _d.L(36), _d.L(60)), A(TechniqueArt.Ki, 0.28f), false, "tech_lueur.png");
        TechniqueArt.Styled(renderer, TechniqueArt.Display, Pt(40), titleText, titleX, cy - titleSize.Y / 2,
            new TechniqueArt.Stops(TechniqueArt.White, 0.3f, new Intersect.Color(255, 255, 194, 122), 0.75f, TechniqueArt.Ki), _fade, italic: true);

        TechniqueArt.Spaced(renderer, TechniqueArt.Label, Pt(12), thread.ToUpperInvariant(), titleX + titleSize.X + _d.L(26), cy, _d.Em(0.22f, 12), A(TechniqueArt.Dim));

        // Fermeture à droite (pastille Échap).
        var closeRight = _d.X(1564);
        var closeWidth = TechniqueArt.Measure(renderer, TechniqueArt.Label, Pt(13), Strings.Techniques.Close).X;
        var chipText = Strings.Techniques.Escape.ToString();
        var chipWidth = KeyChipWidth(renderer, chipText);
        var chipHeight = _d.L(24);
        // Lays out right to left from design x 1564: close label, an 8 px gap, then the Escape
        // chip.
        var chipX = closeRight - closeWidth - _d.L(8) - chipWidth;
        var hot = IsHot("fermer");
        KeyChip(renderer, chipText, chipX, cy, hot);
        TechniqueArt.TextRight(renderer, TechniqueArt.Label, Pt(13), Strings.Techniques.Close, closeRight, cy, A(hot ? TechniqueArt.Text : TechniqueArt.Soft));
        // The zone covers chip and label with 2 px of vertical slack above and below so clicking
        // either closes the screen.
        AddHit(new Rectangle(chipX, cy - chipHeight / 2 - 2, closeRight - chipX, chipHeight + 4), "fermer", Hide);

        // Jauges, à gauche de la fermeture.
        var right = chipX - _d.L(26);
        // Gauges are placed right to left, so the last gauge sits next to the close chip and the
        // list reads left to right on screen.
        for (var index = gauges.Count - 1; index >= 0; index--)
        {
            var gauge = gauges[index];
            var label = gauge.Label.ToUpperInvariant();
            var labelWidth = TechniqueArt.SpacedWidth(renderer, TechniqueArt.Label, Pt(12), label, _d.Em(0.2f, 12));
            var valueWidth = TechniqueArt.Measure(renderer, TechniqueArt.Heavy, Pt(26), gauge.Value).X;

            TechniqueArt.SpacedRight(renderer, TechniqueArt.Label, Pt(12), label, right, _d.Y(24), _d.Em(0.2f, 12), A(TechniqueArt.Dim));
            TechniqueArt.TextRight(renderer, TechniqueArt.Heavy, Pt(26), gauge.Value, right, _d.Y(46), A(gauge.Color));

            // Each column is as wide as its wider line (label or value) plus a 22 design px gap.
            right -= Math.Max(labelWidth, valueWidth) + _d.L(22);
        }
    }

    /// <summary>Emblème hexagonal : liseré chrome (hexa_bord) + noir (hexa) + icône ; <paramref name="glyph"/>&lt;0 : pas de repli.</summary>
    protected void DrawHexEmblem(Renderer renderer, Rectangle outer, IGameTexture? icon, int glyph, Intersect.Color color, float iconRatio)
    {
        TechniqueArt.Image(renderer, "tech_hexa_bord.png", outer, A(TechniqueArt.Mix(color, TechniqueArt.White, 0.95f)));
        // Border is 2/62 of the outer width, at least 1 px: a 62 px emblem gets a 2 px rim.
        var border = Math.Max(1, (int)MathF.Round(outer.Width * 2f / 62f));
        var inner = new Rectangle(outer.X + border, outer.Y + border, outer.Width - border * 2, outer.Height - border * 2);
        TechniqueArt.Image(renderer, "tech_hexa.png", inner, A(new Intersect.Color(255, 8, 11, 19)));
        TechniqueArt.Image(renderer, "tech_hexa_radial.png", inner, A(TechniqueArt.Mix(color, new Intersect.Color(255, 22, 28, 44), 0.3f)));

        var iconSize = (int)MathF.Round(inner.Width * iconRatio);
        var iconRect = new Rectangle(inner.X + (inner.Width - iconSize) / 2, inner.Y + (inner.Height - iconSize) / 2, iconSize, iconSize);
        TechniqueArt.Glow(renderer, iconRect.X + iconSize / 2f, iconRect.Y + iconSize / 2f, iconSize * 0.75f, A(color, 0.45f), additive: true);

        // The icon wins; the glyph cell from the shared sheet is only a fallback, and a negative
        // glyph leaves just the glow.
        if (icon != null)
        {
            Client.Interface.Game.EntityPanel.GalvoriaHud.Draw(renderer, icon, iconRect.X, iconRect.Y, iconRect.Width, iconRect.Height, A(TechniqueArt.White));
        }
        else if (glyph >= 0)
        {
            TechniqueArt.Cell(renderer, "tech_familles.png", glyph, 40, iconRect, A(color));
        }
    }
}

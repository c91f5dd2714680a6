using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.Framework.Maps;
using Intersect.Framework.Core;

namespace Intersect.Client.Maps;

/// <summary>Un mot qui monte au-dessus d'une case de la carte et s'efface (dégâts, soins, gains).</summary>
public sealed class ActionMessage : IActionMessage
{
    /// <summary>Le temps qu'un mot reste, en millisecondes.</summary>
    public const long LifeMs = 1200;

    public ActionMessage(MapInstance map, int x, int y, string text, Color color, Guid entityId)
    {
        Map = map;
        X = x;
        Y = y;
        Text = text;
        Color = color;
        EntityId = entityId;
    }

    public MapInstance Map { get; }

    public int X { get; }

    public int Y { get; }

    public string Text { get; }

    public Color Color { get; }

    /// <summary>L'entité au-dessus de laquelle il monte.</summary>
    public Guid EntityId { get; }

    public long CreatedAt { get; } = Timing.Global.Milliseconds;

    public bool IsOver => Timing.Global.Milliseconds - CreatedAt > LifeMs;

    /// <summary>Dessine le mot, plus haut et plus pâle à mesure qu'il vieillit.</summary>
    public void Draw()
    {
        if (Graphics.Renderer == null || IsOver)
        {
            return;
        }

        var age = (Timing.Global.Milliseconds - CreatedAt) / (float)LifeMs;
        var size = TexteMonde.Mesurer(Text, Graphics.ActionMsgFont, TexteMonde.Taille(10));
        var x = Map.X + (X + 0.5f) * Options.Instance.Map.TileWidth - size.X / 2f;
        var y = Map.Y + Y * Options.Instance.Map.TileHeight - 8 - age * 24;
        var alpha = (int)(255 * Math.Clamp(1.5f - age * 1.5f, 0f, 1f));
        TexteMonde.Ecrire(Text, Graphics.ActionMsgFont, TexteMonde.Taille(10), x, y, new Color(alpha, Color.R, Color.G, Color.B), new Color(alpha, 0, 0, 0));
    }
}

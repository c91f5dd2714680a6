namespace Intersect.Client.Framework.Graphics;

/// <summary>How a draw is combined with what is already on its target.</summary>
public enum GameBlendModes
{
    /// <summary>The normal blend: the texture is laid over what lies beneath by its alpha.</summary>
    None,

    /// <summary>Laid over by straight alpha: composites a render texture onto the view.</summary>
    Alpha,

    /// <summary>Additive: the colour lightens what lies beneath, black adds nothing.</summary>
    Add,

    /// <summary>Erases the target where the texture is opaque, leaving a hole by its alpha.</summary>
    Cutout,

    /// <summary>Multiplies: what lies beneath is darkened by the colour, white leaves it as it is.</summary>
    Multiply,
}

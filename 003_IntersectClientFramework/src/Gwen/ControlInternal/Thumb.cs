using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Gwen.Control;

namespace Intersect.Client.Framework.Gwen.ControlInternal;

/// <summary>
/// The handle dragged along a track (a scroll bar's thumb, a slider's knob): drawn with the texture
/// of its state, the normal one when that state has none, or a plain block.
/// </summary>
public abstract class Thumb : Dragger
{
    private readonly Dictionary<ComponentState, IGameTexture> _textures = [];

    protected Thumb(Base parent, string name) : base(parent, name)
    {
        Target = this;
    }

    public void SetStateTexture(ComponentState state, IGameTexture? texture)
    {
        if (texture == null)
        {
            _textures.Remove(state);
        }
        else
        {
            _textures[state] = texture;
        }
    }

    /// <summary>The state drawn: held, hovered or at rest.</summary>
    protected virtual ComponentState State =>
        IsHeld ? ComponentState.Active : IsHovered ? ComponentState.Hovered : ComponentState.Normal;

    /// <summary>The colour of the plain block out of its normal state.</summary>
    protected abstract Color BusyColor(Skin.Base skin);

    protected override void Render(Skin.Base skin)
    {
        base.Render(skin);
        var state = State;
        var texture = _textures.GetValueOrDefault(state) ?? _textures.GetValueOrDefault(ComponentState.Normal);
        if (texture != null)
        {
            skin.Renderer.DrawTexturedRect(texture, RenderBounds, Color.White);
            return;
        }

        skin.Renderer.DrawColor = state == ComponentState.Normal ? skin.ControlColorHovered : BusyColor(skin);
        skin.Renderer.DrawFilledRect(RenderBounds);
    }
}

using Intersect.Client.Framework.Content;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Graphics;

namespace Intersect.Client.Framework.Gwen.Control;

/// <summary>
/// A clickable text: drawn with the texture of its state (normal, hovered, held, disabled), or a
/// plain plate when it has none; a disabled button takes no click.
/// </summary>
public class Button : Label
{
    private readonly Dictionary<ComponentState, IGameTexture> _stateTextures = [];

    /// <summary>Whether a button sized to its text keeps room on its sides for longer translations.</summary>
    private readonly bool _addLanguagePadding;

    /// <summary>The room kept on each side of the text of a button sized to it.</summary>
    private const int LanguagePadding = 8;

    public Button(Base? parent, string? name = null, bool disableText = false, bool addLanguagePadding = true)
        : base(parent, name, disableText)
    {
        _addLanguagePadding = addLanguagePadding;
        MouseInputEnabled = true;
        AutoSizeToContents = false;
        TextAlign = Pos.Center;
        SetSize(100, 20);
    }

    /// <summary>The texture of a state, loaded from the interface textures by name.</summary>
    public void SetStateTexture(ComponentState state, string? textureName)
    {
        var texture = string.IsNullOrEmpty(textureName)
            ? null
            : GameContentManager.Current?.GetTexture(TextureType.Gui, textureName);
        SetStateTexture(state, texture);
    }

    public void SetStateTexture(ComponentState state, IGameTexture? texture)
    {
        if (texture == null)
        {
            _stateTextures.Remove(state);
        }
        else
        {
            _stateTextures[state] = texture;
        }
    }

    private IGameTexture? GetStateTexture(ComponentState state) => _stateTextures.GetValueOrDefault(state);

    protected override int ExtraWidth => _addLanguagePadding ? 2 * LanguagePadding : 0;

    protected override ComponentState CurrentState
    {
        get
        {
            if (IsDisabled)
            {
                return ComponentState.Disabled;
            }

            if (IsActive && IsHovered)
            {
                return ComponentState.Active;
            }

            return IsHovered ? ComponentState.Hovered : ComponentState.Normal;
        }
    }

    protected override void Render(Skin.Base skin)
    {
        var renderer = skin.Renderer;
        var state = CurrentState;
        var texture = GetStateTexture(state) ??
                      (state == ComponentState.Active ? GetStateTexture(ComponentState.Hovered) : null) ??
                      GetStateTexture(ComponentState.Normal);
        if (texture != null)
        {
            renderer.DrawTexturedRect(texture, RenderBounds, Color.White);
        }
        else if (ShouldDrawBackground)
        {
            renderer.DrawColor = skin.BorderColor;
            renderer.DrawFilledRect(RenderBounds);
            renderer.DrawColor = state switch
            {
                ComponentState.Active => skin.ControlColorActive,
                ComponentState.Hovered => skin.ControlColorHovered,
                _ => skin.ControlColor,
            };
            renderer.DrawFilledRect(new(1, 1, Width - 2, Height - 2));
        }

        RenderText(skin);
    }
}

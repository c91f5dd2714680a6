using Intersect.Client.Framework.GenericClasses;

namespace Intersect.Client.Framework.Input;

/// <summary>The state of the keyboard and the mouse, read from the engine once a frame.</summary>
public abstract class GameInput
{
    /// <summary>True while the key is held; <see cref="Keys.Shift"/>, <see cref="Keys.Control"/> and <see cref="Keys.Alt"/> stand for either key of the pair.</summary>
    public abstract bool IsKeyDown(Keys key);

    public abstract bool IsMouseButtonDown(MouseButton button);

    /// <summary>True when the button was held at the previous frame.</summary>
    public abstract bool WasMouseButtonDown(MouseButton button);

    /// <summary>The pointer's position on the screen, in pixels.</summary>
    public abstract Pointf GetMousePosition();

    /// <summary>Reads the devices for this frame.</summary>
    public abstract void Update();
}

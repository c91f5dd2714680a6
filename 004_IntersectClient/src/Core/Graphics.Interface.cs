namespace Intersect.Client.Core;

public static partial class Graphics
{
    /// <summary>The interface's draw pass: the menu or the game interface, over the world.</summary>
    static partial void DrawInterface() => Interface.Interface.Draw();
}

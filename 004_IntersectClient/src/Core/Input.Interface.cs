namespace Intersect.Client.Core;

public static partial class Input
{
    /// <summary>The canvas of the owner shown now: the menu's or the game's.</summary>
    static partial void InterfaceCanvas(ref Framework.Gwen.Control.Canvas? canvas) => canvas = Interface.Interface.CurrentInterface?.Root;
}

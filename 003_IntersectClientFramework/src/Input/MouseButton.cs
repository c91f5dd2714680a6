/*
 * Mouse buttons the input reads; None (-1) means no button.
 */
namespace Intersect.Client.Framework.Input;

public enum MouseButton
{
    None = -1,
    Left,
    Right,
    Middle,
}

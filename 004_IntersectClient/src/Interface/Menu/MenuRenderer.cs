/*
 * Declares three small internal enums: menu fonts, horizontal text alignment choices, and the
 * thirteen menu screens.
 */
namespace Intersect.Client.Interface.Menu;

internal enum MenuFont
{
    Saira,
    Chakra,

    ChakraMedium,
}

internal enum MenuAlign
{
    Left,
    Center,
    Right,
}

internal enum MenuScreen
{
    Intro,
    Title,
    Main,
    Login,
    Register,
    Forgot,
    Credits,
    Selection,
    Creation,
    Overlay,
    Reset,
    Sent,
    Schedule
}

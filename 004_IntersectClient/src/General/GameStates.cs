namespace Intersect.Client.General;

/// <summary>Where the client stands: in the menus, or in the world.</summary>
public enum GameStates
{
    Menu,

    InGame,
}

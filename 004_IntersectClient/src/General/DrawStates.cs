namespace Intersect.Client.General;

/// <summary>Les moments du dessin d'une entité que <see cref="Globals.OnGameDraw"/> annonce.</summary>
public enum DrawStates
{
    BeforeEntity,

    AfterEntity,
}

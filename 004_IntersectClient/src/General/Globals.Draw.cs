using Intersect.Client.Entities;

namespace Intersect.Client.General;

public static partial class Globals
{
    /// <summary>Ce qui se dessine avec une entité, juste avant ou juste après elle.</summary>
    public static event Action<DrawStates, Entity, TimeSpan>? GameDraw;

    /// <summary>Annonce qu'une entité va se dessiner, ou vient de l'être.</summary>
    public static void OnGameDraw(DrawStates state, Entity entity, TimeSpan deltaTime) => GameDraw?.Invoke(state, entity, deltaTime);
}

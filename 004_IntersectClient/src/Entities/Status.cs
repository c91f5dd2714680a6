using Intersect.Client.Framework.Entities;
using Intersect.Framework.Core;
using Intersect.GameObjects;

namespace Intersect.Client.Entities;

/// <summary>Un effet qu'un sort a laissé sur une entité, tel que le serveur le dit.</summary>
public sealed class Status : IStatus
{
    public Guid SpellId { get; set; }

    public SpellEffect Type { get; set; }

    /// <summary>La durée de la séquence de la forme prise, en millisecondes (transformations).</summary>
    public int Sequence { get; set; }

    /// <summary>La durée totale de l'effet, en millisecondes.</summary>
    public long TotalDuration { get; set; }

    /// <summary>Ce qui restait de l'effet quand il a été reçu, en millisecondes.</summary>
    public long TimeRemaining { get; set; }

    /// <summary>Quand l'effet a été reçu (<see cref="Timing.Global"/>, Milliseconds).</summary>
    public long TimeRecevied { get; set; } = Timing.Global.Milliseconds;

    /// <summary>Si l'effet dure encore.</summary>
    public bool IsActive => TimeRemaining - (Timing.Global.Milliseconds - TimeRecevied) > 0;
}

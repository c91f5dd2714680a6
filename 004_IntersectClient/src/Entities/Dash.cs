using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Entities;

/// <summary>
/// Une glissade : l'entité passe d'un décalage à l'autre autour de sa case entre deux instants, sans marcher.
/// </summary>
public sealed class Dash
{
    /// <summary>Qui l'a causée (le frappeur d'une projection, l'entité elle-même d'une ruée).</summary>
    public Guid AuteurId { get; init; }

    public NatureDeGlissade Nature { get; init; }

    /// <summary>Les traits du coup lourd qui la cause (<see cref="FeaturesDuCoupLourd"/>).</summary>
    public FormeDeLancer FormeHeritage { get; init; }

    /// <summary>Ce sur quoi elle s'arrête, et les dégâts de l'arrêt.</summary>
    public MatiereDArret ArretHeritage { get; init; }

    public int DegatsDArretHeritage { get; init; }

    /// <summary>Le décalage de départ depuis la case d'arrivée, en pixels.</summary>
    public (float X, float Y) StartOffset { get; init; }

    /// <summary>Le décalage d'arrivée depuis la case d'arrivée, en pixels.</summary>
    public (float X, float Y) EndOffset { get; init; }

    /// <summary>Le corps y est jeté par le coup d'un autre : projeté ou repoussé.</summary>
    public bool IsKnockback => Nature is NatureDeGlissade.Projection or NatureDeGlissade.Pousse;

    public long StartedAt { get; init; }

    public long EndsAt { get; init; }

    /// <summary>La fin de la glissade à l'horloge du serveur.</summary>
    public long FinAuServeur { get; init; }
}

namespace Intersect.GameObjects;

/// <summary>
/// One node of a teacher's grid.
/// </summary>
public sealed record TeachingNode(
    string Id,
    TeachingMaster Master,
    int Tier,
    int MaxRank,
    int Cost,
    double PerRank,
    bool Implemented
);

// The smallest versions of the members that the world's life (Recolte) calls and whose first-commit files
// are not in the build yet (Entity.Heritage.cs, with the combat). Delete each one here when its file enters
// the build: its real member replaces it.

namespace Intersect.Client.Entities;

public partial class Entity
{
    /// <summary>Le corps peut être frappé (celui d'Entity.Heritage.cs).</summary>
    public bool CanBeAttacked { get; set; } = true;
}

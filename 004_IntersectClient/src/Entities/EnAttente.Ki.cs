// The smallest versions of the classes that the ki, flight and combat features call and whose first-commit
// files are not in the build yet (Manette.cs: the gamepad). Only the members those files call are here, each doing what it does while its feature is absent.
// Delete each class here when its file enters the build: its real members replace it.

namespace Intersect.Client.Core.Controls
{
    /// <summary>Sans la manette, le clavier et la souris sont seuls en usage.</summary>
    public static class Manette
    {
        public static bool EnUsage => false;
    }
}

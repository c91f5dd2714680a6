using Intersect.Client.Core.Controls;
using Intersect.Client.Framework.Database;
using Intersect.Client.General;

namespace Intersect.Client.Core;

/// <summary>
/// The frame's work before the drawing: the network, the world, the interface, then the sound.
/// </summary>
public static partial class Main
{
    /// <summary>Once, when the window is up: the preferences and the key bindings.</summary>
    public static void Start()
    {
        Globals.Database ??= new JsonDatabase();
        Globals.Database.LoadPreferences();
        Controls.Controls.ActiveControls = Controls.Controls.Load();
        // La langue avant tout texte : les traductions d'interface remplacent les Strings.
        Localization.Langue.Lire();
        Localization.Traduction.AppliquerInterface();
    }

    /// <summary>Once a frame.</summary>
    public static void Update()
    {
        UpdateNetwork();
        UpdateWorld();
        UpdateInterface();
        Audio.Update();
        PresenceDiscord.Suivre();
    }

    /// <summary>The world's turn (written with the world).</summary>
    static partial void UpdateWorld();

    /// <summary>The interface's turn (written with the interface).</summary>
    static partial void UpdateInterface();

    /// <summary>What came from the server (written with the network).</summary>
    static partial void UpdateNetwork();
}

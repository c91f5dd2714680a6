/*
 * Covers how several server packets act on the client: the config packet that replaces the
 * options, the resource key packet, game data translated into the player's language, and the
 * hotbar. Each class joins the collection whose shared state it touches. Each undoes its changes:
 * the options reload their defaults, French is reread and the temp folder deleted, or the world is
 * cleared.
 */
using System.Reflection;

using Galvoria.Paquets;

using Intersect.Client.Framework.Database;
using Intersect.Client.General;
using Intersect.Client.Localization;
using Intersect.Client.Networking;
using Intersect.Configuration;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Framework.Core.GameObjects.PlayerClass;
using Intersect.Framework.Core.GameObjects.Titles;
using Intersect.Network.Packets.Server;
using Intersect.Tests.Framework;
using Intersect.Tests.Localization;
using Intersect.Tests.World;

using Xunit;

namespace Intersect.Tests.Network;

/// <summary>The settings the server sends replace the client's defaults.</summary>
[Collection(nameof(Options))]
public class SettingsPacketTests
{
    [Fact]
    public void TheServersSettingsReplaceTheDefaults()
    {
        try
        {
            // Only two settings are given. MaxInventory keeps its default of 35, so the JSON is
            // laid over the defaults rather than replacing them whole.
            PacketHandler.HandlePacket(new ConfigPacket("""{"SmtpValid":true,"Player":{"HotbarSlotCount":7}}"""));

            Assert.True(Options.IsLoaded);
            Assert.True(Options.Instance.SmtpValid);
            Assert.Equal(7, Options.Instance.Player.HotbarSlotCount);
            Assert.Equal(35, Options.Instance.Player.MaxInventory);
        }
        finally
        {
            // In finally, so the default options come back for later tests even when an assertion
            // fails.
            Options.LoadFromServer(Options.ToJson(new Options()));
        }
    }
}

/// <summary>The resources' key goes to the vault, which shares its state with the framework's tests.</summary>
[Collection(FrameworkCollection.Name)]
public class ResourceKeyPacketTests
{
    [Fact]
    public void TheKeyReachesTheVaultWhichWipesItEvenWithNoVaultOnDisk()
    {
        // The bytes 1 to 32 are all non-zero, so finding zeros afterwards shows the handler wiped
        // the very array it was handed.
        var key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

        PacketHandler.HandlePacket(new CleDesRessourcesPacket(key));

        Assert.All(key, value => Assert.Equal(0, value));
    }
}

/// <summary>The game data arrives in the player's language, in a resources folder of its own.</summary>
[Collection(LocalisationCollection.Name)]
public sealed class TranslatedGameDataTests : IDisposable
{
    private readonly string _resources = ClientConfiguration.ResourcesDirectory;

    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("hnet2-traductions");

    public TranslatedGameDataTests()
    {
        ClientConfiguration.ResourcesDirectory = _folder.FullName;
        Directory.CreateDirectory(Path.Combine(_folder.FullName, "traductions"));
        File.WriteAllText(
            Path.Combine(_folder.FullName, "traductions", "contenu.en.json"),
            """{ "textes": { "Épée de bois": "Wooden sword", "Guerrier": "Warrior", "Le Brave": "The Brave" } }"""
        );
        ReadLanguage("en");
    }

    public void Dispose()
    {
        ReadLanguage("fr");
        ClientConfiguration.ResourcesDirectory = _resources;
        _folder.Delete(true);
    }

    /// <summary>The language and the translations are read once a process: read again.</summary>
    private static void ReadLanguage(string code)
    {
        // Only the read flag and the content cache are reset here, which is enough for game-data
        // names.
        typeof(Langue).GetField("_lue", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        typeof(Traduction).GetField("_contenu", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        new JsonDatabase().SavePreference("Langue", code);
        Langue.Lire();
    }

    [Fact]
    public void TheKindsTranslatedAndTheOtherRecordsArriveTranslatedButNotTheOthers()
    {
        var (item, classe, title) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

        PacketHandler.HandlePacket(new GameObjectPacket("ItemDescriptor", [$$"""{"Id":"{{item}}","Name":"Épée de bois"}"""]));
        PacketHandler.HandlePacket(new GameObjectPacket("ClassDescriptor", [$$"""{"Id":"{{classe}}","Name":"Guerrier"}"""]));
        PacketHandler.HandlePacket(new GameObjectPacket("TitleDescriptor", [$$"""{"Id":"{{title}}","Name":"Le Brave"}"""]));

        Assert.Equal("Wooden sword", ItemDescriptor.Get(item)!.Name);
        Assert.Equal("Épée de bois", Traduction.NomSource(item, "Wooden sword"));
        // A class is a kind of record whose texts stay as written.
        Assert.Equal("Guerrier", ClassDescriptor.Get(classe)!.Name);
        // A title, unlike a class, is translated.
        Assert.Equal("The Brave", TitleDescriptor.Get(title)!.Name);
    }
}

/// <summary>The hotbar the server kept comes back to the local player.</summary>
[Collection(WorldCollection.Name)]
public class HotbarPacketTests
{
    [Fact]
    public void TheHotbarKeptByTheServerFillsTheLocalPlayersAndEmptiesTheRest()
    {
        Globals.ClearWorld();
        var spell = Guid.NewGuid();
        PacketHandler.HandlePacket(new EntityPacket(Guid.NewGuid(), EntityType.Player, true, "Goku", "goku.png", "", 7, Guid.NewGuid(), 3, 4, Direction.Down, [100, 50], [100, 50], [], Guid.Empty, Guid.Empty, Gender.Male, [], 0));
        // Slot 1 is filled first to show that the hotbar packet empties slots it leaves blank.
        Globals.Me!.Hotbar[1] = new() { ItemOrSpellId = Guid.NewGuid() };

        // Guid.Empty in a slot becomes a null entry, not an entry with an empty id.
        PacketHandler.HandlePacket(new HotbarPacket([spell, Guid.Empty]));

        Assert.Equal(spell, Globals.Me.Hotbar[0]!.ItemOrSpellId);
        Assert.Null(Globals.Me.Hotbar[1]);
        Globals.ClearWorld();
    }
}

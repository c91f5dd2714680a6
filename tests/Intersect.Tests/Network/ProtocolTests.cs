using Galvoria.Paquets;

using Intersect.Client.Networking;
using Intersect.Network.Packets.Server;
using Intersect.Tests.Framework;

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
            PacketHandler.HandlePacket(new ConfigPacket("""{"SmtpValid":true,"Player":{"HotbarSlotCount":7}}"""));

            Assert.True(Options.IsLoaded);
            Assert.True(Options.Instance.SmtpValid);
            Assert.Equal(7, Options.Instance.Player.HotbarSlotCount);
            Assert.Equal(35, Options.Instance.Player.MaxInventory);
        }
        finally
        {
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
        var key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

        PacketHandler.HandlePacket(new CleDesRessourcesPacket(key));

        Assert.All(key, value => Assert.Equal(0, value));
    }
}

/*
 * Acts as the Discord end of the local IPC pipe to check what the client's presence code sends
 * once a player is in the game. The test binds a Unix socket where .NET's named-pipe client looks
 * for "discord-ipc-0", fills the client's statics with a map, a player and the in-game state, then
 * starts the presence code. Read and Write carry frames both ways: two little-endian int32s
 * (opcode, then body length) followed by UTF-8 JSON. The exchange runs in the asserted order:
 * handshake, READY, then SET_ACTIVITY.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using Intersect.Client.Core;
using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Tests.World;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Intersect.Tests.Client;

[Collection(WorldCollection.Name)]
public sealed class PresenceDiscordTests
{
    private static (int op, JObject body) Read(Stream stream)
    {
        var header = new byte[8];
        stream.ReadExactly(header);
        // The body length sits in bytes 4 to 7, so a 20-byte JSON body has a header ending 14 00
        // 00 00 and exactly 20 more bytes are read.
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        stream.ReadExactly(body);

        return (BinaryPrimitives.ReadInt32LittleEndian(header), JObject.Parse(Encoding.UTF8.GetString(body)));
    }

    private static void Write(Stream stream, int op, JObject body)
    {
        // Compact JSON, so the length written in the header counts exactly the bytes sent.
        var bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
        var frame = new byte[8 + bytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), bytes.Length);
        bytes.CopyTo(frame, 8);
        stream.Write(frame);
    }

    [Fact]
    public async Task The_player_s_level_map_and_form_reach_the_discord_pipe_after_the_handshake()
    {
        // The pipe "discord-ipc-0" is a Unix socket under the temp folder: a private one keeps the
        // test off any Discord (or stand-in) running on this machine.
        var folder = Directory.CreateTempSubdirectory();
        var tmpdir = Environment.GetEnvironmentVariable("TMPDIR");
        var state = Globals.GameState;
        var mapId = Guid.NewGuid();
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        try
        {
            // Set before Suivre so the client's pipe path resolves inside the private folder.
            Environment.SetEnvironmentVariable("TMPDIR", folder.FullName);
            listener.Bind(new UnixDomainSocketEndPoint(Path.Combine(folder.FullName, "CoreFxPipe_discord-ipc-0")));
            listener.Listen();

            MapInstance.Lookup.Set(mapId, new MapInstance(mapId) { Name = "Village du Sud" });
            Globals.Me = new Player(Guid.NewGuid()) { Level = 12, MapId = mapId, Sprite = "Galvoria-Fils-Rouge-Court_SSJ1.png" };
            Globals.GameState = GameStates.InGame;

            PresenceDiscord.Suivre();

            // The 5-second limit fails the test instead of hanging if the client never connects.
            using var client = await listener.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(5));
            using var stream = new NetworkStream(client);

            var (op, handshake) = Read(stream);
            Assert.Equal((0, 1), (op, (int)handshake["v"]!));
            Write(stream, 1, new JObject { ["cmd"] = "DISPATCH", ["evt"] = "READY" });

            var (setOp, set) = Read(stream);
            var activity = (JObject)set["args"]!["activity"]!;
            Assert.Equal((1, "SET_ACTIVITY"), (setOp, (string?)set["cmd"]));
            Assert.Equal("Niveau 12", (string?)activity["details"]);
            Assert.Equal("Village du Sud", (string?)activity["state"]);
            Assert.Equal("Super Galvoria", (string?)activity["assets"]!["small_text"]);
            Assert.EndsWith("tetes/galvoria-fils-rouge-court_ssj1.png", (string?)activity["assets"]!["small_image"]);
            // Answers with the request's own nonce, as the reply to that command.
            Write(stream, 1, new JObject { ["cmd"] = "SET_ACTIVITY", ["nonce"] = set["nonce"], ["data"] = activity });
        }
        finally
        {
            // Restored even when an assertion fails, since these statics outlive the test.
            Environment.SetEnvironmentVariable("TMPDIR", tmpdir);
            Globals.GameState = state;
            Globals.ClearWorld();
            MapInstance.Lookup.Clear();
            folder.Delete(true);
        }
    }
}

// STAND-IN: this is not Discord. It stands in for the Discord desktop client's local IPC endpoint so
// that the game client's rich presence (004_IntersectClient/src/Core/PresenceDiscord.cs) can be seen
// on this machine. On Linux and macOS, .NET's NamedPipeClientStream maps the pipe "discord-ipc-N" to
// the Unix domain socket $TMPDIR/CoreFxPipe_discord-ipc-N (/tmp/ when TMPDIR is unset); this program
// listens on the first free one of N = 0..9, as Discord takes the first free name. It reads the
// frames the client writes (4-byte opcode, 4-byte length, UTF-8 JSON, little-endian), answers the
// handshake with READY, answers each SET_ACTIVITY with the activity it received, answers pings with
// pongs, and prints each activity. It checks no application id and talks to no Discord service.

using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Intersect.Stubs.Discord;

public static class Program
{
    public static int Main()
    {
        using var ecoute = Ecouter(out var chemin);

        if (ecoute == null)
        {
            Console.Error.WriteLine("discord-ipc-0 to discord-ipc-9 are all taken");
            return 1;
        }

        Console.WriteLine($"Discord stand-in listening on {chemin}");
        Console.CancelKeyPress += (_, _) => File.Delete(chemin);

        while (true)
        {
            var client = ecoute.Accept();
            _ = Task.Run(() => Servir(client));
        }
    }

    private static Socket? Ecouter(out string chemin)
    {
        for (var i = 0; i < 10; i++)
        {
            chemin = Path.Combine(Path.GetTempPath(), $"CoreFxPipe_discord-ipc-{i}");

            if (File.Exists(chemin))
            {
                // A socket file someone still answers on is taken; a stale one is removed.
                using var essai = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

                try
                {
                    essai.Connect(new UnixDomainSocketEndPoint(chemin));
                    continue;
                }
                catch (SocketException)
                {
                    File.Delete(chemin);
                }
            }

            var ecoute = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            ecoute.Bind(new UnixDomainSocketEndPoint(chemin));
            ecoute.Listen();

            return ecoute;
        }

        chemin = string.Empty;
        return null;
    }

    private static void Servir(Socket client)
    {
        using var flux = new NetworkStream(client, ownsSocket: true);

        try
        {
            var (op, handshake) = Lire(flux);

            if (op != 0 || handshake?["v"]?.GetValue<int>() != 1)
            {
                Ecrire(flux, 2, new JsonObject { ["code"] = 1003, ["message"] = "expected a version 1 handshake" });
                return;
            }

            Console.WriteLine($"handshake from client_id {handshake["client_id"]}");
            Ecrire(flux, 1, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1 } });

            while (true)
            {
                (op, var trame) = Lire(flux);
                var commande = trame?["cmd"]?.ToString();

                switch (op)
                {
                    case 1 when commande == "SET_ACTIVITY":
                        var activite = trame["args"]?["activity"];
                        Console.WriteLine($"activity from pid {trame["args"]?["pid"]}: {activite?.ToJsonString()}");
                        Ecrire(flux, 1, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["nonce"] = trame["nonce"]?.DeepClone(), ["evt"] = null, ["data"] = activite?.DeepClone() });
                        break;
                    case 1:
                        Ecrire(flux, 1, new JsonObject { ["cmd"] = commande, ["nonce"] = trame?["nonce"]?.DeepClone(), ["evt"] = "ERROR", ["data"] = new JsonObject { ["message"] = "unknown command" } });
                        break;
                    case 2:
                        Console.WriteLine("client closed");
                        return;
                    case 3:
                        Ecrire(flux, 4, trame);
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            // The client closing the socket ends here too (end of stream).
            Console.WriteLine($"client gone ({exception.Message})");
        }
    }

    private static (int op, JsonObject? corps) Lire(Stream flux)
    {
        var entete = new byte[8];
        flux.ReadExactly(entete);

        var op = BinaryPrimitives.ReadInt32LittleEndian(entete);
        var contenu = new byte[BinaryPrimitives.ReadInt32LittleEndian(entete.AsSpan(4))];
        flux.ReadExactly(contenu);

        return (op, contenu.Length == 0 ? null : JsonNode.Parse(contenu)?.AsObject());
    }

    private static void Ecrire(Stream flux, int op, JsonObject? corps)
    {
        var contenu = Encoding.UTF8.GetBytes(corps?.ToJsonString() ?? "{}");
        var trame = new byte[8 + contenu.Length];

        BinaryPrimitives.WriteInt32LittleEndian(trame, op);
        BinaryPrimitives.WriteInt32LittleEndian(trame.AsSpan(4), contenu.Length);
        contenu.CopyTo(trame, 8);

        flux.Write(trame);
    }
}

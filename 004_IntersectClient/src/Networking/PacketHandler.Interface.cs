using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// The answers the interface waits for: the account's characters, the character creation, the
/// password reset, and the server's refusals, handed to the main menu (or, in the game, shown as an alert).
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterInterface()
    {
        On<CharactersPacket>(packet => Interface.Interface.MenuUi?.ShowCharacters(packet));
        On<CharacterCreationPacket>(packet => Interface.Interface.MenuUi?.ShowCreation(packet.Force));
        On<PasswordResetSentPacket>(_ => Interface.Interface.MenuUi?.ShowPasswordResetSent());
        On<ErrorMessagePacket>(packet =>
        {
            if (Interface.Interface.MenuUi is { } menu)
            {
                menu.ShowError(packet.Header, packet.Error);
            }
            else
            {
                Interface.Interface.ShowAlert(packet.Error, packet.Header);
            }
        });
    }
}

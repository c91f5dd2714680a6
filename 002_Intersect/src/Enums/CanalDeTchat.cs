namespace Intersect.Enums;

/// <summary>
/// Le code serveur d'un canal, et ce qu'il vaut en clair.
/// </summary>
public static class CanalDeTchat
{
    public const byte Local = 0;
    public const byte Global = 1;
    public const byte Groupe = 2;
    public const byte Clan = 3;
    public const byte Admin = 4;
    public const byte Prive = 5;
    public const byte Commerce = 6;
    public const byte Monde = 7;

    /// <summary>
    /// Le genre de message d'Intersect correspondant au canal — <c>null</c> pour ceux qui n'en ont pas.
    /// </summary>
    public static ChatMessageType? Genre(byte canal) => canal switch
    {
        Local => ChatMessageType.Local,
        Global => ChatMessageType.Global,
        Groupe => ChatMessageType.Party,
        Clan => ChatMessageType.Guild,
        Admin => ChatMessageType.Admin,
        Commerce => ChatMessageType.Trade,
        Monde => ChatMessageType.World,
        _ => null,
    };
}

/*
 * Handles what a session asks before and between games, all against the in-memory Accounts list. A
 * login or a new account opens the session by sending every descriptor from the JSON game data,
 * then the character list, or the creation screen when there is none. Creating or selecting a
 * character calls EnterGame. Nothing is written to storage, so accounts and characters last only
 * while this stub runs, unlike Intersect's server, which keeps them in its database.
 */
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

namespace Intersect.Server;

/// <summary>
/// Accounts and characters: login, account creation, the character list, creating, deleting and
/// choosing a character.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>
    /// The requests answered before a character is in the game.
    /// </summary>
    private static readonly HashSet<Type> OutOfGame =
    [
        typeof(LoginPacket), typeof(CreateAccountPacket), typeof(LogoutPacket), typeof(NewCharacterPacket),
        typeof(CreateCharacterPacket), typeof(DeleteCharacterPacket), typeof(SelectCharacterPacket),
        typeof(RequestPasswordResetPacket),
    ];

    private void RegisterAccountHandlers()
    {
        On<LoginPacket>(OnLogin);
        On<CreateAccountPacket>(OnCreateAccount);
        On<LogoutPacket>(OnLogout);
        On<NewCharacterPacket>(OnNewCharacter);
        On<CreateCharacterPacket>(OnCreateCharacter);
        On<DeleteCharacterPacket>(OnDeleteCharacter);
        On<SelectCharacterPacket>(OnSelectCharacter);
        On<RequestPasswordResetPacket>(OnRequestPasswordReset);
    }

    private void Refuse(Session session, string header, string error) => Send(session, new ErrorMessagePacket(header, error));

    private Account? AccountNamed(string name) =>
        Accounts.FirstOrDefault(account => string.Equals(account.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    private void OnLogin(Session session, LoginPacket packet)
    {
        if (string.IsNullOrWhiteSpace(packet.Username))
        {
            Refuse(session, "Connexion", "Le nom d'utilisateur est vide.");
            return;
        }

        var account = AccountNamed(packet.Username);
        if (account == null || account.PasswordHash != Account.Hash(packet.Password))
        {
            Refuse(session, "Connexion", "Nom d'utilisateur ou mot de passe incorrect.");
            return;
        }

        if (_sessions.Values.Any(other => other != session && other.Account == account))
        {
            Refuse(session, "Connexion", "Ce compte est déjà connecté.");
            return;
        }

        OpenSession(session, account);
    }

    /// <summary>
    /// The account of the name or e-mail given gets a new password, which the mail would carry: the
    /// stand-in has no mail, its console stands for it.
    /// </summary>
    private void OnRequestPasswordReset(Session session, RequestPasswordResetPacket packet)
    {
        var asked = packet.NameOrEmail?.Trim() ?? string.Empty;
        var account = asked.Length == 0
            ? null
            : AccountNamed(asked) ?? Accounts.FirstOrDefault(other => string.Equals(other.Email, asked, StringComparison.OrdinalIgnoreCase));
        if (account == null)
        {
            Refuse(session, "Mot de passe oublié", "Aucun compte ne porte ce nom ou cette adresse e-mail.");
            return;
        }

        // The client sends the hash of what is typed, which is kept hashed again, as at the creation.
        var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        account.PasswordHash = Account.Hash(Account.Hash(password));
        _logger.LogInformation("mail to {Email} ({Account}): your new password is {Password}", account.Email, account.Name, password);
        Send(session, new PasswordResetSentPacket());
    }

    private void OnCreateAccount(Session session, CreateAccountPacket packet)
    {
        if (string.IsNullOrWhiteSpace(packet.Username))
        {
            Refuse(session, "Inscription", "Le nom d'utilisateur est vide.");
            return;
        }

        if (string.IsNullOrEmpty(packet.Password))
        {
            Refuse(session, "Inscription", "Le mot de passe est vide.");
            return;
        }

        if (AccountNamed(packet.Username) != null)
        {
            Refuse(session, "Inscription", "Ce nom d'utilisateur est déjà pris.");
            return;
        }

        var account = new Account
        {
            Name = packet.Username.Trim(),
            Email = packet.Email?.Trim() ?? string.Empty,
            PasswordHash = Account.Hash(packet.Password),
        };
        Accounts.Add(account);
        OpenSession(session, account);
    }

    /// <summary>
    /// The game data comes first, since the character screens show the classes, then the list, or
    /// creation when the account has no character.
    /// </summary>
    private void OpenSession(Session session, Account account)
    {
        session.Account = account;
        SendGameData(session);
        SendCharacters(session);
    }

    private void SendGameData(Session session)
    {
        foreach (var (type, descriptors) in Data.Descriptors)
        {
            Send(session, new GameObjectPacket(type, descriptors.Select(GameData.Json).ToArray()));
        }
    }

    private void SendCharacters(Session session, bool evenEmpty = false)
    {
        var account = session.Account!;
        if (account.Characters.Count == 0 && !evenEmpty)
        {
            Send(session, new CharacterCreationPacket(true));
            return;
        }

        Send(
            session,
            new CharactersPacket(
                account.Name,
                account.Characters.Select(
                        character => new CharacterPacket(
                            character.Id,
                            character.Name,
                            character.Sprite,
                            character.Face,
                            character.Level,
                            character.ClassName,
                            character.Equipment.Select(slot => PaperdollOf(character, slot)).ToArray()
                        )
                    )
                    .ToArray(),
                account.Characters.Count < Account.MaxCharacters
            )
        );
    }

    private string PaperdollOf(Character character, int inventorySlot)
    {
        if (inventorySlot < 0 || inventorySlot >= character.Inventory.Length)
        {
            return string.Empty;
        }

        return Data.Find(Kinds.Item, character.Inventory[inventorySlot].ItemId)?.Value<string>("MalePaperdoll") ?? string.Empty;
    }

    private void OnLogout(Session session, LogoutPacket packet)
    {
        LeaveGame(session);
        if (packet.ReturnToCharacterSelect && session.Account != null)
        {
            SendCharacters(session);
            return;
        }

        session.Account = null;
    }

    private void OnNewCharacter(Session session, NewCharacterPacket packet)
    {
        if (session.Account is not { } account)
        {
            return;
        }

        if (account.Characters.Count >= Account.MaxCharacters)
        {
            Refuse(session, "Création", $"Un compte ne peut avoir que {Account.MaxCharacters} personnages.");
            return;
        }

        Send(session, new CharacterCreationPacket(false));
    }

    private void OnCreateCharacter(Session session, CreateCharacterPacket packet)
    {
        if (session.Account is not { } account)
        {
            return;
        }

        var name = packet.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            Refuse(session, "Création", "Le nom du personnage est vide.");
            return;
        }

        if (Accounts.SelectMany(other => other.Characters).Any(other => string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            Refuse(session, "Création", "Ce nom de personnage est déjà pris.");
            return;
        }

        if (account.Characters.Count >= Account.MaxCharacters)
        {
            Refuse(session, "Création", $"Un compte ne peut avoir que {Account.MaxCharacters} personnages.");
            return;
        }

        if (Data.Find(Kinds.Class, packet.ClassId) is not { } classe)
        {
            Refuse(session, "Création", "Cette classe n'existe pas.");
            return;
        }

        var character = NewCharacter(name, classe, packet.Sprite);
        account.Characters.Add(character);
        EnterGame(session, character);
    }

    /// <summary>
    /// A new character of a class: its look, its base stats and vitals, at the start of the world
    /// with the data's starting items.
    /// </summary>
    private Character NewCharacter(string name, JObject classe, int spriteIndex)
    {
        var sprites = classe["Sprites"] as JArray ?? [];
        var look = spriteIndex >= 0 && spriteIndex < sprites.Count ? sprites[spriteIndex] : sprites.FirstOrDefault();
        var start = Data.Section<StartData>("Start");
        var stats = classe["BaseStat"]?.ToObject<int[]>() ?? [];
        var vitals = classe["BaseVital"]?.ToObject<long[]>() ?? [];
        var character = new Character
        {
            Name = name,
            ClassId = GameData.IdOf(classe),
            ClassName = classe.Value<string>("Name") ?? string.Empty,
            Sprite = look?.Value<string>("Sprite") ?? string.Empty,
            Face = look?.Value<string>("Face") ?? string.Empty,
            Gender = (Gender)(look?.Value<int?>("Gender") ?? 0),
            Stats = stats,
            SpentPoints = new int[stats.Length],
            MaxVitals = vitals,
            Vitals = vitals.ToArray(),
            MapId = start.MapId,
            X = start.X,
            Y = start.Y,
            Zeni = start.Zeni,
            StatPoints = start.StatPoints,
            Inventory = new (Guid, int, ItemProperties?)[start.InventorySlots],
            Equipment = Enumerable.Repeat(-1, Options.Instance.Equipment.Slots.Count).ToArray(),
            Spells = new Guid[start.SpellSlots],
            SpellRanks = Enumerable.Repeat(1, start.SpellSlots).ToArray(),
            SpellExperience = new int[start.SpellSlots],
        };

        for (var index = 0; index < start.Items.Count && index < character.Inventory.Length; index++)
        {
            character.Inventory[index] = (start.Items[index].ItemId, Math.Max(1, start.Items[index].Quantity), start.Items[index].Properties);
        }

        var spells = (classe["Spells"] as JArray ?? []).ToList();
        for (var index = 0; index < spells.Count && index < character.Spells.Length; index++)
        {
            character.Spells[index] = Guid.TryParse(spells[index].Value<string>("Id") ?? spells[index].ToString(), out var spellId) ? spellId : Guid.Empty;
            character.SpellRanks[index] = Math.Clamp(spells[index].Value<int?>("Rank") ?? 1, 1, 5);
        }

        return character;
    }

    private void OnDeleteCharacter(Session session, DeleteCharacterPacket packet)
    {
        if (session.Account is not { } account)
        {
            return;
        }

        if (account.Characters.RemoveAll(character => character.Id == packet.CharacterId) == 0)
        {
            Refuse(session, "Suppression", "Ce personnage n'existe pas.");
            return;
        }

        // The list without it, even empty: the selection screen tells of the deletion.
        SendCharacters(session, evenEmpty: true);
    }

    private void OnSelectCharacter(Session session, SelectCharacterPacket packet)
    {
        if (session.Account?.Characters.FirstOrDefault(character => character.Id == packet.CharacterId) is not { } character)
        {
            Refuse(session, "Connexion", "Ce personnage n'existe pas.");
            return;
        }

        EnterGame(session, character);
    }
}

/// <summary>
/// Where and with what a new character starts.
/// </summary>
public sealed class StartData
{
    public Guid MapId { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public long Zeni { get; set; }

    public int StatPoints { get; set; }

    public int InventorySlots { get; set; } = 35;

    public int SpellSlots { get; set; } = 35;

    public List<StartItem> Items { get; set; } = [];
}

public sealed class StartItem
{
    public Guid ItemId { get; set; }

    public int Quantity { get; set; } = 1;

    public ItemProperties? Properties { get; set; }
}

using System.Security.Cryptography;
using System.Text;

using Intersect.Config;
using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Items;

namespace Intersect.Server;

/// <summary>
/// An account, kept in memory while the stand-in runs.
/// </summary>
public sealed class Account
{
    public const int MaxCharacters = 3;

    public string Name { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public List<Character> Characters { get; } = [];

    public static string Hash(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty)));
}

/// <summary>
/// A player's character: what the stand-in remembers of it between requests.
/// </summary>
public sealed class Character
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public Guid ClassId { get; set; }

    public string ClassName { get; set; } = string.Empty;

    public string Sprite { get; set; } = string.Empty;

    public string Face { get; set; } = string.Empty;

    public Gender Gender { get; set; }

    public int Level { get; set; } = 1;

    public long Experience { get; set; }

    public int StatPoints { get; set; }

    public int[] SpentPoints { get; set; } = [];

    public int[] Stats { get; set; } = [];

    public long[] Vitals { get; set; } = [];

    public long[] MaxVitals { get; set; } = [];

    public Guid MapId { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public Direction Direction { get; set; } = Direction.Down;

    public FlightMode FlightMode { get; set; }

    public long Zeni { get; set; }

    /// <summary>
    /// Each inventory slot: the item, how many and its rolls (empty item for a free slot).
    /// </summary>
    public (Guid ItemId, int Quantity, ItemProperties? Properties)[] Inventory { get; set; } = [];

    /// <summary>
    /// The inventory slot worn in each equipment slot, -1 for none.
    /// </summary>
    public int[] Equipment { get; set; } = [];

    public Guid[] Spells { get; set; } = [];

    /// <summary>
    /// Each spell slot's mastery rank (1 to 5) and the experience gathered toward the next.
    /// </summary>
    public int[] SpellRanks { get; set; } = [];

    public int[] SpellExperience { get; set; } = [];

    /// <summary>
    /// The item or spell of each hotbar slot, empty for none.
    /// </summary>
    public Guid[] Hotbar { get; set; } = new Guid[Math.Max(0, Options.Instance.Player.HotbarSlotCount)];

    public Dictionary<Guid, (bool Completed, Guid TaskId, int Progress)> Quests { get; } = [];

    public List<string> Friends { get; } = [];

    public Guid TitleId { get; set; }

    public Guid OrnamentId { get; set; }
}

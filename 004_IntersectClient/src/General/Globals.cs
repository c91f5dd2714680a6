using Intersect.Client.Framework.Database;
using Intersect.Client.Framework.File_Management;
using Intersect.Client.Framework.Input;
using Intersect.Framework.Core.GameObjects.Achievements;
using Intersect.Framework.Core.GameObjects.Crafting;
using Intersect.Framework.Core.GameObjects.DailyRewards;
using Intersect.GameObjects.AuctionHouse;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.General;

/// <summary>
/// The client's shared state: the services the frame runs on, and what the server last said about
/// the player's own affairs (set by the packet handler, read by the windows and the world).
/// The entities and maps are in Globals.World.cs.
/// </summary>
public static partial class Globals
{
    public static GameContentManager ContentManager { get; set; }

    public static GameInput InputManager { get; set; }

    public static GameDatabase Database { get; set; }

    public static readonly Random Random = new();

    public static GameStates GameState { get; set; } = GameStates.Menu;

    /// <summary>False once the game is asked to close: the loop exits on its next frame.</summary>
    public static bool IsRunning { get; set; } = true;

    /// <summary>A request that the menu must not repeat is on its way to the server.</summary>
    public static bool WaitingOnServer { get; set; }

    /// <summary>A character was chosen and the game is loading.</summary>
    public static bool JoiningGame { get; set; }

    public static bool CanCloseInventory { get; set; } = true;

    // Les dialogues ouverts par les événements, le plus ancien en tête.
    public static List<EventDialog> EventDialogs { get; } = [];

    // Les événements qui retiennent le joueur : l'événement, et sa carte.
    public static Dictionary<Guid, Guid> EventHolds { get; } = [];

    // Récompenses quotidiennes.
    public static DailyRewardEntry[] DailyRewards { get; set; } = [];

    public static int DailyRewardDay { get; set; }

    public static bool DailyRewardCanClaim { get; set; }

    public static long DailyRewardTotal { get; set; }

    // Casino.
    public static Guid CasinoCurrencyItemId { get; set; }

    public static int CasinoMinBet { get; set; }

    public static int CasinoMaxBet { get; set; }

    // Avis de recherche et ruban rouge : le moment de réception date ce qu'ils disent.
    public static WantedContractEntryPacket[] WantedContracts { get; set; } = [];

    public static long WantedContractsAt { get; set; }

    public static RibbonContractEntryPacket? RibbonContract { get; set; }

    public static long RibbonContractAt { get; set; }

    // Points de passage.
    public static Guid[] WaypointIds { get; set; } = [];

    public static string[] WaypointNames { get; set; } = [];

    public static Guid[] WaypointCostItemIds { get; set; } = [];

    public static int[] WaypointCostAmounts { get; set; } = [];

    public static bool WaypointWindowOpen { get; set; }

    // Hôtel des ventes.
    public static AuctionListingData[] AuctionHouseListings { get; set; } = [];

    public static Guid AuctionHouseCurrencyItemId { get; set; }

    // Succès.
    public static AchievementProgress[] Achievements { get; set; } = [];

    public static int AchievementPointsEarned { get; set; }

    public static int AchievementPointsTotal { get; set; }

    // Quêtes : les cibles (quête, carte, tuile X, tuile Y) et le fil de l'histoire.
    public static List<(Guid Quest, Guid Map, int X, int Y)> QuestTargets { get; set; } = [];

    public static Guid StoryQuestId { get; set; }

    public static string StoryGiver { get; set; } = string.Empty;

    public static string StoryPlace { get; set; } = string.Empty;

    // Collections du joueur.
    public static bool[] DragonBalls { get; set; } = [];

    public static Guid[] OwnedEmotes { get; set; } = [];

    public static Guid[] OwnedFamiliars { get; set; } = [];

    public static Guid SummonedFamiliarId { get; set; }

    public static HashSet<Guid> VisitedMaps { get; set; } = [];

    public static CraftingTableDescriptor? ActiveCraftingTable { get; set; }
}

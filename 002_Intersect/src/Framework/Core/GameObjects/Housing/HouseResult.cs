namespace Intersect.Framework.Core.GameObjects.Housing;

public enum HouseResult : byte
{
    /// <summary>
    /// The house is the player's now.
    /// </summary>
    Bought = 0,

    /// <summary>
    /// The wallet is shorter than the price.
    /// </summary>
    NotEnoughZeni = 1,

    /// <summary>
    /// Another player has already claimed this spot.
    /// </summary>
    TerrainTaken = 2,

    /// <summary>
    /// The player already owns a house: one per character.
    /// </summary>
    AlreadyOwner = 3,

    /// <summary>
    /// Too far from the stone to claim.
    /// </summary>
    TooFar = 4,

    /// <summary>
    /// The map cannot hold the house.
    /// </summary>
    DoesNotFit = 5,

    /// <summary>
    /// The spot does not exist or cannot be claimed.
    /// </summary>
    InvalidTerrain = 6,

    /// <summary>
    /// The house is shut: nobody may go in.
    /// </summary>
    Locked = 7,

    /// <summary>
    /// Only the friends list and the guild may go in.
    /// </summary>
    FriendsOnly = 8,

    /// <summary>
    /// The knock was heard: the owner was called, nobody has opened yet.
    /// </summary>
    Knocked = 9,

    /// <summary>
    /// The owner is away: nobody answers.
    /// </summary>
    OwnerAway = 10,

    /// <summary>
    /// No answer came in time.
    /// </summary>
    NobodyAnswers = 11,

    /// <summary>
    /// The owner opened the door; the visitor is inside.
    /// </summary>
    DoorOpened = 12,

    /// <summary>
    /// The owner turned the visitor away.
    /// </summary>
    ShownOut = 13,

    /// <summary>
    /// The access setting was saved.
    /// </summary>
    AccessSaved = 14,

    /// <summary>
    /// The piece was refused.
    /// </summary>
    FurnitureRefused = 15,

    /// <summary>
    /// No more pieces allowed.
    /// </summary>
    FurnitureLimit = 16,

    InventoryFull = 17,

    /// <summary>
    /// A chest still holds something and has to be emptied first.
    /// </summary>
    ChestNotEmpty = 18,

    /// <summary>
    /// Someone else's floor: only the owner lays what is their own.
    /// </summary>
    NotYourHouse = 19,

    /// <summary>
    /// Decorating is not allowed here.
    /// </summary>
    CannotDecorate = 20,

    /// <summary>
    /// The player slept.
    /// </summary>
    Slept = 21,

    /// <summary>
    /// Every loose piece has a place, chests first.
    /// </summary>
    StoredAll = 22,

    /// <summary>
    /// A piece has changed hands for good; the money follows.
    /// </summary>
    Sold = 23,

    /// <summary>
    /// Room is needed before selling.
    /// </summary>
    SellNeedsSpace = 24,

    /// <summary>
    /// The house was upgraded, the pieces kept their places where they fit.
    /// </summary>
    Upgraded = 25,

    /// <summary>
    /// One or more pieces could not fit the new floor.
    /// </summary>
    UpgradeNeedsSpace = 26,

    /// <summary>
    /// A chest blocks the upgrade.
    /// </summary>
    UpgradeChestBlocked = 27,

    /// <summary>
    /// The house cannot be upgraded.
    /// </summary>
    CannotUpgrade = 28,

    /// <summary>
    /// The piece was folded away.
    /// </summary>
    Folded = 29,

    /// <summary>
    /// The folded piece does not fit.
    /// </summary>
    FoldedDoesNotFit = 30,

    AlreadyOwned = 31,

    AreaTaken = 32,

    CannotPlace = 33,

    KnockSent = 34,

    NobodyHome = 35,

    NotDecoratable = 36,

    NotPlotted = 37,

    PackedAll = 38,
}

using Intersect.Enums;
using Intersect.Framework.Core.GameObjects.Housing;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

using Newtonsoft.Json.Linq;

namespace Intersect.Server;

/// <summary>
/// A house standing on a plot, with its furniture.
/// </summary>
public sealed class House
{
    public HouseStateInfo State { get; set; } = new();

    public List<HouseFurnitureInfo> Furniture { get; set; } = [];
}

/// <summary>
/// Houses: buying a plot, the door, the interior and its furniture, selling and upgrading.
/// </summary>
public sealed partial class GameServer
{
    private List<House>? _houses;

    private List<House> Houses => _houses ??= Data.Raw("Houses")?.ToObject<List<House>>() ?? [];

    private House? HouseOf(Session session) => Houses.FirstOrDefault(house => house.State.OwnerId == session.Character!.Id);

    private JObject? Capsule(Guid id) => Data.Find(Kinds.Capsule, id);

    /// <summary>
    /// A plot of a map as its tiles lay it out: its name, its price and the area it covers.
    /// </summary>
    private (string Name, long Price, int X, int Y, int Width, int Height) Plot(Guid mapId, Guid terrainId)
    {
        var tiles = MapOf(mapId)?.Attributes.Where(tile => tile.Value<string>("TerrainId") is { } id && Guid.TryParse(id, out var found) && found == terrainId).ToList() ?? [];
        if (tiles.Count == 0)
        {
            return (string.Empty, 0, 0, 0, 5, 5);
        }

        var (x, y) = (tiles.Min(tile => tile.Value<int>("X")), tiles.Min(tile => tile.Value<int>("Y")));
        return (tiles[0].Value<string>("Name") ?? string.Empty, tiles[0].Value<long?>("Price") ?? 0, x, y,
            tiles.Max(tile => tile.Value<int>("X")) - x + 1, tiles.Max(tile => tile.Value<int>("Y")) - y + 1);
    }

    /// <summary>
    /// The house each player last stepped into, which the way out leads back to.
    /// </summary>
    private readonly Dictionary<Guid, House> _visits = [];

    /// <summary>
    /// Out of the house: back in front of its door, the interior closed.
    /// </summary>
    private void LeaveHouse(Session session)
    {
        if (!_visits.Remove(session.Character!.Id, out var house))
        {
            return;
        }

        var plot = Plot(house.State.MapId, house.State.TerrainId);
        var capsule = Capsule(house.State.CapsuleId);
        Send(session, new HouseInteriorPacket());
        Warp(
            session, house.State.MapId, plot.X + house.State.OffsetX + (capsule?.Value<int?>("DoorX") ?? 0),
            plot.Y + house.State.OffsetY + (capsule?.Value<int?>("Height") ?? 0)
        );
    }

    private void RegisterHouseHandlers()
    {
        Command("maisons", "renvoie l'état des maisons", (session, _) => SendHouseStates(session));
        Command("sortir", "sortir de la maison (la case sous sa pièce)", (session, _) => LeaveHouse(session));
        Command("toc", "quelqu'un frappe à votre porte", (session, _) =>
        {
            var visitor = People.FirstOrDefault(person => person.Id != session.Character!.Id && person.Online);
            Send(session, new HouseKnockPacket { VisitorId = visitor?.Id ?? Guid.Empty, VisitorName = visitor?.Name ?? "?" });
        });
        On<HouseBuyPacket>(OnHouseBuy);
        On<HouseDoorPacket>(OnHouseDoor);
        On<HouseSetAccessPacket>(OnHouseSetAccess);
        On<HouseShowOutPacket>((session, _) => HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.ShownOut));
        On<HouseKnockAnswerPacket>((session, packet) =>
            HouseResult(
                SessionOf(packet.VisitorId) ?? session,
                packet.Open ? Framework.Core.GameObjects.Housing.HouseResult.DoorOpened : Framework.Core.GameObjects.Housing.HouseResult.NobodyHome,
                session.Character!.Name
            ));
        On<HouseFurniturePlacePacket>(OnFurniturePlace);
        On<HouseFurnitureStorePacket>(OnFurnitureStore);
        On<HouseFurnitureUsePacket>((session, _) => HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.Slept));
        On<HouseSellPacket>(OnHouseSell);
        On<HouseUpgradePacket>(OnHouseUpgrade);
    }

    private void HouseResult(Session session, HouseResult result, string name = "", long amount = 0) =>
        Send(session, new HouseResultPacket { Result = result, Name = name, Amount = amount });

    public void SendHouseStates(Session session)
    {
        foreach (var house in Houses)
        {
            house.State.MayEnter = house.State.OwnerId == session.Character!.Id || house.State.Access == HouseAccess.Open;
        }

        Send(session, new HouseStatesPacket { States = Houses.Select(house => house.State).ToArray() });
    }

    private void SendHouseStatesToAll()
    {
        foreach (var player in Players)
        {
            SendHouseStates(player);
        }
    }

    private HouseInteriorPacket Interior(Session session, House house)
    {
        var capsule = Capsule(house.State.CapsuleId);
        var plot = Plot(house.State.MapId, house.State.TerrainId);
        return new HouseInteriorPacket
        {
            HouseId = house.State.HouseId,
            MapId = Guid.TryParse(capsule?.Value<string>("InteriorMapId"), out var room) ? room : house.State.MapId,
            CapsuleId = house.State.CapsuleId,
            OwnerId = house.State.OwnerId,
            OwnerName = house.State.OwnerName,
            Access = house.State.Access,
            IsOwner = house.State.OwnerId == session.Character!.Id,
            Furniture = house.Furniture.ToArray(),
            Visitors = [],
            TerrainName = plot.Name,
            ResalePrice = (capsule?.Value<long?>("Price") ?? 0) / 2,
            CanUpgrade = Data.Of(Kinds.Capsule).Any(other => (other.Value<long?>("Price") ?? 0) > (capsule?.Value<long?>("Price") ?? 0)),
            TerrainWidth = plot.Width,
            TerrainHeight = plot.Height,
            OffsetX = house.State.OffsetX,
            OffsetY = house.State.OffsetY,
        };
    }

    /// <summary>
    /// A free plot becomes the player's house for the price of the plot and of its capsule (the
    /// cheapest when none is chosen).
    /// </summary>
    private void OnHouseBuy(Session session, HouseBuyPacket packet)
    {
        var character = session.Character!;
        var capsule = packet.CapsuleId != Guid.Empty
            ? Capsule(packet.CapsuleId)
            : Data.Of(Kinds.Capsule).OrderBy(other => other.Value<long?>("Price") ?? 0).FirstOrDefault();
        if (HouseOf(session) != null)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.AlreadyOwned);
            return;
        }

        if (Houses.Any(house => house.State.MapId == packet.MapId && house.State.TerrainId == packet.TerrainId))
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.AreaTaken);
            return;
        }

        if (capsule == null)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.NotPlotted);
            return;
        }

        var price = Math.Max(0, Plot(packet.MapId, packet.TerrainId).Price) + (capsule.Value<long?>("Price") ?? 0);
        if (character.Zeni < price)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.NotEnoughZeni, capsule.Value<string>("Name") ?? string.Empty, price);
            return;
        }

        Spend(session, price);
        Houses.Add(
            new House
            {
                State = new HouseStateInfo
                {
                    HouseId = Guid.NewGuid(), MapId = packet.MapId, TerrainId = packet.TerrainId, CapsuleId = GameData.IdOf(capsule), OwnerId = character.Id,
                    OwnerName = character.Name, Access = HouseAccess.Friends, MayEnter = true, OffsetX = Math.Max(0, packet.OffsetX),
                    OffsetY = Math.Max(0, packet.OffsetY),
                },
            }
        );
        HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.Bought, capsule.Value<string>("Name") ?? string.Empty, price);
        SendHouseStatesToAll();
    }

    /// <summary>
    /// The door lets in its owner, and the others as its access allows; inside is the capsule's
    /// interior map.
    /// </summary>
    private void OnHouseDoor(Session session, HouseDoorPacket packet)
    {
        if (Houses.FirstOrDefault(house => house.State.MapId == packet.MapId && house.State.TerrainId == packet.TerrainId) is not { } house)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.NotPlotted);
            return;
        }

        var owner = house.State.OwnerId == session.Character!.Id;
        if (!owner && (house.State.Access == HouseAccess.Locked || house.State.Access == HouseAccess.Friends &&
                !session.Character.Friends.Contains(house.State.OwnerName, StringComparer.OrdinalIgnoreCase)))
        {
            // Who may not step in knocks: the owner hears it when in the game.
            if (SessionOf(house.State.OwnerId) is not { } host)
            {
                HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.OwnerAway, house.State.OwnerName);
                return;
            }

            Send(host, new HouseKnockPacket { VisitorId = session.Character.Id, VisitorName = session.Character.Name });
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.KnockSent, house.State.OwnerName);
            return;
        }

        Send(session, Interior(session, house));
        _visits[session.Character.Id] = house;
        if (Capsule(house.State.CapsuleId) is { } capsule && Guid.TryParse(capsule.Value<string>("InteriorMapId"), out var interior) && MapOf(interior) != null)
        {
            Warp(session, interior, capsule.Value<int>("InteriorX"), capsule.Value<int>("InteriorY"));
        }
    }

    private void OnHouseSetAccess(Session session, HouseSetAccessPacket packet)
    {
        if (HouseOf(session) is not { } house)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.NotYourHouse);
            return;
        }

        house.State.Access = packet.Access;
        HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.AccessSaved);
        Send(session, Interior(session, house));
        SendHouseStatesToAll();
    }

    /// <summary>
    /// A new piece comes out of the inventory; one already placed moves.
    /// </summary>
    private void OnFurniturePlace(Session session, HouseFurniturePlacePacket packet)
    {
        if (HouseOf(session) is not { } house)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.NotDecoratable);
            return;
        }

        if (packet.FurnitureId != Guid.Empty)
        {
            if (house.Furniture.FirstOrDefault(piece => piece.Id == packet.FurnitureId) is { } piece)
            {
                (piece.X, piece.Y, piece.Variant, piece.Mirror) = (packet.X, packet.Y, packet.Variant, packet.Mirror);
            }
        }
        else
        {
            var limit = Capsule(house.State.CapsuleId)?.Value<int?>("MaxFurniture") ?? 40;
            if (house.Furniture.Count >= limit)
            {
                HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.FurnitureLimit);
                return;
            }

            var slot = Array.FindIndex(session.Character!.Inventory, slot => slot.ItemId == packet.ItemId && slot.Quantity > 0);
            if (!TakeItem(session, slot, 1))
            {
                HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.CannotPlace);
                return;
            }

            house.Furniture.Add(
                new HouseFurnitureInfo { Id = Guid.NewGuid(), ItemId = packet.ItemId, X = packet.X, Y = packet.Y, Variant = packet.Variant, Mirror = packet.Mirror }
            );
        }

        Send(session, Interior(session, house));
    }

    /// <summary>
    /// A piece, or all of them for an empty id, goes back to the inventory.
    /// </summary>
    private void OnFurnitureStore(Session session, HouseFurnitureStorePacket packet)
    {
        if (HouseOf(session) is not { } house)
        {
            return;
        }

        foreach (var piece in house.Furniture.Where(piece => packet.FurnitureId == Guid.Empty || piece.Id == packet.FurnitureId).ToList())
        {
            if (!GiveItem(session, piece.ItemId, 1))
            {
                HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.InventoryFull);
                break;
            }

            house.Furniture.Remove(piece);
        }

        if (packet.FurnitureId == Guid.Empty)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.PackedAll);
        }

        Send(session, Interior(session, house));
    }

    private void OnHouseSell(Session session, HouseSellPacket packet)
    {
        if (HouseOf(session) is not { } house)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.NotYourHouse);
            return;
        }

        var refund = (Capsule(house.State.CapsuleId)?.Value<long?>("Price") ?? 0) / 2;
        foreach (var piece in house.Furniture)
        {
            GiveItem(session, piece.ItemId, 1);
        }

        Houses.Remove(house);
        Earn(session, refund);
        HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.Sold, string.Empty, refund);
        if (_visits.TryGetValue(session.Character!.Id, out var inside) && inside == house)
        {
            LeaveHouse(session);
        }

        SendHouseStatesToAll();
    }

    private void OnHouseUpgrade(Session session, HouseUpgradePacket packet)
    {
        if (HouseOf(session) is not { } house || Capsule(packet.CapsuleId) is not { } capsule)
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.CannotUpgrade);
            return;
        }

        var difference = (capsule.Value<long?>("Price") ?? 0) - (Capsule(house.State.CapsuleId)?.Value<long?>("Price") ?? 0);
        if (difference <= 0 || !Spend(session, difference))
        {
            HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.CannotUpgrade);
            return;
        }

        house.State.CapsuleId = packet.CapsuleId;
        (house.State.OffsetX, house.State.OffsetY) = (Math.Max(0, packet.OffsetX), Math.Max(0, packet.OffsetY));
        HouseResult(session, Framework.Core.GameObjects.Housing.HouseResult.Upgraded, capsule.Value<string>("Name") ?? string.Empty);
        Send(session, Interior(session, house));
        SendHouseStatesToAll();
    }
}

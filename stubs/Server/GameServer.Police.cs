using Intersect.Config;
using Intersect.Enums;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

namespace Intersect.Server;

public sealed class RadarData
{
    public int Radars { get; set; } = 3;

    public List<TrackingRadarEntryPacket> Entries { get; set; } = [];
}

public sealed class HellData
{
    public long SentenceMs { get; set; } = 600000;

    public long Bail { get; set; } = 500;

    public DetentionPlace Place { get; set; }
}

/// <summary>
/// The law's windows: the wanted board and its cash desk, the tracking radar, the Red Ribbon desk
/// with its black market, detention, karma and the police pursuit.
/// </summary>
public sealed partial class GameServer
{
    private WantedBoardPacket? _board;

    private HellData? _hell;

    private RadarData? _radar;

    private RubanRougePacket? _ruban;

    private readonly List<WantedTurnInEntryPacket> _turnIn = [];

    private WantedBoardPacket Board => _board ??= Data.Section<WantedBoardPacket>("WantedBoard");

    private RadarData Radar => _radar ??= Data.Section<RadarData>("TrackingRadar");

    private RubanRougePacket Ruban => _ruban ??= Data.Section<RubanRougePacket>("RubanRouge");

    private HellData Hell => _hell ??= Data.Section<HellData>("Hell");

    private void RegisterPoliceHandlers()
    {
        Command("avis", "ouvre le panneau des avis de recherche", (session, _) => Send(session, Board));
        On<WantedContractPacket>(OnWantedContract);
        Command("primes", "ouvre le guichet des primes", (session, _) => SendTurnIn(session));
        On<WantedTurnInClaimPacket>(OnWantedTurnInClaim);

        Command("radar", "ouvre le radar de pistage", (session, _) => Send(session, new TrackingRadarPacket { Entries = Radar.Entries.ToArray(), Radars = Radar.Radars }));
        On<TrackingRadarLocatePacket>(OnTrackingRadarLocate);

        Command("ruban", "ouvre le bureau du Ruban Rouge", (session, _) => SendRuban(session));
        On<RibbonContractPacket>(OnRibbonContract);
        On<BlackMarketBuyPacket>(OnBlackMarketBuy);

        Command("enfer", "envoie en détention (caution à payer)", (session, _) =>
        {
            Send(session, new HellStatusPacket { SentenceMs = Hell.SentenceMs, Bail = Hell.Bail, Place = Hell.Place });
            Send(session, new HellBailOfferPacket { Bail = Hell.Bail, Place = Hell.Place });
        });
        On<PayHellBailPacket>(OnPayHellBail);

        Command("karma", "/karma N : fixe le karma (négatif : suspect, puis criminel)", (session, argument) =>
        {
            var karma = int.TryParse(argument, out var value) ? value : 0;
            Send(session, new KarmaPacket { Karma = karma });
            Send(session, new KarmaStatusPacket { PlayerId = session.Character!.Id, Tier = (int)Options.Instance.Karma.TierOf(karma) });
        });

        Command("recherche", "/recherche N : la police vous poursuit (chaleur de 0 à 100)", (session, argument) =>
        {
            var chaleur = float.TryParse(argument, out var value) ? Math.Clamp(value, 0, 100) : 50f;
            Send(
                session,
                new RecherchePacket
                {
                    Chaleur = chaleur,
                    Cran = (byte)(Options.Instance.Recherche.Crans ?? []).Count(cran => chaleur >= cran),
                    Etat = chaleur > 0 ? RechercheEtat.Poursuite : RechercheEtat.Indifferent,
                    Temoins = (int)(chaleur / 20),
                    Montant = (long)(chaleur * 10),
                }
            );
        });
    }

    /// <summary>
    /// Taking or dropping a contract marks it on the board and in the player's contracts.
    /// </summary>
    private void OnWantedContract(Session session, WantedContractPacket packet)
    {
        var taken = Board.Criminals.Count(criminal => criminal.Taken) + Board.Bounties.Count(bounty => bounty.Taken);
        if (packet.Take && taken >= Board.MaxContracts && Board.MaxContracts > 0)
        {
            Tell(session, "Vous avez déjà autant de contrats que possible.", ChatMessageType.StatusChannels);
            return;
        }

        if (packet.Kind == WantedContractKind.Criminal && Board.Criminals.FirstOrDefault(criminal => criminal.Id == packet.TargetId) is { } criminal)
        {
            criminal.Taken = packet.Take;
        }
        else if (packet.Kind == WantedContractKind.Police && Board.Bounties.FirstOrDefault(bounty => bounty.NpcId == packet.TargetId) is { } bounty)
        {
            bounty.Taken = packet.Take;
        }

        Board.Contracts = Board.Criminals.Count(criminal => criminal.Taken) + Board.Bounties.Count(bounty => bounty.Taken);
        Send(session, WantedContracts());
        Send(session, Board);
    }

    private WantedContractsPacket WantedContracts() =>
        new()
        {
            Entries = Board.Criminals.Where(criminal => criminal.Taken)
                .Select(
                    criminal => new WantedContractEntryPacket
                    {
                        Kind = WantedContractKind.Criminal, TargetId = criminal.Id, Name = criminal.Name, MapId = criminal.SightingMapId,
                        Minutes = criminal.SightingMinutes, Online = criminal.Online, Zeni = criminal.Bounty, Level = criminal.Level,
                        OfflineMinutes = criminal.OfflineMinutes, Place = MapOf(criminal.SightingMapId)?.Name ?? string.Empty,
                    }
                )
                .Concat(
                    Board.Bounties.Where(bounty => bounty.Taken)
                        .Select(
                            bounty => new WantedContractEntryPacket
                            {
                                Kind = WantedContractKind.Police, TargetId = bounty.NpcId, Name = bounty.Name, MapId = bounty.MapId, Online = true,
                                Zeni = bounty.Zeni, Experience = bounty.Experience, Level = bounty.Level, Place = bounty.Place, Completed = bounty.Done,
                            }
                        )
                )
                .ToArray(),
        };

    /// <summary>
    /// The desk pays the police bounties taken, each counted as done.
    /// </summary>
    private void SendTurnIn(Session session)
    {
        foreach (var bounty in Board.Bounties.Where(bounty => bounty.Taken))
        {
            bounty.Done = true;
            if (_turnIn.All(entry => entry.NpcId != bounty.NpcId))
            {
                _turnIn.Add(
                    new WantedTurnInEntryPacket
                    {
                        NpcId = bounty.NpcId, Name = bounty.Name, Sprite = bounty.Sprite, Level = bounty.Level, MapId = bounty.MapId, Place = bounty.Place,
                        Zeni = bounty.Zeni, Experience = bounty.Experience, Reputation = 10,
                    }
                );
            }
        }

        Send(session, new WantedTurnInPacket { Entries = _turnIn.ToArray(), Reputation = Board.Reputation });
    }

    private void OnWantedTurnInClaim(Session session, WantedTurnInClaimPacket packet)
    {
        var before = Board.Reputation;
        var zeni = _turnIn.Sum(entry => entry.Zeni);
        var experience = _turnIn.Sum(entry => entry.Experience);
        Board.Reputation += _turnIn.Sum(entry => entry.Reputation);
        Board.Bounties = Board.Bounties.Where(bounty => _turnIn.All(entry => entry.NpcId != bounty.NpcId)).ToArray();
        Board.Contracts = Board.Criminals.Count(criminal => criminal.Taken) + Board.Bounties.Count(bounty => bounty.Taken);
        var paid = _turnIn.Count > 0;
        _turnIn.Clear();
        Earn(session, zeni);
        GiveExperience(session, experience);
        Send(session, new WantedTurnInResultPacket { Paid = paid, Zeni = zeni, Experience = experience, ReputationBefore = before, ReputationAfter = Board.Reputation });
        Send(session, WantedContracts());

        // The board behind the desk, recounted: the one its "Voir le tableau" opens.
        Board.Behind = true;
        Send(session, Board);
        Board.Behind = false;
    }

    private void OnTrackingRadarLocate(Session session, TrackingRadarLocatePacket packet)
    {
        var entry = Radar.Entries.FirstOrDefault(entry => entry.Id == packet.TargetId);
        TrackingRadarResult result;
        var mapName = string.Empty;
        if (Radar.Radars <= 0)
        {
            result = TrackingRadarResult.NoRadar;
        }
        else if (entry == null)
        {
            result = TrackingRadarResult.TargetNotWanted;
        }
        else
        {
            Radar.Radars--;
            result = entry.Online ? TrackingRadarResult.Found : TrackingRadarResult.TargetOffline;
            mapName = entry.Online && Maps.Count > 0 ? Maps[Random.Next(Maps.Count)].Name : string.Empty;
        }

        Send(session, new TrackingRadarResultPacket { TargetId = packet.TargetId, Result = result, MapName = mapName, Radars = Radar.Radars });
    }

    private void SendRuban(Session session)
    {
        Ruban.Zeni = session.Character!.Zeni;
        Ruban.Held = Ruban.Contracts.Count(contract => contract.Taken);
        Send(session, Ruban);
    }

    private void OnRibbonContract(Session session, RibbonContractPacket packet)
    {
        if (Ruban.Contracts.FirstOrDefault(contract => contract.Key == packet.Key) is not { } contract)
        {
            return;
        }

        if (packet.Take && (Ruban.Contracts.Count(other => other.Taken) >= Ruban.MaxHeld || Ruban.TakenToday >= Ruban.PerDay))
        {
            Tell(session, "Le Ruban Rouge ne vous confie pas d'autre contrat pour l'instant.", ChatMessageType.StatusChannels);
            return;
        }

        contract.Taken = packet.Take;
        Ruban.TakenToday += packet.Take ? 1 : 0;
        var held = Ruban.Contracts.FirstOrDefault(other => other.Taken);
        Send(session, new RibbonContractHeldPacket { Has = held != null, Entry = held });
        SendRuban(session);
    }

    /// <summary>
    /// An article of the black market costs its price and is carried one more time.
    /// </summary>
    private void OnBlackMarketBuy(Session session, BlackMarketBuyPacket packet)
    {
        if (Ruban.Articles.FirstOrDefault(article => article.Article == packet.Article) is not { } article || !Spend(session, article.Price))
        {
            return;
        }

        article.Carried++;
        if (article.ItemId != Guid.Empty)
        {
            GiveItem(session, article.ItemId, 1);
        }

        SendRuban(session);
    }

    private void OnPayHellBail(Session session, PayHellBailPacket packet)
    {
        if (Spend(session, Hell.Bail))
        {
            Send(session, new HellStatusPacket { SentenceMs = 0, Bail = 0, Place = Hell.Place });
        }
    }
}

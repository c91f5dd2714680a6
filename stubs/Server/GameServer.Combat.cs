using Intersect.Config;
using Intersect.Enums;
using Intersect.GameObjects;
using Intersect.Network.Packets.Client;
using Intersect.Network.Packets.Server;

namespace Intersect.Server;

/// <summary>
/// The fighting moves: each request is shown to the map as the server's packet of it, and the
/// packets the server sends on its own in a fight (impacts, guards, clashes, exchanges, flight, NPC
/// warnings, loot) come by a command.
/// </summary>
public sealed partial class GameServer
{
    /// <summary>
    /// How long a guard raised by /garde holds before it is let down.
    /// </summary>
    private const int GuardHeldMs = 3000;

    private readonly Dictionary<Guid, Guid> _guards = [];

    /// <summary>The points left to each breakable struck, by map and index; none for one never struck.</summary>
    private readonly Dictionary<(Guid Map, int Index), int> _decorPoints = [];

    private void RegisterCombatHandlers()
    {
        On<VanishRequestPacket>(OnVanishRequest);
        On<DashRequestPacket>(OnDashRequest);
        On<SprintPacket>((session, packet) =>
            SendToMap(session.Character!.MapId, new EntitySprintPacket(session.Character.Id, EntityType.Player, session.Character.MapId, packet.Sprinting)));
        On<ChargeKiPacket>((session, packet) =>
            SendToMap(session.Character!.MapId, new EntityChargePacket(session.Character.Id, EntityType.Player, session.Character.MapId, packet.Charging)));
        On<BeamRequestPacket>(OnBeamRequest);
        On<ChatPhrasePacket>((session, packet) =>
            SendToMap(session.Character!.MapId, new ChatMessagePacket(string.IsNullOrEmpty(packet.PhraseNom) ? packet.PhraseId : packet.PhraseNom, ChatMessageType.Local, session.Character.Name)));
        On<OfferTradeZeniPacket>((session, packet) =>
            Send(session, new TradeStatusPacket(Math.Clamp(packet.Amount, 0, session.Character!.Zeni), 0, false, false, Random.Next(1, int.MaxValue))));

        Command("impact", "un PNJ proche vous frappe", (session, _) =>
        {
            var attacker = NearestNpc(session);
            SendToMap(session.Character!.MapId, new CombatImpactPacket(attacker, session.Character.Id, 1, 1, Random.Next(4) == 0));
            SendToMap(session.Character.MapId, new ActionMsgPacket(session.Character.Id, attacker, "-1"));
        });
        Command("garde", "un coup vient mourir sur votre garde (/garde fin : baisser la garde)", (session, argument) =>
        {
            var character = session.Character!;
            if (argument == "fin")
            {
                ReleaseGuard(session);
                return;
            }

            var guard = _guards[character.Id] = Guid.NewGuid();
            Send(session, new GuardPacket(character.Id, true, 60, GuardEvent.Blocked, NearestNpc(session), 500));
            Later(TimeSpan.FromMilliseconds(GuardHeldMs), () =>
            {
                if (session.Character == character && _guards.GetValueOrDefault(character.Id) == guard)
                {
                    ReleaseGuard(session);
                }
            });
        });
        Command("clash", "deux boules de ki se heurtent devant vous", (session, _) =>
        {
            var character = session.Character!;
            Send(
                session,
                new KiClashPacket(character.MapId, character.X, character.Y - 2, Guid.NewGuid(), 0, Guid.NewGuid(), 0, new[] { KiClashOutcome.Tie, KiClashOutcome.FirstStronger, KiClashOutcome.SecondStronger }[Random.Next(3)], 1.5f)
            );
        });
        Command("echange", "/echange EVENEMENT : un échange de coups (Protection, Clash, DebutDuClash...)", (session, argument) =>
        {
            if (!Enum.TryParse<EchangeEvent>(argument, true, out var evenement))
            {
                Tell(session, "Événements : " + string.Join(", ", Enum.GetNames<EchangeEvent>()), ChatMessageType.StatusChannels);
                return;
            }

            Send(session, new EchangePacket(evenement, session.Character!.Id, NearestNpc(session), 1500, 1, 0));
        });
        Command("charge", "vous chargez votre ki (/charge fin : vous arrêtez)", (session, argument) =>
            SendToMap(session.Character!.MapId, new EntityChargePacket(session.Character.Id, EntityType.Player, session.Character.MapId, argument != "fin")));
        Command("transformation", "/transformation FORME : vous prenez votre forme FORME, votre planche suivie de _FORME (kaioken...) ; /transformation fin : vous la quittez", (session, argument) =>
        {
            // The form lasts until it is left; the stand-in counts an hour.
            var character = session.Character!;
            StatusPacket[] statuses = argument is "" or "fin"
                ? []
                : [new StatusPacket { Type = SpellEffect.Transform, TransformSprite = $"{Path.GetFileNameWithoutExtension(character.Sprite)}_{argument}.png", TotalDuration = 3_600_000, TimeRemaining = 3_600_000 }];
            SendToMap(character.MapId, new EntityStatusesPacket(character.Id, statuses));
        });
        Command("vol", "vous envolez sur votre ki (/vol fin : atterrir)", (session, argument) =>
        {
            var character = session.Character!;
            var landing = argument == "fin";
            character.FlightMode = landing ? FlightMode.None : FlightMode.Ki;
            SendToMap(
                character.MapId,
                new EntityFlightPacket(character.Id, character.MapId, character.X, character.Y, character.FlightMode, landing ? FlightEvent.Land : FlightEvent.Cloud, 0)
            );
        });
        Command("alerte", "un PNJ proche prépare un coup imparable", (session, _) =>
            Send(session, new NpcNoticePacket(NearestNpc(session), session.Character!.MapId, 1500, session.Character.Id, NpcNoticeGenre.Imparable, true)));
        Command("ramasser", "/ramasser OBJET : vous ramassez un objet de ce nom", (session, argument) =>
        {
            var item = Data.Named(Kinds.Item, argument) ?? Data.Of(Kinds.Item).FirstOrDefault();
            if (item != null)
            {
                PickUp(session, GameData.IdOf(item), 1);
            }
        });
        Command("metier", "/metier N : votre métier N gagne un niveau", (session, argument) =>
        {
            var metier = int.TryParse(argument, out var value) ? value : 0;
            var professions = ProfessionsOf(session);
            if (metier < 0 || metier >= professions.Levels.Length)
            {
                Tell(session, $"Les métiers vont de 0 à {professions.Levels.Length - 1}.", ChatMessageType.StatusChannels);
                return;
            }

            professions.Levels[metier]++;
            SendToMap(session.Character!.MapId, new MetierNiveauPacket(session.Character.Id, metier, professions.Levels[metier]));
            Send(session, professions);
        });
        Command("casse", "le décor cassable devant vous prend un coup", (session, _) => StrikeDecor(session));
    }

    /// <summary>
    /// A beam: its charge begins, is dropped, or fires at the level its hold reached (BeamOptions' charge tiers),
    /// as far as that level reaches, and ends when that level's hold is over.
    /// </summary>
    private void OnBeamRequest(Session session, BeamRequestPacket packet)
    {
        var character = session.Character!;
        var beam = Options.Instance.Beam;
        var phase = packet.Cancel ? BeamPhase.None : packet.Charging ? BeamPhase.Charging : BeamPhase.Firing;
        if (packet.Charging)
        {
            session.BeamChargedAt = Environment.TickCount64;
        }

        var start = session.BeamChargedAt;
        var level = phase == BeamPhase.Firing ? beam.LevelFor(Environment.TickCount64 - start) : 0;
        EntityBeamPacket Beam(BeamPhase shown) =>
            new(character.Id, EntityType.Player, character.MapId, shown, packet.Angle, level, packet.CibleLiee, beam.RangeTiles[level]) { Courbe = packet.Courbe };
        SendToMap(character.MapId, Beam(phase));
        if (phase == BeamPhase.Firing)
        {
            // A beam charged again meanwhile is not ended by this one.
            Later(TimeSpan.FromMilliseconds(beam.HoldMs[level]), () =>
            {
                if (session.BeamChargedAt == start)
                {
                    SendToMap(character.MapId, Beam(BeamPhase.None));
                }
            });
        }
    }

    /// <summary>
    /// The breakable the player faces takes a body's strike (the server's to tell, the client striking only
    /// bodies): it loses that damage of its genre's points, is broken with none left, and stands whole
    /// again after its genre's time; the map sees each.
    /// </summary>
    private void StrikeDecor(Session session)
    {
        var character = session.Character!;
        var (x, y) = character.Direction switch
        {
            Direction.Up => (character.X, character.Y - 1),
            Direction.Down => (character.X, character.Y + 1),
            Direction.Left => (character.X - 1, character.Y),
            _ => (character.X + 1, character.Y),
        };
        var map = MapOf(character.MapId);
        var index = map?.Decor.FindIndex(decor => x >= decor.X && y >= decor.Y && x < decor.X + decor.Width && y < decor.Y + decor.Height) ?? -1;
        var casse = Options.Instance.Casse;
        var max = index < 0 ? 0 : casse.Points.ElementAtOrDefault((int)map!.Decor[index].Genre);
        if (max <= 0 || _decorPoints.GetValueOrDefault((map!.Id, index), max) == 0)
        {
            return;
        }

        var points = Math.Max(0, _decorPoints.GetValueOrDefault((map.Id, index), max) - casse.DegatsCorps);
        _decorPoints[(map.Id, index)] = points;
        var (tileWidth, tileHeight) = (Options.Instance.Map.TileWidth, Options.Instance.Map.TileHeight);
        SendToMap(map.Id, new CasseCoupPacket
        {
            MapId = map.Id, Objet = index, Coup = CasseCoup.Eclats, X = x * tileWidth + tileWidth / 2, Y = y * tileHeight + tileHeight / 2,
            Etat = points > 0 ? CasseEtat.Abime : CasseEtat.Casse, Points = points, PointsMax = max, Graine = Random.Next(),
        });
        if (points == 0)
        {
            Later(TimeSpan.FromSeconds(casse.RetourSecondes.ElementAtOrDefault((int)map.Decor[index].Genre)), () =>
            {
                _decorPoints.Remove((map.Id, index));
                SendToMap(map.Id, new CasseCoupPacket { MapId = map.Id, Objet = index, Coup = CasseCoup.Repare, Etat = CasseEtat.Intact, Points = max, PointsMax = max });
            });
        }
    }

    /// <summary>
    /// The guard is let down, whole again: the player may strike and vanish again.
    /// </summary>
    private void ReleaseGuard(Session session)
    {
        var character = session.Character!;
        if (_guards.Remove(character.Id))
        {
            Send(session, new GuardPacket(character.Id, false, 100, GuardEvent.Released, Guid.Empty, 0));
        }
    }

    /// <summary>
    /// The nearest NPC on the player's map, or the player when there is none.
    /// </summary>
    private Guid NearestNpc(Session session)
    {
        var character = session.Character!;
        return MapOf(character.MapId)?.Entities.Where(placement => placement.Type != EntityType.Player)
                   .OrderBy(placement => Math.Abs(placement.X - character.X) + Math.Abs(placement.Y - character.Y))
                   .FirstOrDefault()
                   ?.Id ??
               character.Id;
    }

    /// <summary>
    /// The dash slides the player two tiles the way it asked, shown to its map.
    /// </summary>
    private void OnDashRequest(Session session, DashRequestPacket packet)
    {
        var character = session.Character!;
        var map = MapOf(character.MapId);
        var toX = Math.Clamp(character.X + Math.Sign(packet.SensX) * 2, 0, (map?.Width ?? 32) - 1);
        var toY = Math.Clamp(character.Y + Math.Sign(packet.SensY) * 2, 0, (map?.Height ?? 26) - 1);
        (character.X, character.Y) = (toX, toY);
        SendToMap(
            character.MapId,
            new EntityDashPacket(character.Id, character.MapId, toX, toY, character.Direction, NatureDeGlissade.Dash, character.Id, 220)
        );
    }

    /// <summary>
    /// The vanish moves the player the way it asked, a tile or two, shown to its map.
    /// </summary>
    private void OnVanishRequest(Session session, VanishRequestPacket packet)
    {
        var character = session.Character!;
        var map = MapOf(character.MapId);
        var toX = Math.Clamp(character.X + packet.SensX * 2, 0, (map?.Width ?? 32) - 1);
        var toY = Math.Clamp(character.Y + packet.SensY * 2, 0, (map?.Height ?? 26) - 1);
        var vanish = new VanishPacket(
            character.Id,
            VanishEvent.Cast,
            Guid.Empty,
            (byte)character.X,
            (byte)character.Y,
            (byte)toX,
            (byte)toY,
            (byte)character.Direction,
            400,
            1500
        );
        (character.X, character.Y) = (toX, toY);
        SendToMap(character.MapId, vanish);
    }
}

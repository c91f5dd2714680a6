using Intersect.Client.Entities;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Framework.Core;
using Intersect.Network.Packets.Server;

namespace Intersect.Client.Networking;

/// <summary>
/// Le combat tel que le serveur le dit : les échanges de coups, les impacts, la garde, les mots au-dessus des
/// corps et les coups qu'un monstre annonce.
/// </summary>
public static partial class PacketHandler
{
    static partial void RegisterCombat()
    {
        // Les techniques de maître prennent leurs propres événements ; les autres sont des échanges de coups.
        On<EchangePacket>(packet =>
        {
            if (!Maitres.OnEchange(packet))
            {
                Echanges.OnEchange(packet);
            }
        });
        On<CombatImpactPacket>(packet => Differer(packet.AttackerId, () => CombatFeedback.OnImpact(packet)));
        On<GuardPacket>(packet =>
        {
            CombatFeedback.OnGuard(packet);
            Heritage.Garde.SurGarde(packet);
            Heritage.Rang.SurGarde(packet);
        });
        On<NpcNoticePacket>(packet =>
        {
            if (Globals.Me is { } me && packet.Cible == me.Id)
            {
                CoupsDifferes.ViseMoi(packet.Id);
            }

            Telegraphe.Recevoir(packet);
        });
        On<ActionMsgPacket>(packet => Differer(packet.AttackerId, () => RecevoirLeMot(packet)));
        On<EntityAttackPacket>(RecevoirLeGeste);
        On<EntityDashPacket>(RecevoirLaGlissade);
    }

    /// <summary>
    /// Une glissade que le serveur fait faire : le corps se tient déjà sur sa case d'arrivée, et glisse depuis
    /// l'endroit où il était.
    /// </summary>
    private static void RecevoirLaGlissade(EntityDashPacket packet)
    {
        if (!Globals.Entities.TryGetValue(packet.Id, out var entite) || entite == null ||
            !MapInstance.TryGet(entite.MapId, out var depart) || !MapInstance.TryGet(packet.MapId, out var arrivee))
        {
            return;
        }

        var carte = Options.Instance.Map;
        var debutX = depart.X + entite.X * carte.TileWidth + entite.OffsetX - (arrivee.X + packet.X * carte.TileWidth);
        var debutY = depart.Y + entite.Y * carte.TileHeight + entite.OffsetY - (arrivee.Y + packet.Y * carte.TileHeight);
        var maintenant = Timing.Global.Milliseconds;
        var duree = Math.Max(1, packet.DureeMs);
        entite.StopMoving();
        (entite.MapId, entite.X, entite.Y) = (packet.MapId, packet.X, packet.Y);
        (entite.OffsetX, entite.OffsetY) = (debutX, debutY);
        entite.AddDash(
            new Dash
            {
                AuteurId = packet.AuteurId,
                Nature = packet.Nature,
                FormeHeritage = packet.Forme,
                ArretHeritage = packet.Arret,
                DegatsDArretHeritage = packet.DegatsDArret,
                StartOffset = (debutX, debutY),
                EndOffset = (0f, 0f),
                StartedAt = maintenant,
                EndsAt = maintenant + duree,
                FinAuServeur = (long)DeplacementLibre.TempsServeur + duree,
            }
        );
    }

    /// <summary>
    /// Un autre corps frappe : il joue son geste pour la durée dite, avec son souffle ; le joueur de ce client
    /// joue les siens lui-même, et l'écho du serveur recale (ou refuse) le coup des Arts de bataille.
    /// </summary>
    private static void RecevoirLeGeste(EntityAttackPacket packet)
    {
        if (!Globals.Entities.TryGetValue(packet.Id, out var entite) || entite == null ||
            Heritage.EchoSansRelance(entite, packet.Pas, packet.Coup, packet.AttackTimeMs) || entite == Globals.Me)
        {
            return;
        }

        entite.AttackTimer = Timing.Global.Milliseconds + Math.Max(1, packet.AttackTimeMs);
        entite.ResetSpriteFrame();
        Heritage.NoterLeGesteDeLEcho(entite, packet.Coup);
        Heritage.SouffleDUnAutre(entite, packet.Coup);
        if (Globals.Me is { } me && packet.TargetId == me.Id)
        {
            CoupsDifferes.ViseMoi(entite.Id);
        }
    }

    /// <summary>Un coup d'un autre part quand son auteur est à sa place à l'écran (<see cref="CoupsDifferes"/>).</summary>
    private static void Differer(Guid auteurId, Action faire)
    {
        Globals.Entities.TryGetValue(auteurId, out var auteur);
        if (!CoupsDifferes.Differer(auteur, faire))
        {
            faire();
        }
    }

    /// <summary>
    /// Un mot au-dessus d'un corps : un chiffre de dégâts le fait tressaillir ; les Arts de bataille écrivent
    /// leurs chiffres eux-mêmes, les autres mots montent de sa case.
    /// </summary>
    private static void RecevoirLeMot(ActionMsgPacket packet)
    {
        // Sur une ressource, « -N » est l'avancée d'un coup de récolte, que la récolte montre à sa façon.
        if (Globals.Entities.TryGetValue(packet.EntityId, out var frappee) && frappee is Resource ressource && Recolte.SurMessage(ressource, packet.Message))
        {
            return;
        }

        if (Heritage.Chiffres.EstUnDegat(packet.Message) && Heritage.Chiffres.Valeur(packet.Message, out var degat))
        {
            CombatFeedback.OnHit(packet.EntityId, degat, packet.AttackerId);
        }

        if (Heritage.Actif && Heritage.Chiffres.Prendre(packet) ||
            !Globals.Entities.TryGetValue(packet.EntityId, out var entite) || entite?.MapInstance is not { } map)
        {
            return;
        }

        var couleur = packet.Message.StartsWith('-') ? new Color(255, 240, 60, 60)
            : packet.Message.StartsWith('+') ? new Color(255, 90, 230, 90)
            : Color.White;
        map.ActionMessages.Add(new ActionMessage(map, entite.X, entite.Y, packet.Message, couleur, entite.Id));
    }
}

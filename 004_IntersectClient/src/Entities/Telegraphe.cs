using Intersect.Client.Core;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.General;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Network.Packets.Server;
using FloatRect = Intersect.Client.Framework.GenericClasses.FloatRect;

namespace Intersect.Client.Entities;

/// <summary>
/// Le serveur annonce les gros coups des monstres (<see cref="NpcNoticePacket" />) : un message au-dessus de la tête,
/// et un contour sur le sprite pendant le temps qui reste avant l'impact.
/// </summary>
///
/// <remarks>
/// Tout est décoratif : le dégât est serveur.
/// </remarks>
public static class Telegraphe
{
    /// <summary>
    /// Témoin appelé à chaque son de riposte joué : le fichier, le monstre et le volume.
    /// </summary>
    internal static Action<string, Entity, float>? TemoinDuSon;

    private static readonly Dictionary<Guid, Coup> Coups = [];

    private static readonly Color Blanc = new(255, 255, 255, 255);
    /// <summary>
    /// The first component is alpha: both colours are fully opaque.
    /// </summary>
    private static readonly Color Orange = new(255, 255, 138, 31);

    // Le clignotement du contour : `ContourAllumeMs` allumé sur chaque période de `ContourPeriodeMs`,
    // `ContourClignotements` fois, puis éteint.
    private const int ContourAllumeMs = 70;
    /// <summary>
    /// With 70 on per 130, the outline shows at 0-69, 130-199 and 260-329 ms, then stays off from
    /// 390 ms.
    /// </summary>
    private const int ContourPeriodeMs = 130;
    private const int ContourClignotements = 3;

    // La distance d'écoute du son de riposte, et la taille du mot d'alerte dans le dos du joueur.
    private const int EcouteDeLaRiposte = 12;

    // L'épaisseur maximale du contour réglable.
    private const int ContourMaxPx = 4;

    /// <summary>
    /// L'épaisseur du contour, en pixels d'origine, hors du Moteur Sans Image.
    /// </summary>
    internal const int ContourPx = 1;

    /// <summary>
    /// Reçoit l'annonce d'un gros coup d'un monstre, ou l'annulation d'un coup précédent par le serveur.
    /// </summary>
    public static void Recevoir(NpcNoticePacket packet)
    {
        if (!Globals.Entities.TryGetValue(packet.Id, out var entity) || entity == null)
        {
            // A notice for an entity this client does not know drops any stored strike so it
            // cannot outlive the entity.
            Coups.Remove(packet.Id);

            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        if (Heritage.Actif)
        {
            // This runs before the cancel check so a cancelled or already landed previous strike
            // also clears its warnings.
            LacherLeCoupDAvant(packet.Id, annule: packet.Genre == NpcNoticeGenre.Annule, maintenant);
        }

        if (packet.Genre == NpcNoticeGenre.Annule)
        {
            Coups.Remove(packet.Id);

            return;
        }

        var imparable = packet.Genre == NpcNoticeGenre.Imparable;

        // A negative duration is taken as zero, so the strike lands at once.
        Coups[packet.Id] = new(maintenant, maintenant + Math.Max(0, packet.DurationMs), imparable, packet.Cible);

        if (packet.Pas > 0)
        {
            entity.ChoisirLaPlancheDuPas(packet.Pas);
        }

        // Landed strikes are normally removed lazily when read; past 64 entries the landed ones
        // are swept so the table stays bounded.
        if (Coups.Count > 64)
        {
            foreach (var id in Coups.Where(paire => paire.Value.Impact < maintenant).Select(paire => paire.Key).ToArray())
            {
                Coups.Remove(id);
            }
        }

        // Callouts and the back warning are only for strikes aimed at the local player.
        if (Globals.Me is not { } moi || packet.Cible != moi.Id)
        {
            return;
        }

        if (imparable)
        {
            CombatFeedback.Callout(packet.Id, "!!", Orange, 16);
        }
        else if (packet.Marque)
        {
            CombatFeedback.Callout(packet.Id, "!", Blanc, 14);
        }

        if (Heritage.Actif)
        {
            AlerterHeritage(entity, imparable, maintenant);
        }

        // Le mot d'alerte au-dessus du joueur quand le monstre frappe dans son dos.
        if (imparable || packet.Pas <= 1 || !EstCombattant(entity))
        {
            if (DansLeDos(moi, entity))
            {
                // EcouteDeLaRiposte also serves as the text size here.
                CombatFeedback.Callout(moi.Id, imparable ? "!!" : "!", imparable ? Orange : Blanc, EcouteDeLaRiposte);
            }
        }
    }

    /// <summary>Reconnaît un monstre « Suivis » à son sprite.</summary>
    private static bool EstCombattant(Entity monstre)
    {
        var nom = Path.GetFileNameWithoutExtension(monstre.Sprite ?? string.Empty);
        var combattants = Options.Instance.Combat.CombattantsSprites;

        // An empty or missing list matches no monster.
        return combattants is { Length: > 0 } && combattants.Any(combattant =>
            string.Equals(combattant, nom, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Si l'entité a un coup qui n'a pas encore porté ; une entrée dont l'impact est passé est retirée.
    /// </summary>
    public static bool EnCours(Entity entity)
    {
        if (Coups.Count == 0 || !Coups.TryGetValue(entity.Id, out var coup))
        {
            return false;
        }

        if (Timing.Global.Milliseconds < coup.Impact)
        {
            return true;
        }

        // Reading a landed strike removes it, so this call also prunes the table.
        Coups.Remove(entity.Id);

        return false;
    }

    /// <summary>
    /// Dessine le contour d'un monstre qui prépare un coup contre le joueur, à l'échelle du sprite.
    /// </summary>
    /// <remarks>
    /// Appelée juste avant le sprite de l'entité. Sert aussi le liseré du Moteur Sans Image (<see cref="Heritage" />).
    /// </remarks>
    public static void DessinerContour(Entity entity, FloatRect destination, IGameTexture? texture, FloatRect source)
    {
        if (Heritage.Actif)
        {
            Heritage.Lisere.Dessiner(entity, destination, texture, source);
        }

        // The Heritage border above is drawn even when no strike is stored.
        if (texture is null || source.Width <= 0 || Coups.Count == 0 || !Coups.TryGetValue(entity.Id, out var coup))
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;
        var depuis = maintenant - coup.Debut;

        // Le mot d'alerte se lâche à l'impact.
        if (Heritage.Actif && maintenant >= coup.Impact)
        {
            // Past impact the warnings are dropped here, since no further notice may arrive for
            // this strike.
            LacherLeMot(entity.Id);
        }

        // When the Heritage outline is configured it replaces the blinking one below, whether or
        // not it drew this frame.
        if (Heritage.Actif && ContourDuCoupArmeHeritage(entity, destination, texture, source, coup, maintenant))
        {
            return;
        }

        // Clignotant, et seulement avant l'impact d'un coup qui vise le joueur.
        if (maintenant >= coup.Impact || Globals.Me == null || coup.Cible != Globals.Me.Id ||
            depuis >= ContourClignotements * ContourPeriodeMs ||
            depuis % ContourPeriodeMs >= ContourAllumeMs)
        {
            return;
        }

        if (Heritage.Actif)
        {
            TracerLeContour(entity, destination, texture, source, coup.Imparable ? Orange : Blanc, maintenant);

            return;
        }

        // Masque d'un pixel de part et d'autre de la frame.
        var silhouette = KiCharge.MaskOf(texture, source, ContourPx);

        if (silhouette is null)
        {
            return;
        }

        // One source pixel in destination units, so the mask, one pixel larger on each side, lines
        // up with the sprite.
        var marge = destination.Width / source.Width;
        var margeY = destination.Height / source.Height;

        Core.Graphics.DrawGameTexture(
            silhouette,
            new(0, 0, silhouette.Width, silhouette.Height),
            new(destination.X - marge, destination.Y - margeY, destination.Width + 2 * marge, destination.Height + 2 * margeY),
            coup.Imparable ? Orange : Blanc,
            null,
            GameBlendModes.Add,
            null,
            0f,
            false
        );
    }

    // Si l'attaquant se trouve derrière le joueur, selon la direction vers laquelle celui-ci regarde.
    private static bool DansLeDos(Entity moi, Entity attaquant)
    {
        var (nx, ny) = CorpsACorps.Vecteur(moi.DirectionFacing);
        var dx = attaquant.Origin.X - moi.Origin.X;
        var dy = attaquant.Origin.Y - moi.Origin.Y;

        // A negative dot product between the facing vector and the direction to the attacker means
        // the attacker is behind; exactly side-on does not count.
        return nx * dx + ny * dy < 0;
    }

    /// <summary>
    /// L'épaisseur du contour pour un réglage en pixels : au moins 1, au plus <see cref="ContourMaxPx" />.
    /// </summary>
    internal static int EpaisseurDuContour(int reglage)
    {
        // Zero or negative settings give 1, and e.g. 10 is capped at 4.
        return reglage <= 0 ? 1 : Math.Min(reglage, ContourMaxPx);
    }

    /// <summary>
    /// Si le contour est allumé : avant l'impact, tenu ou sur les <see cref="ContourClignotements" /> premiers cycles.
    /// </summary>
    internal static bool ContourAllume(long depuis, long duree, bool tenu)
    {
        // Nothing shows once the duration has elapsed, even when held.
        return depuis < duree &&
               (tenu || depuis < ContourClignotements * ContourPeriodeMs && depuis % ContourPeriodeMs < ContourAllumeMs);
    }

    /// <summary>
    /// Si le son de riposte doit sonner : coup tenace, non imparable, avec un fichier et un volume.
    /// </summary>
    internal static bool SonneLaRiposte(bool tenace, bool imparable, string? fichier, int volume)
    {
        return tenace && !imparable && !string.IsNullOrEmpty(fichier) && volume > 0;
    }

    /// <summary>
    /// Le volume du son, de 0 à 1, pour un réglage en pour cent.
    /// </summary>
    internal static float VolumeDuSon(int pourCent)
    {
        return Math.Clamp(pourCent, 0, 100) / 100f;
    }

    /// <summary>
    /// L'alerte du Moteur Sans Image : l'avertissement grandi et, au besoin, le son de riposte.
    /// </summary>
    internal static void AlerterHeritage(Entity monstre, bool imparable, long maintenant)
    {
        var riposte = Options.Instance.Combat.Heritage.Riposte;

        CombatFeedback.GrandirLAvertissement(monstre.Id, maintenant, riposte.AvertissementPoints);

        if (SonneLaRiposte(Heritage.Riposte.Tenace(monstre.Id, maintenant), imparable, riposte.Son, riposte.VolumeDuSon))
        {
            SonnerLaRiposte(monstre, riposte.Son, VolumeDuSon(riposte.VolumeDuSon));
        }
    }

    /// <summary>
    /// Joue le son de riposte à la position du monstre.
    /// </summary>
    private static void SonnerLaRiposte(Entity monstre, string fichier, float volume)
    {
        TemoinDuSon?.Invoke(fichier, monstre, volume);

        // The sound is heard within the same range used for the warning size, and is attached to
        // the monster.
        var son = Core.Audio.AddMapSound(fichier, monstre.X, monstre.Y, monstre.MapId, false, 0, EcouteDeLaRiposte, monstre);

        if (son != null)
        {
            son.Fade = volume;
        }
    }

    /// <summary>
    /// Le contour du Moteur Sans Image, à l'épaisseur réglée ; faux quand le réglage n'en demande aucun.
    /// </summary>
    private static bool ContourDuCoupArmeHeritage(Entity entite, FloatRect destination, IGameTexture texture, FloatRect source, Coup coup, long maintenant)
    {
        var riposte = Options.Instance.Combat.Heritage.Riposte;

        if (!riposte.ContourTenu && riposte.ContourPx <= 0)
        {
            return false;
        }

        var moi = Globals.Me;

        if (moi is not null && coup.Cible == moi.Id &&
            ContourAllume(maintenant - coup.Debut, coup.Impact - coup.Debut, riposte.ContourTenu))
        {
            TracerLeContour(
                entite,
                destination,
                texture,
                source,
                coup.Imparable ? Orange : Blanc,
                maintenant,
                EpaisseurDuContour(riposte.ContourPx)
            );
        }

        // True even when nothing was drawn, so the caller skips the default blinking outline.
        return true;
    }

    /// <summary>
    /// Trace le contour d'une épaisseur donnée, à la pose du corps de l'entité.
    /// </summary>
    internal static bool TracerLeContour(Entity entite, FloatRect destination, IGameTexture texture, FloatRect source, Color couleur, long maintenant, int px)
    {
        var silhouette = Heritage.Lisere.Masque is { } masque
            ? masque(texture, source, px)
            : KiCharge.MaskOf(texture, source, px);

        if (silhouette is null)
        {
            return false;
        }

        var (pivotX, pivotY) = Heritage.Lisere.PoseDuCorps(entite, maintenant);

        Heritage.Lisere.Tracer(silhouette, destination, source, px, pivotX, pivotY, couleur);

        return true;
    }

    /// <summary>
    /// Si la cible est visée par un coup pas encore porté d'une entité encore en vie.
    /// </summary>
    internal static bool ArmeContre(Guid cibleId)
    {
        if (Coups.Count == 0 || cibleId == Guid.Empty)
        {
            return false;
        }

        var maintenant = Timing.Global.Milliseconds;

        foreach (var (id, coup) in Coups)
        {
            if (coup.Cible != cibleId || maintenant >= coup.Impact)
            {
                continue;
            }

            // Strikes from dying or vanished entities no longer count as aimed at the target.
            if (Globals.Entities.TryGetValue(id, out var entite) && entite is { IsDying: false })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// La teinte d'un coup ordinaire.
    /// </summary>
    internal static Color TeinteDuCoupArme => Blanc;

    /// <summary>
    /// La teinte d'un coup imparable.
    /// </summary>
    internal static Color TeinteDeLImparable => Orange;

    /// <summary>
    /// Retire le coup d'un monstre et ses avertissements ; celui de la cible seulement si plus aucun coup ne la vise.
    /// </summary>
    internal static void LacherLeMot(Guid monstreId)
    {
        if (!Coups.Remove(monstreId, out var coup))
        {
            return;
        }

        CombatFeedback.RetirerLAvertissement(monstreId, coup.Debut);

        // The target's warning is kept while another monster still aims a live strike at it.
        if (coup.Cible != Guid.Empty && !ArmeContre(coup.Cible))
        {
            CombatFeedback.RetirerLAvertissement(coup.Cible, coup.Debut);
        }
    }

    /// <summary>
    /// Lâche le coup précédent d'un monstre quand il est annulé ou que son impact est passé.
    /// </summary>
    internal static void LacherLeCoupDAvant(Guid monstreId, bool annule, long maintenant)
    {
        // Only a cancel or a strike whose impact has passed is dropped; a live strike is left for
        // the new notice to overwrite.
        if (!annule && !(Coups.TryGetValue(monstreId, out var coup) && maintenant >= coup.Impact))
        {
            return;
        }

        LacherLeMot(monstreId);
    }

    /// <summary>
    /// Retire l'avertissement du monstre, sauf pendant un coup imparable qui n'a pas encore porté.
    /// </summary>
    internal static void SurPlante(Guid monstreId)
    {
        if (Coups.TryGetValue(monstreId, out var coup) && coup.Imparable && Timing.Global.Milliseconds < coup.Impact)
        {
            return;
        }

        // long.MinValue removes the warning whatever its start time.
        CombatFeedback.RetirerLAvertissement(monstreId, long.MinValue);
    }

    /// <summary>
    /// Trace le contour d'un pixel, à la pose du corps de l'entité.
    /// </summary>
    internal static bool TracerLeContour(Entity entite, FloatRect destination, IGameTexture texture, FloatRect source, Color couleur, long maintenant)
    {
        var silhouette = Heritage.Lisere.Masque is { } masque
            ? masque(texture, source, 1)
            : KiCharge.MaskOf(texture, source, 1);

        if (silhouette is null)
        {
            return false;
        }

        var (pivotX, pivotY) = Heritage.Lisere.PoseDuCorps(entite, maintenant);

        Heritage.Lisere.Tracer(silhouette, destination, source, 1, pivotX, pivotY, couleur);

        return true;
    }

    private sealed record Coup(long Debut, long Impact, bool Imparable, Guid Cible);
}

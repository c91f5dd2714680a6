/*
 * Drives the client side of the Heritage combat mode for the local player and for echoes of other
 * players. Lancer and LancerALArrivee start a strike: they play its swing sound and arm one
 * pending impact, which plays when the gesture's elapsed time reaches the impact time. A new
 * action, a server refusal or a clash can play that impact early or cancel it. The pending impact
 * lives in shared static fields that act as a single slot, so arming a new strike overwrites the
 * previous one. Image maps elapsed strike time to a sprite sheet and frame, and Appuis records
 * input edges each frame so that presses and releases falling between two reads are not lost.
 * Nearly every entry point does nothing, or falls back to default behaviour, while
 * HeritageRegles.Actif is false.
 */
using Intersect.Client.Core.Sounds;
using Intersect.Client.Entities;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.GameObjects;
using Intersect.Network.Packets.Server;
using Microsoft.Extensions.Logging;
using static Intersect.Framework.Core.Entities.HeritageRegles;

namespace Intersect.Client.Entities;

internal static partial class Heritage
{
    /// <summary>
    /// Window after the last strike's end in which a clash still breaks that strike;
    /// LeChocBriseCeCoup compares against it.
    /// </summary>
    internal const long ChocApresLeGesteMs = 400;

    /// <summary>
    /// Window during which a recorded strong-hit sound counts as already played; UnSeulCoupFort
    /// compares against it.
    /// </summary>
    internal const long ChocUnSeulSonMs = 100;

    /// <summary>
    /// Body names are matched case-insensitively by EstDans, after the directory, extension and
    /// colour are stripped; a match makes VolTenu true.
    /// </summary>
    private static readonly HashSet<string> CorpsAuVolTenu = new(StringComparer.OrdinalIgnoreCase)
    {
        "Gohan",
        "Gohan_ssj",
        "gohan_ssj2",
        "Gohan_ssg",
        "gohan_ui",
    };

    /// <summary>
    /// Matched the same way by CorpsSansMontant.
    /// </summary>
    private static readonly HashSet<string> CorpsAuCoupSaute = new(StringComparer.OrdinalIgnoreCase)
    {
        "trunk_futur",
        "trunk_futur_ssj1",
        "trunk_futur_ssj2",
        "trunk_futur_ssg",
        "trunk_futur_ui",
    };

    /// <summary>
    /// Time at which SurChoc recorded a strong-hit sound, or 0 when none; it is reset at the start
    /// of every SurChoc.
    /// </summary>
    private static long _coupFortDuChocA;

    /// <summary>
    /// Time of the last refusal sound, used by OnRefus to play at most one sound per
    /// RefusSonEcartMs.
    /// </summary>
    private static long _dernierSonDeRefusA;

    private const long RefusSonEcartMs = 300;

    /// <summary>
    /// Image returns null unless the sheet has exactly this many frames.
    /// </summary>
    internal const int ImagesDUnePlanche = 4;

    internal const int ColonnesDuVol = 16;

    /// <summary>
    /// The constants below are frame indices and sheet choices returned by Image, ImageDeRepli and
    /// related helpers.
    /// </summary>
    internal const int DirectFrappe = 1;

    internal const int CrochetFrappe = 2;

    internal const int EpauleFoulee = 2;

    internal const int MontantFlexion = 1;

    internal const int MontantSaut = 2;

    internal const int MontantPoingLeve = 3;

    internal const int PiedGenou = 0;

    internal const int PiedFrappe = 1;

    internal const int FaucheFrappe = 2;

    /// <summary>
    /// Sprite name prefix that PlancheDesPieds caps at two strike sheets.
    /// </summary>
    private const string CorpsADeuxPlanchesDeCoup = "gohan_ado";

    internal const int ImageDeRetour = 3;

    /// <summary>
    /// Fallback frames returned by ImageDeRepli: this one, or the Epaule/Montant variants below
    /// when the fallback is SansTenue.
    /// </summary>
    internal const int RepliSansImage = 1;

    internal const int PlancheDuCoupSaute = 1;

    internal const int RepliSansTenueEpaule = 1;

    internal const int RepliSansTenueMontant = 2;

    /// <summary>
    /// Minimum time, in ms, that Image reserves for each frame shown after the return point.
    /// </summary>
    private const int ImageMinMs = 16;

    /// <summary>
    /// Pending-impact slot: a flag, a target, a strike, the gesture time at which it fires, and
    /// whether it was promised as grave.
    /// </summary>
    private static bool _impactEnAttente;

    private static Guid _impactCibleId;

    private static CoupHeritage _impactCoup;

    /// <summary>
    /// Gesture time in ms, taken from HeureDeLImpact, at which SuivreLImpact plays the pending
    /// impact.
    /// </summary>
    private static int _impactAuTemps;

    private static bool _impactGrave;

    /// <summary>
    /// When packet.Index is 1, the roles are swapped: AutreId is the attacker and EntityId the
    /// target. Otherwise EntityId attacks AutreId. cibleId is always set, but the result is true
    /// only when the local id is non-empty and equals the attacker.
    /// </summary>
    internal static bool LeChocBriseLeCoupDe(EchangePacket packet, Guid moiId, out Guid cibleId)
    {
        var (attaquantId, letteCibleId) = packet.Index == 1
            ? (packet.AutreId, packet.EntityId)
            : (packet.EntityId, packet.AutreId);

        cibleId = letteCibleId;

        return moiId != Guid.Empty && attaquantId == moiId;
    }

    /// <summary>
    /// All four conditions must hold: a last strike exists, it hit this clash's target, the current
    /// gesture end equals that strike's end (same gesture), and less than 400 ms have passed since
    /// that end. Example: end 1000, now 1399 gives true; now 1400 gives false.
    /// </summary>
    internal static bool LeChocBriseCeCoup(
        CoupHeritage dernierCoup,
        Guid cibleDuDernierCoup,
        long finDuDernierCoup,
        long finDuGeste,
        Guid cibleDuChoc,
        long maintenant
    ) =>
        dernierCoup != CoupHeritage.Aucun &&
        cibleDuDernierCoup == cibleDuChoc &&
        finDuGeste == finDuDernierCoup &&
        maintenant - finDuDernierCoup < ChocApresLeGesteMs;

    /// <summary>
    /// True only when a time is recorded and now lies in [sonneA, sonneA + 100). Example: sonneA
    /// 5000 gives true at 5099 but false at 5100 or 4999.
    /// </summary>
    internal static bool UnSeulCoupFort(long sonneA, long maintenant) =>
        sonneA > 0 && maintenant >= sonneA && maintenant - sonneA < ChocUnSeulSonMs;

    internal static bool LeCoupFortADejaSonne => UnSeulCoupFort(_coupFortDuChocA, Timing.Global.Milliseconds);

    /// <summary>
    /// Undoes the local player's strike when a clash hits it. The stale strong-hit mark is cleared
    /// first, so a clash that breaks nothing leaves no mark behind.
    /// </summary>
    internal static void SurChoc(EchangePacket packet)
    {
        _coupFortDuChocA = 0;

        if (!Actif || Globals.Me is not { } moi || !LeChocBriseLeCoupDe(packet, moi.Id, out var cibleId))
        {
            return;
        }

        var maintenant = Timing.Global.Milliseconds;

        if (!LeChocBriseCeCoup(
                moi.DernierCoupHeritage,
                moi.CibleDuDernierCoupHeritage,
                moi.FinDuDernierCoupHeritage,
                moi.AttackTimer,
                cibleId,
                maintenant
            ))
        {
            return;
        }

        // If the impact for this target is still pending, dropping it is enough, because nothing
        // was shown yet. Otherwise the prediction already played is withdrawn: the predicted
        // impact, the strike feedback and the push.
        var enAttente = AnnulerLImpactEnAttente(cibleId);

        if (!enAttente)
        {
            var leCoupFortEncaisse = ImpactsPredits.CoupDePiedEntendu(cibleId, maintenant);
            var leCoupEstSorti = ImpactsPredits.Sortir(cibleId, maintenant, out var heureDuSon);

            // The sound time is kept only when the strong hit was heard and the predicted impact
            // was actually removed; otherwise it stays 0.
            _coupFortDuChocA = leCoupFortEncaisse && leCoupEstSorti ? heureDuSon : 0;

            CombatFeedback.CancelPredictedStrike(cibleId);

            Poussee.Retirer(cibleId);
        }

        // Runs in both cases, as does closing Elan below.
        moi.RendreLeCompteDAvant(cibleId);

        Elan.Fermer();

        if (Options.Instance.Combat.Heritage.JournalDesAppuis)
        {
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogInformation("Heritage : coup brise par un choc ({Impact})", enAttente ? "impact annule avant son heure" : "impact deja joue");
        }
    }

    internal static bool Actif => HeritageRegles.Actif;

    /// <summary>
    /// Set to the target of each strike started by Lancer or LancerALArrivee.
    /// </summary>
    internal static Guid ReferenceId { get; set; }

    internal static bool SerieOuverte => HeritageRegles.Actif && Globals.Me is { } moi && moi.SerieHeritageOuverte;

    internal static long DernierCoupRecuA { get; private set; }

    internal static Guid DernierAttaquantId { get; private set; }

    /// <summary>
    /// Records when and by whom the local player was hit, and pushes CombatTimer to that time plus
    /// EnCombatMs.
    /// </summary>
    internal static void NoterUnCoupRecu(Guid attaquantId)
    {
        if (!HeritageRegles.Actif)
        {
            return;
        }

        DernierCoupRecuA = Timing.Global.Milliseconds;
        if (Globals.Me is { } moi)
        {
            moi.CombatTimer = DernierCoupRecuA + Options.Instance.Combat.Heritage.EnCombatMs;
        }

        DernierAttaquantId = attaquantId;
    }

    /// <summary>
    /// Order matters: swing sound, then Elan opens, then the impact is armed. Arming can play the
    /// impact at once when the strike's ImpactMs is not positive.
    /// </summary>
    internal static void Lancer(Player moi, Entity cible, CoupHeritage coup)
    {
        if (!HeritageRegles.Actif)
        {
            return;
        }

        ReferenceId = cible.Id;

        Son.Elan(moi, coup);

        Elan.Ouvrir(moi, cible, coup);

        ArmerLImpact(moi, cible, coup);
    }

    /// <summary>
    /// Unlike Lancer, this closes Elan. If the impact is still pending after arming, it plays
    /// immediately, so an arrival strike never waits for SuivreLImpact.
    /// </summary>
    internal static void LancerALArrivee(Player moi, Entity cible, CoupHeritage coup)
    {
        if (!HeritageRegles.Actif)
        {
            return;
        }

        ReferenceId = cible.Id;

        Elan.Fermer();

        Son.Elan(moi, coup);

        ArmerLImpact(moi, cible, coup);

        if (_impactEnAttente)
        {
            JouerLImpactEnAttente(moi);
        }
    }

    /// <summary>
    /// Reacts only when the local player slides toward a non-empty target.
    /// </summary>
    internal static void SurGlissadeDeRuee(Entity entite, NatureDeGlissade nature, Guid cibleId, int dureeMs)
    {
        if (nature != NatureDeGlissade.VersLaCible ||
            cibleId == Guid.Empty ||
            Globals.Me is not { } moi ||
            entite != moi)
        {
            return;
        }

        moi.NoterLaRueeHeritage(cibleId, dureeMs);
    }

    /// <summary>
    /// Per-frame update, for the local player only: push, then pending impact, then Lien.
    /// </summary>
    internal static void Suivre(Player joueur)
    {
        if (!HeritageRegles.Actif || joueur != Globals.Me)
        {
            return;
        }

        Poussee.Suivre(joueur);

        SuivreLImpact(joueur);

        Lien.Suivre(joueur);
    }

    /// <summary>
    /// Falls back to the generic swing sound when the mode is off, the strike byte is Aucun, or
    /// EstUnCoupJoue rejects it.
    /// </summary>
    internal static void SouffleDUnAutre(Entity entite, byte coup)
    {
        if (!HeritageRegles.Actif ||
            coup == (byte)CoupHeritage.Aucun ||
            !EstUnCoupJoue(coup))
        {
            CombatAudio.Swing(entite);

            return;
        }

        Son.Elan(entite, (CoupHeritage)coup);
    }

    /// <summary>
    /// Returns false when the mode is off or the entity is not a player. For another player it is
    /// true only for a 0 strike while that player still has a strike in progress. For the local
    /// player, a 0 with nothing in progress gives false. Otherwise the echo is handled either by
    /// FrapperALArriveeDeLaRuee or by EchoHeritage, and the result is true.
    /// </summary>
    internal static bool EchoSansRelance(Entity entite, byte pas, byte coup, int duree)
    {
        if (!HeritageRegles.Actif || entite is not Player joueur)
        {
            return false;
        }

        var encoreEnTrainDeFrapper = joueur.CoupEnCours != CoupHeritage.Aucun;

        if (joueur != Globals.Me)
        {
            // Chez un autre joueur, un 0 ne dit « il a fini » que si son coup était encore en cours.
            return coup == (byte)CoupHeritage.Aucun && encoreEnTrainDeFrapper;
        }

        if (coup == (byte)CoupHeritage.Aucun && !encoreEnTrainDeFrapper)
        {
            return false;
        }

        if (joueur.FrapperALArriveeDeLaRuee(pas, coup, duree))
        {
            return true;
        }

        joueur.EchoHeritage(pas, coup, duree);

        return true;
    }

    /// <summary>
    /// Strike values that EstUnCoupJoue rejects are recorded as Aucun, always with 0 and an empty
    /// target.
    /// </summary>
    internal static void NoterLeGesteDeLEcho(Entity entite, byte coup)
    {
        if (!HeritageRegles.Actif)
        {
            return;
        }

        var utilisable = EstUnCoupJoue(coup) ? coup : (byte)CoupHeritage.Aucun;

        entite.NoterLeCoupHeritage((CoupHeritage)utilisable, 0, Guid.Empty);
    }

    /// <summary>
    /// The target comes from AutreId, or from the last strike's target when AutreId is empty.
    /// Because AnnulerLImpactEnAttente treats an empty id as matching, an empty result cancels any
    /// pending impact.
    /// </summary>
    internal static void OnRefus(EchangePacket packet)
    {
        if (!HeritageRegles.Actif || Globals.Me is not { } moi)
        {
            return;
        }

        var cibleId = packet.AutreId != Guid.Empty ? packet.AutreId : moi.CibleDuDernierCoupHeritage;
        var maintenant = Timing.Global.Milliseconds;
        var enAttente = AnnulerLImpactEnAttente(cibleId);

        if (!enAttente)
        {
            CombatFeedback.CancelPredictedStrike(cibleId);

            ImpactsPredits.Retirer(cibleId, maintenant);

            Poussee.Retirer(cibleId);
        }

        moi.RendreLeCompteDAvant(cibleId);

        // With a 300 ms gap, refusals at 1000, 1200 and 1350 play the sound at 1000 and 1350 only.
        if (maintenant - _dernierSonDeRefusA >= RefusSonEcartMs)
        {
            _dernierSonDeRefusA = maintenant;

            Son.Refus(moi);
        }

        if (Options.Instance.Combat.Heritage.JournalDesAppuis)
        {
            Intersect.Core.ApplicationContext.Context.Value?.Logger.LogInformation("Heritage : coup refuse par le serveur ({Raison})", (RaisonDeRefus)(byte)packet.Valeur);
        }
    }

    /// <summary>
    /// Sorting key: Devant's foot position while the mode is on, otherwise Origin.Y.
    /// </summary>
    internal static float PiedsPourLeTri(Entity entite) =>
        HeritageRegles.Actif ? Devant.Pieds(entite) : entite.Origin.Y;

    internal static int RangeePourLeTri(Entity entite, int rangee) =>
        HeritageRegles.Actif ? Devant.Ranger(entite, rangee, Timing.Global.Milliseconds) : rangee;

    internal static bool CorpsSansMontant(string? corps) => EstDans(CorpsAuCoupSaute, corps);

    internal static bool VolTenu(string? corps) => EstDans(CorpsAuVolTenu, corps);

    /// <summary>
    /// Bodies with a held flight always use column 1 for the rising strike.
    /// </summary>
    internal static int ColonneDuMontant(bool volTenu, int colonne) =>
        volTenu ? 1 : colonne;

    /// <summary>
    /// Null or empty names never match.
    /// </summary>
    private static bool EstDans(HashSet<string> corpsConnus, string? corps) =>
        !string.IsNullOrEmpty(corps) &&
        corpsConnus.Contains(Paperdolls.SansCouleur(Path.GetFileNameWithoutExtension(corps)));

    /// <summary>
    /// Returns the sheet, frame and armed flag for a strike, or null. A non-negative avance extends
    /// the timeline: its length is duree + avance, and the clamped elapsed time is shifted by
    /// avance. impact is clamped into the timeline. retour is at least impact, at most impact +
    /// TenueMs, and leaves 16 ms per frame after it (two frames for DirectHautCorps and Fauche, one
    /// otherwise). mi halves the span after retour.
    /// </summary>
    internal static (PoseDuCoup Pose, int Numero, bool Arme)? Image(
        CoupHeritage coup,
        int ecoule,
        int duree,
        int avance,
        int imagesDeLaPlanche
    )
    {
        // No frame for an empty strike, a non-positive duration, or a sheet whose frame count is
        // not ImagesDUnePlanche.
        if (coup == CoupHeritage.Aucun || duree <= 0 || imagesDeLaPlanche != ImagesDUnePlanche)
        {
            return null;
        }

        var table = HeritageRegles.Table(coup);

        if (table.TenueMs <= 0)
        {
            // Un coup sans image propre ne prend pas la planche.
            return null;
        }

        avance = Math.Max(0, avance);

        var delaiDeFrappe = duree + avance;
        var ecouleReel = Math.Clamp(ecoule, 0, duree) + avance;

        var impact = Math.Clamp(table.ImpactMs, 0, delaiDeFrappe);
        var imagesApresLeRetour = coup is CoupHeritage.DirectHautCorps or CoupHeritage.Fauche ? 2 : 1;
        // Example: DirectHautCorps, duree 400, avance 0, ImpactMs 150, TenueMs 100. delai is 400,
        // impact 150, retour = max(150, min(250, 368)) = 250, mi = 325. At 100 ms: PiedGenou,
        // unarmed. At 200: PiedFrappe, armed. At 300: CrochetFrappe. At 350: ImageDeRetour.
        var retour = Math.Max(
            impact,
            Math.Min(impact + Math.Min(table.TenueMs, delaiDeFrappe), delaiDeFrappe - imagesApresLeRetour * ImageMinMs)
        );
        var armee = ecouleReel >= impact;
        var mi = retour + (delaiDeFrappe - retour) / 2;

        // Vol shows the flight sheet until retour, armed from impact on. Montant flexes until
        // min(ArmementTenuMs, impact), then jumps, then raises the fist. CrochetHautCote,
        // CoupSaute and Ruee split the wind-up at impact / 2. Every case ends on ImageDeRetour,
        // and strikes not listed give null.
        return coup switch
        {
            CoupHeritage.DirectHautCorps
                => ecouleReel < impact
                    ? (PoseDuCoup.PlancheDeFrappe, PiedGenou, false)
                    : ecouleReel < retour
                        ? (PoseDuCoup.PlancheDeFrappe, PiedFrappe, true)
                        : (PoseDuCoup.PlancheDeFrappe, ecouleReel < mi ? CrochetFrappe : ImageDeRetour, true),

            CoupHeritage.CrochetHautCote
                => ecouleReel < impact
                    ? (PoseDuCoup.PlancheDeFrappe, ecouleReel < impact / 2 ? PiedGenou : PiedFrappe, false)
                    : ecouleReel < retour
                        ? (PoseDuCoup.PlancheDeFrappe, CrochetFrappe, true)
                        : (PoseDuCoup.PlancheDeFrappe, ImageDeRetour, true),

            CoupHeritage.Vol
                => ecouleReel < retour
                    ? (PoseDuCoup.VolDeFrappe, CrochetFrappe, armee)
                    : (PoseDuCoup.PlancheDeFrappe, ImageDeRetour, true),

            CoupHeritage.Montant
                => ecouleReel < Math.Min(table.ArmementTenuMs, impact)
                    ? (PoseDuCoup.PlancheDuMontant, MontantFlexion, false)
                    : ecouleReel < impact
                        ? (PoseDuCoup.PlancheDuMontant, MontantSaut, false)
                        : ecouleReel < retour
                            ? (PoseDuCoup.PlancheDuMontant, MontantPoingLeve, true)
                            : (PoseDuCoup.PlancheDeFrappe, ImageDeRetour, true),

            CoupHeritage.Fauche
                => ecouleReel < impact
                    ? (PoseDuCoup.PlancheDeFrappe, PiedGenou, false)
                    : ecouleReel < retour
                        ? (PoseDuCoup.PlancheDeFrappe, PiedFrappe, true)
                        : (PoseDuCoup.PlancheDeFrappe, ecouleReel < mi ? FaucheFrappe : ImageDeRetour, true),

            CoupHeritage.CoupSaute or CoupHeritage.Ruee
                => ecouleReel < impact
                    ? (PoseDuCoup.PlancheDeFrappe, ecouleReel < impact / 2 ? PiedGenou : PiedFrappe, false)
                    : ecouleReel < retour
                        ? (PoseDuCoup.PlancheDeFrappe, CrochetFrappe, true)
                        : (PoseDuCoup.PlancheDeFrappe, ImageDeRetour, true),

            _ => null,
        };
    }

    /// <summary>
    /// SansTenue uses a strike-specific fallback for Montant and the shoulder one otherwise; any
    /// other fallback gives RepliSansImage.
    /// </summary>
    internal static int ImageDeRepli(CoupHeritage coup, RepliDuCoup repli) =>
        repli switch
        {
            RepliDuCoup.SansTenue when coup == CoupHeritage.Montant => RepliSansTenueMontant,
            RepliDuCoup.SansTenue => RepliSansTenueEpaule,
            _ => RepliSansImage,
        };

    /// <summary>
    /// End of the hitting frame: impact time moved earlier by avance (floored at 0), plus the hold.
    /// Example: ImpactMs 150, avance 50, TenueMs 100 gives 200.
    /// </summary>
    internal static int FinDeLImageDeFrappe(CoupHeritage coup, int avance)
    {
        var table = HeritageRegles.Table(coup);

        return Math.Max(0, table.ImpactMs - Math.Max(0, avance)) + table.TenueMs;
    }

    /// <summary>
    /// Elapsed gesture time is the duration minus the time remaining until AttackTimer. Example:
    /// duration 400, AttackTimer 1300, now 1000 gives 100.
    /// </summary>
    internal static long TempsDuGeste(Entity entite) =>
        entite.DureeDuGeste() - (entite.AttackTimer - Timing.Global.Milliseconds);

    internal static int? ImageDuCoup(Entity entite, long tempsDuGeste) =>
        HeritageRegles.Actif ? entite.ImageDuCoupHeritage(tempsDuGeste) : null;

    internal static bool TryPose(
        Entity entite,
        int rangee,
        ref IGameTexture? texture,
        ref FloatRect source
    ) => HeritageRegles.Actif && entite.PoseDuCoupHeritage(rangee, ref texture, ref source);

    /// <summary>
    /// Only Vol and Montant strikes are drawn from the first sheet.
    /// </summary>
    internal static bool SurLaPremierePlanche(Entity entite)
    {
        return HeritageRegles.Actif &&
               entite.CoupEnCours is CoupHeritage.Vol or CoupHeritage.Montant;
    }

    internal static int? PlancheDuMontant(Entity entite, int planches) =>
        HeritageRegles.Actif ? entite.PlancheDuMontantHeritage(planches) : null;

    internal static bool SurLaPlancheDesPieds(Entity entite) =>
        HeritageRegles.Actif && HeritageRegles.EstUneFauche(entite.CoupEnCours);

    internal static int PlancheDesPieds(Entity entite, int planches) =>
        PlancheDesPieds(entite.Sprite, planches);

    /// <summary>
    /// Returns a sheet index: 2 when three or more sheets exist, 1 for two, 0 for one or none. A
    /// gohan_ado body with 3 sheets is capped to 2 and gets 1.
    /// </summary>
    internal static int PlancheDesPieds(string? corps, int planches)
    {
        var corpsLent = Path.GetFileNameWithoutExtension(corps ?? string.Empty);

        // gohan_ado n'a que deux planches de coup, pas trois.
        var planchesDispos = corpsLent.StartsWith(CorpsADeuxPlanchesDeCoup, StringComparison.OrdinalIgnoreCase)
            ? Math.Min(planches, 2)
            : planches;

        return planchesDispos >= 3 ? 2 : Math.Max(0, Math.Min(1, planchesDispos - 1));
    }

    internal static bool ImpactEnAttente => _impactEnAttente;

    /// <summary>
    /// True only when the local player is the attacker, this target holds the pending impact, and
    /// that impact still belongs to the current gesture.
    /// </summary>
    internal static bool LImpactLocalAttend(Entity? attaquant, Entity cible)
    {
        return _impactEnAttente &&
               attaquant is not null &&
               Globals.Me is { } moi &&
               attaquant == moi &&
               cible.Id == _impactCibleId &&
               LImpactEstCeluiDuGeste(moi);
    }

    /// <summary>
    /// Grave only for a Fort strike when Coups.PiedCritique confirms it for this target.
    /// </summary>
    private static void PromettreLeGrave(Entity cible, long maintenant)
    {
        _impactGrave = _impactCoup == CoupHeritage.Fort &&
                       Coups.PiedCritique(cible, CoupHeritage.Fort, maintenant);
    }

    private static bool ImpactPromisGrave(Guid cibleId) => _impactGrave && cibleId == _impactCibleId;

    internal static bool LImpactSonneraGrave(Entity? attaquant)
    {
        return _impactEnAttente &&
               _impactGrave &&
               attaquant is not null &&
               attaquant == Globals.Me;
    }

    /// <summary>
    /// Example: ImpactMs 150 with avance 200 gives 0, so the impact is due at once.
    /// </summary>
    internal static int HeureDeLImpact(CoupHeritage coup, int avance) =>
        Math.Max(0, HeritageRegles.Table(coup).ImpactMs - Math.Max(0, avance));

    /// <summary>
    /// Overwrites any earlier pending impact and clears the grave promise.
    /// </summary>
    private static void ArmerLImpact(Player moi, Entity cible, CoupHeritage coup)
    {
        _impactEnAttente = true;

        _impactGrave = false;

        _impactCibleId = cible.Id;

        _impactCoup = coup;

        _impactAuTemps = HeureDeLImpact(coup, moi.AvanceDuCoupEnCours);

        // Strikes with no positive impact time play immediately instead of waiting for the gesture
        // clock.
        if (HeritageRegles.Table(coup).ImpactMs <= 0)
        {
            JouerLImpactEnAttente(moi);
        }
    }

    private static bool LImpactEstCeluiDuGeste(Player moi) =>
        moi.CoupEnCours == _impactCoup && moi.CibleDuCoupEnCours == _impactCibleId;

    /// <summary>
    /// The pending flag is cleared first, so each armed impact plays at most once. Nothing plays
    /// while the local player is in a suffered state, or when the target is unknown, null or dying.
    /// The push is predicted only when CombatFeedback accepts the strike. The grave flag is cleared
    /// on every path.
    /// </summary>
    private static void JouerLImpactEnAttente(Player moi)
    {
        _impactEnAttente = false;

        if (EtatSubi(moi) ||
            !Globals.Entities.TryGetValue(_impactCibleId, out var cible) ||
            cible is null ||
            cible.IsDying)
        {
            _impactGrave = false;

            return;
        }

        if (CombatFeedback.OnLocalStrikeHeritage(cible, _impactCoup, moi.PasDuCoup))
        {
            Poussee.Predire(moi, cible, _impactCoup);
        }

        _impactGrave = false;
    }

    /// <summary>
    /// A suffered state is any of: dying, guard-stunned, stunned by Echanges, being knocked back,
    /// or having a Stun or Sleep status.
    /// </summary>
    internal static bool EtatSubi(Entity entite)
    {
        if (entite.IsDying ||
            entite.IsGuardStunned ||
            Echanges.EstSonne(entite) ||
            entite.Dashing is { IsKnockback: true })
        {
            return true;
        }

        for (var i = 0; i < entite.Status.Count; i++)
        {
            if (entite.Status[i].Type is SpellEffect.Stun or SpellEffect.Sleep)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Another action closes Elan and settles the pending impact: it plays now if it belongs to the
    /// current gesture, and is dropped otherwise.
    /// </summary>
    internal static void AvantUneAutreAction()
    {
        if (!HeritageRegles.Actif)
        {
            return;
        }

        Elan.Fermer();

        if (!_impactEnAttente ||
            Globals.Me is not { } moi)
        {
            return;
        }

        if (LImpactEstCeluiDuGeste(moi))
        {
            JouerLImpactEnAttente(moi);
        }
        else
        {
            _impactEnAttente = false;
        }
    }

    /// <summary>
    /// A pending impact is dropped once the gesture changes, and played as soon as the gesture time
    /// reaches _impactAuTemps.
    /// </summary>
    private static void SuivreLImpact(Player moi)
    {
        if (!_impactEnAttente)
        {
            return;
        }

        if (!LImpactEstCeluiDuGeste(moi))
        {
            _impactEnAttente = false;

            return;
        }

        if (TempsDuGeste(moi) >= _impactAuTemps)
        {
            JouerLImpactEnAttente(moi);
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an empty id matches any pending impact. The return
    /// value says whether an impact was cancelled.
    /// </summary>
    private static bool AnnulerLImpactEnAttente(Guid cibleId)
    {
        if (!_impactEnAttente || cibleId != Guid.Empty && cibleId != _impactCibleId)
        {
            return false;
        }

        _impactEnAttente = false;

        return true;
    }

    /// <summary>
    /// Clears the pending slot and every recorded predicted impact.
    /// </summary>
    internal static void OublierLesImpacts()
    {
        _impactEnAttente = false;

        _impactGrave = false;

        ImpactsPredits.Vider();
    }

    /// <summary>
    /// Movement is frozen until the earlier of sansMarcheMs and the end of the hitting frame.
    /// Example: 200 and 150 freeze it while the gesture time is under 150. A value of 0 or less
    /// never freezes it.
    /// </summary>
    internal static bool SansMarche(long tempsDuGeste, int sansMarcheMs, int finDeLImageDeFrappe) =>
        sansMarcheMs > 0 && tempsDuGeste < Math.Min(sansMarcheMs, finDeLImageDeFrappe);

    internal static bool MarcheFigee(Player joueur)
    {
        if (!HeritageRegles.Actif)
        {
            return false;
        }

        var coup = joueur.CoupEnCours;

        return coup != CoupHeritage.Aucun &&
               SansMarche(TempsDuGeste(joueur), HeritageRegles.Table(coup).SansMarcheMs, FinDeLImageDeFrappe(coup, joueur.AvanceDuCoupEnCours));
    }

    internal static bool RegardTenu(Player joueur) =>
        HeritageRegles.Actif &&
        Options.Instance.Combat.Heritage.RegardTenu &&
        joueur.CibleDuCoupEnCours != Guid.Empty;

    internal static void Soulever(Entity entite, int dureeMs, int px)
    {
        if (!HeritageRegles.Actif)
        {
            return;
        }

        Soulevement.Commencer(entite, dureeMs, px);
    }

    /// <summary>
    /// The visual height is the larger of the lift height and Elan's rising-strike height.
    /// </summary>
    internal static float HauteurDe(Entity entite) =>
        HeritageRegles.Actif
            ? MathF.Max(Soulevement.Hauteur(entite), Elan.HauteurDuMontant(entite))
            : 0f;

    internal static partial class Appuis
    {
        /// <summary>
        /// Sentinel meaning that RelacheAvale has not run yet; CoupPasEncoreVu stays false while
        /// _dernierPassageA equals it.
        /// </summary>
        internal const long Jamais = long.MinValue;

        /// <summary>
        /// How long, in ms, a swallowed press or release stays usable.
        /// </summary>
        internal const int AvaleMaxMs = 250;

        private static bool _coupTenu;

        /// <summary>
        /// Set when the attack key goes down and cleared when the swallowed press is consumed.
        /// </summary>
        private static bool _coupPasEncoreVu;

        private static bool _avale;

        /// <summary>
        /// Set when a release happens after the press was already seen; a later press turns it into
        /// a swallowed release.
        /// </summary>
        private static bool _relachePasEncoreVu;

        private static bool _relacheAvale;

        internal const float MargeDuCorpsPx = 2f;

        internal const float GlisseMax = 0.3f;

        /// <summary>
        /// Slots 0 to 3 are up, down, left and right, in the order Noter writes them.
        /// </summary>
        internal static long[] PresseA => _presseA;

        internal static bool[] Tenues => _tenues;

        /// <summary>
        /// Reports the key as released while a swallowed release is pending, even if it is
        /// physically held again.
        /// </summary>
        internal static bool CoupTenu => _coupTenu && !_relacheAvale;

        /// <summary>
        /// Also requires a RelacheAvale pass within the last 250 ms.
        /// </summary>
        internal static bool CoupPasEncoreVu(long maintenant) =>
            _coupPasEncoreVu && _dernierPassageA != Jamais && maintenant - _dernierPassageA <= AvaleMaxMs;

        /// <summary>
        /// Per-frame read of the controls. Everything is cleared outside the game. Movement is
        /// ignored while the interface has focus or CharteScreen is open, but the attack key is
        /// always read. A busy player loses any swallowed press or release, and the shortcut is
        /// reported as -1 when shortcuts are not in play.
        /// </summary>
        internal static void Relever()
        {
            if (!HeritageRegles.Actif)
            {
                return;
            }

            if (Globals.GameState != GameStates.InGame || Globals.Me is not { } moi)
            {
                Vider();

                return;
            }

            var auJeu = !Intersect.Client.Interface.Interface.HasInputFocus() 
                        && !Intersect.Client.Interface.Game.Techniques.CharteScreen.EstOuvert;

            Noter(
                DeplacementLibre.MaintenantLocal,
                auJeu && Intersect.Client.Core.Controls.Controls.IsGameControlPressed(Control.MoveUp),
                auJeu && Intersect.Client.Core.Controls.Controls.IsGameControlPressed(Control.MoveDown),
                auJeu && Intersect.Client.Core.Controls.Controls.IsGameControlPressed(Control.MoveLeft),
                auJeu && Intersect.Client.Core.Controls.Controls.IsGameControlPressed(Control.MoveRight),
                Intersect.Client.Core.Controls.Controls.IsGameControlPressed(Control.Attack)
            );

            if (moi.IsBusy)
            {
                OublierLAppuiAvale();

                OublierLeRelacheAvale();
            }

            var raccourciAuJeu = auJeu && !Intersect.Client.Interface.Game.Techniques.FenetreCharte.RetientLesRaccourcis;

            NoterLeRaccourci(DeplacementLibre.MaintenantLocal, raccourciAuJeu ? CaseTenueDeLaBarre() : -1);

            if (!raccourciAuJeu)
            {
                OublierLeRaccourciAvale();
            }
        }

        /// <summary>
        /// Tracks attack-key edges. On a press, the time is stored, the press is marked unseen, and
        /// an unseen release becomes a swallowed release. On a release, an unseen press becomes a
        /// swallowed press. Example: press at 100, release at 116 before any consumer reads it sets
        /// _avale; AppuiAvale at 200 then returns true, since 84 ms is within 250.
        /// </summary>
        internal static void Noter(
            long maintenant,
            bool haut,
            bool bas,
            bool gauche,
            bool droite,
            bool coup
        )
        {
            NoterUneDirection(0, haut, maintenant);

            NoterUneDirection(1, bas, maintenant);

            NoterUneDirection(2, gauche, maintenant);

            NoterUneDirection(3, droite, maintenant);

            if (coup && !_coupTenu)
            {
                CoupPresseA = maintenant;

                _coupPasEncoreVu = true;

                if (_relachePasEncoreVu)
                {
                    _relachePasEncoreVu = false;

                    _relacheAvale = true;
                }
            }
            else if (!coup && _coupTenu)
            {
                _coupRelacheA = maintenant;

                if (_coupPasEncoreVu)
                {
                    // Pressé et relâché entre deux lectures : l'appui a eu lieu.
                    _avale = true;
                }
                else if (!_relacheAvale)
                {
                    _relachePasEncoreVu = true;

                    _relacheAvaleA = maintenant;
                }
            }

            _coupTenu = coup;
        }

        /// <summary>
        /// The press time is taken only on the rising edge, so holding a key keeps its first time.
        /// </summary>
        private static void NoterUneDirection(int touche, bool tenue, long maintenant)
        {
            if (tenue && !_tenues[touche])
            {
                _presseA[touche] = maintenant;
            }

            _tenues[touche] = tenue;
        }

        internal static bool AppuiAvale() => AppuiAvale(DeplacementLibre.MaintenantLocal);

        /// <summary>
        /// Returns false while a swallowed release is fresh. Otherwise it reports whether the
        /// swallowed press is still within 250 ms of its release. Either way it consumes the press
        /// flags.
        /// </summary>
        internal static bool AppuiAvale(long maintenant)
        {
            if (_relacheAvale && maintenant - _relacheAvaleA <= AvaleMaxMs)
            {
                return false;
            }

            var avale = _avale && maintenant - _coupRelacheA <= AvaleMaxMs;

            OublierLAppuiAvale();

            return avale;
        }

        private static void OublierLAppuiAvale()
        {
            _avale = false;

            _coupPasEncoreVu = false;
        }
        
        internal static bool RelacheAvale() => RelacheAvale(DeplacementLibre.MaintenantLocal);

        /// <summary>
        /// Records this pass for CoupPasEncoreVu, then reports and consumes a swallowed release
        /// that is still within 250 ms.
        /// </summary>
        internal static bool RelacheAvale(long maintenant)
        {
            _dernierPassageA = maintenant;

            var avale = _relacheAvale && maintenant - _relacheAvaleA <= AvaleMaxMs;

            OublierLeRelacheAvale();

            return avale;
        }

        private static void OublierLeRelacheAvale()
        {
            _relacheAvale = false;

            _relachePasEncoreVu = false;
        }

        /// <summary>
        /// Keeps the memory only when the gesture did not start from the press, nothing prevents
        /// it, and the enemy is two steps away; otherwise returns 0.
        /// </summary>
        internal static long MemoireRendue(
            long memoire,
            bool gestePartiDeLAppui,
            bool empeche,
            bool ennemiADeuxPas
        )
        {
            return gestePartiDeLAppui || empeche || !ennemiADeuxPas ? 0 : memoire;
        }

        /// <summary>
        /// A new pending press wins only when nothing prevents it, no gesture is running, and the
        /// guard window is still open.
        /// </summary>
        internal static bool AppuiGardePasseDevant(
            bool appuiNeufEnAttente,
            bool empeche,
            bool gesteEnCours,
            long gardeJusqua,
            long maintenant
        ) => appuiNeufEnAttente && !empeche && !gesteEnCours && gardeJusqua > maintenant;
    }
}

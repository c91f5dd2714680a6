/*
 * Static heritage-combo rules built on the strike tables that Table picks from the loaded
 * Combat.Heritage options. Demande, Octet and Avance pack and unpack the strike request byte, and
 * Suite picks the strike for a combo rank. Duree and AttenteDImpact time the strike, while Recul,
 * Lancer and Progression move the target. Further helpers pack the link and kiai bytes and weigh
 * scenery damage.
 */
namespace Intersect.Framework.Core.Entities;

public static class HeritageRegles
{
    public const int RetraitServeurMs = 60;

    public const byte TousLesEtats = 255;

    public const int LancerPlancherMs = 100;

    /// <summary>
    /// Minimum reach that EcartDuCoup gives a strike aimed mostly vertically.
    /// </summary>
    public const float EcartVerticalPx = 40f;

    /// <summary>
    /// AllongeVerticaleMax scans these. FaucheAntihoraire shares FaucheHoraire's table, so scanning
    /// it would add nothing.
    /// </summary>
    private static readonly CoupHeritage[] CoupsAEcart =
    [
        CoupHeritage.Direct,
        CoupHeritage.Crochet,
        CoupHeritage.CoupDEpaule,
        CoupHeritage.Montant,
        CoupHeritage.CoupDePied,
        CoupHeritage.FaucheHoraire,
    ];

    /// <summary>
    /// The comparison is strict, so a tie such as (10, 10) counts as horizontal.
    /// </summary>
    public static bool SurtoutVertical(float ecartX, float ecartY) =>
        MathF.Abs(ecartY) > MathF.Abs(ecartX);

    /// <summary>
    /// Returns the table's EcartPx, raised to EcartVerticalPx for a mostly vertical offset unless
    /// EcartPx is zero or negative. Example: EcartPx 24 gives 40 at offset (5, -30) and 24 at (30,
    /// 5).
    /// </summary>
    public static float EcartDuCoup(CoupHeritage coup, float ecartX, float ecartY)
    {
        var ecart = Table(coup).EcartPx;
        return ecart <= 0 || !SurtoutVertical(ecartX, ecartY)
            ? ecart
            : MathF.Max(ecart, EcartVerticalPx);
    }

    public static float AllongeVerticale(CoupHeritage coup, float ecartX, float ecartY) =>
        EcartDuCoup(coup, ecartX, ecartY) - Table(coup).EcartPx;

    /// <summary>
    /// Largest vertical bonus over CoupsAEcart. A mostly horizontal offset returns 0 at once.
    /// </summary>
    public static float AllongeVerticaleMax(float ecartX, float ecartY)
    {
        if (!SurtoutVertical(ecartX, ecartY))
        {
            return 0f;
        }

        var max = 0f;
        foreach (var coup in CoupsAEcart)
        {
            max = MathF.Max(max, AllongeVerticale(coup, ecartX, ecartY));
        }

        return max;
    }

    /// <summary>
    /// Requires loaded options, ComboHits of at least 2, and a Heritage section that is switched
    /// on.
    /// </summary>
    public static bool Actif =>
        Intersect.Options.Instance is { Combat.ComboHits: >= 2 } options &&
        options.Combat.Heritage is { } heritage &&
        heritage.Actif;

    private static Intersect.Config.HeritageOptions Reglages => Intersect.Options.Instance.Combat.Heritage;

    /// <summary>
    /// Both sweeps share the Fauche table. Direct, Aucun and any other value use the Direct table.
    /// </summary>
    public static Config.CoupHeritageOptions Table(CoupHeritage coup)
    {
        var coups = Reglages.Coups;
        return coup switch
        {
            CoupHeritage.Crochet => coups.Crochet,
            CoupHeritage.CoupDEpaule => coups.CoupDEpaule,
            CoupHeritage.Montant => coups.Montant,
            CoupHeritage.CoupDePied => coups.CoupDePied,
            CoupHeritage.FaucheHoraire or CoupHeritage.FaucheAntihoraire => coups.Fauche,
            _ => coups.Direct,
        };
    }

    public static bool EstUneFauche(CoupHeritage coup) =>
        coup is CoupHeritage.FaucheHoraire or CoupHeritage.FaucheAntihoraire;

    /// <summary>
    /// Demande keeps only these strikes, and Suite keeps them in place of the rank's own strike.
    /// </summary>
    public static bool EstADirection(CoupHeritage coup) =>
        coup is CoupHeritage.CoupDEpaule or CoupHeritage.Montant or
            CoupHeritage.FaucheHoraire or CoupHeritage.FaucheAntihoraire;

    /// <summary>
    /// Values 1 to 7 are Direct through FaucheAntihoraire; 0 is Aucun.
    /// </summary>
    public static bool EstUnCoupJoue(byte octet) => octet >= 1 && octet <= 7;

    /// <summary>
    /// The low nibble holds the strike, as packed by Octet. A non-directional strike, or a level
    /// below the table's NiveauRequis, gives Aucun. Example: 0x34 gives Montant when niveau is high
    /// enough.
    /// </summary>
    public static CoupHeritage Demande(byte octet, int niveau)
    {
        var coup = (CoupHeritage)(octet & 0x0F);
        if (!EstADirection(coup))
        {
            return CoupHeritage.Aucun;
        }

        return niveau < Table(coup).NiveauRequis ? CoupHeritage.Aucun : coup;
    }

    /// <summary>
    /// The high nibble counts 4 ms steps, from 0 to 60 ms. Example: 0x34 gives 12 ms.
    /// </summary>
    public static int Avance(byte octet) => (octet >> 4) * 4;

    /// <summary>
    /// Packs the strike into the low nibble and lead/4, clamped to 0..15, into the high nibble.
    /// Example: Montant at 13 ms gives 4 | 3 &lt;&lt; 4 = 0x34. A lead of 100 ms clamps to 15 and
    /// reads back as 60 ms.
    /// </summary>
    public static byte Octet(CoupHeritage demande, int avanceMs) =>
        (byte)(((byte)demande & 0x0F) | (Math.Clamp(avanceMs / 4, 0, 15) << 4));

    /// <summary>
    /// A directional request is kept, with its rank capped at comboHits - 1 but never below 1. Any
    /// other request gets a strike by rank: 1 or less gives Direct, comboHits or more gives
    /// CoupDePied, and ranks between give Crochet. Example with comboHits 4: ranks 1 to 4 give
    /// Direct, Crochet, Crochet, CoupDePied.
    /// </summary>
    public static (byte Rang, CoupHeritage Coup) Suite(byte rangBrut, CoupHeritage demande, int comboHits)
    {
        if (EstADirection(demande))
        {
            return ((byte)Math.Max(1, Math.Min(rangBrut, comboHits - 1)), demande);
        }

        var ramenerA = rangBrut >= comboHits
            ? CoupHeritage.CoupDePied
            : rangBrut <= 1 ? CoupHeritage.Direct : CoupHeritage.Crochet;
        return (rangBrut, ramenerA);
    }

    /// <summary>
    /// Scales the base time by DureePourcent, rounds it, and floors it at PlancherMs. Example: 400
    /// ms at 75 % with a floor of 250 gives 300.
    /// </summary>
    public static int Duree(CoupHeritage coup, int tempsDeBaseServeur)
    {
        var table = Table(coup);
        return Math.Max(table.PlancherMs, (int)Math.Round(tempsDeBaseServeur * table.DureePourcent / 100.0));
    }

    /// <summary>
    /// Removes RetraitServeurMs from the client's base time before applying Duree, then adds
    /// MargeClientMs.
    /// </summary>
    public static int DureeClient(CoupHeritage coup, int tempsDeBaseClient) =>
        Duree(coup, tempsDeBaseClient - RetraitServeurMs) + Reglages.MargeClientMs;

    /// <summary>
    /// The cap is the smaller of ArmementPendantLAppuiMs and ImpactMs - 16, and never below 0.
    /// Example: 80 with an impact of 70 gives a cap of 54.
    /// </summary>
    public static int AvanceBornee(CoupHeritage coup, int avanceMs)
    {
        var plafond = Math.Min(Reglages.ArmementPendantLAppuiMs, Table(coup).ImpactMs - 16);
        return Math.Clamp(avanceMs, 0, Math.Max(0, plafond));
    }

    /// <summary>
    /// Takes ImpactMs, subtracts the ping (a negative ping counts as 0, capped at
    /// CompensationImpactMaxMs), then subtracts the bounded lead, and keeps the result within
    /// 0..ImpactMs. Example: impact 200, ping 50 capped to 40, lead 30 gives 130.
    /// </summary>
    public static int AttenteDImpact(CoupHeritage coup, int pingMs, int avanceMs)
    {
        var impact = Table(coup).ImpactMs;
        var compense = Math.Min(Math.Max(0, pingMs), Reglages.CompensationImpactMaxMs);
        var attente = impact - compense - AvanceBornee(coup, avanceMs);
        return Math.Clamp(attente, 0, Math.Max(0, impact));
    }

    /// <summary>
    /// Compares the key vector with the offset on the dominant axis, taking X on a tie. No vector
    /// gives Aucun, no component on that axis gives DeCote, the same sign gives VersLui, and the
    /// opposite sign gives Oppose. Example: offset (30, 5) with key (1, 0) gives VersLui, and with
    /// key (0, 1) gives DeCote.
    /// </summary>
    public static SensDeDirection Sens(Intersect.Enums.Direction touche, float ecartX, float ecartY)
    {
        var (x, y) = CorpsACorps.Vecteur(touche);
        if (x == 0f && y == 0f)
        {
            return SensDeDirection.Aucun;
        }

        var surtoutX = MathF.Abs(ecartX) >= MathF.Abs(ecartY);
        var visee = surtoutX ? x : y;
        if (visee == 0f)
        {
            return SensDeDirection.DeCote;
        }

        var versLui = (surtoutX ? ecartX : ecartY) < 0f ? -1f : 1f;
        return visee * versLui > 0 ? SensDeDirection.VersLui : SensDeDirection.Oppose;
    }

    /// <summary>
    /// Works only for DeCote. Taking lieu as the unit step toward the target on the dominant axis,
    /// cote = x·lieuY - y·lieuX, and a positive cote gives FaucheHoraire. Example: offset (30, 5)
    /// with key (0, 1) gives cote = -1, so FaucheAntihoraire.
    /// </summary>
    public static CoupHeritage FaucheDuCote(Intersect.Enums.Direction touche, float ecartX, float ecartY)
    {
        if (Sens(touche, ecartX, ecartY) != SensDeDirection.DeCote)
        {
            return CoupHeritage.Aucun;
        }

        var (x, y) = CorpsACorps.Vecteur(touche);
        var surtoutX = MathF.Abs(ecartX) >= MathF.Abs(ecartY);
        var lieuX = surtoutX ? ecartX < 0f ? -1f : 1f : 0f;
        var lieuY = surtoutX ? 0f : ecartY < 0f ? -1f : 1f;
        var cote = -lieuX * y + lieuY * x;
        return cote > 0f ? CoupHeritage.FaucheHoraire : CoupHeritage.FaucheAntihoraire;
    }

    /// <summary>
    /// Turns (1, 0) into (0, 1) for FaucheHoraire and into (0, -1) for FaucheAntihoraire; any other
    /// strike leaves the vector unchanged.
    /// </summary>
    public static (float X, float Y) QuartDeTour(CoupHeritage fauche, float x, float y) =>
        fauche switch
        {
            CoupHeritage.FaucheHoraire => (-y, x),
            CoupHeritage.FaucheAntihoraire => (y, -x),
            _ => (x, y),
        };

    /// <summary>
    /// Returns false for any target that is not an NPC, or is dead, heavy, guarding, immune to
    /// recoil or immobile.
    /// </summary>
    public static bool PeutEtrePoussee(
        bool pnj,
        bool vivante,
        bool lourde,
        bool gardeLevee,
        bool immuniseeAuRecul,
        bool immobile) =>
        pnj && vivante && !lourde && !gardeLevee && !immuniseeAuRecul && !immobile;

    /// <summary>
    /// Applies the same gate, and also refuses an armed unblockable or a set dejaSouleveeCetteSerie
    /// or enRepit. Protection blocks the lift only when SouleveMalgreLaProtection is off.
    /// </summary>
    public static bool PeutEtreSoulevee(
        bool pnj,
        bool vivante,
        bool lourde,
        bool gardeLevee,
        bool armeUnImparable,
        bool protegee,
        bool dejaSouleveeCetteSerie,
        bool enRepit) =>
        pnj && vivante && !lourde && !gardeLevee && !armeUnImparable && !dejaSouleveeCetteSerie &&
        !enRepit && (!protegee || Reglages.SouleveMalgreLaProtection);

    /// <summary>
    /// A direction shorter than this counts as none, so Recul never divides by a near-zero length.
    /// </summary>
    private const float SensMin = 0.001f;

    /// <summary>
    /// Normalises the direction first. A massive target gets ReculLourdPx straight back; with no
    /// side push, the target gets ReculPx straight back. Otherwise the side axis is flipped to
    /// positive Y (positive X when Y is 0) and blended in, and the result is returned as a unit
    /// direction plus length. Example: (1, 0) with ReculPx 30 and ReculCotePx 40 gives (0.6, 0.8)
    /// over 50.
    /// </summary>
    public static (float X, float Y, float Pixels) Recul(
        CoupHeritage coup,
        float sensX,
        float sensY,
        bool massif)
    {
        var longueur = MathF.Sqrt(sensX * sensX + sensY * sensY);
        if (longueur <= SensMin)
        {
            return (0f, 0f, 0f);
        }

        sensX /= longueur;
        sensY /= longueur;

        var table = Table(coup);
        if (massif)
        {
            return (sensX, sensY, table.ReculLourdPx);
        }

        if (table.ReculCotePx <= 0)
        {
            return (sensX, sensY, table.ReculPx);
        }

        var latX = -sensY;
        var latY = sensX;
        if (latY < 0f || latY == 0f && latX < 0f)
        {
            latX = -latX;
            latY = -latY;
        }

        var x = table.ReculPx * sensX + table.ReculCotePx * latX;
        var y = table.ReculPx * sensY + table.ReculCotePx * latY;
        var poussee = MathF.Sqrt(x * x + y * y);
        return (x / poussee, y / poussee, poussee);
    }

    /// <summary>
    /// Without Long, the simple values pass through. With Long, both values come from Etats, and
    /// the duration is floored at LancerPlancherMs.
    /// </summary>
    public static (int Distance, int Duree) Lancer(FormeDeLancer forme, int simplePx, int simpleMs)
    {
        if ((forme & FormeDeLancer.Long) == 0)
        {
            return (simplePx, simpleMs);
        }

        var etats = Reglages.Etats;
        return (etats.LancerLongPx, Math.Max(LancerPlancherMs, etats.LancerLongMs));
    }

    /// <summary>
    /// Ease-out 1 - (1 - t)², which is 0 at 0 and 1 at 1 and flattens toward the end.
    /// </summary>
    private static float Freinee(float t) => 1f - (1f - t) * (1f - t);

    /// <summary>
    /// Inverse of Freinee, clamped to 0..1. Example: 0.75 gives 0.75 / 1.5 = 0.5, and Freinee(0.5)
    /// = 0.75.
    /// </summary>
    public static float PartDuTemps(float partDuTrajet) =>
        partDuTrajet <= 0f ? 0f : partDuTrajet >= 1f ? 1f : partDuTrajet / (1f + MathF.Sqrt(1f - partDuTrajet));

    /// <summary>
    /// Runs the ease-out clock only up to PartDuTemps and rescales it so the result reaches 1 at t
    /// = 1. A part outside (0, 1) uses the plain curve. Example: part 0.75 at t 0.5 gives a clock
    /// of 0.25, and 0.4375 / 0.75 ≈ 0.58.
    /// </summary>
    public static float Progression(float t, float partDuTrajet)
    {
        t = Math.Clamp(t, 0f, 1f);
        if (partDuTrajet <= 0f || partDuTrajet >= 1f)
        {
            return Freinee(t);
        }

        if (t >= 1f)
        {
            return 1f;
        }

        var horloge = t * PartDuTemps(partDuTrajet);
        return MathF.Min(1f, horloge * (2f - horloge) / partDuTrajet);
    }

    /// <summary>
    /// Example: 400 ms with part 0.75 and a floor of 100 gives 200.
    /// </summary>
    public static int DureeCoupee(int dureeMs, float partDuTrajet, int plancherMs) =>
        Math.Max(plancherMs, (int)Math.Round(dureeMs * (double)PartDuTemps(partDuTrajet)));

    public static int PartDuDecor(MatiereDArret matiere)
    {
        var decor = Reglages.Decor;
        return matiere switch
        {
            MatiereDArret.Arbre => decor.PartArbre,
            MatiereDArret.Rocher => decor.PartRocher,
            MatiereDArret.Falaise => decor.PartFalaise,
            MatiereDArret.Corps => decor.PartCorps,
            MatiereDArret.Petit => decor.PartPetit,
            MatiereDArret.Sol => decor.PartSol,
            _ => 0,
        };
    }

    /// <summary>
    /// Both shares are percentages, hence the division by 10000, and the result is rounded away
    /// from zero. Example: 120 damage, share 50, global 80 gives 48. Damage of zero or less gives
    /// 0.
    /// </summary>
    public static long DegatsDArret(long degatsDUnDirect, MatiereDArret matiere)
    {
        if (degatsDUnDirect <= 0)
        {
            return 0;
        }

        var part = PartDuDecor(matiere) * (double)Reglages.Decor.PartGlobalePourcent;
        return (long)Math.Round(degatsDUnDirect * part / 10000.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Aliases sharing these values, such as Bois, Pierre and Roche, match too.
    /// </summary>
    public static bool EstDur(MatiereDArret matiere) =>
        matiere is MatiereDArret.Arbre or MatiereDArret.Rocher or MatiereDArret.Falaise;

    /// <summary>
    /// Bit 0 holds the link, and bits 1 to 4 hold the direction value plus one, or 0 when the
    /// direction is outside 0..7. Example: linked with direction value 2 gives 1 | 3 &lt;&lt; 1 =
    /// 7, which DirectionTenue reads back as 2.
    /// </summary>
    public static byte OctetDeLien(bool lie, Enums.Direction tenue)
    {
        var valeur = (int)tenue is >= 0 and <= 7 ? (int)tenue + 1 : 0;
        return (byte)((lie ? 1 : 0) | (valeur << 1));
    }

    public static bool EstLie(byte octet) => (octet & 0x01) != 0;

    public static Enums.Direction DirectionTenue(byte octet)
    {
        var valeur = (octet >> 1) & 0x0F;
        return valeur is < 1 or > 8 ? Enums.Direction.None : (Enums.Direction)(valeur - 1);
    }

    /// <summary>
    /// Sets Boule from repousse or a consumed Long, Kiai from souleve or Cueilli, Onde from flanc
    /// or Critique, and Signature from lance or plante. Several flags can be set together.
    /// </summary>
    public static MomentHeritage Moments(
        bool repousse,
        bool flanc,
        bool souleve,
        bool plante,
        bool lance,
        FormeDeLancer consommee)
    {
        var moments = MomentHeritage.Aucun;
        if (repousse || (consommee & FormeDeLancer.Long) != 0)
        {
            moments |= MomentHeritage.Boule;
        }

        if (souleve || (consommee & FormeDeLancer.Cueilli) != 0)
        {
            moments |= MomentHeritage.Kiai;
        }

        if (flanc || (consommee & FormeDeLancer.Critique) != 0)
        {
            moments |= MomentHeritage.Onde;
        }

        if (lance || plante)
        {
            moments |= MomentHeritage.Signature;
        }

        return moments;
    }

    /// <summary>
    /// Requires a recorded hit above 0. Example: a hit at 1000 with memory 500 and tolerance 50
    /// stays valid through 1550.
    /// </summary>
    public static bool LienValable(long maintenant, long coupPorteA, int memoireMs, int toleranceMs) =>
        coupPorteA > 0 && maintenant - coupPorteA <= memoireMs + toleranceMs;

    /// <summary>
    /// Example: hold 300, stop 200 and start 50 give 200, while start 0 gives 300.
    /// </summary>
    public static int DepartDuLien(int tenueMs, int arretMs, int departMs) =>
        departMs > 0 ? Math.Clamp(departMs, Math.Min(arretMs, tenueMs), tenueMs) : tenueMs;

    /// <summary>
    /// Parses BouleSortId on each call. Guid.Empty or an unparseable setting gives false.
    /// </summary>
    public static bool EstLaBoule(Guid sortId)
    {
        return sortId != Guid.Empty &&
            Guid.TryParse(Reglages.Techniques.BouleSortId, out var id) &&
            id == sortId;
    }

    /// <summary>
    /// Puts the direction value plus one in the low bits and sets bit 7 for a full kiai. Example:
    /// value 5, full, gives 0x86, and SensDuKiai, which reads bits 0 to 3 only, returns 5.
    /// </summary>
    public static byte OctetDuKiai(Enums.Direction sens, bool plein)
    {
        var valeur = (int)sens is >= 0 and <= 7 ? (int)sens + 1 : 0;
        return (byte)(valeur | (plein ? 0x80 : 0));
    }

    public static Enums.Direction SensDuKiai(byte octet)
    {
        var valeur = octet & 0x0F;
        return valeur is < 1 or > 8 ? Enums.Direction.None : (Enums.Direction)(valeur - 1);
    }

    public static bool KiaiPlein(byte octet) => (octet & 0x80) != 0;

    public static int PalierDuRayon(long chargeMs, int palier2Ms, int palier3Ms) =>
        chargeMs >= palier3Ms ? 2 : chargeMs >= palier2Ms ? 1 : 0;

    /// <summary>
    /// Example: 80 % when full at 150 % gives 1.2, while 120 % would give 1.8 and is clamped to
    /// 1.5.
    /// </summary>
    public static float FacteurDuRayon(int pourcentDuPalier, bool plein, int pleinPourcent) =>
        Math.Clamp(
            pourcentDuPalier / 100f * (plein ? pleinPourcent / 100f : 1f),
            0.01f,
            1.5f);
}

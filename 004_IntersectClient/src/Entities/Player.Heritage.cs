using Intersect.Client.Core.Controls;
using Intersect.Client.Core.Sounds;
using Intersect.Client.Framework.Input;
using Intersect.Client.General;
using Intersect.Client.Maps;
using Intersect.Client.Networking;
using Intersect.Enums;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;
using Intersect.Framework.Core.GameObjects.Maps.Attributes;
using Intersect.Network.Packets.Client;

namespace Intersect.Client.Entities;

/// <summary>
/// Les coups du joueur de ce client : la touche d'attaque (un coup, ou une charge tenue puis lâchée), et, quand
/// les Arts de bataille sont actifs (<see cref="Heritage"/>), le coup que les touches demandent dans la série.
/// </summary>
public partial class Player
{
    /// <summary>La distance, en cases, au-delà de laquelle un coup ne touche pas sa cible.</summary>
    private const float PorteeDuCoupCases = 1.5f;

    private bool _attaqueTenue;

    private long _attaqueTenueDepuis;

    private bool _chargeCommencee;

    /// <summary>Le rang du dernier coup de la série, son heure, et le rang d'avant lui.</summary>
    private int _rang;

    private int _rangAvant;

    private long _dernierCoupA;

    /// <summary>Le dernier front d'une direction déjà pris par un coup.</summary>
    private long _dernierFrontUtilise = long.MinValue;

    /// <summary>La durée que ce client a donnée au coup en cours.</summary>
    private int _dureeLocale;

    private Guid _rueeCible;

    private long _rueeFin;

    /// <summary>La part de la recharge du bond qui reste, de 0 (prêt) à 1.</summary>
    public float RechargeDuDash { get; set; }

    /// <summary>La série est ouverte : le dernier coup date de moins que la fenêtre d'une série.</summary>
    public bool SerieHeritageOuverte => _rang > 0 && Timing.Global.Milliseconds - _dernierCoupA <= Options.Instance.Combat.ComboWindow;

    /// <summary>Un appui attend que le coup en cours finisse.</summary>
    public bool UnCoupAttendHeritage(long maintenant) => AppuiQuiAttendHeritage != 0;

    /// <summary>Une direction est tenue : l'élan la suit plutôt que la cible.</summary>
    public bool DirectionTenuePourLElan() => Heritage.Appuis.Tenues.Any(tenue => tenue);

    /// <summary>La série garde son rang : le coup qui vient la continue.</summary>
    public void GarderLeRangHeritage() => _dernierCoupA = Timing.Global.Milliseconds;

    /// <summary>Un coup repris (choc, refus) rend à la série le rang qu'elle avait avant lui.</summary>
    public void RendreLeCompteDAvant(Guid cible)
    {
        _rang = _rangAvant;
        PasDuCoup = Math.Max(0, _rangAvant);
        if (_rang == 0)
        {
            EnnemiDeLaSerieHeritage = Guid.Empty;
        }
    }

    /// <summary>Le coup que les touches demandent contre un corps à (<paramref name="ecartX"/>, <paramref name="ecartY"/>).</summary>
    public (CoupHeritage coup, Direction touche, long pressa, SensDeDirection sens) DemandeHeritageContre(float ecartX, float ecartY)
    {
        var maintenant = DeplacementLibre.MaintenantLocal;

        return Heritage.Choix.Demande(
            Heritage.Appuis.PresseA, Heritage.Appuis.Tenues, maintenant, maintenant, _dernierFrontUtilise, true, ecartX, ecartY, Level);
    }

    /// <summary>Le coup qui sortirait maintenant contre la cible.</summary>
    public CoupHeritage DemandeHeritageProbable()
    {
        var demande = CoupHeritage.Aucun;
        if (Target is { } cible && PositionMonde(out var x, out var y) && cible.PositionMonde(out var cx, out var cy))
        {
            demande = DemandeHeritageContre(cx - x, cy - y).coup;
        }

        return HeritageRegles.Suite(RangSuivant(), demande, Options.Instance.Combat.ComboHits).Coup;
    }

    /// <summary>La ruée que le serveur fait faire vers <paramref name="cible"/> : son coup part à l'arrivée.</summary>
    public void NoterLaRueeHeritage(Guid cible, int dureeMs)
    {
        _rueeCible = cible;
        _rueeFin = Timing.Global.Milliseconds + Math.Max(0, dureeMs);
    }

    /// <summary>
    /// L'écho d'un coup qui vient de la ruée : il part à l'arrivée sur la cible de la ruée. Faux sans ruée
    /// notée.
    /// </summary>
    public bool FrapperALArriveeDeLaRuee(byte pas, byte coup, int duree)
    {
        if (_rueeCible == Guid.Empty || !HeritageRegles.EstUnCoupJoue(coup) ||
            !Globals.Entities.TryGetValue(_rueeCible, out var cible) || cible == null)
        {
            return false;
        }

        _rueeCible = Guid.Empty;
        Jouer(cible, (CoupHeritage)coup, pas, 0, duree + Options.Instance.Combat.Heritage.MargeClientMs);
        Heritage.LancerALArrivee(this, cible, (CoupHeritage)coup);

        return true;
    }

    /// <summary>
    /// L'écho du serveur pour le coup en cours : son pas dans la série, et sa durée, sur laquelle la fin du geste
    /// se recale. Un coup nul le refuse : le geste s'arrête là.
    /// </summary>
    public void EchoHeritage(byte pas, byte coup, int duree)
    {
        DernierCoupRefuseHeritage = coup == (byte)CoupHeritage.Aucun;
        if (DernierCoupRefuseHeritage)
        {
            AttackTimer = Math.Min(AttackTimer, Timing.Global.Milliseconds);
            FinirLeCoup();

            return;
        }

        if (pas > 0)
        {
            _rang = pas;
            PasDuCoup = pas;
        }

        var (fin, dureeLocale) = Heritage.Choix.FinRecalee(AttackTimer, _dureeLocale, duree);
        AttackTimer = fin;
        _dureeLocale = dureeLocale;
    }

    /// <summary>
    /// Où une poussée de (<paramref name="reculX"/>, <paramref name="reculY"/>) sur <paramref name="reculTotal"/>
    /// pixels mène la cible depuis (<paramref name="x"/>, <paramref name="y"/>), arrêtée par les murs de ses
    /// cartes.
    /// </summary>
    public (float X, float Y) BornerUnePousseeHeritage(Entity cible, float x, float y, float reculX, float reculY, float reculTotal)
    {
        var carte = Options.Instance.Map;

        return Heritage.Poussee.Borner(
            x, y, reculX, reculY, reculTotal, cible.RayonDuCorps, carte.TileWidth, carte.TileHeight, CaseBloquee, null, true);
    }

    /// <summary>Une case du monde qui arrête les corps : un mur, ou hors des cartes chargées.</summary>
    private static bool CaseBloquee(int caseX, int caseY)
    {
        var carte = Options.Instance.Map;
        var grilleX = (int)MathF.Floor(caseX / (float)carte.MapWidth);
        var grilleY = (int)MathF.Floor(caseY / (float)carte.MapHeight);
        if (!MapInstance.TryGet(Globals.MapAt(grilleX, grilleY), out var map) || map == null)
        {
            return true;
        }

        return map.AttributeAt(caseX - grilleX * carte.MapWidth, caseY - grilleY * carte.MapHeight) is MapBlockedAttribute;
    }

    /// <summary>
    /// Une technique lancée pendant un coup attend que son contact soit jugé, puis part liée à la cible du coup
    /// (<see cref="Heritage.Lien"/>), le joueur tourné vers elle.
    /// </summary>
    partial void OnUsingSpell(int slot, ref Guid target, ref bool held)
    {
        if (!Heritage.Actif)
        {
            return;
        }

        if (Heritage.Lien.Garder(this, slot))
        {
            held = true;

            return;
        }

        target = Heritage.Lien.CibleDe(target);
        Heritage.Lien.Tourner(this);
    }

    /// <summary>Le joueur ne marche pas pendant le geste d'un coup qui fige, un clash qui le tient, ni étourdi.</summary>
    partial void OnCombatMovement(Direction direction, ref bool held) =>
        held |= Heritage.MarcheFigee(this) || Clash.Retient(this) || Echanges.EstSonne(this);

    /// <summary>Ce que les coups font du joueur de ce client à chaque image, après son pas.</summary>
    partial void OnLocalUpdated(long now) => UpdateCombat(now);

    private void UpdateCombat(long now)
    {
        Heritage.Appuis.Relever();
        Echanges.SuivreLaCharge(this);
        Echanges.SuivreLaRuee(this);
        Heritage.Suivre(this);

        if (CoupEnCours != CoupHeritage.Aucun && !IsAttacking)
        {
            FinirLeCoup();
        }

        if (EnnemiDeLaSerieHeritage != Guid.Empty && !SerieHeritageOuverte)
        {
            EnnemiDeLaSerieHeritage = Guid.Empty;
        }

        var tenue = !IsBusy && (Controls.IsGameControlPressed(Control.AttackInteract) || Controls.IsGameControlPressed(Control.Attack));
        var neuf = tenue && !_attaqueTenue;
        if (neuf)
        {
            _attaqueTenueDepuis = now;
        }

        _attaqueTenue = tenue;
        if (ActiverLEvenement())
        {
            return;
        }

        if (Clash.LireLaTouche(this, neuf))
        {
            return;
        }

        // Un clic sur une ressource y envoie le joueur : il la récolte une fois devant elle.
        if (neuf && RessourceCliquee() is { } cliquee)
        {
            RecolteAuClic = cliquee.Id;
            TryTarget(cliquee);
        }

        if (RecolteDejaEnCours)
        {
            SuivreLaRecolteAuClic(now);

            return;
        }

        if (neuf || AppuiQuiAttendHeritage != 0 && !IsAttacking)
        {
            AppuiQuiAttendHeritage = 0;
            Frapper(now);
        }
        else if (tenue && !_chargeCommencee && Target != null && !Heritage.Actif &&
                 now - _attaqueTenueDepuis >= Options.Instance.Combat.CoupChargeArmementMs)
        {
            // Held past the arming time: the charge begins.
            _chargeCommencee = true;
            Echanges.CommencerLaCharge(this);
            PacketSender.SendAttack(TargetId, false, GesteDeCoup.ChargeDebut);
        }
        else if (!tenue && _chargeCommencee)
        {
            _chargeCommencee = false;
            Echanges.LacherLaChargeLocale(this, Target);
            PacketSender.SendAttack(TargetId, true, GesteDeCoup.ChargeLacher);
        }
    }

    /// <summary>
    /// Un appui sur la touche d'attaque. Pendant un geste, l'appui attend sa fin. Sinon le coup part vers la
    /// cible : celui que les touches demandent dans la série quand les Arts de bataille sont actifs ; lourd
    /// avec la touche de l'attaque lourde tenue.
    /// </summary>
    private void Frapper(long now)
    {
        if (IsDying || IsCasting || IsBlocking || Heritage.EtatSubi(this))
        {
            return;
        }

        if (IsAttacking)
        {
            if (Heritage.Actif)
            {
                AppuiQuiAttendHeritage = DeplacementLibre.MaintenantLocal;
            }

            return;
        }

        Heritage.AvantUneAutreAction();
        var cible = Target is { IsDisposed: false, IsDying: false } visee && APortee(visee) ? visee : CibleAutomatique();
        if (cible != null && cible != Target)
        {
            TryTarget(cible);
        }

        // Un coin de pêche n'est pas un corps à frapper : la ligne s'y lance d'un coup simple, Arts de bataille ou non.
        if (!Heritage.Actif || cible == null && Recolte.CoinDePecheDevant(this) != null)
        {
            var duree = CalculateAttackTime();
            AttackTimer = now + duree;
            ResetSpriteFrame();
            Tourner(cible);
            CombatAudio.Swing(this);
            PacketSender.SendAttack(cible?.Id ?? Guid.Empty, Controls.IsGameControlPressed(Control.AttackInteractModifier));
            if (cible != null)
            {
                CombatFeedback.OnLocalStrike(cible, duree);
            }

            return;
        }

        if (cible == null || !PositionMonde(out var x, out var y) || !cible.PositionMonde(out var cx, out var cy))
        {
            return;
        }

        var local = DeplacementLibre.MaintenantLocal;
        var (demande, _, pressa, _) = Heritage.Choix.Demande(
            Heritage.Appuis.PresseA, Heritage.Appuis.Tenues, Heritage.Appuis.CoupPresseA, local, _dernierFrontUtilise, false,
            cx - x, cy - y, Level);
        if (demande != CoupHeritage.Aucun)
        {
            _dernierFrontUtilise = pressa;
        }

        var (rang, coup) = HeritageRegles.Suite(RangSuivant(), demande, Options.Instance.Combat.ComboHits);
        _rangAvant = _rang;
        Jouer(cible, coup, rang, 0, HeritageRegles.DureeClient(coup, CalculateAttackTime()));
        Tourner(cible);
        PacketSender.SendAttack(cible.Id, Controls.IsGameControlPressed(Control.AttackInteractModifier), coup: (byte)coup);
        Heritage.Lancer(this, cible, coup);
    }

    /// <summary>Le joueur passe devant la cible qu'il vient de frapper (<see cref="Heritage.Devant"/>).</summary>
    public override float SortY
    {
        get
        {
            if (!Heritage.Actif)
            {
                return base.SortY;
            }

            Heritage.RangeePourLeTri(this, (int)MathF.Floor(Origin.Y / Math.Max(1, Options.Instance.Map.TileHeight)));

            return Heritage.PiedsPourLeTri(this);
        }
    }

    /// <summary>Le rang du prochain coup : la suite de la série ouverte sur la même cible, sinon le premier.</summary>
    private byte RangSuivant() =>
        (byte)(SerieHeritageOuverte && EnnemiDeLaSerieHeritage == TargetId ? Math.Min(_rang + 1, byte.MaxValue) : 1);

    /// <summary>Joue le coup <paramref name="coup"/> au pas <paramref name="rang"/> de la série, pour <paramref name="duree"/> millisecondes.</summary>
    private void Jouer(Entity cible, CoupHeritage coup, int rang, int avance, int duree)
    {
        var now = Timing.Global.Milliseconds;
        _dureeLocale = Math.Max(1, duree);
        AttackTimer = now + _dureeLocale;
        _rang = Math.Max(1, rang);
        PasDuCoup = _rang;
        _dernierCoupA = now;
        EnnemiDeLaSerieHeritage = cible.Id;
        DernierCoupRefuseHeritage = false;
        CibleDuCoupEnCours = cible.Id;
        NoterLeCoupHeritage(coup, avance, cible.Id);
        ChoisirLaPlancheDuPas((byte)Math.Clamp(_rang, 1, byte.MaxValue));
        ResetSpriteFrame();
    }

    private void FinirLeCoup()
    {
        NoterLeCoupHeritage(CoupHeritage.Aucun, 0, Guid.Empty);
        CibleDuCoupEnCours = Guid.Empty;
    }

    /// <summary>
    /// La cible que l'attaque prend d'elle-même, faute d'une visée à portée : le corps le plus proche à portée du
    /// coup (plus l'allonge des Arts de bataille), devant le joueur de préférence ; en combat, les ressources sont
    /// laissées, et la référence de la série reste tenue tant qu'aucun autre n'est devant.
    /// </summary>
    private Entity? CibleAutomatique()
    {
        if (!PositionMonde(out var x, out var y))
        {
            return null;
        }

        var sansRessources = Heritage.Cible.IgnoreLesRessources(this);
        var referenceId = Heritage.Cible.ReferenceDe(this);
        Entity? meilleure = null;
        Entity? reference = null;
        var meilleureDevant = false;
        var meilleureDistance = float.MaxValue;
        foreach (var entite in Globals.Entities.Values)
        {
            if (entite == null || entite == this || entite.IsDisposed || entite.IsDying || entite.IsHidden || entite.IsDead ||
                !entite.CanBeAttacked || entite is Critter ||
                entite.Type is not (EntityType.GlobalEntity or EntityType.Resource) || entite is Resource && sansRessources ||
                !entite.PositionMonde(out var ex, out var ey))
            {
                continue;
            }

            var (dx, dy) = (ex - x, ey - y);
            var distance = dx * dx + dy * dy;
            var portee = PorteeDuCoupCases * Options.Instance.Map.TileWidth + entite.RayonDuCorps + Heritage.Cible.AllongePour(this, entite, dx, dy);
            if (distance > portee * portee)
            {
                continue;
            }

            if (entite.Id == referenceId && Heritage.Cible.ReferenceAPortee(dx, dy))
            {
                reference = entite;
            }

            var devant = Heritage.Cible.DansLArc(dx, dy, DirectionFacing);
            if (meilleure == null || devant && !meilleureDevant || devant == meilleureDevant && distance < meilleureDistance)
            {
                (meilleure, meilleureDevant, meilleureDistance) = (entite, devant, distance);
            }
        }

        return meilleure == null ? null : Heritage.Cible.Reference(meilleure, meilleureDevant, reference);
    }

    /// <summary>
    /// La ressource que le clic du joueur désigne : un coin de pêche se prend sur son bouillon, une autre sur son
    /// image ; rien sans clic dans le monde.
    /// </summary>
    private static Resource? RessourceCliquee()
    {
        if (Globals.InputManager is not { } entrees || !entrees.IsMouseButtonDown(MouseButton.Left) ||
            Core.Input.IsTakenByInterface(MouseButton.Left))
        {
            return null;
        }

        var pointeur = Core.Graphics.ConvertToWorldPoint(entrees.GetMousePosition());

        return Globals.Entities.Values.OfType<Resource>().FirstOrDefault(
            ressource => !ressource.IsDead &&
                         (ressource.Descriptor?.Tool == Recolte.Peche ? Recolte.SurLeBouillon(ressource, pointeur.X, pointeur.Y) : ressource.IsHovered));
    }

    /// <summary>
    /// La récolte au clic : le joueur marche vers la ressource jusqu'à lui faire face (un coin de pêche : jusqu'à
    /// l'avoir dans son lancer), puis la frappe coup après coup jusqu'à ce qu'elle soit épuisée. Une touche de
    /// marche, ou un mur sur le chemin, y fait renoncer.
    /// </summary>
    private void SuivreLaRecolteAuClic(long now)
    {
        if (!Globals.Entities.TryGetValue(RecolteAuClic, out var entite) || entite is not Resource { IsDead: false, IsDisposed: false } ressource ||
            InputDirection() != Direction.None)
        {
            AnnulerLaRecolteAuClic();

            return;
        }

        if (FaitFaceA(ressource))
        {
            if (!IsAttacking)
            {
                Frapper(now);
            }

            return;
        }

        if (IsMoving || Dashing != null || IsBusy || !PositionMonde(out var x, out var y) || !ressource.PositionMonde(out var rx, out var ry))
        {
            return;
        }

        var demiCase = Options.Instance.Map.TileWidth / 2f;
        var direction = DirectionFromInput(ry - y < -demiCase, ry - y > demiCase, rx - x < -demiCase, rx - x > demiCase, false, DirectionFacing);
        if (direction == Direction.None || !TryMove(direction) && !FaitFaceA(ressource))
        {
            AnnulerLaRecolteAuClic();
        }
    }

    /// <summary>Le joueur fait face à la ressource : sur la case devant lui, ou un coin de pêche dans son lancer.</summary>
    private bool FaitFaceA(Resource ressource)
    {
        if (ressource.Descriptor?.Tool == Recolte.Peche)
        {
            return Recolte.CoinDePecheDevant(this) == ressource;
        }

        var (dx, dy) = Delta(DirectionFacing);

        return ressource.MapId == MapId && ressource.X == X + dx && ressource.Y == Y + dy;
    }

    /// <summary>La cible est assez près pour que le coup la touche.</summary>
    private bool APortee(Entity cible)
    {
        if (!PositionMonde(out var x, out var y) || !cible.PositionMonde(out var cx, out var cy))
        {
            return false;
        }

        var portee = PorteeDuCoupCases * Options.Instance.Map.TileWidth + cible.RayonDuCorps;

        return (cx - x) * (cx - x) + (cy - y) * (cy - y) <= portee * portee;
    }

    /// <summary>Le joueur se tourne vers la cible, et le dit au serveur.</summary>
    private void Tourner(Entity? cible)
    {
        if (cible == null || !PositionMonde(out var x, out var y) || !cible.PositionMonde(out var cx, out var cy) ||
            (Heritage.Actif ? Heritage.Cible.RegardVers(cx - x, cy - y, DirectionFacing) : CorpsACorps.DirectionVers(cx - x, cy - y))
                is not (not Direction.None and var direction) ||
            direction == DirectionFacing)
        {
            return;
        }

        DirectionFacing = direction;
        PacketSender.SendDirection(direction);
    }
}

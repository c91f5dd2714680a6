using Intersect.Client.Framework.Entities;
using Intersect.Enums;
using Intersect.Client.Framework.GenericClasses;
using Intersect.Client.Framework.Graphics;
using Intersect.Framework.Core;
using Intersect.Framework.Core.Entities;

namespace Intersect.Client.Entities;

/// <summary>
/// Ce que les Arts de bataille (<see cref="Heritage"/>) tiennent sur chaque corps : le coup en cours et son
/// image, la planche du pas de la série, la poussée qu'un coup lui donne.
/// </summary>
public partial class Entity
{
    #region Ce que les coups lisent du corps

    /// <summary>Comment un monstre réagit aux joueurs ; les coups ne cherchent que les agressifs.</summary>
    public NpcAggression Aggression { get; set; }

    /// <summary>Le corps peut être frappé.</summary>
    public bool CanBeAttacked { get; set; } = true;

    #endregion

    #region Le coup et son image

    /// <summary>La planche de coup du pas de la série (1 pour le premier), choisie quand le geste part.</summary>
    public byte PasDeLaPlanche { get; private set; } = 1;

    /// <summary>Choisit la planche de coup du pas <paramref name="pas"/> de la série.</summary>
    public void ChoisirLaPlancheDuPas(byte pas) => PasDeLaPlanche = Math.Max((byte)1, pas);

    /// <summary>
    /// Note le coup que le corps joue : <see cref="CoupHeritage.Aucun"/> le finit. Un coup joué devient aussi le
    /// dernier coup, sur sa cible quand elle est connue, jusqu'à la fin du geste.
    /// </summary>
    public void NoterLeCoupHeritage(CoupHeritage coup, int avance, Guid cible)
    {
        CoupEnCours = coup;
        AvanceDuCoupEnCours = coup == CoupHeritage.Aucun ? 0 : Math.Max(0, avance);
        if (coup == CoupHeritage.Aucun)
        {
            return;
        }

        DernierCoupHeritage = coup;
        if (cible != Guid.Empty)
        {
            CibleDuDernierCoupHeritage = cible;
        }

        FinDuDernierCoupHeritage = AttackTimer;
    }

    /// <summary>
    /// Vrai quand un coup du corps est en cours, ou a fini il y a moins de <paramref name="fenetreMs"/> ;
    /// <paramref name="cible"/> dit qui il visait.
    /// </summary>
    public bool CoupHeritageRecent(long maintenant, int fenetreMs, out Guid cible)
    {
        cible = CibleDuDernierCoupHeritage;
        var recent = CoupEnCours != CoupHeritage.Aucun && IsAttacking ||
                     DernierCoupHeritage != CoupHeritage.Aucun && maintenant - FinDuDernierCoupHeritage < fenetreMs;

        return recent && cible != Guid.Empty;
    }

    /// <summary>
    /// De combien de rangées de cases la cible se tient plus bas que la rangée <paramref name="rangee"/> du
    /// corps ; rien quand l'un des deux n'a pas de carte.
    /// </summary>
    public int? RangeesPlusBasPourLeTri(Entity cible, int rangee)
    {
        if (!cible.PositionMonde(out _, out var y) || DrawMap == null)
        {
            return null;
        }

        return (int)MathF.Floor(y / Math.Max(1, Options.Instance.Map.TileHeight)) - rangee;
    }

    /// <summary>L'image du coup en cours à <paramref name="tempsDuGeste"/> ; rien sans coup qui ait la sienne.</summary>
    public int? ImageDuCoupHeritage(long tempsDuGeste) =>
        Heritage.Image(CoupEnCours, (int)Math.Clamp(tempsDuGeste, 0, int.MaxValue), DureeDuGeste(), AvanceDuCoupEnCours, Heritage.ImagesDUnePlanche)?.Numero;

    /// <summary>
    /// La planche du montant sur la planche de coup : la seconde, celle du coup sauté pour les corps qui n'ont
    /// pas de montant ; rien quand la planche n'en a qu'une.
    /// </summary>
    public int? PlancheDuMontantHeritage(int planches)
    {
        if (planches < 2)
        {
            return null;
        }

        return Heritage.CorpsSansMontant(Sprite) ? Heritage.PlancheDuCoupSaute : Heritage.ColonneDuMontant(Heritage.VolTenu(Sprite), 1);
    }

    /// <summary>
    /// Le cadre du coup en cours dans la planche de coup : la planche de la pose (frappe, pieds pour les fauches,
    /// montant), la rangée de la direction, l'image du moment. Faux quand le coup n'a pas d'image propre.
    /// </summary>
    public bool PoseDuCoupHeritage(int rangee, ref IGameTexture? texture, ref FloatRect source)
    {
        if (CoupEnCours == CoupHeritage.Aucun || !IsAttacking || !AnimatedTextures.TryGetValue(SpriteAnimations.Attack, out var planche))
        {
            return false;
        }

        var directions = Math.Max(1, Options.Instance.Sprites.Directions);
        var largeur = planche.Width / Heritage.ImagesDUnePlanche;
        var hauteur = Texture is { } marche ? marche.Height / directions : planche.Height / directions;
        if (largeur <= 0 || hauteur <= 0)
        {
            return false;
        }

        var planches = Math.Max(1, planche.Height / (hauteur * directions));
        var image = Heritage.Image(CoupEnCours, (int)Math.Clamp(Heritage.TempsDuGeste(this), 0, int.MaxValue), DureeDuGeste(), AvanceDuCoupEnCours, Heritage.ImagesDUnePlanche);
        if (image is not { } pose)
        {
            return false;
        }

        var numero = pose.Pose switch
        {
            Heritage.PoseDuCoup.PlancheDuMontant => PlancheDuMontantHeritage(planches) ?? 0,
            _ when HeritageRegles.EstUneFauche(CoupEnCours) => Heritage.PlancheDesPieds(this, planches),
            _ => 0,
        };

        texture = planche;
        source = new FloatRect(
            Math.Clamp(pose.Numero, 0, Heritage.ImagesDUnePlanche - 1) * largeur,
            (Math.Min(numero, planches - 1) * directions + Math.Clamp(rangee, 0, directions - 1)) * hauteur,
            largeur,
            hauteur);

        return true;
    }

    #endregion

    #region La poussée

    private (float X, float Y) _pousseeDepart;

    private (float X, float Y) _pousseeArrivee;

    private long _pousseeDebut;

    private float _pousseeDureeMs;

    private long _pousseeFin;

    /// <summary>La dernière heure locale où la poussée a avancé.</summary>
    private long _pousseeVue;

    /// <summary>
    /// Commence à pousser le corps de (<paramref name="sensX"/>, <paramref name="sensY"/>) pixels en
    /// <paramref name="dureeMs"/>, depuis où il se tient, à l'heure locale <paramref name="maintenant"/>.
    /// </summary>
    public void CommencerUnePousseeHeritage(float sensX, float sensY, long maintenant, float dureeMs)
    {
        _pousseeDepart = (OffsetX, OffsetY);
        _pousseeArrivee = (OffsetX + sensX, OffsetY + sensY);
        _pousseeDebut = maintenant;
        _pousseeVue = maintenant;
        _pousseeDureeMs = Math.Max(1f, dureeMs);
        _pousseeFin = 0;
        PousseeHeritageEnCours = true;
        SeRecentre = false;
    }

    /// <summary>
    /// Avance la poussée à <paramref name="maintenant"/>. Arrivé, le corps attend <paramref name="attendueMs"/>
    /// que le serveur dise où il est, puis revient au milieu de sa case. Faux quand tout est fini.
    /// </summary>
    public bool AvancerLaPousseeHeritage(float ecoule, long maintenant, int attendueMs)
    {
        if (!PousseeHeritageEnCours)
        {
            if (!SeRecentre)
            {
                return false;
            }

            // Back to the middle of the tile at the pace of the pull-back.
            var pas = ecoule / Heritage.Poussee.RetraitMs;
            OffsetX = Rapprocher(OffsetX, 0f, Math.Max(1f, MathF.Abs(OffsetX) * pas));
            OffsetY = Rapprocher(OffsetY, 0f, Math.Max(1f, MathF.Abs(OffsetY) * pas));
            SeRecentre = OffsetX != 0f || OffsetY != 0f;

            return SeRecentre;
        }

        _pousseeVue = maintenant;
        var t = Math.Clamp((maintenant - _pousseeDebut) / _pousseeDureeMs, 0f, 1f);
        var part = HeritageRegles.Progression(t, 1f);
        OffsetX = _pousseeDepart.X + (_pousseeArrivee.X - _pousseeDepart.X) * part;
        OffsetY = _pousseeDepart.Y + (_pousseeArrivee.Y - _pousseeDepart.Y) * part;
        if (t < 1f)
        {
            return true;
        }

        if (_pousseeFin == 0)
        {
            _pousseeFin = maintenant;
        }

        if (maintenant - _pousseeFin < Math.Max(0, attendueMs))
        {
            return true;
        }

        PousseeHeritageEnCours = false;
        SeRecentre = !IsMoving && (OffsetX != 0f || OffsetY != 0f);

        return SeRecentre;
    }

    /// <summary>Le coup a été repris : le corps revient d'où la poussée l'a pris.</summary>
    public void RetirerLaPousseeHeritage()
    {
        if (!PousseeHeritageEnCours)
        {
            return;
        }

        var (x, y) = (OffsetX, OffsetY);
        _pousseeArrivee = _pousseeDepart;
        _pousseeDepart = (x, y);
        _pousseeDebut = _pousseeVue;
        _pousseeDureeMs = Heritage.Poussee.RetraitMs;
        _pousseeFin = 0;
    }

    /// <summary>Oublie la poussée où elle en est : une glissade du serveur prend la suite.</summary>
    public void OublierLaPousseeHeritage()
    {
        PousseeHeritageEnCours = false;
        SeRecentre = false;
        _pousseeFin = 0;
        if (!IsMoving && Dashing == null)
        {
            OffsetX = 0;
            OffsetY = 0;
        }
    }

    /// <summary>
    /// Les positions du serveur reviennent au corps : une poussée encore en cours cède, et le corps revient au
    /// milieu de sa case.
    /// </summary>
    public void ReprendreSesPositionsSousLaPousseeHeritage(long tempsServeur)
    {
        if (!PousseeHeritageEnCours)
        {
            return;
        }

        PousseeHeritageEnCours = false;
        SeRecentre = OffsetX != 0f || OffsetY != 0f;
    }

    private static float Rapprocher(float de, float vers, float pas) =>
        de < vers ? MathF.Min(vers, de + pas) : MathF.Max(vers, de - pas);

    #endregion
}

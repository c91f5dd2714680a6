/*
 * Tracks tenacity. Coup counts hits spaced within filMs and, on reaching coupsAvant, opens a
 * tenaceMs window [Debut, Fin). The window opens at once, or for a thrown target stays pending
 * until Commencer starts it. While a window is open or pending, Coup counts nothing. PeutRiposter
 * also requires that no riposte is armed yet, Armer marks one, and Finir closes everything and
 * resets the count. Example with coupsAvant 3 and filMs 500: hits at 0, 300 and 700 open the
 * window at 700, while a gap over 500 ms restarts the count.
 */
namespace Intersect.Framework.Core.Entities;

public sealed class HeritageTenacite
{
    private int _compte;

    private long _dernierCoupA;

    public long Debut;

    public long Fin;

    public bool EnAttente;

    public bool RiposteArmee;

    public int Compte => _compte;

    public bool Tenace(long maintenant) => Fin != 0 && maintenant >= Debut && maintenant < Fin;

    public bool PeutRiposter(long maintenant) => Tenace(maintenant) && !RiposteArmee;

    public DebutDeTenacite Coup(long maintenant, bool lance, int filMs, int coupsAvant, int tenaceMs)
    {
        if (coupsAvant <= 0 || tenaceMs <= 0 || EnAttente || Tenace(maintenant))
        {
            return DebutDeTenacite.Aucun;
        }

        if (_compte > 0 && maintenant - _dernierCoupA > Math.Max(0, filMs))
        {
            _compte = 0;
        }

        _dernierCoupA = maintenant;
        if (++_compte < coupsAvant)
        {
            return DebutDeTenacite.Aucun;
        }

        _compte = 0;
        RiposteArmee = false;
        if (lance)
        {
            EnAttente = true;
            Debut = 0;
            Fin = 0;
            return DebutDeTenacite.Debout;
        }

        Debut = maintenant;
        Fin = maintenant + tenaceMs;
        return DebutDeTenacite.Maintenant;
    }

    public bool Commencer(long maintenant, int tenaceMs)
    {
        if (!EnAttente)
        {
            return false;
        }

        EnAttente = false;
        Debut = maintenant;
        Fin = maintenant + Math.Max(0, tenaceMs);
        return Fin > Debut;
    }

    public void Armer() => RiposteArmee = true;

    public bool Finir(long maintenant)
    {
        var etait = EnAttente || Tenace(maintenant);
        EnAttente = false;
        if (Tenace(maintenant))
        {
            Fin = maintenant;
        }

        _compte = 0;
        return etait;
    }
}

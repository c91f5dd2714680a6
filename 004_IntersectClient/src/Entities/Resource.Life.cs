namespace Intersect.Client.Entities;

public partial class Resource
{
    /// <summary>Épuisée à la dernière image ; rien avant la première.</summary>
    private bool? _epuisee;

    /// <summary>La ressource que le serveur épuise puis fait repousser : la récolte joue sa fin et sa repousse.</summary>
    public override bool Update()
    {
        var vivante = base.Update();
        // Survolée sur son image, pas sur le cadre d'une planche d'entité.
        SurvolerLeCoinDePeche();
        if (_epuisee is { } avant && avant != IsDead)
        {
            if (IsDead)
            {
                Recolte.SurEpuisement(this);
            }
            else
            {
                Recolte.SurRepousse(this);
            }
        }

        _epuisee = IsDead;

        return vivante;
    }
}

using Newtonsoft.Json;

namespace Intersect.Client.Maps;

/// <summary>
/// La carte et sa casse : sa signature, les objets touchés que la casse dessine à la place de leurs tuiles.
/// </summary>
public partial class MapInstance
{
    /// <summary>Les objets de la carte dont la casse connaît un état, lus à chaque changement.</summary>
    private int[] _casseObjets = [];

    /// <summary>Les objets que la casse dessine en ce moment à la place de leurs tuiles.</summary>
    private readonly HashSet<int> _casseDessines = [];

    /// <summary>La signature de la casse de cette carte (dans ses données), comparée à celle de casse.json.</summary>
    [JsonProperty]
    public string CasseSignature { get; set; } = string.Empty;

    /// <summary>Les objets touchés de la carte.</summary>
    public IReadOnlyCollection<int> CasseObjets => _casseObjets;

    /// <summary>Vrai quand la casse dessine cet objet à la place de ses tuiles.</summary>
    public bool CasseDessine(int objet) => _casseDessines.Contains(objet);

    /// <summary>Les états de casse de la carte ont changé : la liste des objets touchés se refait.</summary>
    public void CasseChangee()
    {
        _casseObjets = [.. Casse.ObjetsTouches(Id).Keys.Order()];
        _casseDessines.RemoveWhere(objet => !_casseObjets.Contains(objet));
    }
}

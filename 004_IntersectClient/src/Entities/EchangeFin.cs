namespace Intersect.Client.Entities;

/// <summary>
/// Comment un clash ou un contact finit, dans l'index du paquet d'échange qui le clôt.
/// </summary>
internal enum EchangeFin : byte
{
    /// <summary>L'un l'emporte : l'autre est le vaincu.</summary>
    Gagne = 0,

    Egalite = 1,

    /// <summary>Le contact se rompt sans vainqueur.</summary>
    Rupture = 2,
}

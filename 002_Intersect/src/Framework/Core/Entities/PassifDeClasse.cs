/*
 * Class passives, from Aucun at 0 through Cadet at 7 in declaration order.
 */
namespace Intersect.Framework.Core.Entities;

public enum PassifDeClasse
{
    Aucun,

    CoeurPur,

    Orgueil,

    Colere,

    Heritier,

    Insolent,

    Epee,

    Cadet,
}

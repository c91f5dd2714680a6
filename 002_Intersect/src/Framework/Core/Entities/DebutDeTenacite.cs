/*
 * What HeritageTenacite.Coup returns: no tenacity, tenacity started now, or tenacity held pending.
 */
namespace Intersect.Framework.Core.Entities;

public enum DebutDeTenacite : byte
{
    Aucun,

    Maintenant,

    Debout,
}

/*
 * Three black-market articles, numbered 0 to 2 by declaration order.
 */
namespace Intersect.Config;

public enum BlackMarketArticle
{
    SmokeBomb,

    Disguise,

    Jammer,
}

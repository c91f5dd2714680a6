/*
 * The two genders a character may have, as fixed numbers.
 */
namespace Intersect.Enums;

public enum Gender
{
    Male = 0,

    Female = 1,
}

/*
 * Lists eight internal option row kinds as a plain enum without behaviour.
 */
namespace Intersect.Client.Interface.Shared;

internal enum OptionRowKind
{
    Section,
    Toggle,
    Segments,
    Slider,
    Combo,
    Keys,
    Pair,
    PairHeader,
}

/*
 * Declares four dropdown info kinds as a plain enum, no members beyond values.
 */
namespace Intersect.Client.Interface.Game;

public enum DropdownInfoKind
{
    Soft,
    Gold,
    Good,
    Refusal
}

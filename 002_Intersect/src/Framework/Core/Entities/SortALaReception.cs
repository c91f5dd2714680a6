/*
 * Byte-backed reception outcomes: Pose 0, Frappe 1 and Brise 2.
 */
namespace Intersect.Framework.Core.Entities;

public enum SortALaReception : byte
{
    Pose = 0,

    Frappe = 1,

    Brise = 2,
}

/*
 * An event command whose two outcome branches are stored as separate command lists in the event's
 * commandLists dictionary and referenced by Guid from BranchIds. The dictionary-taking constructor
 * creates the ids and their empty lists together. GetCopyData collects the branch lists, and
 * recursively every nested command's lists, into copyLists. FixBranchIds rewrites the ids through
 * an old-to-new mapping.
 */
using System;
using System.Collections.Generic;
using Intersect.GameObjects;

namespace Intersect.Framework.Core.GameObjects.Events.Commands;

public class TeachingTrialCommand : EventCommand
{
    /// <summary>
    /// Leaves both BranchIds as Guid.Empty, with no lists registered.
    /// </summary>
    public TeachingTrialCommand()
    {
    }

    public TeachingTrialCommand(Dictionary<Guid, List<EventCommand>> commandLists)
    {
        for (var i = 0; i < BranchIds.Length; i++)
        {
            // Each branch gets a fresh Guid and an empty list, so the ids always resolve in
            // commandLists.
            BranchIds[i] = Guid.NewGuid();
            commandLists.Add(BranchIds[i], new List<EventCommand>());
        }
    }

    public override EventCommandType Type { get; } = EventCommandType.TeachingTrial;

    public TeachingMaster Master { get; set; } = TeachingMaster.Tortue;

    public int Level { get; set; } = 10;

    public TeachingTrialAction Action { get; set; }

    public long ZeniCost { get; set; }

    /// <summary>The command lists run on each outcome of the trial.</summary>
    public Guid[] BranchIds { get; set; } = new Guid[2];

    public override string GetCopyData(
        Dictionary<Guid, List<EventCommand>> commandLists,
        Dictionary<Guid, List<EventCommand>> copyLists
    )
    {
        foreach (var branchId in BranchIds)
        {
            // Skips empty or unregistered ids, so a command built with the parameterless
            // constructor copies without branches.
            if (branchId == Guid.Empty || !commandLists.ContainsKey(branchId))
            {
                continue;
            }

            // copyLists must not already contain this id, because Dictionary.Add throws on a
            // duplicate key.
            copyLists.Add(branchId, commandLists[branchId]);
            foreach (var command in commandLists[branchId])
            {
                // Recursion lets branching commands nested inside this branch bring their own
                // lists along.
                command.GetCopyData(commandLists, copyLists);
            }
        }

        return base.GetCopyData(commandLists, copyLists);
    }

    public override void FixBranchIds(Dictionary<Guid, Guid> idDict)
    {
        for (var i = 0; i < BranchIds.Length; i++)
        {
            // Ids missing from the mapping are left unchanged.
            if (idDict.ContainsKey(BranchIds[i]))
            {
                BranchIds[i] = idDict[BranchIds[i]];
            }
        }
    }
}

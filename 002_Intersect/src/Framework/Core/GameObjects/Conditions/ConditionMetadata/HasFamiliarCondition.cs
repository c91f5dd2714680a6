/*
 * Condition data naming one familiar by Guid, which is Guid.Empty until set.
 */
using System;

namespace Intersect.Framework.Core.GameObjects.Conditions.ConditionMetadata;

public class HasFamiliarCondition : Condition
{
    public override ConditionType Type { get; } = ConditionType.HasFamiliar;

    public Guid FamiliarId { get; set; } = Guid.Empty;
}

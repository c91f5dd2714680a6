namespace Intersect.GameObjects.Annotations;

/// <summary>What the editor shows for an empty value.</summary>
public enum EmptyBehavior
{
    NoChange = 0,

    ShowNoneOnNullOrEmpty = 1,
}

/// <summary>How the editor shows a text value.</summary>
public enum StringBehavior
{
    NoChange = 0,

    Trim = 1,
}

/// <summary>The editor's label for a field: a group and a key of its strings.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class EditorLabelAttribute(string group, string name) : Attribute
{
    public string Group { get; } = group;

    public string Name { get; } = name;
}

/// <summary>Shows the field's value in the editor.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class EditorDisplayAttribute : Attribute
{
    public EmptyBehavior EmptyBehavior { get; set; }

    public StringBehavior StringBehavior { get; set; }
}

/// <summary>Shows the field's value through a dictionary of the editor's strings.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class EditorDictionaryAttribute(string group, string name) : Attribute
{
    public string Group { get; } = group;

    public string Name { get; } = name;
}

/// <summary>Shows the record a field's id names, by one of its properties.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class EditorReferenceAttribute(Type descriptorType, string descriptorProperty) : Attribute
{
    public Type DescriptorType { get; } = descriptorType;

    public string DescriptorProperty { get; } = descriptorProperty;
}

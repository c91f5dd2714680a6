using System.Reflection;

namespace Intersect.Network;

/// <summary>
/// The packet types both ends know: every concrete <see cref="IntersectPacket"/> of the assembly that
/// holds it, each under a key written ahead of its payload. A key outside the registry is refused.
/// </summary>
public sealed class PacketRegistry
{
    private static readonly Lazy<PacketRegistry> _instance = new(() => new PacketRegistry(typeof(IntersectPacket).Assembly));

    private readonly Dictionary<string, Type> _types = new(StringComparer.Ordinal);

    private readonly Assembly _assembly;

    private readonly Dictionary<Type, string> _keys = new();

    private readonly object _lock = new();

    /// <summary>
    /// The registry built from the assembly of <see cref="IntersectPacket"/>, shared by the client and
    /// the server.
    /// </summary>
    public static PacketRegistry Instance => _instance.Value;

    public PacketRegistry(Assembly assembly)
    {
        _assembly = assembly;
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            types = exception.Types.Where(type => type != null).ToArray()!;
        }

        foreach (var type in types)
        {
            if (type.IsAbstract || type.IsInterface || !typeof(IntersectPacket).IsAssignableFrom(type))
            {
                continue;
            }

            // A generic packet (GetObjectData<T>) is registered open and closed on demand.
            _types[type.FullName!] = type;
        }
    }

    /// <summary>
    /// The number of packet types known, closed generics left out.
    /// </summary>
    public int Count => _types.Count;

    /// <summary>
    /// The key of a packet type: its full name, with the full names of its type arguments for a
    /// generic one.
    /// </summary>
    public string KeyOf(Type type)
    {
        lock (_lock)
        {
            if (_keys.TryGetValue(type, out var key))
            {
                return key;
            }

            var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : type;
            if (!_types.TryGetValue(definition.FullName ?? string.Empty, out var known) || known != definition)
            {
                throw new ArgumentException($"{type} is not a packet type of {_assembly.GetName().Name}", nameof(type));
            }

            key = type.IsGenericType
                ? definition.FullName + "[" + string.Join(",", type.GetGenericArguments().Select(argument => argument.FullName)) + "]"
                : definition.FullName!;
            _keys[type] = key;

            return key;
        }
    }

    /// <summary>
    /// The packet type a key names, or false when the key names none.
    /// </summary>
    public bool TryGetType(string? key, out Type type)
    {
        type = null!;
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        var bracket = key.IndexOf('[');
        if (bracket < 0)
        {
            if (!_types.TryGetValue(key, out var found) || found.IsGenericTypeDefinition)
            {
                return false;
            }

            type = found;
            return true;
        }

        if (key[^1] != ']' || !_types.TryGetValue(key[..bracket], out var definition) || !definition.IsGenericTypeDefinition)
        {
            return false;
        }

        // Type arguments are looked up in the packets' own assembly only, never loaded by name.
        var names = key[(bracket + 1)..^1].Split(',');
        if (names.Length != definition.GetGenericArguments().Length)
        {
            return false;
        }

        var arguments = new Type[names.Length];
        for (var index = 0; index < names.Length; index++)
        {
            var argument = _assembly.GetType(names[index], throwOnError: false);
            if (argument == null)
            {
                return false;
            }

            arguments[index] = argument;
        }

        try
        {
            type = definition.MakeGenericType(arguments);
            return true;
        }
        catch (ArgumentException)
        {
            // An argument outside the definition's constraints.
            return false;
        }
    }
}

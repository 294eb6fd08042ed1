// Stand-in for the Windows registry in the tests (Linux has none): keys and values are held in
// memory, their names case-insensitive as on Windows. Only the members that src/ calls.
namespace Microsoft.Win32;

/// <summary>
/// Holds each hive as an in-memory tree whose key and value names ignore case, and a key handle
/// writes only if it was opened writable. Unlike on Windows, writing under LocalMachine needs no
/// administrator rights here, and SetValue ignores the value kind.
/// </summary>
public enum RegistryValueKind { String, DWord }

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(new RegistryKey.Node(), true);
    public static readonly RegistryKey CurrentUser = new(new RegistryKey.Node(), true);
}

public sealed class RegistryKey : IDisposable
{
    internal sealed class Node
    {
        public readonly Dictionary<string, Node> SubKeys = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly Node _node;
    private readonly bool _writable;

    internal RegistryKey(Node node, bool writable) => (_node, _writable) = (node, writable);

    public RegistryKey? OpenSubKey(string name, bool writable = false) =>
        Find(name, false) is { } node ? new RegistryKey(node, writable) : null;

    public RegistryKey CreateSubKey(string subkey) => new(CheckWritable().Find(subkey, true)!, true);

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        var parts = subkey.Split('\\');
        var parent = CheckWritable().Find(string.Join('\\', parts[..^1]), false);
        if (parent?.SubKeys.Remove(parts[^1]) != true && throwOnMissingSubKey)
            throw new ArgumentException("The subkey does not exist.");
    }

    public string[] GetSubKeyNames() => [.. _node.SubKeys.Keys];

    public object? GetValue(string name) => _node.Values.GetValueOrDefault(name);

    public void SetValue(string name, object value, RegistryValueKind valueKind) =>
        CheckWritable()._node.Values[name] = value;

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!CheckWritable()._node.Values.Remove(name) && throwOnMissingValue)
            throw new ArgumentException("The value does not exist.");
    }

    public void Dispose() { }

    private RegistryKey CheckWritable() =>
        _writable ? this : throw new UnauthorizedAccessException("Cannot write to the registry key.");

    private Node? Find(string path, bool create)
    {
        var node = _node;
        foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!node.SubKeys.TryGetValue(part, out var next))
            {
                if (!create) return null;
                node.SubKeys[part] = next = new Node();
            }
            node = next;
        }
        return node;
    }
}

/*
 * Dictionary-backed store: missing keys read as null, and Set overwrites, even with null.
 */
namespace CalviNix.Core;

public sealed class InMemoryKeyValueStore : IKeyValueStore
{
    private readonly Dictionary<string, string?> _map = new();

    public string? Get(string key) => _map.TryGetValue(key, out var v) ? v : null;

    public void Set(string key, string? value) => _map[key] = value;
}

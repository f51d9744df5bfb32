using System.Text.Json;

namespace CalviNix.Core;

/// <summary>
/// <see cref="IKeyValueStore"/> в JSON-файле: читается при создании, переписывается целиком при
/// каждой записи (через временный файл). Потокобезопасен.
/// </summary>
public sealed class FileKeyValueStore : IKeyValueStore
{
    private readonly string _path;
    private readonly Dictionary<string, string> _map;
    private readonly object _lock = new();

    public FileKeyValueStore(string path)
    {
        _path = path;
        // A missing or unreadable file starts an empty store, so a damaged settings file never
        // blocks the start.
        try { _map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
        catch (Exception) { _map = new(); }
    }

    public string? Get(string key)
    {
        lock (_lock) return _map.TryGetValue(key, out var v) ? v : null;
    }

    public void Set(string key, string? value)
    {
        lock (_lock)
        {
            if (value is null) _map.Remove(key); else _map[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_map));
            File.Move(tmp, _path, overwrite: true);
        }
    }
}

/// <summary><see cref="ITokenStore"/> поверх хранилища ключ → значение.</summary>
public sealed class KeyValueTokenStore : ITokenStore
{
    private const string TokenKey = "access_token";
    private const string DeviceIdKey = "device_id";
    private readonly IKeyValueStore _store;

    public KeyValueTokenStore(IKeyValueStore store) => _store = store;

    public string? GetToken()
    {
        var t = _store.Get(TokenKey);
        return string.IsNullOrEmpty(t) ? null : t;
    }

    public void SaveToken(string token) => _store.Set(TokenKey, token);

    public void ClearToken() => _store.Set(TokenKey, null);

    public string GetOrCreateDeviceId()
    {
        var id = _store.Get(DeviceIdKey);
        if (string.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString();
            _store.Set(DeviceIdKey, id);
        }
        return id;
    }
}

using System.Globalization;

namespace CalviNix.Core.Localization;

/// <summary>
/// Таблицы строк по языкам. Ключ ищется в таблице текущего языка, затем в русской; если его нет
/// нигде — возвращается сам ключ.
/// </summary>
public sealed class Localizer
{
    /// <summary>Язык по умолчанию и запасной.</summary>
    public const string DefaultCode = "ru";

    /// <summary>Языки, для которых есть таблица Strings.{code}.json.</summary>
    public static readonly IReadOnlyList<string> Supported = new[] { DefaultCode };

    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> _tables;

    public Localizer(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> tables, string code)
    {
        _tables = tables;
        Code = Normalize(code);
    }

    /// <summary>Текущий язык (один из <see cref="Supported"/>).</summary>
    public string Code { get; }

    /// <summary>Поддерживаемый код без учёта регистра и региона ("RU-ru" → "ru"); иначе язык по умолчанию.</summary>
    public static string Normalize(string? code)
    {
        var two = (code ?? "").Trim().ToLowerInvariant();
        if (two.Length > 2) two = two[..2];
        return Supported.Contains(two) ? two : DefaultCode;
    }

    public string T(string key)
    {
        if (_tables.TryGetValue(Code, out var t) && t.TryGetValue(key, out var v)) return v;
        if (_tables.TryGetValue(DefaultCode, out var d) && d.TryGetValue(key, out var dv)) return dv;
        return key;
    }

    public string F(string key, params object[] args) =>
        string.Format(CultureInfo.GetCultureInfo(Code), T(key), args);
}

/// <summary>
/// Точка доступа к строкам. До <see cref="Configure"/> таблиц нет, и ключ возвращается как есть.
/// </summary>
public static class Loc
{
    private static Localizer _current = new(new Dictionary<string, IReadOnlyDictionary<string, string>>(), Localizer.DefaultCode);

    public static void Configure(Localizer localizer) => _current = localizer;

    public static string T(string key) => _current.T(key);

    public static string F(string key, params object[] args) => _current.F(key, args);
}

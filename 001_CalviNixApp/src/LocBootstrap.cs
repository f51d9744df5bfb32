/*
 * Builds the app's localizer at startup by loading one JSON string table for each supported
 * language code from embedded Avalonia assets, then pairing those tables with the current UI
 * language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Avalonia.Platform;
using CalviNix.Core;
using CalviNix.Core.Localization;

namespace CalviNix.App;

public static class LocBootstrap
{
    public static void Initialize(ClientSettings settings)
    {
        var dict = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        foreach (var code in Localizer.Supported)
        {
            try
            {
                // A missing or malformed asset throws, and a JSON null gives no map; either way
                // that code is left out of the dictionary.
                using var stream = AssetLoader.Open(new Uri($"avares://CalviNix.App/Assets/i18n/Strings.{code}.json"));
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
                if (map != null) dict[code] = map;
            }
            catch
            {
                // keep other languages loaded even if one fails
            }
        }

        var sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // The system's two-letter language name, such as "de", is normalized and handed to
        // Localizer with the loaded tables.
        Loc.Configure(new Localizer(dict, Localizer.Normalize(sys)));
    }
}

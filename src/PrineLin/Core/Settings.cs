using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PrineLin.Core;

/// <summary>config/settings.json of the project: <c>{"language": "ru" | "en" | "auto"}</c>.</summary>
public sealed class Settings
{
    public string Language { get; init; } = "auto";

    /// <summary>"ru" or "en"; auto (or anything else) follows the UI culture: Russian when it is Russian, else English.</summary>
    public string LanguageInUse => Language is "ru" or "en" ? Language
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    /// <summary>No file gives the defaults; a broken one throws.</summary>
    public static Settings Load()
    {
        var file = Path.Combine(Paths.Config, "settings.json");
        return File.Exists(file)
            ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
            : new();
    }
}

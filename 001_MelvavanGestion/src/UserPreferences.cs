/*
 * Holds per-user preferences as JSON, under French property names, in the local application data
 * folder, read with JsonFile.Load and written with JsonFile.Save. Load falls back to defaults when
 * JsonFile.Load returns null. FirstPage prefers the chosen start page over the last page seen.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using Melvavan.Connecteur;

namespace Melvavan.Gestion;

/// <summary>Préférences de l'utilisateur : thème et page d'ouverture des paramètres.</summary>
public sealed record UserPreferences
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvavan", "Gestion", "preferences.json");

    /// <summary>systeme, clair ou sombre.</summary>
    [JsonPropertyName("theme")] public string Theme { get; init; } = "systeme";

    /// <summary>Page choisie pour l'ouverture, vide pour la dernière page vue.</summary>
    [JsonPropertyName("pageDeDepart")] public string StartPage { get; init; } = string.Empty;

    [JsonPropertyName("dernierePage")] public string LastPage { get; init; } = "connecteur";

    [JsonIgnore]
    public ThemeMode ThemeMode => Theme switch { "clair" => ThemeMode.Light, "sombre" => ThemeMode.Dark, _ => ThemeMode.System };

    /// <summary>
    /// e.g. StartPage "" with LastPage "connecteur" gives "connecteur"; a non-empty StartPage
    /// always wins.
    /// </summary>
    [JsonIgnore] public string FirstPage => StartPage.Length > 0 ? StartPage : LastPage;

    public static UserPreferences Load() => JsonFile.Load<UserPreferences>(FilePath) ?? new();

    public void Save()
    {
        // The nested folders may not exist yet, so they are created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        JsonFile.Save(FilePath, this);
    }
}

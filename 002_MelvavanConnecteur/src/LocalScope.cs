using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Portée locale saisie sur ce serveur, appliquée en plus de celle du serveur quand il la permet.</summary>
public sealed record LocalScope
{
    public static string DefaultPath => Path.Combine(ConnectorFolder.Location, "portee-locale.json");

    [JsonPropertyName("portee")] public AdScope Scope { get; init; } = new();

    public static LocalScope? Load(string path) => JsonFile.Load<LocalScope>(path);

    public void Save(string path) => JsonFile.Save(path, this);
}

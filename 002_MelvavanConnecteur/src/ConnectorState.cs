using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Enrôlement du connecteur : serveur, identifiant, jeton et annuaire.</summary>
public sealed record ConnectorState
{
    /// <summary>Fichier d'état dans le dossier du connecteur.</summary>
    public static string DefaultPath => Path.Combine(ConnectorFolder.Location, "etat.json");

    [JsonPropertyName("adresse")] public required string BaseAddress { get; init; }
    [JsonPropertyName("connecteur")] public required string Connector { get; init; }
    [JsonPropertyName("jeton")] public required string Token { get; init; }
    /// <summary>Domaine Active Directory de la machine à l'enrôlement.</summary>
    [JsonPropertyName("annuaire")] public required string DirectoryServer { get; init; }

    /// <summary>L'état enregistré, null sans enrôlement.</summary>
    public static ConnectorState? Load(string path) => JsonFile.Load<ConnectorState>(path);

    public void Save(string path) => JsonFile.Save(path, this);
}

using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Compte rendu du service publié pour l'interface.</summary>
public sealed record ConnectorStatus
{
    /// <summary>nonEnrole, enLigne, sansPortee, injoignable ou revoque.</summary>
    [JsonPropertyName("etat")] public string State { get; init; } = "demarrage";
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("connecteur")] public string? Connector { get; init; }
    [JsonPropertyName("serveur")] public string? Server { get; init; }
    [JsonPropertyName("portee")] public ScopeSnapshot? Scope { get; init; }
    [JsonPropertyName("versionConnexions")] public long? ConnectionsVersion { get; init; }
    [JsonPropertyName("dernierContact")] public DateTimeOffset? LastContact { get; init; }
    /// <summary>Demandes par résultat depuis le démarrage.</summary>
    [JsonPropertyName("compteurs")] public IReadOnlyDictionary<string, int> Counts { get; init; } = new Dictionary<string, int>();
}

/*
 * Holds one connection as exchanged in JSON with the server, where Id, Name and Rdp must be
 * present on deserialization and ModifiedAt and ModifiedBy stay null when absent.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Connexion rdp synchronisée avec le serveur.</summary>
public sealed record RdpConnection
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("nom")] public required string Name { get; init; }
    [JsonPropertyName("rdp")] public required string Rdp { get; init; }
    [JsonPropertyName("modifieeLe")] public DateTimeOffset? ModifiedAt { get; init; }
    [JsonPropertyName("modifieePar")] public string? ModifiedBy { get; init; }
}

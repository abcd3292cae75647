/*
 * Keeps a scope received from the server with its version, its server-side change time and its
 * local receipt time, plus whether a local scope may be added to it.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Portée reçue du serveur, gardée pour servir hors ligne.</summary>
public sealed record ScopeSnapshot
{
    [JsonPropertyName("version")] public long Version { get; init; }
    [JsonPropertyName("modifieeLe")] public DateTimeOffset? ModifiedAt { get; init; }
    /// <summary>
    /// A JSON without "portee" leaves this empty AdScope rather than null.
    /// </summary>
    [JsonPropertyName("portee")] public AdScope Scope { get; init; } = new();
    [JsonPropertyName("recueLe")] public DateTimeOffset ReceivedAt { get; init; }
    [JsonPropertyName("porteeLocalePermise")] public bool LocalAllowed { get; init; }
}

using System;
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>
/// Configuration globale du connecteur : version, date de modification, portée et indicateur
/// de portée locale.
/// </summary>
public sealed record ConnectorConfiguration
{
    /// <summary>
    /// Version is not required, so it reads as zero when the version member is missing.
    /// </summary>
    [JsonPropertyName("version")]
    public long Version { get; init; }

    [JsonPropertyName("modifieeLe")]
    public DateTimeOffset? ModifiedAt { get; init; }

    /// <summary>
    /// Without a portee member, Scope keeps a fresh default AdScope instead of null.
    /// </summary>
    [JsonPropertyName("portee")]
    public AdScope Scope { get; init; } = new();

    [JsonPropertyName("porteeLocalePermise")]
    public bool LocalScopeAllowed { get; init; }
}

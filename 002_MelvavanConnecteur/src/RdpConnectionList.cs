/*
 * JSON wrapper for the synced rdp connections under the connexions member.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Liste des connexions rdp synchronisées.</summary>
public sealed record RdpConnectionList
{
    /// <summary>
    /// Starts empty when neither an initializer nor the JSON sets it.
    /// </summary>
    [JsonPropertyName("connexions")] public IReadOnlyList<RdpConnection> Connections { get; init; } = [];
}

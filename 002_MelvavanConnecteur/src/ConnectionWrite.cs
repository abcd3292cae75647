/*
 * JSON body of a connection write, with French member names; Name and Rdp are left out of the
 * output when null.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Corps d'une écriture de connexion ; l'archivage n'envoie que l'écriture signée.</summary>
public sealed record ConnectionWrite
{
    [JsonPropertyName("nom"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("rdp"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Rdp { get; init; }

    /// <summary>
    /// Marked required, so no body can be built without it.
    /// </summary>
    [JsonPropertyName("ecriture")] public required AdministratorWrite Write { get; init; }
}

using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>
/// Administrateur inscrit sur un utilisateur Active Directory, avec l'horodatage et la signature
/// qui accompagnent l'inscription.
/// </summary>
public sealed record AdministratorWrite
{
    /// <summary>
    /// All three properties are required, so deserializing fails whenever administrateur,
    /// horodatage or signature is absent from the JSON.
    /// </summary>
    [JsonPropertyName("administrateur")]
    public required string Administrator { get; init; }

    [JsonPropertyName("horodatage")]
    public required string Timestamp { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }
}

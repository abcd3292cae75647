/*
 * Carries the directory's verdict on one user back to the server, echoing the envelope's
 * activation and nonce; RequestProcessor builds it with an empty Signature, signs the request id,
 * a newline and this record's JSON, then fills Signature in.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Réponse signée à une vérification de connexion.</summary>
public sealed record VerificationResponse
{
    /// <summary>valide, invalide, verrouille, desactive ou expire.</summary>
    [JsonPropertyName("resultat")] public required string Result { get; init; }
    [JsonPropertyName("utilisateur")] public required string User { get; init; }
    [JsonPropertyName("identifiant")] public required string Identifier { get; init; }
    [JsonPropertyName("nomAffiche")] public required string DisplayName { get; init; }
    [JsonPropertyName("groupes")] public required IReadOnlyList<string> Groups { get; init; }
    [JsonPropertyName("activation")] public required string Activation { get; init; }
    [JsonPropertyName("nonce")] public required string Nonce { get; init; }
    /// <summary>
    /// Round-trip ("O") UTC time taken when RequestProcessor builds the response.
    /// </summary>
    [JsonPropertyName("horodatage")] public required string Timestamp { get; init; }
    /// <summary>
    /// The signed text is this record's JSON with Signature empty, so adding, renaming or
    /// reordering properties changes what is signed.
    /// </summary>
    [JsonPropertyName("signature")] public required string Signature { get; init; }
}

/*
 * Defines the JSON messages a connector exchanges: an enrolment request with its keys and the
 * reply carrying a token, a list of pending requests, a directory reply listing accounts, and an
 * encrypted credentials payload. Each property maps an English name to a French JSON key through
 * System.Text.Json attributes. Members marked required must be set when the record is built, and
 * System.Text.Json rejects JSON that lacks them. Directory requests and replies are recognised by
 * one shared type constant.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

public sealed record EnrolmentRequest
{
    [JsonPropertyName("code")] public required string Code { get; init; }
    [JsonPropertyName("nom")] public required string Name { get; init; }
    [JsonPropertyName("version")] public required string Version { get; init; }
    [JsonPropertyName("cleChiffrement")] public required string EncryptionKey { get; init; }
    [JsonPropertyName("cleSignature")] public required string SignatureKey { get; init; }
}

public sealed record EnrolmentResponse
{
    [JsonPropertyName("connecteur")] public required string Connector { get; init; }
    [JsonPropertyName("jeton")] public required string Token { get; init; }
}

public sealed record PendingRequest
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("type")] public string? Type { get; init; }
    /// <summary>
    /// User and Envelope default to empty strings, so a request without these keys yields "" rather
    /// than null, unlike Type, Search and Max.
    /// </summary>
    [JsonPropertyName("utilisateur")] public string User { get; init; } = string.Empty;
    [JsonPropertyName("chiffre")] public string Envelope { get; init; } = string.Empty;
    [JsonPropertyName("recherche")] public string? Search { get; init; }
    [JsonPropertyName("max")] public int? Max { get; init; }
    /// <summary>
    /// Not required, so a missing key leaves default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("emiseLe")] public DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// Ordinal, case-sensitive match on "annuaire"; a null Type gives false.
    /// </summary>
    public bool IsDirectory => Type == SpecialRequestTypes.AccountsDirectory;
}

public sealed record DirectoryAccount
{
    [JsonPropertyName("identifiant")] public required string Identifier { get; init; }
    [JsonPropertyName("utilisateur")] public required string User { get; init; }
    [JsonPropertyName("nomAffiche")] public required string DisplayName { get; init; }
    [JsonPropertyName("desactive")] public bool Disabled { get; init; }
}

public sealed record DirectoryResponse
{
    /// <summary>
    /// Preset to the directory constant, so a reply built without setting Type still matches what
    /// IsDirectory tests.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = SpecialRequestTypes.AccountsDirectory;
    [JsonPropertyName("comptes")] public required IReadOnlyList<DirectoryAccount> Accounts { get; init; }
    [JsonPropertyName("tronque")] public bool Truncated { get; init; }
    [JsonPropertyName("horodatage")] public required string Timestamp { get; init; }
    [JsonPropertyName("signature")] public required string Signature { get; init; }
}

public sealed record PendingRequests
{
    /// <summary>
    /// Without a "demandes" key this stays an empty list, so callers can iterate without a null
    /// check.
    /// </summary>
    [JsonPropertyName("demandes")] public IReadOnlyList<PendingRequest> Requests { get; init; } = [];
}

public sealed record EncryptedCredentials
{
    [JsonPropertyName("motDePasse")] public required string Password { get; init; }
    [JsonPropertyName("utilisateur")] public required string User { get; init; }
    [JsonPropertyName("connecteur")] public required string Connector { get; init; }
    [JsonPropertyName("activation")] public required string Activation { get; init; }
    /// <summary>
    /// Optional like IssuedAt: when absent it stays default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("horodatage")] public DateTimeOffset Timestamp { get; init; }
    [JsonPropertyName("nonce")] public required string Nonce { get; init; }
}

public static class SpecialRequestTypes
{
    public const string AccountsDirectory = "annuaire";
}

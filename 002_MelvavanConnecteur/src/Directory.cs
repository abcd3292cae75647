namespace Melvavan.Connecteur;

/// <summary>
/// Réponse de l'annuaire à une vérification. Result suit les libellés de l'API —
/// valide, invalide, verrouille, desactive, expire.
/// </summary>
public sealed record DirectoryAnswer(
    string Result,
    string Identifier,
    string User,
    string DisplayName,
    IReadOnlyList<string> Groups,
    string DistinguishedName = "");

/// <summary>
/// Refusal labels returned in DirectoryAnswer.Result; they must stay aligned with the labels the
/// API documents.
/// </summary>
public static class DirectoryRefusals
{
    public const string Invalid = "invalide";
    public const string Locked = "verrouille";
    public const string Disabled = "desactive";
    public const string Expired = "expire";
}

namespace Melvavan.Connecteur;

/// <summary>
/// Un compte trouvé par la recherche ; les groupes ne sont résolus qu'à la demande.
/// </summary>
public sealed record FoundAccount(
    DirectoryAccount Account,
    string DistinguishedName,
    IReadOnlyList<string> Groups);

/// <summary>
/// Account search by partial text, capped at limit results, resolving groups only when withGroups
/// is true.
/// </summary>
public interface IDirectorySearch
{
    IReadOnlyList<FoundAccount> Search(string text, int limit, bool withGroups);
}

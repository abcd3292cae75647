/*
 * Decides whether an account falls within the AD scope and, if not, why. Outside checks the domain
 * part of "domain\name", then requires the account to be under a listed unit or in a listed group,
 * then applies exclusions, returning the first reason found or null. All comparisons ignore case,
 * and an empty list turns its check off.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Portée Active Directory : les comptes que le connecteur accepte de valider.</summary>
public sealed record AdScope
{
    [JsonPropertyName("unites")] public IReadOnlyList<string> Units { get; init; } = [];
    [JsonPropertyName("groupes")] public IReadOnlyList<string> Groups { get; init; } = [];
    [JsonPropertyName("domaines")] public IReadOnlyList<string> Domains { get; init; } = [];
    [JsonPropertyName("exclusions")] public IReadOnlyList<string> Exclusions { get; init; } = [];

    /// <summary>
    /// Raison pour laquelle le compte (domaine\nom, nom distinctif, groupes) est hors de la portée,
    /// null s'il y est.
    /// </summary>
    public string? Outside(string user, string distinguishedName, IReadOnlyList<string> groups)
    {
        var comparer = StringComparer.OrdinalIgnoreCase;
        // Only a backslash after at least one character counts; "CORP\jean" gives "CORP", while
        // "jean" or "\jean" gives an empty domain, which fails any non-empty domain list.
        var separator = user.IndexOf('\\', StringComparison.Ordinal);
        var domain = separator > 0 ? user[..separator] : string.Empty;

        if (Domains.Count > 0 && !Domains.Contains(domain, comparer))
            return $"domaine « {domain} » hors de la portée";
        // Units and groups form one check: being under any unit or in any group is enough; when
        // both lists are empty, the check is skipped.
        if ((Units.Count > 0 || Groups.Count > 0)
            && !Units.Any(unit => Under(distinguishedName, unit)) && !groups.Any(group => Groups.Contains(group, comparer)))
            return "ni dans une unité ni dans un groupe de la portée";

        // An exclusion may name the account itself, one of its groups or a container above its
        // distinguished name.
        var exclusion = Exclusions.FirstOrDefault(excluded => comparer.Equals(excluded, user)
            || groups.Contains(excluded, comparer) || Under(distinguishedName, excluded));
        return exclusion is null ? null : $"exclu par « {exclusion} »";
    }

    /// <summary>
    /// Requiring the comma means only objects below the unit match: "OU=Paris,DC=x" itself does not
    /// end with ",OU=Paris,DC=x".
    /// </summary>
    private static bool Under(string distinguishedName, string unit) =>
        distinguishedName.EndsWith("," + unit, StringComparison.OrdinalIgnoreCase);
}

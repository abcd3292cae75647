/*
 * Checks three static helpers of LdapDirectory: reading the bind error sub-code, splitting a
 * DOMAIN\name account, and escaping LDAP filter characters.
 */
using Melvavan.Connecteur;

namespace Melvavan.Tests;

public sealed class LdapDirectoryTests
{
    /// <summary>
    /// The hex code after "data" picks the label, and "DATA" in capitals still matches. A null
    /// message falls back to invalide.
    /// </summary>
    [Theory]
    [InlineData("80090308: LdapErr: DSID-0C090447, comment: AcceptSecurityContext error, data 775, v3839", "verrouille")]
    [InlineData("... data 533, ...", "desactive")]
    [InlineData("... DATA 532, ...", "expire")]
    [InlineData("... data 52e, ...", "invalide")]
    [InlineData(null, "invalide")]
    public void RefusalReadsTheSubCode(string? message, string label) =>
        Assert.Equal(label, LdapDirectory.Refusal(message));

    /// <summary>
    /// Only a backslash with a non-empty domain in front splits the name. A leading backslash or a
    /// user@domain form comes back whole with a null domain.
    /// </summary>
    [Theory]
    [InlineData(@"CORP\bob", "CORP", "bob")]
    [InlineData(@"\bob", null, @"\bob")]
    [InlineData("bob@corp.example", null, "bob@corp.example")]
    public void SplitSeparatesDomainAndName(string user, string? domain, string name) =>
        Assert.Equal((domain, name), LdapDirectory.Split(user));

    /// <summary>
    /// Each special character becomes a backslash followed by its two hex digits, as the LDAP
    /// filter string syntax requires.
    /// </summary>
    [Fact]
    public void EscapeNeutralisesFilterCharacters() =>
        Assert.Equal(@"a\2ab\28c\29\5cd\00", LdapDirectory.Escape("a*b(c)\\d\0"));
}

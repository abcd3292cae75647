/*
 * Checks AdScope.Outside against one fixed account, alice of CORP under OU=Paris and a member of
 * CORP\Bureau, with one scope list set per case; a null reason counts as inside.
 */
using Melvavan.Connecteur;

namespace Melvavan.Tests;

public sealed class AdScopeTests
{
    [Theory]
    [InlineData("", "", "", "", true)]
    [InlineData("", "", "CORP", "", true)]
    [InlineData("", "", "AUTRE", "", false)]
    [InlineData("OU=Paris,DC=corp", "", "", "", true)]
    [InlineData("OU=Lyon,DC=corp", "", "", "", false)]
    [InlineData("OU=Lyon,DC=corp", @"corp\bureau", "", "", true)]
    [InlineData("", "", "", @"CORP\alice", false)]
    [InlineData("", "", "", @"CORP\Bureau", false)]
    [InlineData("OU=Paris,DC=corp", "", "", "OU=Paris,DC=corp", false)]
    public void AccountIsInsideWhenDomainUnitOrGroupMatchAndNothingExcludes(
        string unit, string group, string domain, string exclusion, bool inside)
    {
        // An empty string stands for an empty list, so each case fills at most one entry in each
        // of the four lists.
        static string[] List(string value) => value.Length == 0 ? [] : [value];
        var scope = new AdScope { Units = List(unit), Groups = List(group), Domains = List(domain), Exclusions = List(exclusion) };

        // The lowercase corp\bureau case expects a match on the CORP\Bureau passed here, so group
        // names are expected to compare without regard to case.
        var reason = scope.Outside(@"CORP\alice", "CN=alice,OU=Paris,DC=corp", [@"CORP\Bureau"]);

        Assert.Equal(inside, reason is null);
    }
}

/*
 * Checks Active Directory credentials, reads account details and searches accounts over signed and
 * sealed LDAP. Verify binds with the user's own credential and turns an invalid-credentials
 * failure into a refusal label. Lookup binds without an explicit credential. Both then go through
 * Read, which finds the naming context, locates the single matching person entry and builds the
 * answer from its GUID, translated account name and token groups. Search opens its own connection,
 * looks up the same root and keeps a partial response cut short by the size limit. The only state
 * shared between calls is the optional server name set at construction.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Melvavan.Connecteur;

[SupportedOSPlatform("windows")]
public sealed class LdapDirectory : IDirectory, IDirectorySearch
{
    /// <summary>
    /// When null, Verify and Lookup connect to the domain part of the user name instead.
    /// </summary>
    private string? server;

    /// <summary>
    /// LDAP result code matched by Verify's catch filter; any other bind failure propagates to the
    /// caller.
    /// </summary>
    private const int InvalidCredentials = 49;
    /// <summary>
    /// Bit of userAccountControl tested by IsDisabled.
    /// </summary>
    private const int AccountDisabled = 0x2;

    public LdapDirectory(string server) => this.server = server;

    public DirectoryAnswer Verify(string user, string password)
    {
        // Example: "CORP\alice" gives domain CORP and name alice, while "alice@corp" gives no
        // domain and the whole string as name.
        var (domain, name) = Split(user);
        using var connection = Connect(server ?? domain, new NetworkCredential(name, password, domain));
        try
        {
            // Only a bind failure with code 49 becomes a refusal, and that answer carries an empty
            // identifier, an empty display name and no groups.
            connection.Bind();
        }
        catch (LdapException error) when (error.ErrorCode == InvalidCredentials)
        {
            return new DirectoryAnswer(Refusal(error.ServerErrorMessage), string.Empty, user, string.Empty, Array.Empty<string>());
        }
        return Read(connection, user, name);
    }

    public DirectoryAnswer Lookup(string user)
    {
        var (domain, name) = Split(user);
        // A null credential leaves the connection without an explicit credential for the bind.
        using var connection = Connect(server ?? domain, null);
        connection.Bind();
        return Read(connection, user, name);
    }

    /// <summary>
    /// Connexion LDAP sur le port 389, authentifiée par Negotiate, signée et scellée.
    /// </summary>
    public static LdapConnection Connect(string host, NetworkCredential? credential)
    {
        var connection = new LdapConnection(new LdapDirectoryIdentifier(host, 389))
        {
            AuthType = AuthType.Negotiate,
            Timeout = TimeSpan.FromSeconds(10)
        };
        if (credential != null) connection.Credential = credential;
        // Protocol version and signing options are set here, but binding is left to each caller.
        connection.SessionOptions.ProtocolVersion = 3;
        connection.SessionOptions.Signing = true;
        connection.SessionOptions.Sealing = true;
        return connection;
    }

    private static DirectoryAnswer Read(LdapConnection connection, string user, string name)
    {
        // A base search on the empty DN reads the root entry for defaultNamingContext; the helper
        // throws unless exactly one entry comes back, and the null-forgiving read assumes the
        // attribute is present.
        var naming = Search(connection, string.Empty, "(objectClass=*)", SearchScope.Base, "defaultNamingContext");
        var root = Text(naming, "defaultNamingContext")!;
        // A name containing '@' is matched as userPrincipalName, otherwise as sAMAccountName;
        // Escape keeps filter metacharacters literal.
        var filter = name.Contains('@', StringComparison.Ordinal)
            ? $"(userPrincipalName={Escape(name)})"
            : $"(sAMAccountName={Escape(name)})";
        // Zero or several matching persons make the helper throw InvalidOperationException rather
        // than return a refusal.
        var entry = Search(connection, root,
            $"(&(objectCategory=person){filter})",
            SearchScope.Subtree, "objectGUID", "objectSid", "displayName", "userAccountControl");
        // Verify's bind already fails for a disabled account; Lookup has no bind of the user and
        // reads the flag instead.
        if (IsDisabled(entry))
            return new DirectoryAnswer(DirectoryRefusals.Disabled, string.Empty, user, string.Empty, Array.Empty<string>());
        var identifier = new Guid(Bytes(entry, "objectGUID"));
        // Falls back to the user string as given when the SID cannot be mapped to an account name.
        var accountName = Translate(Bytes(entry, "objectSid")) ?? user;
        var display = Text(entry, "displayName") ?? accountName;
        var groups = Groups(connection, entry.DistinguishedName);
        return new DirectoryAnswer("valide", identifier.ToString("D"), accountName, display, groups, entry.DistinguishedName);
    }

    /// <summary>
    /// Recherche de comptes sur sAMAccountName, displayName ou userPrincipalName ; une
    /// réponse tronquée par la limite de taille est gardée telle quelle.
    /// </summary>
    public IReadOnlyList<FoundAccount> Search(string text, int limit, bool withGroups)
    {
        // No explicit credential is used here; the root comes from defaultNamingContext, as in
        // Read.
        using var connection = Connect(server!, null);
        connection.Bind();
        var root = Text(Search(connection, string.Empty, "(objectClass=*)", SearchScope.Base, "defaultNamingContext"), "defaultNamingContext")!;
        // The trimmed text is escaped, then wrapped in '*' wildcards, so it matches as a substring
        // in any of the three attributes.
        var escaped = Escape(text.Trim());
        var request = new SearchRequest(root,
            $"(&(objectCategory=person)(objectClass=user)(|(sAMAccountName=*{escaped}*)(displayName=*{escaped}*)(userPrincipalName=*{escaped}*)))",
            SearchScope.Subtree, "objectGUID", "objectSid", "displayName", "userAccountControl")
        {
            SizeLimit = limit
        };
        SearchResponse response;
        // When the size limit is exceeded, the exception carries the partial response, which is
        // used as if complete; every other failure propagates.
        try { response = (SearchResponse)connection.SendRequest(request); }
        catch (DirectoryOperationException problem) when (problem.Response is SearchResponse partial
            && partial.ResultCode == ResultCode.SizeLimitExceeded) { response = partial; }

        var found = new List<FoundAccount>();
        foreach (SearchResultEntry entry in response.Entries)
        {
            // Entries whose SID cannot be translated are dropped, so the list can be shorter than
            // the entries returned.
            var accountName = Translate(Bytes(entry, "objectSid"));
            if (accountName is null) continue;
            found.Add(new FoundAccount(
                new DirectoryAccount { Identifier = new Guid(Bytes(entry, "objectGUID")).ToString("D"), User = accountName,
                                       DisplayName = Text(entry, "displayName") ?? accountName, Disabled = IsDisabled(entry) },
                entry.DistinguishedName,
                withGroups ? Groups(connection, entry.DistinguishedName) : new List<string>()));
        }
        return found;
    }

    /// <summary>
    /// tokenGroups est l'appartenance effective au jeton, emboîtements de groupes compris
    /// — la liste qu'Active Directory prend lui-même pour décider. Chacun est résolu vers
    /// son nom domaine\nom ; ceux que le connecteur ne sait pas résoudre sont écartés.
    /// </summary>
    private static List<string> Groups(LdapConnection connection, string dn)
    {
        // tokenGroups is read with a base-scope search on the account's own DN.
        var entry = Search(connection, dn, "(objectClass=*)", SearchScope.Base, "tokenGroups");
        var groups = new List<string>();
        if (entry.Attributes.Contains("tokenGroups"))
            foreach (byte[] sid in entry.Attributes["tokenGroups"].GetValues(typeof(byte[])))
            {
                var identifier = Translate(sid);
                if (identifier is not null) groups.Add(identifier);
            }
        return groups;
    }

    /// <summary>
    /// Takes the first value only and assumes the attribute is present.
    /// </summary>
    internal static byte[] Bytes(SearchResultEntry entry, string attribute) =>
        (byte[])entry.Attributes[attribute].GetValues(typeof(byte[]))[0];

    /// <summary>
    /// Compte désactivé selon userAccountControl ; absent ou illisible, il vaut 0 et le compte
    /// est tenu pour actif.
    /// </summary>
    private static bool IsDisabled(SearchResultEntry entry) =>
        int.TryParse(Text(entry, "userAccountControl"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var control) && (control & AccountDisabled) != 0;

    internal static string? Text(SearchResultEntry entry, string attribute)
    {
        // A missing attribute yields null, which callers replace with a fallback value.
        if (!entry.Attributes.Contains(attribute)) return null;
        return (string)entry.Attributes[attribute].GetValues(typeof(string))[0];
    }

    /// <summary>
    /// Le sous-code de l'échec porte la raison utile du point de vue de l'utilisatrice :
    /// compte verrouillé, mot de passe expiré, compte désactivé.
    /// </summary>
    internal static string Refusal(string? serverMessage)
    {
        // Without "data " in the message, or with a null message, the sub-code is empty and the
        // result is Invalid.
        var marker = serverMessage?.IndexOf("data ", StringComparison.OrdinalIgnoreCase) ?? -1;
        // Example: "... data 775, v..." yields the hex run "775", which maps to Locked;
        // lowercasing makes hex letter case irrelevant.
        string sub = marker < 0 ? string.Empty
            : new string((serverMessage![(marker + 5)..].TakeWhile(char.IsAsciiHexDigit).ToArray()))
                .ToLowerInvariant();
        return sub switch
        {
            "775" => DirectoryRefusals.Locked,
            "701" or "533" => DirectoryRefusals.Disabled,
            "773" or "532" => DirectoryRefusals.Expired,
            _ => DirectoryRefusals.Invalid,
        };
    }

    internal static (string? Domain, string Name) Split(string user)
    {
        var separator = user.IndexOf('\\', StringComparison.Ordinal);
        // Only the first backslash splits; a leading one (separator 0), as in "\alice", leaves no
        // domain and the whole string as name.
        return separator <= 0 ? (null, user) : (user[..separator], user[(separator + 1)..]);
    }

    internal static string Escape(string value)
    {
        var escaped = new System.Text.StringBuilder();
        foreach (var character in value)
            escaped.Append(character switch
            {
                '\\' => @"\5c",
                '*' => @"\2a",
                '(' => @"\28",
                ')' => @"\29",
                '\0' => @"\00",
                _ => character.ToString(),
            });
        return escaped.ToString();
    }

    private static SearchResultEntry Search(LdapConnection connection, string baseDn, string filter, SearchScope scope, params string[] attributes)
    {
        var response = (SearchResponse)connection.SendRequest(new SearchRequest(baseDn, filter, scope, attributes));
        if (response.Entries.Count != 1)
            throw new InvalidOperationException($"Annuaire : {response.Entries.Count} résultat(s) pour {filter}.");
        return response.Entries[0];
    }

    private static string? Translate(byte[] sid)
    {
        // Only IdentityNotMappedException yields null; any other translation failure propagates.
        try { return new SecurityIdentifier(sid, 0).Translate(typeof(NTAccount)).Value; }
        catch (IdentityNotMappedException) { return null; }
    }
}

using System.Security.Cryptography;
using System.Text.Json;

namespace Melvavan.Connecteur;

/// <summary>
/// Traite les demandes du serveur : ouvre l'enveloppe, vérifie le compte dans l'annuaire, applique
/// la portée et signe la réponse. Toute demande qu'il ne sert pas lève <see cref="RequestRejectedException"/>.
/// </summary>
public sealed class RequestProcessor(string connector, ConnectorKeys keys, IDirectory directory, TimeProvider time,
    Func<AdScope?> scope, Action<string, string> outOfScope, Func<AdScope?> localScope)
{
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan NonceLife = TimeSpan.FromMinutes(10);

    // Nonces seen, with when they were seen; older than NonceLife they are forgotten.
    private readonly Dictionary<string, DateTimeOffset> _nonces = [];

    /// <summary>Vérifie le mot de passe de l'enveloppe ; un refus de l'annuaire est répondu tel quel.</summary>
    public VerificationResponse Process(PendingRequest request)
    {
        var credentials = Open(request);
        var answer = directory.Verify(credentials.User, credentials.Password);
        if (answer.Result == "valide" && Outside(answer.User, answer.DistinguishedName, answer.Groups) is { } reason)
        {
            outOfScope(answer.User, reason);
            throw new RequestRejectedException($"{answer.User} hors de la portée : {reason}.");
        }

        var response = new VerificationResponse
        {
            Result = answer.Result,
            User = answer.User,
            Identifier = answer.Identifier,
            DisplayName = answer.DisplayName,
            Groups = answer.Groups,
            Activation = credentials.Activation,
            Nonce = credentials.Nonce,
            Timestamp = time.GetUtcNow().ToString("O"),
            Signature = string.Empty,
        };
        return response with { Signature = Sign(request.Id, response) };
    }

    /// <summary>Recherche de comptes, limitée à la portée.</summary>
    public DirectoryResponse ProcessDirectory(PendingRequest request, IDirectorySearch search)
    {
        if (string.IsNullOrWhiteSpace(request.Search))
            throw new RequestRejectedException("Recherche vide.");

        var max = Math.Clamp(request.Max ?? 50, 1, 200);
        // Groups cost one more directory read per account: they are read only when a scope names any.
        var withGroups = new[] { scope(), localScope() }.Any(s => s is not null && (s.Groups.Count > 0 || s.Exclusions.Count > 0));
        var found = search.Search(request.Search, max, withGroups);
        var response = new DirectoryResponse
        {
            Accounts = [.. found.Where(f => Outside(f.Account.User, f.DistinguishedName, f.Groups) is null).Select(f => f.Account)],
            Truncated = found.Count >= max,
            Timestamp = time.GetUtcNow().ToString("O"),
            Signature = string.Empty,
        };
        return response with { Signature = Sign(request.Id, response) };
    }

    private EncryptedCredentials Open(PendingRequest request)
    {
        if (request.Envelope.Length == 0)
            throw new RequestRejectedException("Enveloppe vide.");

        EncryptedCredentials? credentials;
        try
        {
            credentials = JsonSerializer.Deserialize<EncryptedCredentials>(keys.Decrypt(Convert.FromBase64String(request.Envelope)));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException)
        {
            credentials = null;
        }

        if (credentials is null)
            throw new RequestRejectedException("Enveloppe illisible.");
        if (credentials.Connector != connector)
            throw new RequestRejectedException("Enveloppe destinée à un autre connecteur.");
        if (!string.Equals(credentials.User, request.User, StringComparison.OrdinalIgnoreCase))
            throw new RequestRejectedException("L'utilisateur de l'enveloppe n'est pas celui de la demande.");

        var now = time.GetUtcNow();
        if ((now - credentials.Timestamp).Duration() > Skew)
            throw new RequestRejectedException("Enveloppe hors délai : vérifiez l'heure de ce serveur.");
        foreach (var old in _nonces.Where(seen => now - seen.Value > NonceLife).Select(seen => seen.Key).ToList())
            _nonces.Remove(old);
        if (!_nonces.TryAdd(credentials.Nonce, now))
            throw new RequestRejectedException("Enveloppe déjà reçue.");
        return credentials;
    }

    /// <summary>Sans portée reçue, tout compte est refusé ; une portée locale s'ajoute à celle du serveur.</summary>
    private string? Outside(string user, string distinguishedName, IReadOnlyList<string> groups) =>
        scope() is not { } global ? "aucune portée reçue du serveur"
            : global.Outside(user, distinguishedName, groups)
              ?? (localScope()?.Outside(user, distinguishedName, groups) is { } local ? "portée locale : " + local : null);

    private string Sign<T>(string id, T unsigned) => keys.Sign(id + "\n" + JsonSerializer.Serialize(unsigned));
}

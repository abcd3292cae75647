using System.Security.Cryptography;

namespace Melvavan.Connecteur;

/// <summary>
/// Connexions rdp synchronisées avec le serveur, au nom du connecteur ; chaque écriture porte
/// l'administrateur, signé avec la clé du connecteur.
/// </summary>
public sealed class ConnectionSync(ConnectorApi api, string token, ECDsa signature, string? administrator)
{
    /// <summary>
    /// e.g. user "jean" in domain "CORP" gives "CORP\jean".
    /// </summary>
    private readonly string _administrator = administrator ?? $@"{Environment.UserDomainName}\{Environment.UserName}";

    public async Task<IReadOnlyList<RdpConnection>> ListAsync(CancellationToken cancellation = default) =>
        (await api.SendAsync<RdpConnectionList>(HttpMethod.Get, ConnectorRoutes.Connections, token, null, cancellation))!.Connections;

    public Task<RdpConnection> AddAsync(string name, string rdp, CancellationToken cancellation = default) =>
        WriteAsync(HttpMethod.Post, ConnectorRoutes.Connections, name, rdp, cancellation);

    public Task<RdpConnection> ReplaceAsync(string id, string name, string rdp, CancellationToken cancellation = default) =>
        WriteAsync(HttpMethod.Put, ConnectorRoutes.Connection(id), name, rdp, cancellation);

    public Task ArchiveAsync(string id, CancellationToken cancellation = default)
    {
        var route = ConnectorRoutes.Archive(id);
        // The archive body carries only the signed write, and its reply body is not used.
        return api.SendAsync<object>(HttpMethod.Post, route, token,
            new ConnectionWrite { Write = Signed(HttpMethod.Post, route, string.Empty, string.Empty) }, cancellation);
    }

    private async Task<RdpConnection> WriteAsync(HttpMethod method, string route, string name, string rdp,
        CancellationToken cancellation) =>
        (await api.SendAsync<RdpConnection>(method, route, token,
            new ConnectionWrite { Name = name, Rdp = rdp, Write = Signed(method, route, name, rdp) }, cancellation))!;

    /// <summary>
    /// The method and route signed are those the request is sent with, so the signature covers the
    /// write's exact target.
    /// </summary>
    private AdministratorWrite Signed(HttpMethod method, string route, string name, string rdp)
    {
        // The round-trip "O" format writes the UTC time with its offset, and the same string is
        // both sent and signed.
        var timestamp = DateTimeOffset.UtcNow.ToString("O");
        return new AdministratorWrite
        {
            Administrator = _administrator,
            Timestamp = timestamp,
            Signature = ConnectorKeys.Sign(signature, $"{method} {route}\n{_administrator}\n{timestamp}\n{name}\n{rdp}"),
        };
    }
}

/*
 * Covers three Gestion helpers: ConnectionsClient.Explain turning API refusals into messages, the
 * idle and logon texts of RdsSession, and Gateway.Probe reading the certificate a TLS gateway
 * presents.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Melvavan.Connecteur;
using Melvavan.Gestion;

namespace Melvavan.Tests;

public sealed class GestionTests
{
    /// <summary>
    /// A known refusal code picks the message. Without a code, a 404 yields the message about the
    /// server, and any other status falls back to the detail text.
    /// </summary>
    [Theory]
    [InlineData("rdp_invalide", HttpStatusCode.BadRequest, "console.example refuse le fichier .rdp : détail")]
    [InlineData("conflit", HttpStatusCode.Conflict, "console.example refuse : détail (nom déjà pris")]
    [InlineData("connecteur_invalide", HttpStatusCode.Unauthorized, "Le connecteur est révoqué")]
    [InlineData("introuvable", HttpStatusCode.NotFound, "Connexion introuvable dans console.example")]
    [InlineData("requete_invalide", HttpStatusCode.BadRequest, "console.example refuse la demande : détail Vérifiez")]
    [InlineData(null, HttpStatusCode.NotFound, "Le serveur Télébureau ne gère pas encore")]
    [InlineData(null, HttpStatusCode.InternalServerError, "détail")]
    public void ExplainTurnsEachRefusalCodeIntoItsMessage(string? code, HttpStatusCode status, string start) =>
        Assert.StartsWith(start, ConnectionsClient.Explain(new ConnectorApiException(status, code, "détail")));

    /// <summary>
    /// Null and one minute give no text. 45 gives "45 min", 90 gives "1 h 30", and 1500 gives "25 h
    /// 00", so hours are never folded into days.
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData(1, "")]
    [InlineData(45, "45 min")]
    [InlineData(90, "1 h 30")]
    [InlineData(1500, "25 h 00")]
    public void IdleTextShowsIdleTimesAboveAMinute(int? minutes, string text)
    {
        var session = new RdsSession(1, @"CORP\alice", "Active", "", null, minutes is null ? null : TimeSpan.FromMinutes(minutes.Value));

        Assert.Equal((text, ""), (session.IdleText, session.LogonText));
        // LogonText is expected to follow the current culture's short "g" pattern, so the expected
        // value is built with the same pattern.
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 0).ToString("g"), (session with { LogonTime = new DateTime(2026, 1, 2, 3, 4, 0) }).LogonText);
    }

    [Fact]
    public async Task ProbeReadsTheGatewayCertificateAndNamesItsProblems()
    {
        using var key = RSA.Create(2048);
        // Ten days of validity is short enough that the probe should warn about the expiry date.
        var notAfter = DateTimeOffset.Now.AddDays(10);
        // Self-signed and named passerelle.essai, the certificate should be reported as untrusted
        // and as not carrying the name localhost.
        using var certificate = new CertificateRequest("CN=passerelle.essai", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), notAfter);
        // Port 0 lets the system choose a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The server accepts one connection, completes the TLS handshake and closes.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
        });

        // Probe is synchronous and runs while the server task handles the handshake on another
        // thread.
        var probe = Gateway.Probe("localhost", port);
        await server;
        listener.Stop();

        Assert.True(probe.Reachable);
        Assert.Equal(("CN=passerelle.essai", notAfter.LocalDateTime.ToString("g")), (probe.Subject, probe.NotAfter?.ToString("g")));
        Assert.Contains("certificat non approuvé", probe.Problems);
        Assert.Contains("ne porte pas le nom localhost", probe.Problems);
        Assert.Contains("certificat expirant le", probe.Problems);

        // After Stop nothing listens on the port, so the probe should report it unreachable and
        // give at least one problem.
        var closed = Gateway.Probe("127.0.0.1", port);
        Assert.False(closed.Reachable);
        Assert.NotEmpty(closed.Problems);
    }
}

/*
 * Reads this host's RD Gateway configuration and probes the certificate the gateway presents over
 * TLS. Read gathers the TSGateway service status, the bound certificate hash from WMI, the
 * certificates in LocalMachine\My, both kinds of authorization policy and the current connections
 * into one GatewayState. Query returns an empty list when WMI raises ManagementException, so a
 * host without the role yields empty lists and an empty thumbprint instead of an error. Probe
 * connects with a five-second limit and accepts any certificate so it can report the policy
 * errors. It turns network and TLS failures into an unreachable result.
 */
using System.IO;
using System.Management;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Melvavan.Gestion;

/// <summary>Passerelle RD de l'hôte : configuration lue par WMI, et test de son certificat depuis le réseau.</summary>
internal static class Gateway
{
    /// <summary>
    /// Certificates expiring within this window are flagged; e.g. a NotAfter 20 days ahead adds
    /// "certificat expirant le …", while one 40 days ahead adds nothing.
    /// </summary>
    private static readonly TimeSpan NearExpiry = TimeSpan.FromDays(30);

    /// <summary>Service TSGateway, certificat lié, stratégies et connexions en cours.</summary>
    [SupportedOSPlatform("windows")]
    public static GatewayState Read()
    {
        string service;
        using (var controller = new System.ServiceProcess.ServiceController("TSGateway"))
        {
            // Reading Status raises InvalidOperationException when no such service exists; that
            // case is shown as not installed.
            try { service = controller.Status.ToString(); }
            catch (InvalidOperationException) { service = "non installé"; }
        }

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Only the first settings instance is used; with none, the hash becomes an empty string.
        var settings = Query("Win32_TSGatewayServerSettings").FirstOrDefault();
        // The SHA1 hash arrives as a byte array and is written as uppercase hex, the same form as
        // X509Certificate2.Thumbprint; ConnectedTime is a WMI date string converted with
        // ManagementDateTimeConverter, and is left empty otherwise.
        return new GatewayState(
            service,
            settings?["SSLCertificateSHA1Hash"] is byte[] hash ? Convert.ToHexString(hash) : string.Empty,
            [.. store.Certificates.Select(certificate => new RemoteCertificate(certificate.Thumbprint, certificate.Subject, certificate.NotAfter))],
            Policies("Win32_TSGatewayConnectionAuthorizationPolicy"),
            Policies("Win32_TSGatewayResourceAuthorizationPolicy"),
            [.. Query("Win32_TSGatewayConnection").Select(connection => new GatewayConnection(
                $"{connection["ConnectionKey"]}", $"{connection["UserName"]}", $"{connection["ConnectedResource"]}",
                $"{connection["ClientAddress"]}",
                connection["ConnectedTime"] is string since ? ManagementDateTimeConverter.ToDateTime(since).ToString("g") : string.Empty))]);
    }

    /// <summary>Connexion TLS au port 443 de l'hôte : sujet, expiration et problèmes du certificat présenté.</summary>
    public static GatewayProbe Probe(string host, int port = 443)
    {
        try
        {
            using var client = new TcpClient();
            // Wait returns false when connecting takes more than five seconds; a failed connect
            // instead throws AggregateException from Wait, which the catch below handles.
            if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(5)))
                throw new TimeoutException($"{host}:{port} ne répond pas.");

            var errors = SslPolicyErrors.None;
            // The callback records the policy errors and returns true, so the handshake completes
            // even with a bad certificate and the errors become readable problems.
            using var tls = new SslStream(client.GetStream(), false, (_, _, _, found) => { errors = found; return true; });
            tls.AuthenticateAsClient(host);
            var certificate = (X509Certificate2)tls.RemoteCertificate!;

            var problems = new List<string>();
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                problems.Add($"le certificat ne porte pas le nom {host}");
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
                problems.Add("certificat non approuvé (chaîne de confiance)");
            // Expired and near-expiry are exclusive: only one of the two messages is added.
            if (certificate.NotAfter < DateTime.Now)
                problems.Add("certificat expiré");
            else if (certificate.NotAfter - DateTime.Now < NearExpiry)
                problems.Add($"certificat expirant le {certificate.NotAfter:d}");
            return new GatewayProbe(true, certificate.Subject, certificate.NotAfter, string.Join(" ; ", problems));
        }
        catch (Exception exception) when (exception is AggregateException or SocketException or IOException
            or AuthenticationException or TimeoutException)
        {
            // For an AggregateException, the inner exception (such as the SocketException from the
            // connect) carries the useful message.
            return new GatewayProbe(false, null, null, (exception.InnerException ?? exception).Message);
        }
    }

    /// <summary>
    /// UserGroups is read as text and split on semicolons, dropping blanks and spaces; e.g. "A; B;"
    /// gives ["A", "B"].
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<GatewayPolicy> Policies(string wmiClass) =>
        [.. Query(wmiClass).Select(policy => new GatewayPolicy($"{policy["Name"]}", policy["Enabled"] is true,
            $"{policy["UserGroups"]}".Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))];

    /// <summary>Les instances d'une classe WMI de la passerelle ; aucune quand le rôle n'est pas installé.</summary>
    [SupportedOSPlatform("windows")]
    private static List<ManagementBaseObject> Query(string wmiClass)
    {
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2\TerminalServices", $"SELECT * FROM {wmiClass}");
        // Copying the results into a list inside the try makes errors raised while enumerating
        // fall into the catch too.
        try { return [.. searcher.Get().Cast<ManagementBaseObject>()]; }
        catch (ManagementException) { return []; }
    }
}

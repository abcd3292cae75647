using System.Net;

namespace Melvavan.Connecteur;

/// <summary>Refus du serveur : statut HTTP, code stable (null sans corps) et message.</summary>
public sealed class ConnectorApiException(HttpStatusCode status, string? code, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;

    public string? Code { get; } = code;
}

/*
 * Defines two immutable records with value-based equality: one bundles a gateway's service,
 * thumbprint, certificates, Caps and Raps policy lists and connections, and the other holds a
 * probe result.
 */
using System;
using System.Collections.Generic;

namespace Melvavan.Gestion
{
    public sealed record GatewayState(string Service,
                                      string Thumbprint,
                                      IReadOnlyList<RemoteCertificate> Certificates,
                                      IReadOnlyList<GatewayPolicy> Caps,
                                      IReadOnlyList<GatewayPolicy> Raps,
                                      IReadOnlyList<GatewayConnection> Connections);

    /// <summary>
    /// Subject and NotAfter may be null, while Problems is a non-nullable string.
    /// </summary>
    public sealed record GatewayProbe(bool Reachable, string? Subject, DateTime? NotAfter, string Problems);
}

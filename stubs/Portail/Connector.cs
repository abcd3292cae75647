// Part of the stand-in for the remote-desktop server (portail.example): not that server.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Melvavan.Portail;

/// <summary>Un connecteur enrôlé : ses clés publiques, son jeton et ses demandes en attente.</summary>
internal sealed class Connector(string id, string token, RSA encryption, ECDsa signature)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public RSA Encryption { get; } = encryption;
    public ECDsa Signature { get; } = signature;
    public bool Revoked { get; set; }

    /// <summary>Demandes pas encore remises au connecteur.</summary>
    public Queue<JsonObject> Queue { get; } = new();

    /// <summary>
    /// Réveille une interrogation en attente (demande, version changée, révocation) ; la première
    /// interrogation répond tout de suite, pour annoncer les versions.
    /// </summary>
    public SemaphoreSlim Signal { get; } = new(1);
}

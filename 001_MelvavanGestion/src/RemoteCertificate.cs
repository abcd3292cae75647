namespace Melvavan.Gestion;

/// <summary>Certificat de l'ordinateur (magasin LocalMachine\My).</summary>
public sealed record RemoteCertificate(string Thumbprint, string Subject, DateTime NotAfter);

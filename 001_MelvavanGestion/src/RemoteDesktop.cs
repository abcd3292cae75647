using Microsoft.Win32;

namespace Melvavan.Gestion;

/// <summary>Valeur locale et valeur de stratégie pour un réglage, la stratégie primant.</summary>
/// <typeparam name="T">Type du réglage.</typeparam>
/// <param name="Local">Valeur du poste.</param>
/// <param name="Policy">Valeur imposée par stratégie, null si absente.</param>
public sealed record PolicyValue<T>(T Local, T? Policy) where T : struct
{
    /// <summary>Valeur en vigueur, la stratégie primant.</summary>
    public T Effective => this.Policy ?? this.Local;

    /// <summary>Imposé par stratégie, verrou côté poste.</summary>
    public bool ByPolicy => this.Policy is not null;
}

/// <summary>État du Bureau à distance, local et imposé par stratégie distinctement.</summary>
public sealed record RemoteDesktopState
{
    /// <summary>Accès distant autorisé.</summary>
    public required PolicyValue<bool> Enabled { get; init; }

    /// <summary>Authentification au niveau du réseau (NLA) exigée.</summary>
    public required PolicyValue<bool> Nla { get; init; }

    /// <summary>Session unique par utilisateur.</summary>
    public required PolicyValue<bool> SingleSession { get; init; }

    /// <summary>Limite d'inactivité en minutes, 0 sans limite.</summary>
    public required PolicyValue<int> IdleLimit { get; init; }

    /// <summary>Limite de session déconnectée en minutes, 0 sans limite.</summary>
    public required PolicyValue<int> DisconnectedLimit { get; init; }

    /// <summary>Durée maximale de session active en minutes, 0 sans limite.</summary>
    public required PolicyValue<int> SessionLimit { get; init; }

    /// <summary>Port d'écoute RDP-Tcp.</summary>
    public required int Port { get; init; }

    /// <summary>Empreinte du certificat lié à RDP-Tcp.</summary>
    public required string? CertificateThumbprint { get; init; }
}

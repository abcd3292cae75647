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

/// <summary>Lecture de l'état du Bureau à distance dans le registre.</summary>
internal static class RemoteDesktop
{
    private const string Server = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    private const string Listener = Server + @"\WinStations\RDP-Tcp";
    private const string Policies = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";

    /// <summary>Valeurs du poste (Terminal Server, RDP-Tcp) et valeurs de stratégie, lues séparément.</summary>
    public static RemoteDesktopState Read()
    {
        using var server = Registry.LocalMachine.OpenSubKey(Server);
        using var listener = Registry.LocalMachine.OpenSubKey(Listener);
        using var policy = Registry.LocalMachine.OpenSubKey(Policies);

        // fDenyTSConnections is a negative flag: 1 means remote access is refused.
        PolicyValue<bool> Flag(RegistryKey? local, string name, bool whenSet) =>
            new((Number(local, name) == 1) == whenSet, Number(policy, name) is { } set ? (set == 1) == whenSet : null);
        // The limits are kept in milliseconds.
        PolicyValue<int> Minutes(string name) => new((Number(listener, name) ?? 0) / 60000, Number(policy, name) / 60000);

        return new RemoteDesktopState
        {
            Enabled = Flag(server, "fDenyTSConnections", whenSet: false),
            Nla = Flag(listener, "UserAuthentication", whenSet: true),
            SingleSession = Flag(server, "fSingleSessionPerUser", whenSet: true),
            IdleLimit = Minutes("MaxIdleTime"),
            DisconnectedLimit = Minutes("MaxDisconnectionTime"),
            SessionLimit = Minutes("MaxConnectionTime"),
            Port = Number(listener, "PortNumber") ?? 3389,
            CertificateThumbprint = listener?.GetValue("SSLCertificateSHA1Hash") is byte[] hash ? Convert.ToHexString(hash) : null,
        };
    }

    private static int? Number(RegistryKey? key, string name) => key?.GetValue(name) is int value ? value : null;
}

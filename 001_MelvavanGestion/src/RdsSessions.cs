/*
 * Lists the user sessions of a local or remote host through the WTS API, and disconnects, logs off
 * or sends a message to one of them. Each public method opens a Server in a using block, so its
 * handle is closed when the method ends. List enumerates the session array and queries details for
 * each session. It skips sessions without a user name, then builds RdsSession records. Every WTS
 * buffer is freed in a finally block. Failed calls surface as InvalidOperationException carrying
 * the last Win32 error message.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Melvavan.Gestion;

/// <summary>Session ouverte sur l'hôte RDS (source : WTS).</summary>
/// <param name="Id">Identifiant de session, attendu par déconnexion et messages.</param>
/// <param name="User">Compte, domaine inclus.</param>
/// <param name="State">État libellé : actif, connecté, déconnecté.</param>
/// <param name="Client">Poste d'origine, vide à la console.</param>
/// <param name="LogonTime">Connexion, null hors ouverture.</param>
/// <param name="Idle">Inactivité, null active ou non mesurée.</param>
public sealed record RdsSession(
    int Id,
    string User,
    string State,
    string Client,
    DateTime? LogonTime,
    TimeSpan? Idle)
{
    /// <summary>Connexion, vide hors ouverture.</summary>
    public string LogonText => this.LogonTime?.ToString("g") ?? string.Empty;

    /// <summary>Durée d'inactivité libellée, vide jusqu'à la minute.</summary>
    public string IdleText
    {
        get
        {
            // A missing idle time is treated as zero, so it yields empty text.
            var idle = this.Idle ?? TimeSpan.Zero;

            // At one minute or less the text is empty. 95 minutes has TotalHours 1.58 and gives "1
            // h 35". 45 minutes gives "45 min".
            return idle <= TimeSpan.FromMinutes(1)
                ? string.Empty
                : idle.TotalHours >= 1
                    ? $"{(int)idle.TotalHours} h {idle.Minutes:00}"
                    : $"{idle.Minutes} min";
        }
    }
}

/// <summary>Sessions RDS d'un hôte et leur pilotage, via le service de session.</summary>
internal static class RdsSessions
{
    /// <summary>
    /// These are the WTS_INFO_CLASS values for the client name and for the WTSINFO record, plus the
    /// information-icon message box style.
    /// </summary>
    const int WtsClientName = 10, WtsSessionInfo = 24, MessageBoxInformation = 0x40;

    public static IReadOnlyList<RdsSession> List(string server)
    {
        using var host = new Server(server);
        var items = new List<RdsSession>();

        // The API requires reserved 0 and version 1. A failure throws before the try block, so no
        // buffer is freed on that path.
        if (!WTSEnumerateSessions(host.Value, 0, 1, out var buffer, out var count))
            throw new InvalidOperationException(
                $"Sessions de {host.Name} illisibles ({Marshal.GetLastPInvokeErrorMessage()}).");

        try
        {
            // Marshal.SizeOf of the sequential struct, padding included, is the stride between
            // array entries.
            var size = Marshal.SizeOf<WtsSessionInfoShort>();

            for (var index = 0; index < count; index++)
            {
                var raw = Marshal.PtrToStructure<WtsSessionInfoShort>(buffer + (index * size));
                var info = Info(host.Value, raw.SessionId);

                // Skips sessions whose detail query failed and sessions with an empty user name.
                if (info is not { UserName.Length: > 0 } detail)
                    continue;

                items.Add(
                    new RdsSession(
                        raw.SessionId,
                        detail.Domain.Length > 0 ? $"{detail.Domain}\\{detail.UserName}" : detail.UserName,
                        State(detail.State),
                        Text(host.Value, raw.SessionId, WtsClientName),
                        Time(detail.LogonTime),
                        detail.LastInputTime > 0 && detail.CurrentTime > detail.LastInputTime
                            ? TimeSpan.FromTicks(detail.CurrentTime - detail.LastInputTime)
                            : null));
            }
        }
        finally
        {
            // One call releases the whole enumerated array, after every entry has been copied out.
            WTSFreeMemory(buffer);
        }

        return items;
    }

    public static void Disconnect(string server, int session)
    {
        using var host = new Server(server);
        // With wait set to false, the call returns without waiting for the disconnect to finish. A
        // false result becomes an exception through Check.
        Check(WTSDisconnectSession(host.Value, session, false), "déconnecter");
    }

    public static void LogOff(string server, int session)
    {
        using var host = new Server(server);
        Check(WTSLogoffSession(host.Value, session, false), "fermer");
    }

    public static void Send(string server, int session, string title, string message)
    {
        using var host = new Server(server);

        // The lengths are in bytes, two per UTF-16 character, so the title "Test" gives 8. Timeout
        // 0 and wait false mean no reply is awaited, and the response is discarded.
        if (!WTSSendMessage(
                host.Value,
                session,
                title,
                title.Length * 2,
                message,
                message.Length * 2,
                MessageBoxInformation,
                0,
                out _,
                false))
            throw new InvalidOperationException(
                $"Message non envoyé à la session {session} ({Marshal.GetLastPInvokeErrorMessage()}).");
    }

    #region Points internes

    /// <summary>
    /// Turns a false WTS result into an exception, with the verb inserted into the message.
    /// </summary>
    static void Check(bool done, string action)
    {
        if (!done)
            throw new InvalidOperationException(
                $"Impossible de {action} la session ({Marshal.GetLastPInvokeErrorMessage()}).");
    }

    /// <summary>
    /// The numbers follow WTS_CONNECTSTATE_CLASS: active, connected, disconnected and idle. Any
    /// other state, such as a listener, is shown as "Autre".
    /// </summary>
    static string State(int state) => state switch
    {
        0 => "Active",
        1 => "Connectée",
        4 => "Déconnectée",
        5 => "Inactive",
        _ => "Autre"
    };

    /// <summary>
    /// A zero or negative FILETIME means no time. Otherwise the UTC value is converted to local
    /// time.
    /// </summary>
    static DateTime? Time(long fileTime) =>
        fileTime <= 0 ? null : DateTime.FromFileTimeUtc(fileTime).ToLocalTime();

    static WtsInfo? Info(nint server, int session)
    {
        // Returns null on failure, which makes List skip the session.
        if (!WTSQuerySessionInformation(server, session, WtsSessionInfo, out var buffer, out _))
            return null;

        try
        {
            // The structure is copied out before the finally block frees the native buffer.
            return Marshal.PtrToStructure<WtsInfo>(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    static string Text(nint server, int session, int information)
    {
        if (!WTSQuerySessionInformation(server, session, information, out var buffer, out _))
            return string.Empty;

        try
        {
            // The client-name buffer holds a null-terminated UTF-16 string. A failed query yields
            // empty text instead of an error.
            return Marshal.PtrToStringUni(buffer) ?? string.Empty;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>Serveur WTS ouvert, fermé au bloc.</summary>
    private sealed class Server : IDisposable
    {
        /// <param name="name">Hôte, vide pour le poste.</param>
        public Server(string name)
        {
            // Name serves only for display and error messages.
            this.Name = name.Length == 0 ? Environment.MachineName : name;

            // An empty name leaves Value at zero, which the WTS calls take as the current server.
            // Dispose then skips closing it.
            if (name.Length > 0)
            {
                this.Value = WTSOpenServer(name);

                if (this.Value == nint.Zero)
                    throw new InvalidOperationException(
                        $"Serveur {name} injoignable ({Marshal.GetLastPInvokeErrorMessage()}).");
            }
        }

        /// <summary>Nom affiché, le poste si l'hôte est vide.</summary>
        public string Name { get; }

        /// <summary>Descripteur Wts.</summary>
        public nint Value { get; }

        /// <summary>Ferme le serveur.</summary>
        public void Dispose()
        {
            if (this.Value != nint.Zero)
                WTSCloseServer(this.Value);
        }
    }
    #endregion

    #region Interop Wts
    /// <summary>
    /// Unicode marshalling matches the W entry point. SetLastError lets GetLastPInvokeErrorMessage
    /// report the cause of a failure.
    /// </summary>
    [DllImport("wtsapi32.dll", EntryPoint = "WTSOpenServerW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint WTSOpenServer(string name);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSCloseServer")]
    static extern void WTSCloseServer(nint server);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSSendMessageW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool WTSSendMessage(
        nint server,
        int session,
        string title,
        int titleLength,
        string message,
        int messageLength,
        int style,
        int timeout,
        out int response,
        bool wait);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    static extern bool WTSEnumerateSessions(
        nint server,
        int reserved,
        int version,
        out nint sessions,
        out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    static extern bool WTSQuerySessionInformation(
        nint server,
        int session,
        int information,
        out nint buffer,
        out int length);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    static extern void WTSFreeMemory(nint memory);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSDisconnectSession", SetLastError = true)]
    static extern bool WTSDisconnectSession(nint server, int session, bool wait);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSLogoffSession", SetLastError = true)]
    static extern bool WTSLogoffSession(nint server, int session, bool wait);

    /// <summary>
    /// Mirrors WTS_SESSION_INFOW. Field order and types must stay as they are, or the stride and
    /// offsets in List go wrong.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WtsSessionInfoShort
    {
        public int SessionId;
        public nint WinStationName;
        public int State;
    }

    /// <summary>
    /// Mirrors WTSINFOW. ByValTStr fields are inline character arrays whose sizes fix the offsets
    /// of the FILETIME fields after them, so no size or order may change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WtsInfo
    {
        public int State;
        public int SessionId;
        public int IncomingBytes;
        public int OutgoingBytes;
        public int IncomingFrames;
        public int OutgoingFrames;
        public int IncomingCompressedBytes;
        public int OutgoingCompressedBytes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string WinStationName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string Domain;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string UserName;

        public long ConnectTime;
        public long DisconnectTime;
        public long LastInputTime;
        public long LogonTime;
        public long CurrentTime;
    }
    #endregion
}

using System.DirectoryServices.Protocols;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Melvavan.Connecteur;

/// <summary>
/// Interroge le serveur et répond à ses demandes de vérification.
/// </summary>
/// <remarks>
/// Aucun port entrant n'est ouvert : le connecteur tire les demandes lui-même.
/// Un Active Directory injoignable ou une requête rejetée ne font pas tomber le
/// service : la demande est ignorée et le serveur l'expirera.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed partial class ConnectorWorker : BackgroundService
{
    private static readonly TimeSpan EnrolmentCheck = TimeSpan.FromSeconds(30);

    private readonly StatusReporter _status;
    private readonly ILogger<ConnectorWorker> _logger;

    private ScopeSnapshot _scope;
    private long? _connectionsVersion;

    /// <summary>Initialise un nouvel <see cref="ConnectorWorker"/>.</summary>
    /// <param name="status">Compte rendu publié à l'interface.</param>
    /// <param name="logger">Journal Windows et fichier du connecteur.</param>
    public ConnectorWorker(StatusReporter status, ILogger<ConnectorWorker> logger)
    {
        _status = status;
        _logger = logger;
        // Loading here lets a scope saved by an earlier run apply before the server is reached. It
        // may be null, and ReportOnline then reports that every account is refused.
        _scope = ScopeStore.Load(ScopeStore.DefaultPath);
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ConnectorFolder.Create(Path.GetDirectoryName(ConnectorState.DefaultPath)!);
        _status.Update(c => c with { Scope = _scope });

        // Sans enrôlement il n'y a rien à faire : le service reste en attente,
        // plutôt que de quitter et que Windows le redémarre en boucle.
        var state = await WaitForEnrolmentAsync(stoppingToken);

        // Keys and the API client live for the whole run and are disposed when ExecuteAsync
        // returns.
        using var keys = ConnectorKeys.OpenOrCreate();
        var directory = new LdapDirectory(state.DirectoryServer);
        // These lambdas read _scope on every call, so a refreshed scope reaches the processor
        // without rebuilding it. The local scope is read only when the server allowed it, and it
        // is reloaded from disk on each call.
        var processor = new RequestProcessor(state.Connector, keys, directory, TimeProvider.System,
            () => _scope?.Scope,
            (user, reason) => LogOutOfScope(_logger, user, reason),
            () => _scope?.LocalAllowed == true ? LocalScope.Load(LocalScope.DefaultPath)?.Scope : null);

        var server = ConnectorRoutes.Resolve(state.BaseAddress);

        using var api = new ConnectorApi(server);

        var token = state.Token;
        var delay = TimeSpan.FromSeconds(5);

        _status.Update(c => c with { Connector = state.Connector, Server = server });
        LogStarted(_logger, state.Connector, server);

        // One refresh before the loop makes requests use a current scope from the first poll. On
        // failure the cached scope stays in force.
        await RefreshScopeAsync(api, token, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var poll = await api.WaitForRequestsAsync(token, stoppingToken);
                // Reset after any successful poll, so the next outage starts again at 5 s rather
                // than at the cap.
                delay = TimeSpan.FromSeconds(5);

                _status.Contact();

                // Published only on change, so the interface is not updated on every poll. A poll
                // without a version leaves the last known value.
                if (poll.ConnectionsVersion is { } connections && connections != _connectionsVersion)
                {
                    _connectionsVersion = connections;
                    _status.Update(c => c with { ConnectionsVersion = connections });
                }

                // L'annuaire reçu sert aussi de hors-ligne : il est sauvegardé, et relu si la
                // portée ne peut pas être récupérée avant de redémarrer.
                if (poll.ConfigurationVersion is { } version && version != _scope?.Version)
                    await RefreshScopeAsync(api, token, stoppingToken);

                // Reported after any scope refresh, so the published state reflects the scope that
                // will answer the requests below.
                ReportOnline();

                foreach (var request in poll.Requests)
                {
                    // Requests are answered one at a time, in the order the poll returned them.
                    if (request.IsDirectory)
                        await AnswerDirectoryAsync(api, processor, directory, token, request, stoppingToken);
                    else
                        await AnswerAsync(api, processor, token, request, stoppingToken);
                }
            }
            catch (ConnectorApiException exception) when (exception.Status == HttpStatusCode.Unauthorized)
            {
                // Code annulé par le serveur : il faut enrôler de nouveau. On attend
                // sans insister, pour ne pas saturer le journal.
                LogRevoked(_logger, exception.Message);
                _status.State("revoque", exception.Message);
                // Task.Delay throws when the service stops, which ends the loop during this wait.
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
            }
            catch (Exception exception) when (exception is HttpRequestException
                or ConnectorApiException or TaskCanceledException
                && !stoppingToken.IsCancellationRequested)
            {
                LogUnreachable(_logger, exception.Message, delay.TotalSeconds);
                _status.State("injoignable", exception.Message);
                await Task.Delay(delay, stoppingToken);
                // Backoff doubles after each failure and is capped at 300 s: 5, 10, 20, 40, 80,
                // 160, then 300 for every later failure.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 300));
            }
        }
    }

    /// <summary>État publié : la portée sert ; le connecteur est en ligne.</summary>
    private void ReportOnline()
    {
        // Sans portée, le connecteur refuse tout : il faut le dire à l'interface.
        if (_scope is null)
        {
            _status.State("sansPortee", "Portée Active Directory jamais reçue : tous les comptes sont refusés.");
            return;
        }

        _status.State("enLigne");
    }

    /// <summary>
    /// Récupère la dernière portée Active Directory et la sauvegarde.
    /// </summary>
    /// <remarks>
    /// En cas d'échec, la portée reçue plus tôt est gardée : le connecteur ne doit pas
    /// s'ouvrir parce que le serveur n'a pas répondu.
    /// </remarks>
    private async Task RefreshScopeAsync(ConnectorApi api, string token, CancellationToken stoppingToken)
    {
        try
        {
            var configuration = await api.GetConfigurationAsync(token, stoppingToken);
            // ReceivedAt uses the local clock, while ModifiedAt comes from the server.
            var snapshot = new ScopeSnapshot
            {
                Version = configuration.Version,
                ModifiedAt = configuration.ModifiedAt,
                Scope = configuration.Scope,
                ReceivedAt = DateTimeOffset.UtcNow,
                LocalAllowed = configuration.LocalScopeAllowed,
            };

            // The snapshot is saved before it replaces the in-memory scope. If Save throws
            // IOException, memory and disk both keep the previous scope.
            ScopeStore.Save(ScopeStore.DefaultPath, snapshot);
            _scope = snapshot;
            _status.Update(c => c with { Scope = snapshot });
            LogScope(_logger, snapshot.Version, snapshot.Scope.Units.Count, snapshot.Scope.Groups.Count,
                snapshot.Scope.Domains.Count, snapshot.Scope.Exclusions.Count);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or ConnectorApiException or TaskCanceledException or IOException
            && !stoppingToken.IsCancellationRequested)
        {
            LogScopeFailed(_logger, exception.Message, _scope?.Version);
        }
    }

    /// <summary>
    /// Attend l'enrôlement du connecteur.
    /// </summary>
    /// <param name="stoppingToken">Signal d'arrêt du service. Lève <see cref="OperationCanceledException"/> lorsque le service s'arrête pendant l'attente.</param>
    /// <returns>L'état d'enrôlement local lu depuis <see cref="ConnectorState.DefaultPath"/> dès qu'il existe.</returns>
    private async Task<ConnectorState> WaitForEnrolmentAsync(CancellationToken stoppingToken)
    {
        var state = ConnectorState.Load(ConnectorState.DefaultPath);
        if (state is null)
        {
            LogNotEnrolled(_logger, ConnectorState.DefaultPath);
            _status.State("nonEnrole", "En attente de l'enrôlement.");
        }

        while (state is null)
        {
            // A stop request cancels this delay with OperationCanceledException, so shutdown is
            // not held up by the 30 s check.
            await Task.Delay(EnrolmentCheck, stoppingToken);
            state = ConnectorState.Load(ConnectorState.DefaultPath);
        }

        return state;
    }

    private async Task AnswerAsync(ConnectorApi api, RequestProcessor processor, string token,
        PendingRequest request, CancellationToken cancellation)
    {
        VerificationResponse response;

        try
        {
            response = processor.Process(request);
        }
        catch (RequestRejectedException exception)
        {
            // Refus normal (compte hors périmètre, mot de passe absent) : pas une erreur.
            LogRejected(_logger, request.Id, exception.Message);
            // No answer is sent. The request stays pending until the server expires it.
            _status.Count("refusee");
            return;
        }
        catch (Exception exception) when (exception is LdapException or DirectoryOperationException
            or InvalidOperationException)
        {
            // Un seul cas est transitoire : l'Active Directory local n'a pas
            // répondu. Tout le reste est permanent. Ne pas transmettre comme
            // injoignable, sans quoi le premier jeton faux bloquerait tous
            // les autres pendant cinq minutes.
            LogDirectory(_logger, request.Id, exception.Message);
            _status.Count("refusee");
            return;
        }

        try
        {
            // The result is counted only once the server accepts the answer. An expired or
            // duplicate request (BadRequest) is logged but not counted.
            await api.AnswerAsync(token, request.Id, response, cancellation);
            LogAnswered(_logger, request.Id, response.Result, response.User);
            _status.Count(response.Result);
        }
        catch (ConnectorApiException exception) when (exception.Status == HttpStatusCode.BadRequest)
        {
            // Demande expirée ou déjà traitée : sans gravité.
            LogRefused(_logger, request.Id, exception.Message);
        }
    }

    private async Task AnswerDirectoryAsync(ConnectorApi api, RequestProcessor processor,
        IDirectorySearch directory, string token, PendingRequest request,
        CancellationToken cancellation)
    {
        DirectoryResponse response;

        try
        {
            // Directory failures are logged but not counted, unlike verification failures.
            response = processor.ProcessDirectory(request, directory);
        }
        catch (Exception exception) when (exception is RequestRejectedException or LdapException
            or DirectoryOperationException or InvalidOperationException)
        {
            // L'annuaire ne répond pas (LDAPS absent) ou la requête est refusée : la
            // demande expire, le serveur renvoie une erreur à l'ouvreuse.
            LogDirectory(_logger, request.Id, exception.Message);
            return;
        }

        try
        {
            await api.AnswerAsync(token, request.Id, response, cancellation);
            LogListed(_logger, request.Id, response.Accounts.Count);
        }
        catch (ConnectorApiException exception) when (exception.Status == HttpStatusCode.BadRequest)
        {
            // Demande expirée ou déjà traitée : sans gravité.
            LogRefused(_logger, request.Id, exception.Message);
        }
    }

    #region Journal

    [LoggerMessage(EventId = 1, Level = LogLevel.Information,
        Message = "Connecteur {Connector} démarré, serveur {Server}.")]
    private static partial void LogStarted(ILogger logger, string connector, string server);

    [LoggerMessage(EventId = 2, Level = LogLevel.Information,
        Message = "Demande {Id} : {Result} pour {User}.")]
    private static partial void LogAnswered(ILogger logger, string id, string result, string user);

    [LoggerMessage(EventId = 3, Level = LogLevel.Warning,
        Message = "Demande {Id} refusée : {Reason}")]
    private static partial void LogRejected(ILogger logger, string id, string reason);

    [LoggerMessage(EventId = 4, Level = LogLevel.Error,
        Message = "Demande {Id} : annuaire injoignable ({Reason}).")]
    private static partial void LogDirectory(ILogger logger, string id, string reason);

    [LoggerMessage(EventId = 5, Level = LogLevel.Warning,
        Message = "Serveur injoignable ({Reason}) ; nouvel essai dans {Seconds} s.")]
    private static partial void LogUnreachable(ILogger logger, string reason, double seconds);

    [LoggerMessage(EventId = 6, Level = LogLevel.Error,
        Message = "Connecteur refusé par le serveur ({Reason}) : enrôlez-le de nouveau.")]
    private static partial void LogRevoked(ILogger logger, string reason);

    // La réponse n'a pas été transmise. Sans cela le connecteur refoule tout sans
    // qu'on sache pourquoi.
    [LoggerMessage(EventId = 7, Level = LogLevel.Warning,
        Message = "Réponse à la demande {Id} refusée par le serveur : {Reason}")]
    private static partial void LogRefused(ILogger logger, string id, string reason);

    [LoggerMessage(EventId = 8, Level = LogLevel.Warning,
        Message = "Connecteur non enrôlé ({Path}) : en attente de « Melvavan.Connecteur.exe enroler <code> » (administrateur).")]
    private static partial void LogNotEnrolled(ILogger logger, string path);

    [LoggerMessage(EventId = 9, Level = LogLevel.Information,
        Message = "Portée Active Directory {Version} reçue : {Units} UO, {Groups} groupes, {Domains} domaines, {Exclusions} exclusions.")]
    private static partial void LogScope(ILogger logger, long version, int units, int groups,
        int domains, int exclusions);

    [LoggerMessage(EventId = 10, Level = LogLevel.Warning,
        Message = "Portée Active Directory non lue ({Reason}) ; portée gardée : {Version}.")]
    private static partial void LogScopeFailed(ILogger logger, string reason, long? version);

    [LoggerMessage(EventId = 11, Level = LogLevel.Warning,
        Message = "{User} hors de la portée Active Directory : {Reason}.")]
    private static partial void LogOutOfScope(ILogger logger, string user, string reason);

    [LoggerMessage(EventId = 12, Level = LogLevel.Information,
        Message = "Annuaire {Id} : {Count} comptes envoyés à portail.example.")]
    private static partial void LogListed(ILogger logger, string id, int count);

    #endregion
}

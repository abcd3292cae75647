/*
 * Runs enrolment, the connector worker, connection sync and ConnectionsClient over HTTP against a
 * live Portail.Program. The essai/ routes let the test drive that server: essai/codes issues an
 * enrolment code, essai/configuration sets the scope and essai/revoquer revokes the connector.
 * xUnit builds a new instance for each test, so each test gets its own server and enrols again.
 * State and keys land in the connector folder that the collection fixture empties.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Melvavan.Connecteur;
using Melvavan.Gestion;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace Melvavan.Tests;

// The connector against the server stand-in, started on a free loopback port.
[Collection(ConnectorFolderCollection.Name)]
public sealed class PortailTests : IAsyncLifetime
{
    /// <summary>
    /// Binding to port 0 picks a free port; the actual address is read from Urls once the server
    /// has started.
    /// </summary>
    private readonly WebApplication _portail = Portail.Program.Create(["--urls", "http://127.0.0.1:0"]);
    private HttpClient _http = null!;

    private string Address => _http.BaseAddress!.ToString();

    /// <summary>
    /// The client is created only after StartAsync, because Urls holds the bound port only from
    /// then on.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _portail.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_portail.Urls.First()) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _portail.DisposeAsync();
    }

    [Fact]
    public async Task EnrolmentSavesStateAndKeysAndRefusesAUsedCode()
    {
        var code = await CodeAsync();

        // Enrolment should write the state to the default path and the signature key as
        // signature.pem in the connector folder.
        var state = await Enrolment.EnrolAsync(code, Address);

        Assert.Equal(state, ConnectorState.Load(ConnectorState.DefaultPath));
        Assert.True(File.Exists(Path.Combine(ConnectorFolder.Location, "signature.pem")));
        // Reusing an enrolment code is refused with code_invalide.
        var refused = await Assert.ThrowsAsync<ConnectorApiException>(() => Enrolment.EnrolAsync(code, Address));
        Assert.Equal(("code_invalide", "Code d'enrôlement inconnu ou déjà utilisé."), (refused.Code, refused.Message));
    }

    [Fact]
    public async Task WorkerGoesOnlineWithTheScopeThenReportsRevocation()
    {
        await Enrolment.EnrolAsync(await CodeAsync(), Address);
        // Sets the server scope that the worker fetches; after going online it is expected to hold
        // CORP\Bureau in ScopeStore.
        await _http.PutAsJsonAsync("essai/configuration", new JsonObject
        {
            ["portee"] = new JsonObject { ["groupes"] = new JsonArray(@"CORP\Bureau") },
        });
        // The worker's StatusReporter writes the state that UntilAsync polls.
        var worker = new ConnectorWorker(new StatusReporter(), NullLogger<ConnectorWorker>.Instance);

        await worker.StartAsync(CancellationToken.None);
        try
        {
            await UntilAsync("enLigne");
            Assert.Equal([@"CORP\Bureau"], ScopeStore.Load(ScopeStore.DefaultPath)!.Scope.Groups);

            await _http.PostAsync("essai/revoquer", null);
            await UntilAsync("revoque");
        }
        finally
        {
            // Stopping in finally keeps the worker from running on after a failed assertion.
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task ConnectionSyncAddsReplacesArchivesAndLists()
    {
        var state = await Enrolment.EnrolAsync(await CodeAsync(), Address);
        using var api = new ConnectorApi(state.BaseAddress);
        using var key = ConnectorKeys.OpenSignature();
        // The name given here should be recorded as ModifiedBy on every change.
        var sync = new ConnectionSync(api, state.Token, key, @"CORP\admin");

        var added = await sync.AddAsync("Compta", "full address:s:compta.corp\n");
        await sync.ReplaceAsync(added.Id, "Comptabilité", "full address:s:compta2.corp\n");
        // The archived connection should drop out of the list, leaving only the replaced Compta
        // entry.
        await sync.ArchiveAsync((await sync.AddAsync("Paie", "full address:s:paie.corp\n")).Id);

        var connection = Assert.Single(await sync.ListAsync());
        Assert.Equal((added.Id, "Comptabilité", @"CORP\admin"), (connection.Id, connection.Name, connection.ModifiedBy));
        // "paie" is expected to clash with the archived "Paie", so a name stays taken after
        // archiving and regardless of case.
        var refused = await Assert.ThrowsAsync<ConnectorApiException>(() => sync.AddAsync("paie", "full address:s:x\n"));
        Assert.Equal("conflit", refused.Code);
    }

    [Fact]
    public async Task ConnectionsClientNeedsTheEnrolmentThenListsTheConnections()
    {
        // Removing the state file leaves the connector unenrolled; File.Delete does not throw when
        // the file is already gone.
        File.Delete(ConnectorState.DefaultPath);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectionsClient.RunAsync(sync => sync.ListAsync()));
        Assert.Equal("Le connecteur n'est pas enrôlé : enrôlez-le d'abord (page Connecteur).", refused.Message);

        await Enrolment.EnrolAsync(await CodeAsync(), Address);
        await ConnectionsClient.RunAsync(sync => sync.AddAsync("Compta", "full address:s:compta.corp\n"));

        var connection = Assert.Single(await ConnectionsClient.RunAsync(sync => sync.ListAsync()));
        // ConnectionsClient signs changes with the current Windows user as domain\name.
        Assert.Equal(($@"{Environment.UserDomainName}\{Environment.UserName}", "Compta"), (connection.ModifiedBy, connection.Name));
    }

    private async Task<string> CodeAsync() =>
        (string)(await (await _http.PostAsync("essai/codes", null)).Content.ReadFromJsonAsync<JsonObject>())!["code"]!;

    /// <summary>
    /// Polls every 100 ms and fails after 300 tries, so a state has about thirty seconds to appear.
    /// </summary>
    private static async Task UntilAsync(string state)
    {
        for (var wait = 0; StatusReporter.Load()?.State != state; wait++)
        {
            Assert.True(wait < 300, $"État {state} attendu, {StatusReporter.Load()?.State} lu.");
            await Task.Delay(100);
        }
    }
}

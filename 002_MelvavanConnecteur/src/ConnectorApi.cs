/*
 * HTTP client for the server's API, with one HttpClient per instance, based at the resolved
 * address. Every call goes through the private SendAsync. It adds a bearer token when one is
 * given, serializes the body as JSON, and turns a non-success status into ConnectorApiException,
 * using the server's code and message when the body parses as a refusal. Read deserializes the
 * reply and gives null on 204. WaitForRequestsAsync also returns the configuration and connections
 * versions from response headers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvavan.Connecteur;

/// <summary>Client HTTP de l'API du serveur, pour le connecteur et l'outil de gestion.</summary>
public sealed class ConnectorApi : IDisposable
{
    /// <summary>
    /// One client serves every call of the instance and is released by Dispose.
    /// </summary>
    private readonly HttpClient _http;

    public ConnectorApi(string address) =>
        // The long poll holds a call for up to 25 s, so the timeout leaves room above that.
        _http = new HttpClient { BaseAddress = new Uri(ConnectorRoutes.Resolve(address)), Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Enrolment is the one call here sent without a token.
    /// </summary>
    public async Task<EnrolmentResponse> EnrolAsync(EnrolmentRequest request, CancellationToken cancellation = default) =>
        (await SendAsync<EnrolmentResponse>(HttpMethod.Post, ConnectorRoutes.Enrolment, null, request, cancellation))!;

    /// <summary>Attend les demandes (au plus 25 s) ; les en-têtes donnent les versions annoncées.</summary>
    public async Task<PollResult> WaitForRequestsAsync(string token, CancellationToken cancellation)
    {
        // The response stays open until both the body and the headers have been read.
        using var response = await SendAsync(HttpMethod.Get, ConnectorRoutes.Requests, token, null, cancellation);
        var body = await Read<PendingRequests>(response, cancellation);
        // A 204 gives an empty request list; a missing or non-numeric header gives a null version.
        return new PollResult(body?.Requests ?? [], Version(response, "Version-Configuration"), Version(response, "Version-Connexions"));
    }

    public async Task<ConnectorConfiguration> GetConfigurationAsync(string token, CancellationToken cancellation) =>
        (await SendAsync<ConnectorConfiguration>(HttpMethod.Get, ConnectorRoutes.Configuration, token, null, cancellation))!;

    /// <summary>Envoie la réponse signée à une demande.</summary>
    public Task AnswerAsync<T>(string token, string id, T answer, CancellationToken cancellation) where T : class =>
        SendAsync<object>(HttpMethod.Post, ConnectorRoutes.Answer(id), token, answer, cancellation);

    /// <summary>Appel d'une route ; un refus devient <see cref="ConnectorApiException"/>.</summary>
    internal async Task<T?> SendAsync<T>(HttpMethod method, string route, string? token, object? body,
        CancellationToken cancellation) where T : class
    {
        // The response is disposed once its body has been read.
        using var response = await SendAsync(method, route, token, body, cancellation);
        return await Read<T>(response, cancellation);
    }

    public void Dispose() => _http.Dispose();

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, string? token, object? body,
        CancellationToken cancellation)
    {
        using var message = new HttpRequestMessage(method, route);
        if (token is not null)
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Serialized with the default options, the same text the answers' signatures cover.
        if (body is not null)
            message.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");

        var response = await _http.SendAsync(message, cancellation);
        if (response.IsSuccessStatusCode)
            return response;

        // The failing response is disposed here, because it is not returned to the caller.
        using (response)
        {
            Refusal? refusal = null;
            // A body that is not a JSON refusal leaves refusal null, so the fallback is used; e.g.
            // a 502 with reason "Bad Gateway" gives "réponse 502 du serveur (Bad Gateway)".
            try { refusal = JsonSerializer.Deserialize<Refusal>(await response.Content.ReadAsStringAsync(cancellation)); }
            catch (JsonException) { }
            throw new ConnectorApiException(response.StatusCode, refusal?.Code,
                refusal?.Message ?? $"réponse {(int)response.StatusCode} du serveur ({response.ReasonPhrase})");
        }
    }

    /// <summary>
    /// Deserializing with default options matches property names case-sensitively, which is why the
    /// reply types carry JsonPropertyName.
    /// </summary>
    private static async Task<T?> Read<T>(HttpResponseMessage response, CancellationToken cancellation) where T : class =>
        response.StatusCode == HttpStatusCode.NoContent ? null
            : await JsonSerializer.DeserializeAsync<T>(await response.Content.ReadAsStreamAsync(cancellation), cancellationToken: cancellation);

    /// <summary>
    /// Only the first value of the header is read; e.g. "12" gives 12, while "abc" gives null.
    /// </summary>
    private static long? Version(HttpResponseMessage response, string header) =>
        response.Headers.TryGetValues(header, out var values) && long.TryParse(values.First(), out var version) ? version : null;

    private sealed record Refusal
    {
        [JsonPropertyName("code")] public string? Code { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
    }
}

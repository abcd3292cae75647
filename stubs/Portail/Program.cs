// Stand-in for the remote-desktop server (portail.example) that the connector polls, which is not part of this
// project: a small in-memory server for the routes of shared/API.md, plus essai/ routes to try the connector by hand.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melvavan.Portail;

public static class Program
{
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>Le serveur de remplacement, prêt à démarrer (adresse : --urls).</summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var gate = new Lock();
        var codes = new HashSet<string>();
        var connectors = new Dictionary<string, Connector>();
        Connector? enrolled = null;
        var pending = new Dictionary<string, (Connector Connector, DateTimeOffset Expires, TaskCompletionSource<JsonObject> Answer)>();
        var connections = new Dictionary<string, JsonObject>();
        var archived = new HashSet<string>();
        long connectionsVersion = 1, configurationVersion = 1;
        var configuration = new JsonObject
        {
            ["version"] = configurationVersion,
            ["modifieeLe"] = DateTimeOffset.UtcNow.ToString("O"),
            ["portee"] = new JsonObject(),
            ["porteeLocalePermise"] = false,
        };

        // Callers hold the gate.
        void Wake()
        {
            foreach (var connector in connectors.Values)
                connector.Signal.Release();
        }

        Connector? Authorised(HttpRequest request)
        {
            var token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
            lock (gate)
                return connectors.GetValueOrDefault(token) is { Revoked: false } connector ? connector : null;
        }

        // Connector routes.
        app.MapPost("api/connecteur/enrolement", (JsonObject body) =>
        {
            lock (gate)
                if (!codes.Remove((string?)body["code"] ?? string.Empty))
                    return Refuse(400, "code_invalide", "Code d'enrôlement inconnu ou déjà utilisé.");
            var encryption = RSA.Create();
            var signature = ECDsa.Create();
            try
            {
                encryption.ImportSubjectPublicKeyInfo(Convert.FromBase64String((string)body["cleChiffrement"]!), out _);
                signature.ImportSubjectPublicKeyInfo(Convert.FromBase64String((string)body["cleSignature"]!), out _);
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException or NullReferenceException)
            {
                return Refuse(400, "requete_invalide", "Clés publiques illisibles.");
            }
            var connector = new Connector("c-" + Guid.NewGuid().ToString("N")[..12], Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), encryption, signature);
            lock (gate)
                connectors[connector.Token] = enrolled = connector;
            return Results.Json(new JsonObject { ["connecteur"] = connector.Id, ["jeton"] = connector.Token });
        });

        app.MapGet("api/connecteur/demandes", async (HttpContext context) =>
        {
            if (Authorised(context.Request) is not { } connector)
                return Revoked();
            bool empty;
            lock (gate)
                empty = connector.Queue.Count == 0;
            if (empty)
                await connector.Signal.WaitAsync(TimeSpan.FromSeconds(25), context.RequestAborted);
            if (Authorised(context.Request) is null)
                return Revoked();
            var requests = new JsonArray();
            lock (gate)
            {
                while (connector.Queue.TryDequeue(out var request))
                    requests.Add(request);
                context.Response.Headers["Version-Configuration"] = configurationVersion.ToString();
                context.Response.Headers["Version-Connexions"] = connectionsVersion.ToString();
            }
            return Results.Json(new JsonObject { ["demandes"] = requests });
        });

        app.MapGet("api/connecteur/configuration", (HttpRequest request) =>
        {
            if (Authorised(request) is null)
                return Revoked();
            lock (gate)
                return Results.Json(configuration.DeepClone());
        });

        app.MapPost("api/connecteur/demandes/{id}", (string id, JsonObject body, HttpRequest request) =>
        {
            if (Authorised(request) is not { } connector)
                return Revoked();
            lock (gate)
            {
                if (!pending.TryGetValue(id, out var waiting) || waiting.Connector != connector || waiting.Expires < DateTimeOffset.UtcNow)
                    return Refuse(400, "requete_invalide", "Demande inconnue, expirée ou déjà traitée.");
                var unsigned = (JsonObject)body.DeepClone();
                unsigned["signature"] = string.Empty;
                if (!Verify(connector, id + "\n" + unsigned.ToJsonString(), body))
                    return Refuse(400, "requete_invalide", "Signature ou horodatage de la réponse refusé.");
                pending.Remove(id);
                waiting.Answer.TrySetResult(body);
                return Results.NoContent();
            }
        });

        app.MapGet("api/connecteur/connexions", (HttpRequest request) =>
        {
            if (Authorised(request) is null)
                return Revoked();
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["connexions"] = new JsonArray([.. connections.Where(c => !archived.Contains(c.Key)).Select(c => c.Value.DeepClone())]),
                });
        });

        IResult Write(HttpRequest request, string? id, JsonObject body, bool archive = false)
        {
            if (Authorised(request) is not { } connector)
                return Revoked();
            var write = body["ecriture"] as JsonObject;
            var name = archive ? string.Empty : (string?)body["nom"] ?? string.Empty;
            var rdp = archive ? string.Empty : (string?)body["rdp"] ?? string.Empty;
            var signed = $"{request.Method} {request.Path.Value!.TrimStart('/')}\n{write?["administrateur"]}\n{write?["horodatage"]}\n{name}\n{rdp}";
            if (write is null || !Verify(connector, signed, write))
                return Refuse(400, "requete_invalide", "Écriture non signée, mal signée ou hors délai.");
            lock (gate)
            {
                if (id is not null && (!connections.ContainsKey(id) || archived.Contains(id)))
                    return Refuse(404, "introuvable", "Connexion introuvable.");
                if (archive)
                {
                    archived.Add(id!);
                    connectionsVersion++;
                    Wake();
                    return Results.NoContent();
                }
                if (!rdp.Split('\n').Any(line => line.TrimStart().StartsWith("full address:s:", StringComparison.OrdinalIgnoreCase)))
                    return Refuse(400, "rdp_invalide", "Le fichier .rdp n'a pas de ligne « full address:s: ».");
                if (connections.Values.Any(c => (string?)c["id"] != id && string.Equals((string?)c["nom"], name, StringComparison.OrdinalIgnoreCase)))
                    return Refuse(409, "conflit", $"Le nom « {name} » est déjà pris.");
                id ??= Guid.NewGuid().ToString("N");
                connections[id] = new JsonObject
                {
                    ["id"] = id,
                    ["nom"] = name,
                    ["rdp"] = rdp,
                    ["modifieeLe"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["modifieePar"] = (string?)write["administrateur"],
                };
                connectionsVersion++;
                Wake();
                return Results.Json(connections[id].DeepClone());
            }
        }

        app.MapPost("api/connecteur/connexions", (JsonObject body, HttpRequest request) => Write(request, null, body));
        app.MapPut("api/connecteur/connexions/{id}", (string id, JsonObject body, HttpRequest request) => Write(request, id, body));
        app.MapPost("api/connecteur/connexions/{id}/archiver", (string id, JsonObject body, HttpRequest request) => Write(request, id, body, archive: true));

        // Routes for a person trying the connector.
        app.MapPost("essai/codes", () =>
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
            lock (gate)
                codes.Add(code);
            return Results.Json(new JsonObject { ["code"] = code });
        });

        app.MapPut("essai/configuration", (JsonObject body) =>
        {
            lock (gate)
            {
                configuration["version"] = ++configurationVersion;
                configuration["modifieeLe"] = DateTimeOffset.UtcNow.ToString("O");
                configuration["portee"] = body["portee"]?.DeepClone() ?? new JsonObject();
                configuration["porteeLocalePermise"] = (bool?)body["porteeLocalePermise"] ?? false;
                Wake();
                return Results.Json(configuration.DeepClone());
            }
        });

        async Task<IResult> Ask(JsonObject request, CancellationToken cancellation)
        {
            Connector? connector;
            var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            var id = Guid.NewGuid().ToString("N");
            request["id"] = id;
            request["emiseLe"] = DateTimeOffset.UtcNow.ToString("O");
            lock (gate)
            {
                connector = enrolled;
                if (connector is null or { Revoked: true })
                    return Refuse(409, "connecteur_invalide", "Aucun connecteur enrôlé.");
                if (request["motDePasse"] is { } password)
                {
                    request.Remove("motDePasse");
                    var credentials = new JsonObject
                    {
                        ["motDePasse"] = password.DeepClone(),
                        ["utilisateur"] = request["utilisateur"]?.DeepClone(),
                        ["connecteur"] = connector.Id,
                        ["activation"] = Guid.NewGuid().ToString("N"),
                        ["horodatage"] = DateTimeOffset.UtcNow.ToString("O"),
                        ["nonce"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                    };
                    request["chiffre"] = Convert.ToBase64String(connector.Encryption.Encrypt(
                        Encoding.UTF8.GetBytes(credentials.ToJsonString()), RSAEncryptionPadding.OaepSHA256));
                }
                pending[id] = (connector, DateTimeOffset.UtcNow.AddSeconds(30), answer);
                connector.Queue.Enqueue(request);
            }
            connector.Signal.Release();
            try
            {
                return Results.Json(await answer.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellation));
            }
            catch (TimeoutException)
            {
                return Refuse(504, "sans_reponse", "Le connecteur n'a pas répondu dans les 30 s.");
            }
        }

        app.MapPost("essai/verifications", (JsonObject body, CancellationToken cancellation) => Ask(new JsonObject
        {
            ["utilisateur"] = body["utilisateur"]?.DeepClone(),
            ["motDePasse"] = body["motDePasse"]?.DeepClone(),
        }, cancellation));

        app.MapPost("essai/annuaire", (JsonObject body, CancellationToken cancellation) => Ask(new JsonObject
        {
            ["type"] = "annuaire",
            ["recherche"] = body["recherche"]?.DeepClone(),
            ["max"] = body["max"]?.DeepClone(),
        }, cancellation));

        app.MapPost("essai/revoquer", () =>
        {
            lock (gate)
            {
                foreach (var connector in connectors.Values)
                    connector.Revoked = true;
                Wake();
            }
            return Results.NoContent();
        });

        return app;
    }

    /// <summary>Signature ECDSA du connecteur sur le texte, et horodatage à moins de 5 minutes.</summary>
    private static bool Verify(Connector connector, string text, JsonObject signed)
    {
        try
        {
            return DateTimeOffset.TryParse((string?)signed["horodatage"], out var timestamp)
                && (DateTimeOffset.UtcNow - timestamp).Duration() <= Window
                && connector.Signature.VerifyData(Encoding.UTF8.GetBytes(text),
                    Convert.FromBase64String((string?)signed["signature"] ?? string.Empty), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException)
        {
            return false;
        }
    }

    private static IResult Refuse(int status, string code, string message) =>
        Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: status);

    private static IResult Revoked() =>
        Refuse(401, "connecteur_invalide", "Jeton inconnu ou révoqué : enrôlez de nouveau le connecteur.");
}

using Melvavan.Connecteur;

namespace Melvavan.Gestion;

/// <summary>Appels du client de synchronisation depuis l'onglet Connexions rdp.</summary>
internal static class ConnectionsClient
{
    /// <summary>
    /// Construit le client sur les identifiants déjà enrôlés du connecteur et exécute
    /// l'opération. Les refus du serveur deviennent des messages clairs ; le résultat est
    /// renvoyé tel quel.
    /// </summary>
    public static async Task<T> RunAsync<T>(
        Func<ConnectionSync, Task<T>> work,
        string? administrator = null)
    {
        // A missing state file means no enrollment; this fails before any HTTP client or key is
        // opened.
        ConnectorState state = ConnectorState.Load(ConnectorState.DefaultPath) ??
            throw new InvalidOperationException(
                "Le connecteur n'est pas enrôlé : enrôlez-le d'abord (page Connecteur).");

        // The API client and signing key live only for this one operation and are disposed after
        // the work completes or fails.
        using var api = new ConnectorApi(state.BaseAddress);
        using var signature = ConnectorKeys.OpenSignature();
        try
        {
            // Awaiting inside the try makes asynchronous server and network failures reach the
            // catches below.
            return await work(new ConnectionSync(api, state.Token, signature, administrator));
        }
        catch (ConnectorApiException caught)
        {
            // The original exception stays as the inner exception; only the message shown to the
            // user changes.
            throw new InvalidOperationException(Explain(caught), caught);
        }
        catch (HttpRequestException caught)
        {
            throw new InvalidOperationException(
                "Serveur Télébureau injoignable (" + caught.Message + ").", caught);
        }
    }

    /// <summary>Variante sans valeur de retour, pour les actions sans réponse utile.</summary>
    public static Task RunAsync(
        Func<ConnectionSync, Task> work,
        string? administrator = null) =>
        RunAsync(async sync => { await work(sync); return true; }, administrator);

    /// <summary>Message français d'un refus du serveur selon son code stable.</summary>
    public static string Explain(ConnectorApiException exception) => exception.Code switch
    {
        "rdp_invalide" => "console.example refuse le fichier .rdp : " + exception.Message,
        "conflit" => "console.example refuse : " + exception.Message +
            " (nom déjà pris par une autre connexion, ou connexion archivée : récupérez-la dans console.example).",
        "connecteur_invalide" => "Le connecteur est révoqué ou son jeton n'est plus reconnu : enrôlez-le de nouveau.",
        "introuvable" => "Connexion introuvable dans console.example (archivée ou supprimée entre-temps) : actualisez la liste.",
        "requete_invalide" => "console.example refuse la demande : " + exception.Message +
            " Vérifiez aussi l'heure de ce serveur.",
        _ when exception.Status == System.Net.HttpStatusCode.NotFound =>
            "Le serveur Télébureau ne gère pas encore les connexions synchronisées " +
            "(mise à jour du serveur à venir).",
        _ => exception.Message,
    };
}

using System.Net.NetworkInformation;

namespace Melvavan.Connecteur;

/// <summary>Enrôlement du connecteur auprès du serveur avec un code à usage unique.</summary>
public static class Enrolment
{
    public const string DefaultAddress = "https://portail.example/";

    /// <summary>
    /// Envoie les clés publiques et enregistre l'état ; un code refusé lève
    /// <see cref="ConnectorApiException"/> avec le message du serveur.
    /// </summary>
    public static async Task<ConnectorState> EnrolAsync(string code, string address, CancellationToken cancellation = default)
    {
        ConnectorFolder.Create(ConnectorFolder.Location);
        using var keys = ConnectorKeys.OpenOrCreate();
        using var api = new ConnectorApi(address);
        var response = await api.EnrolAsync(new EnrolmentRequest
        {
            Code = code,
            Name = Environment.MachineName,
            Version = UpdateNotifier.Installed,
            EncryptionKey = keys.EncryptionKey,
            SignatureKey = keys.SignatureKey,
        }, cancellation);

        var state = new ConnectorState
        {
            BaseAddress = address,
            Connector = response.Connector,
            Token = response.Token,
            DirectoryServer = IPGlobalProperties.GetIPGlobalProperties().DomainName,
        };
        state.Save(ConnectorState.DefaultPath);
        return state;
    }
}

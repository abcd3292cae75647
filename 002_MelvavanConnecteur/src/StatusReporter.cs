using System.Text.Json;

namespace Melvavan.Connecteur;

/// <summary>Tient le compte rendu du service et l'écrit dans son fichier à chaque changement.</summary>
public sealed class StatusReporter
{
    public static string DefaultPath => Path.Combine(ConnectorFolder.Location, "statut.json");

    private readonly Lock _lock = new();
    private ConnectorStatus _status = new();

    public void Update(Func<ConnectorStatus, ConnectorStatus> change)
    {
        lock (_lock)
        {
            _status = change(_status);
            // A reader holding the file must not stop the service: the next change writes it again.
            try { JsonFile.Save(DefaultPath, _status); }
            catch (IOException) { }
        }
    }

    public void Contact() => Update(status => status with { LastContact = DateTimeOffset.UtcNow });

    public void State(string code, string? message = null) => Update(status => status with { State = code, Message = message });

    public void Count(string result) => Update(status => status with
    {
        Counts = new Dictionary<string, int>(status.Counts) { [result] = status.Counts.GetValueOrDefault(result) + 1 },
    });

    /// <summary>Le dernier compte rendu publié, null s'il est absent ou illisible (dossier réservé aux administrateurs).</summary>
    public static ConnectorStatus? Load()
    {
        try { return JsonFile.Load<ConnectorStatus>(DefaultPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}

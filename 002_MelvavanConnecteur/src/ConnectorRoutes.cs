namespace Melvavan.Connecteur;

/// <summary>Adresse du serveur et routes de l'API du connecteur, relatives à cette adresse.</summary>
public static class ConnectorRoutes
{
    public const string Enrolment = "api/connecteur/enrolement";
    public const string Requests = "api/connecteur/demandes";
    public const string Configuration = "api/connecteur/configuration";
    public const string Connections = "api/connecteur/connexions";

    public static string Answer(string id) => $"{Requests}/{Uri.EscapeDataString(id)}";

    public static string Connection(string id) => $"{Connections}/{Uri.EscapeDataString(id)}";

    public static string Archive(string id) => $"{Connection(id)}/archiver";

    /// <summary>Adresse absolue terminée par « / » ; un nom d'hôte seul est pris en https.</summary>
    public static string Resolve(string address)
    {
        var absolute = address.Contains("://", StringComparison.Ordinal) ? address.Trim() : "https://" + address.Trim();
        return absolute.EndsWith('/') ? absolute : absolute + "/";
    }
}

namespace Melvavan.Connecteur;

/// <summary>Fichier de la dernière portée reçue.</summary>
public static class ScopeStore
{
    public static string DefaultPath => Path.Combine(ConnectorFolder.Location, "portee.json");

    /// <summary>La portée enregistrée, null si aucune n'a été reçue.</summary>
    public static ScopeSnapshot? Load(string path) => JsonFile.Load<ScopeSnapshot>(path);

    public static void Save(string path, ScopeSnapshot snapshot) => JsonFile.Save(path, snapshot);
}

using System.Text.Json;

namespace Melvavan.Connecteur;

/// <summary>Lecture et écriture des fichiers JSON du connecteur.</summary>
internal static class JsonFile
{
    /// <summary>Le contenu du fichier, null s'il est absent.</summary>
    public static T? Load<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;

    /// <summary>Écrit le fichier d'un bloc, par un fichier temporaire remplacé ensuite.</summary>
    public static void Save<T>(string path, T value)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value));
        File.Move(temporary, path, overwrite: true);
    }
}

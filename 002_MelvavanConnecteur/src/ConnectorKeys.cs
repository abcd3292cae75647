using System.Security.Cryptography;
using System.Text;

namespace Melvavan.Connecteur;

/// <summary>
/// Les deux clés du connecteur, gardées dans son dossier : RSA 4096 pour ouvrir les enveloppes,
/// ECDSA P-256 pour signer les réponses et les écritures.
/// </summary>
public sealed class ConnectorKeys : IDisposable
{
    private static string EncryptionPath => Path.Combine(ConnectorFolder.Location, "chiffrement.pem");
    private static string SignaturePath => Path.Combine(ConnectorFolder.Location, "signature.pem");

    private readonly RSA _encryption;
    private readonly ECDsa _signature;

    private ConnectorKeys(RSA encryption, ECDsa signature) => (_encryption, _signature) = (encryption, signature);

    /// <summary>Ouvre les clés enregistrées, ou les crée et les enregistre.</summary>
    public static ConnectorKeys OpenOrCreate() =>
        new(Open(EncryptionPath, RSA.Create(4096)), Open(SignaturePath, ECDsa.Create(ECCurve.NamedCurves.nistP256)));

    /// <summary>La clé de signature seule ; lève <see cref="FileNotFoundException"/> avant l'enrôlement.</summary>
    public static ECDsa OpenSignature()
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(SignaturePath));
        return key;
    }

    /// <summary>Clé publique de chiffrement (SubjectPublicKeyInfo en base64).</summary>
    public string EncryptionKey => Convert.ToBase64String(_encryption.ExportSubjectPublicKeyInfo());

    /// <summary>Clé publique de signature (SubjectPublicKeyInfo en base64).</summary>
    public string SignatureKey => Convert.ToBase64String(_signature.ExportSubjectPublicKeyInfo());

    public byte[] Decrypt(byte[] envelope) => _encryption.Decrypt(envelope, RSAEncryptionPadding.OaepSHA256);

    /// <summary>Signature ECDSA SHA-256 du texte UTF-8, en base64.</summary>
    public string Sign(string text) => Sign(_signature, text);

    internal static string Sign(ECDsa key, string text) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    public void Dispose()
    {
        _encryption.Dispose();
        _signature.Dispose();
    }

    private static T Open<T>(string path, T key) where T : AsymmetricAlgorithm
    {
        if (File.Exists(path))
            key.ImportFromPem(File.ReadAllText(path));
        else
            File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        return key;
    }
}

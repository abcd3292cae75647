namespace Melvavan.Connecteur;

/// <summary>Vérification d'un compte dans l'annuaire Active Directory.</summary>
public interface IDirectory
{
    /// <summary>Vérifie le mot de passe ; un refus revient comme libellé dans <see cref="DirectoryAnswer.Result"/>.</summary>
    DirectoryAnswer Verify(string user, string password);

    /// <summary>Lit un compte sans mot de passe.</summary>
    DirectoryAnswer Lookup(string user);
}

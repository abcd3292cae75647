using System.Collections.Generic;

namespace Melvavan.Connecteur;

/// <summary>
/// Résultat d'une interrogation : la liste des demandes en attente de traitement et les versions
/// de configuration (ConfigurationVersion) et de connexions (ConnectionsVersion) annoncées
/// par la cible, <c>null</c> lorsqu'elles ne sont pas fournies.
/// </summary>
public sealed record PollResult(
    IReadOnlyList<PendingRequest> Requests,
    long? ConfigurationVersion,
    long? ConnectionsVersion = null);

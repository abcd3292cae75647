namespace Melvavan.Gestion;

/// <summary>Stratégie d'autorisation de la passerelle (connexions ou ressources).</summary>
public sealed record GatewayPolicy(string Name, bool Enabled, IReadOnlyList<string> UserGroups);

/*
 * Immutable record of one connection's strings, compared by value.
 */
namespace Melvavan.Gestion;

/// <summary>
/// No field is validated, and Since is kept as text, not parsed.
/// </summary>
public sealed record GatewayConnection(string Key, string User, string Resource, string Client, string Since);

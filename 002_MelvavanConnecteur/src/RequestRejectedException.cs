/*
 * Exception carrying only a message, with no additional state.
 */
namespace Melvavan.Connecteur;

public sealed class RequestRejectedException : Exception
{
    public RequestRejectedException(string message) : base(message) { }
}

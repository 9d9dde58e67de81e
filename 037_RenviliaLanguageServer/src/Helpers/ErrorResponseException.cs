/*
 * Exception carrying a protocol ErrorCode, which stays RequestCancelled unless the thrower sets
 * another one.
 */
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.LanguageServer.Helpers;

public class ErrorResponseException : System.Exception
{
    public ErrorResponseException(string message) : base(message) { }

    public ErrorCodes ErrorCode { get; set; } = ErrorCodes.RequestCancelled;
}

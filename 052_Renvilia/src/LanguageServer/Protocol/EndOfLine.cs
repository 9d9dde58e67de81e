/*
 * Names the two line-ending styles: a bare line feed, or a carriage return followed by a line
 * feed.
 */
namespace Renvilia.LanguageServer.Protocol;

internal enum EndOfLine
{
    LF = 1,
    CRLF = 2,
}

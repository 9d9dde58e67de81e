/*
 * Go-to-implementation request parameters, which are just a document position.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class ImplementationParams : TextDocumentPositionParams { }
}

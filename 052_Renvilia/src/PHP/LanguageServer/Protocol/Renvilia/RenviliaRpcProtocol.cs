/*
 * Declares the payload shapes of the server's custom "renvilia/" requests and notifications. It
 * also provides extension methods that send those notifications through the message writer. Each
 * sender passes its payload together with the writer entry for that payload type. Two senders
 * first check a custom client capability: one falls back to a standard message and the other sends
 * nothing when the client lacks it.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.VisualStudio.Features;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Protocol.Renvilia
{
    #region Renvilia - Requests

    /// <summary>
    /// <see cref="GetStubsRequest"/> parameters.
    /// </summary>
    class GetStubsParams { }

    /// <summary>
    /// <see cref="GetStubsRequest"/> response.
    /// </summary>
    class GetStubsResponse
    {
        /// <summary>List of selected stubs.</summary>
        [JsonPropertyName("enabled")]
        public IEnumerable<string> Enabled { get; set; }

        /// <summary>List of external extensions such as wordpress or laravel.</summary>
        [JsonPropertyName("extensions")]
        public IEnumerable<string> Extensions { get; set; }

        /// <summary>List of reference books.</summary>
        [JsonPropertyName("stubs")]
        public IEnumerable<string> Stubs { get; set; }

        [JsonPropertyName("defaults")]
        public IEnumerable<string> Defaults { get; set; }
    }

    /// <summary>
    /// <see cref="OverridenMembersRequest"/> request parameters.
    /// </summary>
    class ImplementOverridesParams
    {
        /// <summary>
        /// These properties carry no JsonPropertyName, so their JSON names come from the property
        /// names as written, subject to the serializer's naming settings.
        /// </summary>
        public TextDocumentIdentifier document { get; set; }
        public Range range { get; set; }
        public string FQN { get; set; }
    }

    /// <summary>
    /// <see cref="ImportClassRequest"/> parameters.
    /// </summary>
    class ImportClassParams
    {
        public TextDocumentIdentifier document { get; set; }
        public Range range { get; set; }
    }

    class IntelliPhpNamedPipeParams
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    #endregion

    #region Renvilia - Requests & Notifications

    /// <summary>
    /// Groups the notification payload types with the extension methods, on the server and on the
    /// message writer, that send "renvilia/" notifications.
    /// </summary>
    public static class RenviliaNotifications
    {
        /// <summary>
        /// <see cref="ShowReferencesRequest"/> response paramters.
        /// </summary>
        public class showReferencesData
        {
            /// <summary>
            /// URI of the document.
            /// </summary>
            public string uri { get; set; }

            /// <summary>
            /// Position in the source code.
            /// </summary>
            public Position position { get; set; }
            /// <summary>
            /// List of locations.
            /// </summary>
            public IEnumerable<Location> locations { get; set; }
        }

        /// <summary>
        /// Has the same fields as showReferencesData. It is a separate type so that peekLocations
        /// gets its own writer entry.
        /// </summary>
        public class peekLocationsData : showReferencesData { }

        // https://code.visualstudio.com/api/references/vscode-api#window.showInformationMessage

        internal static void ShowLicenseMessage(this ILanguageServer server, PhpFeature inactiveLicenses)
        {
            // A client that declares showLicenseMessage gets a dedicated notification carrying the
            // text. Any other client gets the same text as a standard error message, so the user
            // sees it either way.
            if (CustomClientCapabilities.showLicenseMessage.IsEnabled(server))
            {
                server.MessageWriter.WriteNotification("renvilia/showLicenseMessage", new showLicenseMessageData { Message = VsCodeFeatures.InactiveMessage(inactiveLicenses) }, RpcContext.Writer.showLicenseMessageData);
            }
            else
            {
                server.MessageWriter.WriteMessage(VsCodeFeatures.InactiveMessage(inactiveLicenses), MessageType.Error);
            }
        }

        public class showLicenseMessageData
        {
            [JsonPropertyName("message")]
            public string Message { get; set; }
        }

        #region extensions

        /// <summary>
        /// Sends the URI, position and locations together as a single "renvilia/peekLocations"
        /// notification.
        /// </summary>
        internal static void SendPeekLocations(this global::Renvilia.LanguageServer.JsonRpc.CommonMessageWriter rpc, string uri, Position position, IEnumerable<Location> locations)
        {
            rpc.WriteNotification("renvilia/peekLocations", new peekLocationsData { uri = uri, position = position, locations = locations }, RpcContext.Writer.peekLocationsData);
        }

        /// <summary>
        /// Reports project load progress to the client under "renvilia/loadStatus".
        /// </summary>
        internal static void SendLoadStatus(this global::Renvilia.LanguageServer.JsonRpc.CommonMessageWriter rpc, LoadStatusParams loadStatus)
        {
            rpc.WriteNotification("renvilia/loadStatus", loadStatus, RpcContext.Writer.LoadStatusParams);
        }

        /// <summary>
        /// Forwards the arguments unchanged as the "renvilia/onUnknownSymbol" notification.
        /// </summary>
        internal static void SendUnknownSymbol(this global::Renvilia.LanguageServer.JsonRpc.CommonMessageWriter rpc, OnUnknownSymbolParams args)
        {
            rpc.WriteNotification("renvilia/onUnknownSymbol", args, RpcContext.Writer.OnUnknownSymbolParams);
        }

        /// <summary>
        /// Requests triggering suggestion UI.
        /// </summary>
        internal static void SendTriggerSuggestion(this CommonLanguageServer server)
        {
            // Sent only when the client declares triggerSuggestion. The notification has no
            // payload, so null is written with the generic object writer.
            if (CustomClientCapabilities.Has(server, CustomClientCapabilities.triggerSuggestion))
            {
                ((ILanguageServer)server).MessageWriter.WriteNotification("renvilia/triggerSuggestion", null, global::Renvilia.LanguageServer.JsonRpc.CommonRpcContext.Writer.Object);
            }
        }

        #endregion
    }

    /// <summary>
    /// Request parameters naming a document URI and a position in that document.
    /// </summary>
    class ResolveInlineValuesParams
    {
        public string uri { get; set; }
        public Position position { get; set; }
    }

    /// <summary>
    /// Pairs a source range with an expression string.
    /// </summary>
    class InlineValue
    {
        public Range range { get; set; }
        public string expression { get; set; }
    }

    #endregion
}

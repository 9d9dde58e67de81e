namespace Renvilia.LanguageServer.Protocol
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="ShowMessageParams "/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#windowshowmessage"/>
    [JsonObject]
    internal class ShowMessageParams
    {
        [JsonProperty("type")]
        public MessageType Type { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="SignatureHelp"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocument_signaturehelp"/>
    [JsonObject]
    internal class SignatureHelp
    {
        [JsonProperty("signatures")]
        public SignatureInformation[] Signatures { get; set; }

        /// <summary>
        /// These are nullable, and no null handling is set. A null value is therefore written as an
        /// explicit JSON null rather than omitted.
        /// </summary>
        [JsonProperty("activeSignature")]
        public int? ActiveSignature { get; set; }

        [JsonProperty("activeParameter")]
        public int? ActiveParameter { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="SignatureInformation"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocument_signaturehelp"/>
    [JsonObject]
    internal class SignatureInformation
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("documentation")]
        public string Documentation { get; set; }

        [JsonProperty("parameters")]
        public ParameterInformation[] Parameters { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="ParameterInformation"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocument_signaturehelp"/>
    [JsonObject]
    internal class ParameterInformation
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        /// <summary>
        /// This is an object here, unlike SignatureInformation.Documentation, which is a plain
        /// string.
        /// </summary>
        [JsonProperty("documentation")]
        public MarkupContent Documentation { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="SymbolInformation"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#symbolinformation"/>
    [JsonObject]
    internal class SymbolInformation : global::Renvilia.PHP.LanguageServer.JsonRpc.IJsonSerializable
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("kind")]
        public SymbolKind Kind { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore, a null value leaves the key out entirely when
        /// Newtonsoft.Json writes this type, instead of writing null.
        /// </summary>
        [JsonProperty("deprecated", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Deprecated { get; set; }

        [JsonProperty("location")]
        public Location Location { get; set; }

        [JsonProperty("containerName")]
        public string ContainerName { get; set; }

        /// <summary>
        /// Writes this symbol as JSON by hand, without Newtonsoft.Json. The JsonProperty attributes
        /// have no effect here. Keys are emitted in a fixed order: name, kind, location,
        /// containerName. "deprecated" is not written on this path, so a change to a property needs
        /// a matching change in both places.
        /// </summary>
        void global::Renvilia.PHP.LanguageServer.JsonRpc.IJsonSerializable.Serialize(TextWriter output)
        {
            // Only the first member is written without a leading comma. Each later member writes
            // its own ",\"key\":" prefix.
            output.Write('{');

            output.Write("\"name\":");
            global::Renvilia.PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, this.Name);

            output.Write(",\"kind\":");
            // The enum is cast to int, so the numeric value goes on the wire rather than the
            // member name.
            global::Renvilia.PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, (int)this.Kind);

            output.Write(",\"location\":");
            // Location must be set before this runs. It is dereferenced without a null check, and
            // a null Location throws before the closing brace is written.
            this.Location.Serialize(output);

            output.Write(",\"containerName\":");
            // ContainerName is passed as-is. A null value goes to WriteJsonValue just like any
            // other.
            global::Renvilia.PHP.LanguageServer.JsonRpc.JsonHelper.WriteJsonValue(output, this.ContainerName);

            output.Write('}');
        }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="TextDocumentContentChangeEvent"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocumentcontentchangeevent"/>
    [JsonObject]
    internal class TextDocumentContentChangeEvent
    {
        /// <summary>
        /// Only text is bound. Any other members in an incoming change are dropped by the
        /// deserializer, which ignores unknown members by default.
        /// </summary>
        [JsonProperty("text")]
        public string Text { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="TextDocumentEdit"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocumentedit"/>
    [JsonObject]
    internal class TextDocumentEdit
    {
        [JsonProperty("textDocument")]
        public VersionedTextDocumentIdentifier TextDocument { get; set; }

        [JsonProperty("edits")]
        public TextEdit[] Edits { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="TextDocumentIdentifier"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocumentidentifier"/>
    [JsonObject]
    [DebuggerDisplay("{Uri,nq}")]
    internal class TextDocumentIdentifier
    {
        /// <summary>
        /// DebuggerDisplay with nq shows the Uri in the debugger without surrounding quotes.
        /// </summary>
        [JsonProperty("uri")]
        public string Uri { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="TextDocumentItem"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocumentitem"/>
    [JsonObject]
    internal class TextDocumentItem
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("languageId")]
        public string LanguageId { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="TextDocumentPositionParams"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textdocumentpositionparams"/>
    [JsonObject]
    internal class TextDocumentPositionParams
    {
        [JsonProperty("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        [JsonProperty("position")]
        public Position Position { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="TextEdit"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#textedit"/>
    [JsonObject]
    internal class TextEdit
    {
        /// <summary>
        /// This leaves NewText null, bypassing the null check in the public constructor.
        /// </summary>
        internal TextEdit() { }

        public TextEdit(Range range, string newText)
        {
            this.Range = range;
            // Only newText is checked. A null range is accepted and stored.
            this.NewText = newText ?? throw new ArgumentNullException(nameof(newText));
        }

        [JsonProperty("range")]
        public Range Range { get; set; }

        [JsonProperty("newText")]
        public string NewText { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="VersionedTextDocumentIdentifier"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#versionedtextdocumentidentifier"/>
    [JsonObject]
    internal class VersionedTextDocumentIdentifier : TextDocumentIdentifier
    {
        /// <summary>
        /// The inherited Uri is serialized too, so the JSON carries both "uri" and "version".
        /// </summary>
        [JsonProperty("version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="WorkspaceEdit"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#workspaceedit"/>
    [JsonObject]
    internal class WorkspaceEdit
    {
        /// <summary>
        /// The key is the document URI, and it becomes a JSON property name. Both this and
        /// DocumentChanges are always written, with null written as null.
        /// </summary>
        [JsonProperty("changes")]
        public Dictionary<string, TextEdit[]> Changes
        {
            get;
            set;
        }

        [JsonProperty("documentChanges")]
        public TextDocumentEdit[] DocumentChanges
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="WorkspaceFolder"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#workspace_workspaceFolders"/>
    internal class WorkspaceFolder
    {
        /// <summary>
        /// These have no JsonProperty attribute, so the member names themselves are the wire keys.
        /// Renaming or re-casing them changes the JSON.
        /// </summary>
        public string uri { get; set; }

        public string name { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="WorkspaceFoldersChangeEvent"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#workspace_didChangeWorkspaceFolders"/>
    internal class WorkspaceFoldersChangeEvent
    {
        /// <summary>
        /// The wire keys are these exact names, because no attribute maps them.
        /// </summary>
        public WorkspaceFolder[] added { get; set; }
        public WorkspaceFolder[] removed { get; set; }
    }

    /// <summary>
    /// Defined in https://microsoft.github.io/language-server-protocol/specification.
    /// Represents <see cref="WorkspaceSymbolParams"/> type that defined in LSP.
    /// </summary>
    /// <see href="https://microsoft.github.io/language-server-protocol/specification#workspacesymbolparams"/>
    [JsonObject]
    internal class WorkspaceSymbolParams
    {
        [JsonProperty("query")]
        public string Query { get; set; }
    }
}

using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol.Converters;

namespace Renvilia.LanguageServer.Protocol;

public struct Diagnostic : IJsonSerializable, IEquatable<Diagnostic>
{
    [JsonPropertyName("range")]
    public Range Range { get; set; }

    [JsonPropertyName("severity")]
    public DiagnosticSeverity Severity { get; set; }

    [JsonPropertyName("code")]
    public string Code { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("tags")]
    public DiagnosticTag[] Tags { get; set; }


    /// <summary>
    /// Identity is code plus range only; severity, source, message and tags take no part. Two
    /// diagnostics with the same code at the same range compare equal even when their messages
    /// differ.
    /// </summary>
    public bool Equals(Diagnostic t)
    {
        return this.Code == t.Code && Range.Equals(t.Range);
    }

    /// <summary>
    /// Severity and each tag are written as integers, and the tags property is left out when Tags
    /// is null or empty.
    /// </summary>
    public void Serialize(Utf8JsonWriter t)
    {
        t.WriteStartObject();

        t.WritePropertyName("range");
        Range.Serialize(t);

        t.WritePropertyName("code");
        JsonHelper.WriteJsonValue(t, Code);

        t.WritePropertyName("source");
        JsonHelper.WriteJsonValue(t, Source);

        t.WritePropertyName("message");
        JsonHelper.WriteJsonValue(t, Message);

        t.WritePropertyName("severity");
        JsonHelper.WriteJsonValue(t, (int)Severity);

        if (Tags != null && Tags.Length > 0)
        {
            t.WritePropertyName(JsonEncodedTexts.s_tags);
            t.WriteStartArray();
            foreach (var tag in Tags)
            {
                JsonHelper.WriteJsonValue(t, (int)tag);
            }
            t.WriteEndArray();
        }
        t.WriteEndObject();
    }
}

/// <summary>
/// Shared tag arrays let diagnostics reuse them without allocating. The fields are readonly but the
/// arrays are not, so changing an element would change it for every diagnostic holding that array.
/// </summary>
public static class DiagnosticTags
{
    public readonly static DiagnosticTag[] s_Unnecessary = new DiagnosticTag[] { DiagnosticTag.Unnecessary };
    public readonly static DiagnosticTag[] s_Deprecated = new DiagnosticTag[] { DiagnosticTag.Deprecated };
}

public class DocumentDiagnosticParams
{
    /**
     * The text document.
     */
    [JsonPropertyName("textDocument")]
    public TextDocumentIdentifier TextDocument { get; set; }
    [JsonPropertyName("identifier")]
    public string? Identifier { get; set; }

    [JsonPropertyName("previousResultId")]
    public string? PreviousResultId { get; set; }
}

/**
 * The document diagnostic report kinds.
 */
public class DocumentDiagnosticReport : RelatedFullDocumentDiagnosticReport
{
}

/// <summary>
/// Kind defaults to "full"; the derived report types add no members.
/// </summary>
public class FullDocumentDiagnosticReport
{
    /**
     * A full document diagnostic report.
     */
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "full";

    /**
     * An optional result id. If provided it will
     * be sent on the next diagnostic request for the
     * same document.
     */
    [JsonPropertyName("resultId")]
    public string? ResultId { get; set; }

    /**
     * The actual items.
     */
    [JsonPropertyName("items")]
    public Diagnostic[] Items { get; set; }
}

public class RelatedFullDocumentDiagnosticReport : FullDocumentDiagnosticReport
{
}

public class DidChangeConfigurationParams
{
    /**
     * The actual changed settings
     */
    public JsonElement settings { get; set; }
}

public class DidChangeTextDocumentParams
{
    /**
     * The document that did change. The version number points
     * to the version after all provided content changes have
     * been applied.
     */
    [JsonPropertyName("textDocument")]
    public VersionedTextDocumentIdentifier TextDocument { get; set; }

    /**
     * The actual content changes. The content changes describe single state changes
     * to the document. So if there are two content changes c1 and c2 for a document
     * in state S then c1 move the document to S' and c2 to S''.
     */
    [JsonPropertyName("contentChanges")]
    public TextDocumentContentChangeEvent[] ContentChanges { get; set; }
}

public class DidCloseTextDocumentParams
{
    public TextDocumentItem textDocument { get; set; }
}
public class DidOpenTextDocumentParams
{
    [JsonPropertyName("textDocument")]
    public TextDocumentItem TextDocument { get; set; }
}

public class DocumentLinkOptions
{
    /**
         * Document links have a resolve provider as well.
         */
    [JsonPropertyName("resolveProvider")]
    public bool? ResolveProvider { get; set; }
}

public class DocumentOnTypeFormattingOptions
{
    /**
         * A character on which formatting should be triggered, like `}`.
         */
    [JsonPropertyName("firstTriggerCharacter")]
    public char FirstTriggerCharacter { get; set; }

    /**
     * More trigger characters.
     */
    [JsonPropertyName("moreTriggerCharacter")]
    public char[] MoreTriggerCharacter { get; set; }
}

/// <summary>
/// The result of a hover request.
/// </summary>
public class Hover : IJsonSerializable
{
    /// <summary>
    /// The hover's content
    /// </summary>
    /// <type>MarkupContent | MarkedString | MarkedString[]</type>
    [JsonPropertyName("contents")]
    public IEnumerable<object> Contents { get; set; }

    /// <summary>
    /// An optional range
    /// </summary>
    [JsonPropertyName("range")]
    public Range? Range { get; set; }

    /// <summary>
    /// Range is always written, as null when unset, while the contents property is left out
    /// entirely when Contents is null.
    /// </summary>
    public void Serialize(Utf8JsonWriter t)
    {
        t.WriteStartObject();
        t.WritePropertyName("range");
        JsonSerializer.Serialize(t, Range, CommonRpcContext.Writer.NullableRange);
        if (Contents != null)
        {
            t.WritePropertyName("contents");
            t.WriteStartArray();
            foreach (var item in Contents)
            {
                if (item is String)
                {
                    t.WriteStringValue((string)item);
                }
                else if (item is MarkedString)
                {
                    JsonSerializer.Serialize(t, ((MarkedString)item), CommonRpcContext.Writer.MarkedString);
                }
                else
                {
                    // Any other item type, including MarkupContent, is written as null, so the
                    // array keeps its length and item positions.
                    t.WriteNullValue();
                }
            }
            t.WriteEndArray();
        }
        t.WriteEndObject();
    }
}

public class InitializeParams
{
    [JsonPropertyName("processId")]
    public int? ProcessId { get; set; }

    [JsonPropertyName("rootPath")]
    public string RootPath { get; set; }

    [JsonPropertyName("rootUri")]
    public string RootUri { get; set; }

    [JsonPropertyName("initializationOptions")]
    public JsonElement InitializationOptions { get; set; }

    [JsonPropertyName("capabilities")]
    public ClientCapabilities Capabilities { get; set; }

    [JsonPropertyName("trace")]
    public string Trace { get; set; }
    [JsonPropertyName("workspaceFolders")]
    public WorkspaceFolder[]? WorkspaceFolders { get; set; }
}
public class ClientCapabilities
{
    [JsonPropertyName("workspace")]
    public JsonElement Workspace { get; set; }

    [JsonPropertyName("textDocument")]
    public JsonElement TextDocument { get; set; }

    [JsonPropertyName("window")]
    public JsonElement Window { get; set; }

    [JsonPropertyName("general")]
    public JsonElement General { get; set; }
}

public class InitializeResult
{
    [JsonPropertyName("capabilities")]
    public ServerCapabilities Capabilities { get; set; }
}


public class InlineCompletionOptions { }

public class InlineCompletionParams : TextDocumentPositionParams
{
    [JsonPropertyName("context")]
    public InlineCompletionContext Context { get; set; }
}

public class InlineCompletionContext
{
    [JsonPropertyName("triggerKind")]
    public InlineCompletionTriggerKind TriggerKind { get; set; }

    [JsonPropertyName("selectedCompletionInfo")]
    public SelectedCompletionInfo SelectedCompletionInfo { get; set; }
}

public class SelectedCompletionInfo
{
    [JsonPropertyName("range")]
    public Range Range { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; }
}

public class InlineCompletionList
{
    [JsonPropertyName("items")]
    public IList<InlineCompletionItem> Items { get; set; }
}

/// <summary>
/// FilterText and Command are left out of the JSON when null, while InsertText and Range are always
/// written.
/// </summary>
public class InlineCompletionItem
{
    /// <summary>
    /// The actual text that gets inserted in the document, this text should be ghosted to the right of the current cursor
    /// </summary>
    [JsonPropertyName("insertText")]
    public string InsertText { get; set; }

    /// <summary>
    /// Can be used to filter items according to the current text in the document.
    /// </summary>
    [JsonPropertyName("filterText")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FilterText { get; set; }

    /// <summary>
    /// The range that is affected by this completion item
    /// </summary>
    [JsonPropertyName("range")]
    public Range Range { get; set; }

    /// <summary>
    /// An optional command that is run when the change is made
    /// </summary>
    [JsonPropertyName("command")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Command Command { get; set; }
}

public struct Location : IJsonSerializable
{
    /// <summary>
    /// The URI of the document.
    /// </summary>
    [JsonPropertyName("uri")]
    [Description("The URI of the document.")]
    public string Uri { get; set; }

    /// <summary>
    /// The range within the document where this location is valid.
    /// </summary>
    [JsonPropertyName("range")]
    [Description("The range within the document where this location is valid.")]
    public Range Range { get; set; }

    public void Serialize(Utf8JsonWriter t)
    {
        t.WriteStartObject();
        t.WriteString(JsonEncodedTexts.s_uri, Uri);
        t.WritePropertyName(JsonEncodedTexts.s_range);
        Range.Serialize(t);
        t.WriteEndObject();
    }

}
/// <summary>
/// Loose comparer for locations: URIs must match exactly and starts must line up as described in
/// Equals.
/// </summary>
public sealed class LocationEqualityComparer : IEqualityComparer<Location>
{
    private LocationEqualityComparer()
    {
    }

    /// <summary>
    /// When either range is empty (start equals end), only the start lines must match; otherwise
    /// the full start positions must match. Example: [4:2,4:2] equals [4:9,4:15] in the same file,
    /// but [4:2,4:6] does not equal [4:9,4:15]. End positions never decide the result.
    /// </summary>
    public bool Equals(Location x, Location y)
    {
        //we shouldn't compare ranges but start position line no, easier because the location will alway be erroenous and have a smaller position because it miss the closing tag
        return string.Equals(x.Uri, y.Uri, StringComparison.Ordinal) &&
               (x.Range.Start == x.Range.End || y.Range.Start == y.Range.End ?
                x.Range.Start.Line == y.Range.Start.Line
                : x.Range.Start == y.Range.Start
               );
    }

    /// <summary>
    /// The hash uses only the URI and the start line, because equal locations may still differ in
    /// start character and in end. Case-insensitive hashing of the URI stays consistent with the
    /// ordinal check in Equals, since ordinal-equal strings also hash equal when case is ignored. A
    /// null URI hashes as the empty string.
    /// </summary>
    public int GetHashCode([DisallowNull] Location obj)
    {
        return StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.Uri ?? string.Empty) ^ (obj.Range.Start.Line);
    }
    /// <summary>
    /// Single shared instance; the constructor is private.
    /// </summary>
    public static LocationEqualityComparer SimilarComparer { get; } = new LocationEqualityComparer();
}

public class LogMessageParams
{
    [JsonPropertyName("type")]
    public MessageType Type { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }
}

public class MarkedString
{
    public MarkedString(string language, string value)
    {
        this.Language = language;
        this.Value = value;
    }

    [JsonPropertyName("language")]
    public string Language { get; set; }
    [JsonPropertyName("value")]
    public string Value { get; set; }

    /// <summary>
    /// Not serialized and not part of equality or hashing, so MarkedStrings that differ only in Uri
    /// compare equal.
    /// </summary>
    [JsonIgnore]
    public string Uri { get; set; }

    public override int GetHashCode()
    {
        return (Language?.GetHashCode() ?? 0) ^ (Value?.GetHashCode() ?? 0);
    }

    /// <summary>
    /// Returns only Value; Language is dropped.
    /// </summary>
    public override string ToString() => Value;
    public override bool Equals(object? obj)
        => obj is MarkedString lside && Equals(lside);

    public bool Equals(MarkedString obj)
        => obj != null && obj.Language == Language && obj.Value == Value;
}

public class MarkupContent : IEquatable<MarkupContent>
{
    [JsonPropertyName("kind")]
    public string Kind { get; internal set; }
    [JsonPropertyName("value")]
    public string Value { get; internal set; }

    /// <summary>
    /// Creates plaintext content with a null value.
    /// </summary>
    internal MarkupContent() : this(null)
    { }

    internal MarkupContent(string value) : this("plaintext", value)
    { }

    private MarkupContent(string kind, string value)
    {
        this.Kind = kind;
        this.Value = value;
    }

    /// <summary>
    /// Kind is only ever "markdown" or "plaintext", because the constructor taking a kind is
    /// private.
    /// </summary>
    public static MarkupContent CreateMd(string value) => new MarkupContent("markdown", value);
    public static MarkupContent CreateText(string value) => new MarkupContent("plaintext", value);

    /// <summary>
    /// Kind and Value must both match, and a null argument is never equal.
    /// </summary>
    public bool Equals(MarkupContent obj)
        => obj != null && Kind == obj.Kind && Value == obj.Value;
    public override int GetHashCode() => HashCode.Combine(Kind, Value);
}


[JsonConverter(typeof(PositionConverter))]
public struct Position : IJsonSerializable, IEquatable<Position>, IComparable<Position>
{
    public Position(int line, int character)
    {
        this.Line = line;
        this.Character = character;
    }

    /// <summary>
    /// Line position in a document (zero-based).
    ///
    /// If a line number is greater than the number of lines in a document, it defaults back to the number of lines in the document.
    /// If a line number is negative, it defaults to 0.
    /// </summary>
    [JsonPropertyName("line")]
    [Description("The line position in a document (0-based).")]
    public int Line { get; set; }

    /// <summary>
    /// Character offset on a line in a document (zero-based). Assuming that the line is
    /// represented as a string, the `character` value represents the gap between the
    /// `character` and `character + 1`.
    ///
    /// If a line number is negative, it defaults to 0.
    /// If the character value is greater than the line length it defaults back to the
    /// line length.
    /// </summary>
    [JsonPropertyName("character")]
    [Description("The character position in a line (0-based).")]
    public int Character { get; set; }

    public override string ToString() => $"{Line}:{Character}";

    public static bool operator ==(Position left, Position right) => left.Character == right.Character && left.Line == right.Line;
    public static bool operator !=(Position left, Position right) => !(left == right);
    public static bool operator <(Position left, Position right) => left.CompareTo(right) < 0;
    public static bool operator >(Position left, Position right) => left.CompareTo(right) > 0;
    public static bool operator <=(Position left, Position right) => left.CompareTo(right) <= 0;
    public static bool operator >=(Position left, Position right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Line maps to Line and Column to Character, in both directions.
    /// </summary>
    public static implicit operator Position(global::Renvilia.PHP.Errors.ShortPosition p)
        => new(p.Line, p.Column);

    public static implicit operator global::Renvilia.PHP.Errors.ShortPosition(Position p) => new(p.Line, p.Character);

    /// <summary>
    /// The character is shifted by 8 bits before the XOR, so distinct positions can collide: 256:0
    /// and 0:1 both hash to 256. Collisions affect lookup cost, not equality.
    /// </summary>
    public override int GetHashCode() => Line ^ (Character << 8);

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        if (obj is Position position)
        {
            return this == position;
        }
        return false;
    }

    public void Serialize(Utf8JsonWriter t)
    {
        t.WriteStartObject();
        t.WriteNumber(JsonEncodedTexts.s_line, Line);
        t.WriteNumber(JsonEncodedTexts.s_character, Character);
        t.WriteEndObject();
    }
    public bool Equals(Position obj) => obj.Line == Line && obj.Character == Character;

    /// <summary>
    /// Offsets are added with no clamping, so negative results are possible. Example: 5:3 moved by
    /// lines -1 and col 2 gives 4:5.
    /// </summary>
    public Position Move(int lines = 0, int col = 0) => new Position(Line + lines, Character + col);

    /// <summary>
    /// Single-line range of the given length. Example: 7:10 with length 4 gives [7:10, 7:14].
    /// </summary>
    public Range ToRange(int length) => new Range(this, length);

    /// <summary>
    /// Orders by line first, then by character. Example: 2:40 comes before 3:0, and 3:1 before 3:7.
    /// Only the sign of the result matters, not its size.
    /// </summary>
    public int CompareTo(Position other)
    {
        if (Line != other.Line)
            return Line - other.Line;

        return Character - other.Character;
    }
}
public class PublishDiagnosticsParams : IJsonSerializable
{
    /**
     * The URI for which diagnostic information is reported.
     */
    [JsonPropertyName("uri")]
    public string Uri { get; set; }

    /// <summary>
    /// An array of diagnostic information items.
    /// </summary>
    [JsonPropertyName("diagnostics")]
    public IEnumerable<Diagnostic> Diagnostics { get; set; }

    /**
     * Optional the version number of the document the diagnostics are published for.
     */
    [JsonPropertyName("version")]
    public int Version { get; set; }

    /// <summary>
    /// Version is written only when it is zero or positive, so a negative value marks it as absent
    /// while the default of 0 is still written. As an explicit implementation, this is reached only
    /// through IJsonSerializable.
    /// </summary>
    void IJsonSerializable.Serialize(Utf8JsonWriter t)
    {
        t.WriteStartObject();
        t.WritePropertyName(JsonEncodedTexts.s_uri);
        JsonHelper.WriteJsonValue(t, Uri);

        if (Version >= 0)
        {
            t.WritePropertyName(JsonEncodedTexts.s_version);
            JsonHelper.WriteJsonValue(t, Version);
        }

        t.WritePropertyName("diagnostics");
        JsonSerializer.Serialize(t, Diagnostics, CommonRpcContext.Writer.IEnumerableDiagnostic);

        t.WriteEndObject();
    }
}

public struct Range : IJsonSerializable, IEquatable<Range>
{
    public Range(Position start, Position end)
    {
        this.Start = start;
        this.End = end;
    }

    /// <summary>
    /// The end stays on the start line, and the length is added to the character.
    /// </summary>
    public Range(Position start, int length)
        : this(start, new Position(start.Line, start.Character + length))
    {
    }

    /// <summary>
    /// Column maps to Character; the end stays on the start line.
    /// </summary>
    public Range(global::Renvilia.PHP.Errors.ShortPosition start, int length)
        : this(new Position(start.Line, start.Column), new Position(start.Line, start.Column + length))
    {
    }

    public Range(global::Renvilia.PHP.Errors.ShortPosition start, global::Renvilia.PHP.Errors.ShortPosition end)
        : this(new Position(start.Line, start.Column), new Position(end.Line, end.Column))
    {
    }

    /// <summary>
    /// Returns the smallest range covering both inputs, where a default range counts as absent and
    /// yields the other one unchanged. Example: [1:4,1:9] with [2:0,2:3] gives [1:4,2:3]; [1:4,1:9]
    /// with a default range gives [1:4,1:9]; two default ranges give a default range.
    /// </summary>
    public static Range Combine(Range r1, Range r2)
    {
        if (r1.IsDefault)
            return r2;

        if (r2.IsDefault)
            return r1;

        return new Range(
            r1.Start <= r2.Start ? r1.Start : r2.Start,
            r1.End >= r2.End ? r1.End : r2.End
        );
    }

    /// <summary>
    /// The range's start position.
    /// </summary>
    [JsonPropertyName("start")]
    public Position Start { get; set; }

    /// <summary>
    /// The range's end position.
    /// </summary>
    [JsonPropertyName("end")]
    public Position End { get; set; }

    public override string ToString() => $"[{Start}, {End}]";

    /// <summary>
    /// True only when all four coordinates are zero, so a real empty range at the very start of a
    /// document cannot be told apart from an unset one. Combine and Contains treat both as absent.
    /// </summary>
    [JsonIgnore]
    public bool IsDefault => this.Start.Line == 0 && this.Start.Character == 0 && this.End.Line == 0 && this.End.Character == 0;

    public void Serialize(Utf8JsonWriter t)
    {
        t.WriteStartObject();
        t.WritePropertyName("start");
        Start.Serialize(t);
        t.WritePropertyName("end");
        End.Serialize(t);
        t.WriteEndObject();
    }

    public bool Equals(Range obj) => this.Start == obj.Start && this.End == obj.End;

    public override bool Equals([NotNullWhen(true)] object? obj)
    {
        if (obj is Range range)
        {
            return this.Equals(range);
        }
        return false;
    }

    /// <summary>
    /// XOR of both hashes, so any empty range (start equals end) hashes to 0.
    /// </summary>
    public override int GetHashCode() => Start.GetHashCode() ^ End.GetHashCode();

    /// <summary>
    /// Start is inclusive and end is exclusive, and a default range contains nothing. Example:
    /// [1:0,1:5] contains 1:4 but not 1:5.
    /// </summary>
    public bool Contains(Position position) => !IsDefault && this.Start <= position && position < this.End;
    /// <summary>
    /// The inner start must lie before this end, while the inner end may equal it. An empty inner
    /// range sitting exactly at this end is therefore not contained: [1:5,1:5] is not inside
    /// [1:0,1:5].
    /// </summary>
    public bool Contains(Range range) => Contains(range.Start) && range.End <= this.End;
}

public struct RangeSpan : IJsonSerializable
{
    /// <summary>
    /// The explicit parameterless constructor sets the same zero values a default instance has.
    /// </summary>
    public RangeSpan()
    {
        _start = 0;
        _length = 0;
    }

    public RangeSpan(int start, int length)
    {
        Start = start;
        Length = length;
    }

    /// <summary>
    /// The readonly getter lets Start be read from readonly instances without the compiler making a
    /// defensive copy.
    /// </summary>
    [JsonPropertyName("start")]
    public int Start { readonly get => _start; set => _start = value; }
    int _start;

    [JsonPropertyName("length")]
    public int Length { readonly get => _length; set => _length = value; }
    int _length;

    public void Serialize(Utf8JsonWriter t)
    {
        t.WriteStartObject();
        t.WriteNumber("start", Start);
        t.WriteNumber("length", Length);
        t.WriteEndObject();
    }
}

public sealed class Registration<TOptions>
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    [JsonPropertyName("method")]
    public string Method { get; set; }
    [JsonPropertyName("registerOptions")]
    public TOptions RegisterOptions { get; set; }
}

/**
 * The parameters send in a register request.
 */
public class RegistrationParams<TOptions>
{
    /**
     * An array of registrations.
     */
    [JsonPropertyName("registrations")]
    public Registration<TOptions>[] Registrations { get; set; }
}

public class ResponseError
{
    /// <summary>
    /// A number indicating the error type that occurred.
    /// </summary>
    [JsonPropertyName("code")]
    public int Code { get; set; }

    /// <summary>
    /// A string providing a short description of the error.
    /// </summary>
    [JsonPropertyName("message")]
    public string Message { get; set; }
    /// <summary>
    /// A Primitive or Structured value that contains additional information about the error. Can be omitted.
    /// </summary>
    [JsonPropertyName("data")]
    public object Data { get; set; }
}

/// <summary>
/// Capabilities declared as plain bool (type definition, selection range, linked editing range,
/// type hierarchy, folding range) always carry a value and default to false, while the bool? ones
/// default to null.
/// </summary>
public class ServerCapabilities
{
    /// <summary>
    /// Boolean indicating if self-profiling is enabled.
    /// </summary>
    [JsonPropertyName("selfProfiler")]
    public bool SelfProfiler { get; set; }

    /// <summary>
    /// Contains MCP server's port number, <c>null</c> if not enabled.
    /// </summary>
    [JsonPropertyName("mcpServerPort")]
    public int? MCPServerPort { get; set; }

    /// <summary>
    /// Defines how text documents are synced. Is either a detailed structure defining each notification
    /// or for backwards compatibility the TextDocumentSyncKind number.
    /// </summary>
    [JsonPropertyName("textDocumentSync")]
    public TextDocumentSyncOptions TextDocumentSync { get; set; }

    /// <summary>
    /// The server provides hover support.
    /// </summary>
    [JsonPropertyName("hoverProvider")]
    public bool? HoverProvider { get; set; }

    /// <summary>
    /// The server provides completion support.
    /// </summary>
    [JsonPropertyName("completionProvider")]
    public CompletionOptions CompletionProvider { get; set; }

    /// <summary>
    /// The server provides inline completion support.
    /// </summary>
    [JsonPropertyName("inlineCompletionProvider")]
    public InlineCompletionOptions InlineCompletionProvider { get; set; }

    /// <summary>
    /// The 'textDocument/implementation' is supported.
    /// </summary>
    [JsonPropertyName("implementationProvider")]
    public bool? ImplementationProvider { get; set; }

    /// <summary>
    /// The server provides find references support.
    /// </summary>
    [JsonPropertyName("referencesProvider")]
    public bool? ReferencesProvider { get; set; }

    /// <summary>
    /// The server provides goto definition support.
    /// </summary>
    [JsonPropertyName("definitionProvider")]
    public bool? DefinitionProvider { get; set; }

    /// <summary>
    /// The server provides Goto Type Definition support.
    /// </summary>
    [JsonPropertyName("typeDefinitionProvider")]
    public bool TypeDefinitionProvider { get; set; }

    /// <summary>
    /// The server provides document symbol support.
    /// </summary>
    [JsonPropertyName("documentSymbolProvider")]
    public bool? DocumentSymbolProvider { get; set; }

    /// <summary>
    /// The server provides workspace symbol support.
    /// </summary>
    [JsonPropertyName("workspaceSymbolProvider")]
    public bool? WorkspaceSymbolProvider { get; set; }

    /// <summary>
    /// The server provides call hierarchy support.
    /// </summary>
    [JsonPropertyName("callHierarchyProvider")]
    public bool? CallHierarchyProvider { get; set; }

    /// <summary>
    /// The server provides code actions. The `CodeActionOptions` return type is only
    /// valid if the client signals code action literal support via the property
    /// `textDocument.codeAction.codeActionLiteralSupport`.
    /// </summary>
    public CodeActionOptions codeActionProvider { get; set; }

    public class CodeActionOptions
    {
        public string[] codeActionKinds { get; set; }
        public bool resolveProvider { get; set; }
    }

    /// <summary>
    /// The server provides code lens.
    /// </summary>
    [JsonPropertyName("codeLensProvider")]
    public CodeLensOptions codeLensProvider { get; set; }

    public class CodeLensOptions
    {
        public bool? resolveProvider { get; set; }
    }

    /// <summary>
    /// The server provides rename support. RenameOptions may only be
    /// specified if the client states that it supports
    /// `prepareSupport` in its initial `initialize` request.
    /// </summary>
    [JsonPropertyName("renameProvider")]
    public RenameOptions RenameProvider { get; set; }

    public class RenameOptions
    {
        /// <summary>
        /// Renames should be checked and tested before being executed.
        /// </summary>
        [JsonPropertyName("prepareProvider")]
        public bool PrepareProvider { get; set; }
    }

    /// <summary>
    /// The server provides color provider support.
    /// </summary>
    [JsonPropertyName("colorProvider")]
    public bool? ColorProvider { get; set; }

    /// <summary>
    /// The server provides document link support.
    /// </summary>
    [JsonPropertyName("documentLinkProvider")]
    public DocumentLinkOptions DocumentLinkProvider { get; set; }

    /// <summary>
    /// The server provides document highlight support.
    /// </summary>
    [JsonPropertyName("documentHighlightProvider")]
    public bool? DocumentHighlightProvider { get; set; }

    /// <summary>
    /// The server provides document formatting.
    /// </summary>
    [JsonPropertyName("documentFormattingProvider")]
    public bool? DocumentFormattingProvider { get; set; }

    /// <summary>
    /// The server provides document range formatting.
    /// </summary>
    [JsonPropertyName("documentRangeFormattingProvider")]
    public bool? DocumentRangeFormattingProvider { get; set; }

    /// <summary>
    /// The server provides document formatting on typing.
    /// </summary>
    [JsonPropertyName("documentOnTypeFormattingProvider")]
    public DocumentOnTypeFormattingOptions DocumentOnTypeFormattingProvider { get; set; }

    /// <summary>
    /// The server provides signature help support.
    /// </summary>
    [JsonPropertyName("signatureHelpProvider")]
    public SignatureHelpOptions SignatureHelpProvider { get; set; }

    /// <summary>
    /// The server provides selection range support.
    /// </summary>
    [JsonPropertyName("selectionRangeProvider")]
    public bool SelectionRangeProvider { get; set; }

    /// <summary>
    /// The server provides inlay hints.
    /// </summary>
    [JsonPropertyName("inlayHintProvider")]
    public InlayHintOptions InlayHintProvider { get; set; }

    /// <summary>
    /// The server provides Pull diagnostics support.
    /// </summary>
    [JsonPropertyName("diagnosticProvider")]
    public DiagnosticOptions DiagnosticProvider { get; set; }

    /// <summary>
    /// The server provides linked editing range support.
    /// </summary>
    [JsonPropertyName("linkedEditingRangeProvider")]
    public bool LinkedEditingRangeProvider { get; set; }

    /// <summary>
    /// The server provides semantic tokens support.
    /// </summary>
    [JsonPropertyName("semanticTokensProvider")]
    public SemanticTokensOptions SemanticTokensProvider { get; set; }

    /// <summary>
    /// The server provides Type Hierarchy support.
    /// </summary>
    [JsonPropertyName("typeHierarchyProvider")]
    public bool TypeHierarchyProvider { get; set; }

    public bool foldingRangeProvider { get; set; }


    /// <summary>
    /// The server provides execute command support.
    /// </summary>
    [JsonPropertyName("executeCommandProvider")]
    public ExecuteCommandOptions ExecuteCommandProvider { get; set; }

    /// <summary>
    /// Workspace specific server capabilities.
    /// </summary>
    [JsonPropertyName("workspace")]
    public Workspace workspace { get; set; } = new Workspace();

    public class ExecuteCommandOptions
    {
        [JsonPropertyName("commands")]
        public string[] commands { get; set; }
    }

    /// <summary>
    /// ServerCapabilities creates one of these by default, so workspace folder support and change
    /// notifications are advertised unless the instance is replaced.
    /// </summary>
    public class Workspace
    {
        /// <summary>
        /// The server supports workspace folder.
        /// </summary>
        [JsonPropertyName("workspaceFolders")]
        public WorkspaceFolders workspaceFolders { get; set; } = new WorkspaceFolders();

        public class WorkspaceFolders
        {
            /// <summary>
            /// changeNotifications is typed as object so it can hold a value other than a boolean;
            /// it defaults to true.
            /// </summary>
            public bool supported { get; set; } = true;
            public object changeNotifications { get; set; } = true;
        }
    }
}

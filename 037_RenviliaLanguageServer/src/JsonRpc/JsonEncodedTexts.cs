/*
 * Holds JSON member names, plus one value, as JsonEncodedText instances encoded once when the type
 * is first used. Code writing with Utf8JsonWriter can pass these instead of strings and skip
 * escaping and UTF-8 transcoding on every write. The struct has no instance state and only serves
 * as a holder for the read-only static fields.
 */
using System.Text.Json;

namespace Renvilia.LanguageServer.JsonRpc;

public struct JsonEncodedTexts
{
    /// <summary>
    /// Each literal is the exact wire spelling, and JSON member names match case-sensitively, so
    /// altering any text here changes what the other side receives.
    /// </summary>
    public static readonly JsonEncodedText s_jsonrpc = JsonEncodedText.Encode("jsonrpc");
    /// <summary>
    /// Unlike its neighbours, s_2_0 is a value rather than a member name: it is the version string
    /// written after the jsonrpc name.
    /// </summary>
    public static readonly JsonEncodedText s_2_0 = JsonEncodedText.Encode("2.0");
    /// <summary>
    /// result, id, method and params are the member names of the message envelope itself.
    /// </summary>
    public static readonly JsonEncodedText s_result = JsonEncodedText.Encode("result");
    public static readonly JsonEncodedText s_id = JsonEncodedText.Encode("id");
    public static readonly JsonEncodedText s_method = JsonEncodedText.Encode("method");
    public static readonly JsonEncodedText s_params = JsonEncodedText.Encode("params");
    /// <summary>
    /// line and character together name the two members of a text position.
    /// </summary>
    public static readonly JsonEncodedText s_line = JsonEncodedText.Encode("line");
    public static readonly JsonEncodedText s_character = JsonEncodedText.Encode("character");
    public static readonly JsonEncodedText s_label = JsonEncodedText.Encode("label");
    public static readonly JsonEncodedText s_labelDetails = JsonEncodedText.Encode("labelDetails");
    public static readonly JsonEncodedText s_kind = JsonEncodedText.Encode("kind");
    public static readonly JsonEncodedText s_value = JsonEncodedText.Encode("value");
    public static readonly JsonEncodedText s_title = JsonEncodedText.Encode("title");
    public static readonly JsonEncodedText s_data = JsonEncodedText.Encode("data");
    public static readonly JsonEncodedText s_uri = JsonEncodedText.Encode("uri");
    public static readonly JsonEncodedText s_version = JsonEncodedText.Encode("version");
    public static readonly JsonEncodedText s_detail = JsonEncodedText.Encode("detail");
    public static readonly JsonEncodedText s_tags = JsonEncodedText.Encode("tags");
    public static readonly JsonEncodedText s_description = JsonEncodedText.Encode("description");
    /// <summary>
    /// start and length stand apart from the startLine, startCharacter, endLine and endCharacter
    /// group below, which spells out both ends as line and character pairs.
    /// </summary>
    public static readonly JsonEncodedText s_start = JsonEncodedText.Encode("start");
    public static readonly JsonEncodedText s_length = JsonEncodedText.Encode("length");
    public static readonly JsonEncodedText s_startLine = JsonEncodedText.Encode("startLine");
    public static readonly JsonEncodedText s_startCharacter = JsonEncodedText.Encode("startCharacter");
    public static readonly JsonEncodedText s_endLine = JsonEncodedText.Encode("endLine");
    public static readonly JsonEncodedText s_endCharacter = JsonEncodedText.Encode("endCharacter");
    /// <summary>
    /// textEdit, textEditText, range and newText are the names used when writing edits.
    /// </summary>
    public static readonly JsonEncodedText s_textEdit = JsonEncodedText.Encode("textEdit");
    public static readonly JsonEncodedText s_textEditText = JsonEncodedText.Encode("textEditText");
    public static readonly JsonEncodedText s_range = JsonEncodedText.Encode("range");
    public static readonly JsonEncodedText s_newText = JsonEncodedText.Encode("newText");
}

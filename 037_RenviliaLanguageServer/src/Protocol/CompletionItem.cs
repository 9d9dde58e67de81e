using Renvilia.LanguageServer.JsonRpc;
using Renvilia.PHP.Syntax;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// A struct, so unset members hold default values; Serialize treats those defaults as absent
    /// and omits them.
    /// </summary>
    public struct CompletionItem : IJsonSerializable
    {
        /// <summary>
        /// The label of this completion item. .
        /// </summary>
        [JsonPropertyName("label")]
        public string Label { readonly get; set; }
        /// <summary>
        /// Additional details for the label
        /// </summary>
        [JsonPropertyName("labelDetails")]
        public CompletionItemLabelDetails LabelDetails { readonly get; set; }
        /// <summary>
        /// Select this item when showing.
        /// <remarks>
        /// Since_3.15.0
        /// </remarks>
        /// </summary>
        [JsonPropertyName("preselect")]
        public bool PreSelect { readonly get; set; }
        /// <summary>
        /// The kind of this completion item. Based of the kind an icon is chosen by the editor.
        /// </summary>
        [JsonPropertyName("kind")]
        public CompletionItemKind Kind { readonly get; set; }
        /// <summary>
        /// Tags for this completion item.
        /// </summary>
        [JsonPropertyName("tags")]
        public CompletionItemTag[] Tags { readonly get; set; }
        /// <summary>
        /// A document comment string which represents a human-readable string that is rendered less prominent in the documentation terminal (eg using fonts and transparency)
        /// when it is held next to item.
        /// </summary>
        [JsonPropertyName("documentation")]
        public MarkupContent Documentation { readonly get; set; }

        /// <summary>
        /// A string that should be used when comparing this item with other items.
        /// When omitted, label is used.
        /// </summary>
        [JsonPropertyName("sortText")]
        public string SortText { readonly get; set; }
        /// <summary>
        /// Never written by JsonSerializer; Serialize places it before SortText or Label, e.g.
        /// prefix "1" and label "foo" give "1foo".
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public string _sortTextPrefix;

        /// <summary>
        /// A string that should be used when filtering a set of completion items.
        /// When omitted, label is used.
        /// </summary>
        [JsonPropertyName("filterText")]
        public string FilterText { readonly get; set; }
        /// <summary>
        /// Appended after FilterText, or after Label when FilterText is null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public string _FilterTextSuffix;

        /// <summary>
        /// The format of the text inserted when selecting this completion.
        /// </summary>
        [JsonPropertyName("insertTextFormat")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public InsertTextFormat InsertTextFormat { readonly get; set; }

        [JsonPropertyName("textEdit")]
        public TextEdit TextEdit { readonly get; set; }
        [JsonPropertyName("textEditText")]
        public string TextEditText { readonly get; set; }
        /// <summary>
        /// Appended to the text edit's text, or to TextEditText or Label when there is no TextEdit.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public string _TextEditSuffix;

        [JsonPropertyName("additionalTextEdits")]
        public TextEdit[] AdditionalTextEdits { readonly get; set; }

        [JsonPropertyName("command")]
        public Command Command { readonly get; set; }

        [JsonPropertyName("data")]
        public int? data { readonly get; set; }

        /// <summary>
        /// Written by hand so defaults are skipped and the prefix and suffix fields are joined into
        /// their strings.
        /// </summary>
        public void Serialize(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteString(JsonEncodedTexts.s_label, this.Label);
            // LabelDetails is a struct and never null, so it is written only when one of its parts
            // is set.
            if (this.LabelDetails.Detail != null || this.LabelDetails.Description != null || this.LabelDetails.DescriptionNames != null)
            {
                writer.WritePropertyName(JsonEncodedTexts.s_labelDetails);
                this.LabelDetails.Serialize(writer);
            }

            if (this.PreSelect)
            {
                writer.WriteBoolean("preselect", true);
            }

            // Text is treated as the default kind and not written.
            if (this.Kind != CompletionItemKind.Text)
            {
                writer.WriteNumber(JsonEncodedTexts.s_kind, (int)this.Kind);
            }

            if (this.Tags != null)
            {
                writer.WritePropertyName(JsonEncodedTexts.s_tags);
                JsonHelper.WriteJsonValue(writer, this.Tags);
            }

            // Documentation with an empty value is left out.
            if (this.Documentation != null && !string.IsNullOrEmpty(this.Documentation.Value))
            {
                writer.WritePropertyName("documentation");
                JsonSerializer.Serialize(writer, this.Documentation, CommonRpcContext.Writer.MarkupContent);
            }

            // A suffix alone is enough to write filterText, built from the label plus the suffix.
            if (this._FilterTextSuffix != null || this.FilterText != null)
            {
                writer.WritePropertyName("filterText");
                JsonHelper.WriteStringValue(writer,
                        (this.FilterText ?? this.Label).AsSpan(),
                        this._FilterTextSuffix.AsSpan());
            }

            // The prefix goes in front, unlike the filter and edit suffixes, which go after.
            if (this._sortTextPrefix != null || this.SortText != null)
            {
                writer.WritePropertyName("sortText");
                JsonHelper.WriteStringValue(writer,
                        this._sortTextPrefix.AsSpan(),
                        (this.SortText ?? this.Label).AsSpan());
            }
            
            // TextEdit takes precedence; when it is set, textEditText is never written.
            if (TextEdit != null)
            {
                writer.WritePropertyName(JsonEncodedTexts.s_textEdit);
                JsonHelper.WriteJsonValue(writer, this.TextEdit, this._TextEditSuffix.AsSpan());
            }
            else if (this.TextEditText != null || this._TextEditSuffix != null)
            {
                writer.WritePropertyName(JsonEncodedTexts.s_textEditText);
                JsonHelper.WriteStringValue(writer,
                        (this.TextEditText ?? this.Label).AsSpan(),
                        this._TextEditSuffix.AsSpan());
            }

            if (this.AdditionalTextEdits != null)
            {
                writer.WritePropertyName("additionalTextEdits");
                JsonSerializer.Serialize(writer, this.AdditionalTextEdits, CommonRpcContext.Writer.TextEditArray);
            }

            // Both the default value and PlainText are omitted.
            if (this.InsertTextFormat != default && this.InsertTextFormat != LanguageServer.Protocol.InsertTextFormat.PlainText)
            {
                writer.WriteNumber("insertTextFormat", (int)this.InsertTextFormat);
            }

            if (this.Command != null)
            {
                writer.WritePropertyName("command");
                JsonSerializer.Serialize(writer, this.Command, CommonRpcContext.Writer.Command);
            }

            if (this.data != null)
            {
                writer.WritePropertyName(JsonEncodedTexts.s_data);
                JsonHelper.WriteJsonValue(writer, this.data.Value);
            }

            writer.WriteEndObject();
            // Flushes the buffered bytes to the output after each item.
            writer.Flush();
        }
    }

    public struct CompletionItemLabelDetails : IJsonSerializable
    {
        public CompletionItemLabelDetails()
        {
            // Same values as default(CompletionItemLabelDetails), which does not run this
            // constructor.
            Detail = Description = null;
            DescriptionNames = null;
        }

        public CompletionItemLabelDetails(string detail)
            : this()
        {
            Detail = detail;
        }

        /// <summary>
        /// An optional string which is rendered less prominently directly after label, without any spacing. 
        /// Should be used for function signatures and type annotations.
        /// </summary>
        [JsonPropertyName("detail")]
        public string Detail { get; set; }

        /// <summary>
        /// An optional string which is rendered less prominently after CompletionItemLabelDetails.detail.
        /// Should be used for fully qualified names and file paths.
        /// </summary>
        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// Non-null if the description should be rendered in the form [Name.Name.Name].
        /// </summary>
        [JsonIgnore]
        internal Name[] DescriptionNames { get; set; }

        /// <summary>
        /// Returns a copy of the object updated with a new value.
        /// </summary>
        public CompletionItemLabelDetails With(string detail = null, string description = null)
        {
            // Null arguments keep the current values, so this method cannot clear a value.
            return new CompletionItemLabelDetails
            {
                Detail = detail ?? this.Detail,
                Description = description ?? this.Description,
                DescriptionNames = this.DescriptionNames
            };
        }

        /// <summary>
        /// Returns a copy of the object fully-qualified name to be rendered in the <see cref="Description"/>.
        /// </summary>
        public CompletionItemLabelDetails With(Name[] description)
        {
            // Description is dropped; DescriptionNames takes its place when serialized.
            return new CompletionItemLabelDetails
            {
                Detail = this.Detail,
                DescriptionNames = description
            };
        }

        public void Serialize(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();

            if (!string.IsNullOrEmpty(this.Detail))
            {
                writer.WriteString(JsonEncodedTexts.s_detail, this.Detail);
            }

            // DescriptionNames takes precedence over Description.
            if (this.DescriptionNames != null)
            {
                SerializeDescription(writer, this.DescriptionNames);
            }
            else if (!string.IsNullOrEmpty(this.Description))
            {
                writer.WriteString(JsonEncodedTexts.s_description, this.Description);
            }

            writer.WriteEndObject();
        }

        private static void SerializeDescription(Utf8JsonWriter writer, Name[] names)
        {
            // Names are joined with backslashes inside brackets in a 128-char stack buffer, e.g. A
            // and B give "[A\B]".
            Span<char> s = stackalloc char[128];
            int p = 0;
            s[p++] = '[';
            for (int i = 0; i < names.Length; i++)
            {
                string str = names[i].Value;
                // The first name that does not fit ends the loop, so it and all later names are
                // dropped whole, never cut mid-name.
                if (p + str.Length + 1 > s.Length)
                {
                    break;
                }
                else
                {
                    if (i != 0) s[p++] = '\\';
                    str.AsSpan().CopyTo(s.Slice(p));
                    p += str.Length;
                }
            }
            // The closing bracket is written only when room remains, so a long list can end
            // without it.
            if (p + 1 < s.Length) s[p++] = ']';

            writer.WritePropertyName(JsonEncodedTexts.s_description);
            writer.WriteStringValue(s.Slice(0, p));
        }
    }

    public class CompletionItemTagHelpers
    {
        /// <summary>
        /// One array shared by every deprecated item; writing into it changes all of them.
        /// </summary>
        public static CompletionItemTag[] DeprecatedTag = new CompletionItemTag[] { CompletionItemTag.Deprecated };
    }

    public struct CompletionList : IJsonSerializable
    {
        /// <summary>
        /// This list it not complete. Further typing should result in recomputing this list.
        /// </summary>
        [JsonPropertyName("isIncomplete")]
        public bool IsIncomplete { get; set; }

        /// <summary>
        /// The completion items.
        /// </summary>
        [JsonPropertyName("items")]
        public IReadOnlyList<CompletionItem> Items { get; set; }

        /// <summary>
        /// In many cases the items of an actual completion result share the same value for properties like commitCharacters or the range of a text edit. 
        /// <para>
        /// A completion list can therefore define item defaults which will be used if a completion item itself doesn't specify the value.
        /// </para>
        /// <para>
        /// If a completion list specifies a default value and a completion item also specifies a corresponding value the one from the completion item takes precedence.
        /// </para>
        /// Since version 3.17>
        /// </summary>
        [JsonPropertyName("itemDefaults")]
        public CompletionItemDefaults ItemDefaults { get; set; }

        void IJsonSerializable.Serialize(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            // isIncomplete is always written, even when false.
            writer.WritePropertyName("isIncomplete");
            JsonHelper.WriteJsonValue(writer, this.IsIncomplete);

            // itemDefaults is written only when set, before items.
            if (ItemDefaults != null)
            {
                writer.WritePropertyName("itemDefaults");
                JsonSerializer.Serialize(writer, this.ItemDefaults, CommonRpcContext.Writer.CompletionItemDefaults);
            }

            writer.WritePropertyName("items");
            JsonHelper.WriteJsonList(writer, this.Items);

            writer.WriteEndObject();
        }
    }

    public class CompletionItemDefaults
    {
        [JsonPropertyName("commitCharacters")]
        public string[] CommitCharacters { get; set; }

        [JsonPropertyName("editRange")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Range? EditRange { get; set; }


        [JsonPropertyName("insertTextFormat")]
        public InsertTextFormat InsertTextFormat { get; set; } = LanguageServer.Protocol.InsertTextFormat.PlainText;
    }

    public class CompletionOptions
    {
        [JsonPropertyName("resolveProvider")]
        [JsonInclude]
        public bool ResolveProvider;

        [JsonPropertyName("triggerCharacters")]
        public char[] TriggerCharacters { get; set; }

        [JsonPropertyName("completionItem")]
        public CompletionItemOptions CompletionItem { get; set; }
    }

    public class CompletionItemOptions
    {
        [JsonPropertyName("labelDetailsSupport")]
        public bool LabelDetailsSupport { get; set; }
    }
}

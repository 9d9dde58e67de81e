using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Syntax.Ast;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    class CallHierarchyItem
    {
        /// <summary>
        /// The name of this item.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// The kind of this item.
        /// </summary>
        [JsonPropertyName("kind")]
        public SymbolKind Kind { get; set; }

        /// <summary>
        /// Tags for this item.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("tags")]
        public SymbolTag[] Tags { get; set; }

        /// <summary>
        /// More detail for this item, e.g. the signature of a function.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("detail")]
        public string Detail { get; set; }

        /// <summary>
        /// The resource identifier of this item.
        /// </summary>
        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// The range enclosing this symbol not including leading/trailing whitespace
        /// but everything else, e.g. comments and code.
        /// </summary>
        [JsonPropertyName("range")]
        public Range Range { get; set; }

        /// <summary>
        /// The range that should be selected and revealed when this symbol is being
        /// picked, e.g. the name of a function. Must be contained by the
        /// <see cref="Range"/>.
        /// </summary>
        [JsonPropertyName("selectionRange")]
        public Range SelectionRange { get; set; }

        /// <summary>
        /// A data entry field that is preserved between a call hierarchy prepare and
        /// incoming calls or outgoing calls requests.
        /// </summary>
        [JsonPropertyName("data")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonElement Data { get; set; }

        public static CallHierarchyItem Create(IFunctionDeclaration a)
        {
            // Assumes the declaration lies inside GlobalCode of a PhpSourceUnit; the cast throws
            // otherwise.
            var sourceUnit = (PhpSourceUnit)a.LookupContainingElement<GlobalCode>().ContainingSourceUnit;
            var r = a as INamedFunctionDeclaration;
            var methodDecl = a as TypeMemberDecl;
            // A null name means an unnamed declaration, which is shown as "anonymous".
            var name = r?.Name.Name.Value;
            Range range;
            {
                var textMapping = sourceUnit.TextMapping;
                // Named functions use the range of their name for both Range and SelectionRange;
                // unnamed ones use the whole declaration span.
                range = textMapping.MapToSourceRange(r != null ? r.Name.Span : a.Span);
                return new CallHierarchyItem
                {
                    Kind = (methodDecl != null) ? SymbolKind.Method : SymbolKind.Function,
                    Name = name == null ? "anonymous" : methodDecl != null ? methodDecl.ContainingType.Name.Name.Value + "::" + name : name,
                    Range = range,
                    SelectionRange = range,
                    Uri = sourceUnit.FilePath,
                    Data = JsonSerializer.SerializeToElement(CallHierarchyItemData.Create(a), RpcContext.Writer.CallHierarchyItemData),
                };
            }
        }

        public static CallHierarchyItem Create(PhpSourceUnit a)
        {
            // A file item has no meaningful range, so a default (zero) range is sent.
            var range = default(Range);
            return new CallHierarchyItem
            {
                Kind = SymbolKind.File,
                Name = PathUtils.GetFileName(a.FilePath.AsSpan()).ToString(),
                Range = range,
                SelectionRange = range,
                Uri = a.FilePath,
                Data = JsonSerializer.SerializeToElement(CallHierarchyItemData.Create(a), RpcContext.Writer.CallHierarchyItemData),
            };
        }
    }

    class CallHierarchyPrepareParams : TextDocumentPositionParams
    {
    }

    class CallHierarchyIncomingCallsParams : WorkDoneProgressParams
    {
        [JsonPropertyName("item")]
        public CallHierarchyItem Item { get; set; }
    }

    class CallHierarchyIncomingCall
    {
        /// <summary>
        /// The item that makes the call.
        /// </summary>
        [JsonPropertyName("from")]
        public CallHierarchyItem From { get; set; }

        /// <summary>
        /// The ranges at which the calls appear. This is relative to the caller
        /// denoted by <see cref="From"/>.
        /// </summary>
        [JsonPropertyName("fromRanges")]
        public List<Range> FromRanges { get; set; }
    }

    class CallHierarchyOutgoingCallsParams : WorkDoneProgressParams
    {
        [JsonPropertyName("item")]
        public CallHierarchyItem Item { get; set; }
    }

    class CallHierarchyOutgoingCall
    {
        /// <summary>
        /// The item that is called.
        /// </summary>
        [JsonPropertyName("to")]
        public CallHierarchyItem To { get; set; }

        /// <summary>
        /// The range at which this item is called. This is the range relative
        /// to the caller, e.g. the <see cref="CallHierarchyOutgoingCallsParams.Item"/>.
        /// </summary>
        [JsonPropertyName("fromRanges")]
        public List<Range> FromRanges { get; set; }
    }
}

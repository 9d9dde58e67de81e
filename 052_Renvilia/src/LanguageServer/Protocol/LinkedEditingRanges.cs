/*
 * Linked editing request and result: the ranges that change together and a word pattern.
 */
namespace Renvilia.LanguageServer.Protocol
{
    class LinkedEditingRangeParams : TextDocumentPositionParams { }

    class LinkedEditingRanges
    {
        public Range[] ranges { get; set; }

        public string wordPattern { get; set; }
    }
}

/*
 * Gives code action request parameters value equality. Two requests match when range, document and
 * context agree, with two null contexts counting as a match. Hashing uses the range alone, which
 * equal requests share.
 */
using System;

namespace Renvilia.LanguageServer.Protocol
{
    class CodeActionParams : IEquatable<CodeActionParams>
    {
        public TextDocumentIdentifier textDocument { get; set; }

        public Range range { get; set; }

        /// <summary>
        /// Context carrying additional information.
        /// </summary>
        public CodeActionContext context { get; set; }

        public override bool Equals(object obj)
        {
            return obj is CodeActionParams cap && Equals(cap);
        }

        public override int GetHashCode()
        {
            return this.range.GetHashCode();
        }

        public bool Equals(CodeActionParams other)
        {
            return this.range.Equals(other.range) && this.textDocument.Equals(other.textDocument) && (this.context == other.context || this.context?.Equals(other.context) == true);
        }
    }
}

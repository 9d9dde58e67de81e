using System;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Holds information about cached <see cref="Renvilia.PHP.Syntax.Ast.LangElement"/>.
    /// </summary>
    public struct SourceUnitId : IEquatable<SourceUnitId>
    {
        /// <summary>
        /// Source code hash.
        /// </summary>
        public int HashCode;

        /// <summary>
        /// Time of cachign the AST.
        /// </summary>
        public DateTime TimeStamp;

        /// <summary>
        /// The hash is computed from the code text, so identical code yields the same id regardless
        /// of when it was cached.
        /// </summary>
        public static int GetHashCode(string code)
        {
            return code.GetHashCode();
        }
        
        public SourceUnitId(string code, DateTime time)
        {
            HashCode = GetHashCode(code);
            TimeStamp = time;
        }

        /// <summary>
        /// Equality compares only the hash; the time stamp is ignored, and two different texts with
        /// colliding hashes compare as equal.
        /// </summary>
        public bool Equals(SourceUnitId other)
        {
            return other.HashCode == HashCode;
        }

        public override int GetHashCode()
        {
            return HashCode;
        }
    }
}

/*
 * Helpers for PHP qualified names. The two MakeQualifiedName overloads forward to library code.
 * StartsWith compares two names segment by segment through NameEnumerator, which yields each
 * namespace part and then the final name.
 */
using System.Collections.Generic;
using PhpParser = Renvilia.PHP.Syntax;
using PhpParserAst = Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language
{
    internal static class NameUtils
    {
        public static string QualifiedNameSeparatorString => "\\";

        /// <summary>
        /// One dictionary is shared by every caller, so an entry added to it would appear for all
        /// of them.
        /// </summary>
        public static readonly Dictionary<string, PhpParser.QualifiedName> EmptyAliases = new Dictionary<string, PhpParser.QualifiedName>();
        public static readonly char[] QualifiedNameSeparatorArray = { '\\' };

        public static PhpParser.QualifiedName MakeQualifiedName(string name, bool fullyQualified)
        {
            return Renvilia.PHP.CodeSense.Parser.QualifiedNameExtension.MakeQualifiedName(name, fullyQualified);
        }

        public static PhpParser.QualifiedName MakeQualifiedName(PhpParser.Name name, PhpParserAst.NamespaceDecl ns)
        {
            return Renvilia.PHP.ControlFlow.NameUtils.MakeQualifiedName(name, ns);
        }

        
        /// <summary>
        /// For A\B\C it yields A, then B, then C. It stops at the first null or empty segment.
        /// </summary>
        struct NameEnumerator : IEnumerator<PhpParser.Name>
        {
            private readonly PhpParser.QualifiedName _qname;
            private int _index;
            private PhpParser.Name _current;

            public NameEnumerator(PhpParser.QualifiedName qname)
            {
                _index = -1;
                _qname = qname;
                _current = default;
            }

            /// <summary>
            /// Returns a copy of the struct, so foreach advances its own copy and leaves the
            /// original enumerator untouched.
            /// </summary>
            public NameEnumerator GetEnumerator() => this;

            public PhpParser.Name Current => _current;

            public void Dispose() { }

            object System.Collections.IEnumerator.Current => Current;

            public bool MoveNext()
            {
                _index++;

                var namespaces = _qname.Namespaces;

                if (_index < namespaces.Length)
                {
                    _current = namespaces[_index];
                }
                else if (_index == namespaces.Length)
                {
                    _current = _qname.Name;
                }
                else
                {
                    _current = default;
                }

                // Past the final name, _current is reset to its default, whose Value is empty, so
                // MoveNext keeps returning false from then on.
                return !string.IsNullOrEmpty(_current.Value);
            }

            public void Reset()
            {
                _index = -1;
            }
        }

        /// <summary>
        /// Example: A\B\C starts with A\B, but A\BC does not, because B and BC differ. An empty
        /// prefix gives true, and a prefix longer than qname gives false once qenum runs out.
        /// </summary>
        public static bool StartsWith(this PhpParser.QualifiedName qname, PhpParser.QualifiedName prefix)
        {
            var qenum = new NameEnumerator(qname);
            var penum = new NameEnumerator(prefix);

            foreach (var p in penum)
            {
                if (!qenum.MoveNext() || p != qenum.Current)
                {
                    return false;
                }
            }

            return true;
        }
    }
}

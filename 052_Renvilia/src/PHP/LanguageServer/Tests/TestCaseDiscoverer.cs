/*
 * Resolves classes and source files for test discovery by checking the supplied symbol tables
 * first, in array order, and falling back to the base discoverer only when no table yields a
 * result.
 */
using System;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.LanguageServer.TextDocument;
using TypeDecl = Renvilia.PHP.Syntax.Ast.TypeDecl;
using GlobalCode = Renvilia.PHP.Syntax.Ast.GlobalCode;

namespace Renvilia.PHP.LanguageServer.Tests
{
    internal class TestCaseDiscoverer : Renvilia.PHP.TestAdapter.PHPUnit.TestCaseDiscoverer
    {
        ITables[] Tables { get; }

        public TestCaseDiscoverer(string source, ITables[]? symbols, bool pest) : base(source)
        {
            // A null symbol array becomes empty, so both lookups below fall straight through to
            // the base implementations.
            Tables = symbols ?? Array.Empty<ITables>();
            DiscoverPestTests = pest;
        }

        protected override bool DiscoverPestTests { get; }

        protected override TypeDecl? ResolveClass(QualifiedName tname)
        {
            for (var i = 0; i < Tables.Length; ++i)
            {
                // Null table entries are skipped, and only a class whose element is a type
                // declaration counts as resolved.
                if (Tables[i]?.GetClass(tname) is Nodes.INodeWithElement { Element: TypeDecl resolved })
                {
                    return resolved;
                }
            }

            return base.ResolveClass(tname);
        }

        protected override GlobalCode? ParseSourceFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            // Tables index files by URI, so the local path is converted before lookup.
            var path = ClientUri.FromLocalPath(fileName);
            for (int i_table = 0; i_table < Tables.Length; i_table++)
            {
                var source = Tables[i_table].GetFile(path.Uri);
                if (source != null)
                {
                    return source.Ast;
                }
            }

            return base.ParseSourceFile(fileName);
        }
    }
}

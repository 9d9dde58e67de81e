/*
 * Collects declarations of types that are assignable to a given type but are not that type itself,
 * and records each one's name span as a reference. FindImplementations builds the visitor. When
 * the node has no scope, it walks every file's stored type declarations. Otherwise it hands the
 * files to VisitScope. The _file field holds the file whose declarations are being visited.
 */
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Refactoring;

namespace Renvilia.PHP.Refactoring.Visitors
{
    sealed class FindTypeImplementationsVisitor : FindReferenceVisitor
    {
        private readonly Renvilia.PHP.CodeSense.Parser.INodeInfo _node;
        private readonly Syntax.QualifiedName _qname;

        public FindTypeImplementationsVisitor(Renvilia.PHP.CodeSense.Parser.INodeInfo/*!*/node, ITypeProvider types) : base(types)
        {
            Contract.ThrowIfNull(node);

            _node = node;
            // The aliased qualified name is the target that each declaration's full name is
            // compared against and tested for assignability.
            _qname = NameUtils.MakeQualifiedName(_node.ElementName, aliased: true);
        }

        public static IEnumerable<NodeReference> FindImplementations(IEnumerable<IFileInfo> files, ITypeProvider types, Renvilia.PHP.CodeSense.Parser.INodeInfo node)
        {
            var visitor = new FindTypeImplementationsVisitor(node, types);
            
            if (node.Scope == null) // file level code or code out of functions
                files.ForEach(f => visitor.VisitFileInfo(f));
            else
                visitor.VisitScope(node.Scope, files);
                    
            return visitor.References;
        }

        #region Visitors

        private void VisitFileInfo(IFileInfo file)
        {
            Contract.ThrowIfNull(file);


            TypeDecl[] typedecls;
            // A file with no AST, or with no TypeDecl array stored on its source unit, is skipped
            // without error.
            if (
                file.Ast != null &&
                file.Ast.ContainingSourceUnit.TryGetProperty(out typedecls))
            {
                this._file = file;
                typedecls.ForEach(t => VisitTypeDecl(t));
            }
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            // inclass extends, implements
            if (x.BaseClass != null || x.ImplementsList.Length != 0)
            {
                // Despite its name, basename is the full name of the declared type x itself, not
                // of its base class.
                Syntax.QualifiedName basename = NameUtils.FullTypeName(x);

                if (basename != _qname && _types.IsAssignable(_qname, basename))       // if assignable, but not the same type
                    AddReference(x.Name.Span, x, ContextVisitor.TypeNameMatch.Safe, true);                 // the name is safe (full name is used)
            }
        }

        #endregion
    }
}

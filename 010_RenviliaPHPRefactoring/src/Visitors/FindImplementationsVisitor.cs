/*
 * Finds declarations that implement or derive from a target class or interface member across the
 * given files. FindImplementations runs one visitor over each file, and VisitGlobalCode hands each
 * declared type to VisitTypeDecl, which branches on the target's node kind. For a class target it
 * records other types that inherit something and are assignable to the target, plus trait uses
 * naming it. For an interface target it records non-private methods with the target's simple name,
 * declared in a non-trait type assignable to the node's first type name.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using global::PHP.VisualStudio.Language.Nodes.Ast;

namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Matches are recorded as declarations at the implementing type's name or method name; the
    /// target name is parsed once, in the constructor.
    /// </summary>
    internal sealed class FindImplementationsVisitor : FindReferenceVisitor
    {
        NodeReference AddReference(Span span, ILangElement element, TypeNameMatch match, bool isDeclaredHere)
            => AddReference(span, element, match, isDeclaration: isDeclaredHere);

        #region Members

        readonly INodeInfo _node;
        readonly QualifiedName _qname;

        #endregion

        #region Properties

        NodeKind Kind { get { return _node.NodeKind; } }

        #endregion

        /// <summary>
        /// Gets the span of the type declaration name; when the name span is not valid (anonymous classes),
        /// the span of the <c>class</c> keyword at the start of the heading is used instead.
        /// </summary>
        private static Span TypeDeclNameSpan(TypeDecl tdecl)
        {
            Span span = tdecl.Name.Span;
            // Anonymous classes have no valid name span, so the first five characters of the
            // heading, the length of "class", are used.
            if (span.IsValid == false)
            {
                span = new Span(tdecl.HeadingSpan.Start, "class".Length);
            }
            return span;
        }

        public FindImplementationsVisitor(INodeInfo node, ITypeProvider types)
            : base(types, null)
        {
            Contract.ThrowIfNull(node);

            _node = node;
            _qname = QualifiedName.Parse(_node.ElementName, true);
        }

        public static IEnumerable<NodeReference> FindImplementations(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
        {
            var visitor = new FindImplementationsVisitor(node, types);

            foreach (var file in files)
            {
                visitor.VisitFileInfo(file);
            }

            return visitor.AsList();
        }

        public override void VisitGlobalCode(GlobalCode ast)
        {
            // Only declared types are visited; other statements in the file are not walked.
            foreach (TypeDecl tinfo in ast.GetDeclaredTypes())
            {
                VisitTypeDecl(tinfo);
            }
        }

        public override void VisitTypeDecl(TypeDecl x)
        {
            IList<TypeMemberDecl> members = x.Members;

            if (Kind == NodeKind.ClassDecl)
            {
                // does the class inherit anything?
                if (x.BaseClass != null || x.ImplementsList.Length > 0)
                {
                    // does inherited definitions link to our class

                    // does not link to myself
                    QualifiedName cname = x.QualifiedName;
                    // The target itself is excluded, and the type provider decides assignability
                    // between the target and this type's name.
                    if (cname != _qname && _types.IsAssignable(_qname, cname, false))
                    {
                        AddReference(TypeDeclNameSpan(x), x, ContextVisitor.TypeNameMatch.Safe, isDeclaredHere: true);
                    }
                }

                // visit members (TraitsUse)
                for (int i = 0; i < members.Count; i++)
                {
                    if (members[i] is TraitsUse tuse)
                        tuse.VisitMe(this);
                }
            }
            else if (Kind == NodeKind.InterfaceDecl)
            {
                // visit members
                for (int i = 0; i < members.Count; i++)
                {
                    // For an interface target only methods are walked, and their checks run in
                    // VisitMethodDecl.
                    if (members[i] is MethodDecl mdecl)
                        mdecl.VisitMe(this);
                }
            }
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            if (Kind == NodeKind.InterfaceDecl)
            {
                // Private methods cannot implement an interface method, so they are skipped.
                if ((x.Modifiers & PhpMemberAttributes.VisibilityMask) == PhpMemberAttributes.Private)
                {
                    return;
                }

                // TypeNames must hold at least one entry, because TypeNames[0] is the type
                // compared against below.
                if (x.Name == _qname.Name && _node.TypeNames.Count > 0)
                {
                    var tdecl = x.ContainingType;
                    // The containing type must exist, must not be a trait, must differ from
                    // TypeNames[0] and must be assignable to it.
                    if (tdecl != null &&
                        (tdecl.MemberAttributes & PhpMemberAttributes.Trait) == 0 &&
                        _node.TypeNames[0] != tdecl.QualifiedName &&
                            _types.IsAssignable(_node.TypeNames[0], tdecl.QualifiedName, true))
                    {
                        // match:
                        AddReference(x.Name.Span, x, ContextVisitor.TypeNameMatch.Safe, isDeclaredHere: true);
                    }
                }
            }
        }

        public override void VisitTraitsUse(TraitsUse x)
        {
            if (Kind == NodeKind.ClassDecl)
            {
                foreach (TypeRef tref in x.TraitsList)
                {
                    if (tref is INamedTypeRef namedTypeRef)
                    {
                        // A trait use naming the target counts as a match, reported at the trait
                        // reference's span with the TraitsUse as element.
                        if (namedTypeRef.ClassName == _qname)
                        {
                            var ctx = x.ContainingType;
                            if (ctx != null)
                            {
                                AddReference(tref.Span, x, ContextVisitor.TypeNameMatch.Safe);
                            }
                        }
                    }
                }
            }

            // parent visiting members - methods, constants, fields
            base.VisitTraitsUse(x);
        }
    }
}

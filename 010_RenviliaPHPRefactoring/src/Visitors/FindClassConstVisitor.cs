/*
 * Finds the declarations and uses of a class constant or enum case in PHP files. Each candidate
 * name is looked up in a FindMemberSearchContext, which returns the member scope to match against.
 * That scope is then compared, through TypeNameMatches, with the owner of the site: the current
 * type for declarations, the resolved target type for Foo::CONST uses, and the class names from
 * AstUtils.GetConstInfo for call forms. Every result other than False is recorded through
 * AddReference, passing true in the fourth argument at declaration sites and false at use sites.
 * FindReferences runs one visitor over all given files and returns the collected list.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Refactoring.Helpers;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;


namespace Renvilia.PHP.Refactoring.Visitors
{
    /// <summary>
    /// Helper class that finds references of the given const.
    /// </summary>
    sealed class FindClassConstVisitor : FindReferenceVisitor
    {
        /// <summary>
        /// The names are keyed as VariableName, so string names are wrapped in VariableName before
        /// lookup.
        /// </summary>
        readonly FindMemberSearchContext<VariableName> _searchContext;

        bool IsMatch(string name, out MemberSearchContext.MemberScope scope) => IsMatch(new VariableName(name), out scope);

        bool IsMatch(VariableName name, out MemberSearchContext.MemberScope scope) => _searchContext.Contains(name, out scope);


        /// <summary>
        /// Builds a search context for the single constant described by node.
        /// </summary>
        public FindClassConstVisitor(Renvilia.PHP.CodeSense.Parser.INodeInfo node, ITypeProvider types, IReferenceCollection collection = null)
            : this(MemberSearchContext.SingleClassConstant(node, types), types, collection)
        {
        }

        public FindClassConstVisitor(
            FindMemberSearchContext<VariableName> searchContext, ITypeProvider types, IReferenceCollection collection = null
            ) : base(types, collection)
        {
            _searchContext = searchContext;
        }


        /// <summary>
        /// Gets all references to the given const declaration.
        /// </summary>
        public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, Renvilia.PHP.CodeSense.Parser.INodeInfo node)
        {
            var visitor = new FindClassConstVisitor(node, types, null);
            files.ForEach(visitor.VisitFileInfo);

            return visitor.AsList();
        }

        /// <summary>
        /// A declaration has no explicit owner, so the enclosing type's full name serves as the
        /// hint.
        /// </summary>
        public override void VisitClassConstantDecl(ClassConstantDecl x)
        {
            // static::CONST = ..
            // <const name="CONST">
            if (IsMatch(x.Name, out var scope))
            {
                var match = TypeNameMatches(scope, TypeContext.FullTypeName());
                if (match != TypeNameMatch.False)
                {
                    // found
                    AddReference(x.NameSpan, x, match, true, false, null, false, x.Name.Value);
                }
            }

            // visit recursive
            base.VisitClassConstantDecl(x);
        }

        /// <summary>
        /// An enum case is matched just like a class constant, with the enum as the owner.
        /// </summary>
        public override void VisitEnumCaseDecl(EnumCaseDecl x)
        {
            // enum case Name = "CONST";
            // <const name="CONST">
            if (IsMatch(x.Name.Name.Value, out var scope))
            {
                var match = TypeNameMatches(scope, TypeContext.FullTypeName());
                if (match != TypeNameMatch.False)
                {
                    // found
                    AddReference(x.Name.Span, x, match, true, false, null, false, x.Name.Name.Value);
                }
            }

            // visit recursive
            base.VisitEnumCaseDecl(x);
        }

        /// <summary>
        /// The target type goes through ToFullName, so self::, static::, parent:: and $this::
        /// resolve within the current type. An empty result gives Possible.
        /// </summary>
        public override void VisitDirectClassConstUse(DirectClassConstUse x)
        {
            // CONST, type
            // <const name="CONST">
            if (IsMatch(x.Name, out var scope))
            {
                var match = TypeNameMatches(scope, ToFullName(x.TargetType));
                if (match != TypeNameMatch.False)
                {
                    // found
                    AddReference(x.NamePosition, x, match, false, false, null, false, x.Name.Value);
                }
            }

            // visit recursive
            base.VisitDirectClassConstUse(x);
        }

        /// <summary>
        /// This walks a chain of calls whose IsMemberOf is another direct call in a loop rather
        /// than by recursion. Each link is checked and its arguments are visited, and the final
        /// non-call IsMemberOf is visited once after the loop. The method is sealed so derived
        /// visitors cannot replace this traversal.
        /// </summary>
        sealed public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            while (true)
            {
                VisitDirectFcnCallNoRecursion(x);

                if (!x.CallSignature.IsEmpty)
                {
                    var arr = x.CallSignature.Parameters;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        VisitActualParam(arr[i]);
                    }
                }

                if (x.IsMemberOf is DirectFcnCall directFcnCall)
                {
                    // recursive
                    x = directFcnCall;
                    continue;
                }

                break;
            }

            VisitElement(x.IsMemberOf);
        }

        /// <summary>
        /// Only const info of kind CONSTANT_NAME whose name is in the search context is considered.
        /// Its ClassNames act as the type hint, and null or empty class names give Possible.
        /// </summary>
        void VisitDirectFcnCallNoRecursion(DirectFcnCall x)
        {
            // define("CONST", value), constant("CONST"), "CONST"::class, ...
            // <const name="CONST">
            var info = AstUtils.GetConstInfo(x);
            if (info != null && info.NodeType == NodeKind.CONSTANT_NAME && IsMatch(info.Name, out var scope))
            {
                var match = TypeNameMatches(scope, info.ClassNames);
                if (match != TypeNameMatch.False)
                {
                    // found
                    AddReference(info.Span, x, match, false, false, null, false, info.Name);
                }
            }
        }
    }
}

/*
 * Finds string literals whose text equals a searched value and records them as references. The
 * value and an optional category are decoded from the node info. When decoding fails, the element
 * name is used with no category. A literal that resolves to a symbol matches by category, and an
 * unresolved one is reported only as a possible match in uncategorised searches.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.Visitors
{
    internal class FindValueVisitor : FindReferenceVisitor
    {
        /// <summary>
        /// References added without an explicit match strength are recorded as safe matches.
        /// </summary>
        NodeReference AddReference(Text.Span span, ILangElement element) => AddReference(span, element, TypeNameMatch.Safe);

        readonly string _category;
        readonly string _value;

        public FindValueVisitor(INodeInfo info, ProjectTypesHelper typesHelper, IReferenceCollection collection = null) : base(typesHelper, collection)
        {
            Contract.ThrowIfNull(info);

            // Without an encoded category, the element name is searched with no category filter.
            if (!NodeInfoExtensions.DecodeCategory(info, out _value, out _category))
            {
                _value = info.ElementName;
                _category = null;
            }
        }

        public override void VisitStringLiteral(StringLiteral node)
        {
            if (node.Value == _value)
            {
                // A literal that resolves to a symbol counts only when its category equals the one
                // searched for; an uncategorised search accepts any category.
                if (TryResolveSymbol(node, out var targetKind, out _, out var category, NodeKind.AllByNameKind))
                {
                    if (_category == null || category == _category)
                    {
                        AddReference(node.Span, node);
                    }
                }
                else if (_category == null)
                {
                    // An unresolved literal in an uncategorised search is reported only as a
                    // possible, weaker match.
                    AddReference(node.Span, node, ContextVisitor.TypeNameMatch.Possible);
                }
            }
        }

        /// <summary>
        /// Finds all references of a value in the given files.
        /// </summary>
        public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ProjectTypesHelper helper, INodeInfo info)
        {
            // A single visitor accumulates references across all files, and AsList returns
            // everything collected.
            var visitor = new FindValueVisitor(info, helper);

            foreach(var file in files) 
                visitor.VisitFileInfo(file);

            return visitor.AsList();
        }
    }
}

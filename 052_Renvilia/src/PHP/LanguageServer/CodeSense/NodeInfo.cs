/*
 * Builds the description of a PHP code element (its name, kind, file, span and declaring types)
 * that code lens and other code features pass around. The factory overloads take one of several
 * inputs: a project container with a document URI and names, a lens data record, a symbol-table
 * node, a function declaration, or a whole parsed file. The overloads that start from raw names
 * check their inputs and then pass them to the shared overload that takes an `IFileInfo`, which
 * decides by kind which fields to keep. `WithElementName` and `FromNodeInfo` copy an existing
 * description.
 */
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.CodeSense.Parser;

namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>
    /// Instance of <see cref="INodeInfo"/>.
    /// </summary>
    class NodeInfo : INodeInfo
    {
        /// <summary>
        /// File node.
        /// </summary>
        public IFileInfo File { get; set; }

        /// <summary>
        /// The element's scope.
        /// </summary>
        public ILangElement Scope { get; set; }

        /// <summary>
        /// The name of the element.
        /// </summary>
        public string ElementName { get; set; }

        /// <summary>
        /// The element's position. Can be invalid if not available.
        /// </summary>
        public Span ElementSpan { get; set; }

        /// <summary>
        /// Gets the kind of the element.
        /// </summary>
        public NodeKind NodeKind { get; set; }
        
        /// <summary>
        /// List of declaring types.
        /// </summary>
        public IList<QualifiedName> TypeNames { get; set; }

        #region Factory methods

        /// <summary>
        /// Returns null unless the container, URI and name are all present. If the URI does not
        /// resolve to a node, the container's first file is used instead. An empty or null
        /// containing type yields no type names rather than a parsed empty name.
        /// </summary>
        public static NodeInfo? Create(global::PHP.VisualStudio.Language.Nodes.Project.Containers.ProjectContainer containerNode, string? docUri, string? phpElementName, string? containingType, NodeKind kind)
            => (containerNode is not null && docUri is not null && phpElementName is not null)
                ? Create(
                    containerNode.GetNode(docUri) ?? containerNode.Files.FirstOrDefault(),
                    phpElementName,
                    string.IsNullOrEmpty(containingType) ? null : new[] { QualifiedName.Parse(containingType, true) },
                    kind)
                : default;

        /// <summary>
        /// Unlike the single-type overload, this one does not fall back to the container's first
        /// file, so `file` may be null when the URI is unknown. Each type string is parsed into its
        /// own qualified name.
        /// </summary>
        public static NodeInfo? Create(global::PHP.VisualStudio.Language.Nodes.Project.Containers.ProjectContainer containerNode, string? docUri, string? phpElementName, IList<string>? containingTypes, NodeKind kind)
            => (containerNode is not null && docUri is not null && phpElementName is not null)
                ? Create(
                    containerNode.GetNode(docUri),
                    phpElementName,
                    containingTypes?.SelectToArray(str => QualifiedName.Parse(str, true)),
                    kind)
                : default;

        /// <summary>
        /// Creates nodeinfo from the CodeLens data.
        /// </summary>
        public static NodeInfo? Create(IFileInfo? file, string? elementName, QualifiedName[]? typeNames, NodeKind kind)
        {
            // A missing name yields no description at all, whatever the kind.
            if (elementName == null)
                return default;

            // Masking out the definition and reference bits lets one case match both the
            // definition and the reference form of a kind. The stored `NodeKind` still keeps those
            // bits.
            switch (kind & ~NodeKind.DefinitionOrReference)
            {
                // Global elements need no declaring type, so any `typeNames` passed in are
                // dropped.
                case NodeKind.Function:
                case NodeKind.Constant:
                case NodeKind.Class:
                    return new NodeInfo
                    {
                        ElementName = elementName,
                        NodeKind = kind,
                        File = file,
                    };

                // Type members keep `typeNames`, which may still be null when no containing type
                // was given.
                case NodeKind.Field:
                case NodeKind.Method:
                case NodeKind.ClassConstant:
                    return new NodeInfo
                    {
                        ElementName = elementName,
                        NodeKind = kind,
                        TypeNames = typeNames,
                        File = file,
                    };

                // Any other kind, such as a file, produces null.
                default: return default;
            }
        }

        /// <summary>
        /// Unpacks the lens data fields and forwards them to the container-based overload chosen by
        /// the type of `containingType`.
        /// </summary>
        public static NodeInfo? Create(global::PHP.VisualStudio.Language.Nodes.Project.Containers.ProjectContainer containerNode, Renvilia.LanguageServer.Protocol.CodeLens.Data data)
        {
            return Create(containerNode, data.uri, data.elementName, data.containingType, data.nodeKind);
        }

        /// <summary>
        /// Create a new node info with modified element name.
        /// Returns <c>this</c> if <paramref name="name"/> is the same.
        /// </summary>
        /// <param name="name">A new value to be set as <see cref="ElementName"/>.</param>
        public NodeInfo WithElementName(string name)
        {
            // Returns the same instance when nothing changes, so callers can compare references to
            // spot a rename.
            if (name == ElementName)
            {
                return this;
            }
            else
            {
                // The copy is shallow: it shares the same `TypeNames` list and `File` with the
                // original.
                var node = FromNodeInfo(this);
                node.ElementName = name;

                return node;
            }
        }

        /// <summary>
        /// Creates <see cref="NodeInfo"/> form given interface.
        /// </summary>
        public static NodeInfo FromNodeInfo(INodeInfo info) => new NodeInfo
        {
            ElementName = info.ElementName,
            ElementSpan = info.ElementSpan,
            File = info.File,
            NodeKind = info.NodeKind,
            Scope = info.Scope,
            TypeNames = info.TypeNames,
        };

        /// <summary>
        /// Creates <see cref="NodeInfo"/> from give node.
        /// </summary>
        public static NodeInfo Create(INode node)
        {
            // Only table members that expose `MemberOf` get a declaring type; all other nodes get
            // none.
            NodeInfo info = new NodeInfo
            {
                ElementName = node.Name,
                NodeKind = node.Kind,
                Scope = null,
                TypeNames = (node is Renvilia.PHP.Nodes.Tables.ITableTypeMember member) ? new[] { member.MemberOf } : null,
            };

            // file node
            if (node is INodeWithElement withElement)
            {
                // Nodes without an element keep the default span and a null `File`.
                var element = withElement.Element;
                if (element != null)
                {
                    var ast = element.ContainingSourceUnit?.Ast;

                    info.ElementSpan = element.Span;
                    // `File` stays null when the element has no source unit or the unit has no
                    // AST.
                    info.File = ast != null ? global::PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode.GetNode(ast) : null;
                }
            }

            return info;
        }


        /// <summary>
        /// Creates info representing a function, method or a class used by CodeLens.
        /// </summary>
        public static NodeInfo Create(IFunctionDeclaration/*!*/fn)
        {
            // The declaration is required because its enclosing global code provides both the file
            // and the source unit.
            if (fn == null)
                throw new ArgumentNullException(nameof(fn));

            // The source unit comes from the enclosing `GlobalCode` node, not from the declaration
            // itself.
            var sourceUnit = (global::Renvilia.PHP.LanguageServer.Text.PhpSourceUnit)fn.LookupContainingElement<GlobalCode>().ContainingSourceUnit;

            // A type member is reported as a method with its containing type's qualified name.
            // Anything else is a function with no type names.
            return new NodeInfo
            {
                File = global::PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode.GetNode(sourceUnit.Ast),
                ElementSpan = fn.Span,
                ElementName = (fn as INamedFunctionDeclaration)?.Name.Name.Value,
                NodeKind = (fn is TypeMemberDecl) ? NodeKind.Method : NodeKind.Function,
                Scope = null,
                TypeNames = ((fn as TypeMemberDecl)?.ContainingType != null) ? new[] { ((TypeMemberDecl)fn).ContainingType.QualifiedName } : null,
            };
        }

        /// <summary>
        /// Creates info representing a file used by CodeLens.
        /// </summary>
        public static NodeInfo Create(GlobalCode/*!*/ast)
        {
            // The AST is required because both the file node and the path are read from it.
            if (ast == null)
                throw new ArgumentNullException(nameof(ast));

            var sourceUnit = (global::Renvilia.PHP.LanguageServer.Text.PhpSourceUnit)ast.ContainingSourceUnit;

            // A file has no single element span, so the span is marked invalid and the file path
            // serves as the element name.
            return new NodeInfo
            {
                File = global::PHP.VisualStudio.Language.Nodes.Ast.GlobalCodeNode.GetNode(ast),
                ElementSpan = Span.Invalid,
                ElementName = sourceUnit.FilePath,
                NodeKind = NodeKind.File,
                Scope = null,
                TypeNames = null,
            };
        }

        #endregion
    }
}

using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes;
using System;

#nullable enable

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Provides information on a node within a project file.
    /// </summary>
    /// <remarks>Suitable to be used as a 'search result item' when compiling a collection of node references.</remarks>
    public struct NodeReference : IEquatable<NodeReference>
    {
        ///<summary>
        /// A reusable empty array of types references.
        /// </summary>
        public static NodeReference[] EmptyArray => EmptyArray<NodeReference>.Instance;

        /// <summary>
        /// Packed into a byte to keep this struct small when many references are collected.
        /// </summary>
        [Flags]
        private enum RefFlags : byte
        {
            None = 0,

            /// <summary>Whether it is safe to modify this node when refactoring based on the containing file's analysis.</summary>
            Safe = 1 << 0,

            /// <summary>Whether the node is a declaration of an entity named with some identifier.</summary>
            IsDecl = 1 << 1,

            /// <summary>Whether this node name contains $ prefix.</summary>
            HasDollarPrefix = 1 << 2,

            /// <summary>Whether the name has a different name in the related usage.</summary>
            WithAliasedName = 1 << 3,
        }

        /// <summary>
        /// Location in <see cref="File"/>.
        /// </summary>
        readonly Span _span;

        /// <summary>
        /// Containing file.
        /// </summary>
        readonly IFileInfo _file;

        /// <summary>
        /// Contains node information.
        /// </summary>
        readonly ILangElement _element;

        /// <summary>
        /// Flags providing more information about node.
        /// </summary>
        readonly RefFlags _flags;

        public NodeReference(Span span, IFileInfo file, ILangElement element, bool safe, bool isDeclaration, bool hasDollarPrefix = false, bool aliasedName = false)
        {
            _span = span;
            _file = file;
            _element = element;
            _flags = RefFlags.None;
            if (safe)
                _flags |= RefFlags.Safe;
            if (isDeclaration)
                _flags |= RefFlags.IsDecl;
            if (hasDollarPrefix)
                _flags |= RefFlags.HasDollarPrefix;
            if (aliasedName)
                _flags |= RefFlags.WithAliasedName;
            // Struct constructors must assign every field, so the auto-property is cleared
            // explicitly.
            this.UseElement = null;
        }

        /// <returns>True when this instance does hold reference to a element.</returns>
        public bool IsValid => _span.IsValid && _file != null;

        /// <summary>
        /// Location in <see cref="File"/>.
        /// </summary>
        public Span Span => _span;

        /// <summary>
        /// Containing file.
        /// </summary>
        public IFileInfo File => _file;

        /// <summary>
        /// Contains node information.
        /// </summary>
        public ILangElement Element => _element;

        /// <summary>
        /// Element this reference refers to.
        /// </summary>
        /// <remarks>
        /// When referring 'Node.Name', the element is reference to class 'Node'.
        /// Where as <see cref="Element"/> contains the 'Name' element itself.
        /// </remarks>
        public UseBase? UseElement { get; internal set; }

        /// <returns>Whether it is safe to modify this node when refactoring based on the containing file's analysis.</returns>
        public bool IsSafe => (_flags & RefFlags.Safe) != 0;

        /// <returns>Whether the node is a declaration of an entity named with some identifier.</returns>
        public bool IsDeclaration => (_flags & RefFlags.IsDecl) != 0;

        /// <returns>Whether this instance contains $ prefix.</returns>
        public bool HasDollarPrefix => (_flags & RefFlags.HasDollarPrefix) != 0;

        /// <returns>Whether the name has a different name in the related usage.</returns>
        public bool WithAliasedName => (_flags & RefFlags.WithAliasedName) != 0;

        /// <returns>Node span for this instance.</returns>
        public INodeSpan NodeSpan => NodeSpanFactory.CreateSpanRef(File.Ast, Span);

        #region IEquatable<NodeReference> Members

        /// <summary>
        /// References match on equal spans and either the same element or the same file name
        /// ignoring case, so two elements in one file at one span count as equal.
        /// </summary>
        bool IEquatable<NodeReference>.Equals(NodeReference other) => _span == other._span && (_element == other._element || string.Equals(_file.FileName, other._file.FileName, StringComparison.InvariantCultureIgnoreCase));

        #endregion IEquatable<NodeReference> Members

        #region Object Overrides

        public override bool Equals(object? obj) => obj is NodeReference r && ((IEquatable<NodeReference>)this).Equals(r);

        /// <summary>
        /// The hash uses only span and case-insensitive file name, so it stays consistent with
        /// Equals whichever branch matched; a default instance throws here because the file is
        /// null.
        /// </summary>
        public override int GetHashCode() => _span.GetHashCode() ^ StringComparer.InvariantCultureIgnoreCase.GetHashCode(_file.FileName);

        #endregion Object Overrides
    }
}

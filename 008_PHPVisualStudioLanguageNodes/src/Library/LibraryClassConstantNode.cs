/*
 * Class constants and global built-in constants from the manual, both built on
 * LibraryConstantNode; the class variant also acts as a type member of its LibraryTypeNode scope.
 */
using System;

using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Represents builtin extension class constant.
    /// </summary>
    internal class LibraryClassConstantNode : LibraryConstantNode, ITableTypeMember
    {
        #region Declaration

        public LibraryClassConstantNode(ConstantOrProperty node, LibraryTypeNode scope)
            : base(node, scope)
        {
        }

        #endregion

        #region ITableTypeMember
        
        public PhpMemberAttributes MemberAttributes => PhpMemberAttributes.Const;

        /// <summary>
        /// The member name is the simple part of the qualified name, without its namespace.
        /// </summary>
        Name ITableTypeMember.MemberName => new Name(this.QualifiedName.Name.Value);

        /// <summary>
        /// The cast holds because the constructor only accepts a LibraryTypeNode as scope.
        /// </summary>
        QualifiedName ITableTypeMember.MemberOf => ((LibraryTypeNode)this.Scope).QualifiedName;

        #endregion
    }

    /// <summary>
    /// Represents builtin global constant.
    /// </summary>
    internal sealed class BuiltinConstantNode : LibraryConstantNode
    {
        public BuiltinConstantNode(ConstantOrProperty c, BaseNode scope) : base(c, scope) { }

        /// <summary>
        /// The summary is kept as a getter and is produced only when resolved.
        /// </summary>
        public BuiltinConstantNode(string name, string type, string value, Func<string> summary, BaseNode scope) : base(name, type, value, scope)
        {
            StoreSummary(summary);
        }

        /// <summary>
        /// Built-in global constants are matched with case taken into account.
        /// </summary>
        public override bool IsCaseSensitive => true;

        public override NodeKind Kind => NodeKind.BuiltinConstant;
    }
}

/*
 * Class property node built from manual data: name and type are interned, the initial value is
 * kept as given, and visibility and readonly come from the manual attributes. GenerateCode writes
 * the property as a PHP declaration with a docblock, and GetExpectedType turns the type string
 * into a hinted type mask. Platform compatibility is taken from the containing node.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// <see cref="ConstantOrProperty"/> wrapper for field.
    /// </summary>
    internal sealed class LibraryFieldNode : BaseLibraryNode, IFieldNode
    {
        #region Declaration

        readonly string _type;

        readonly string _initValue;

        readonly PhpMemberAttributes _modifiers;

        #endregion

        #region IFieldNode

        /// <summary>
        /// The scope must be a type node, since the cast is not checked.
        /// </summary>
        public ITypeNode TypeNode => (ITypeNode)this.Scope;

        #endregion

        public LibraryFieldNode(ConstantOrProperty node, BaseNode scope)
            : base(scope)
        {
            this.Name = Intern(node.Name);
            _type = Intern(node.Type);
            // The initial value is kept as written and is not interned.
            _initValue = node.Value;
            _modifiers = node.Attributes.AsPhpMemberAttributes();

            StoreUri(node.Uri);
            StoreSummary(node.Summary);
            StoreSeeAlso(node.SeeAlso);
        }

        #region INode

        public override string Name { get; }

        public override NodeKind Kind => NodeKind.ClassMember | NodeKind.Field;

        #endregion

        #region BaseLibraryNode

        public override void GenerateCode(List<string> lines, INode at, ref int atLine)
        {
            // docblock
            string value;
            string summary = this.Summary;
            if (summary != null || _type != null)
            {
                lines.Add("/**");

                if (summary != null)
                {
                    var summarylines = new StringReader(summary);
                    while ((value = summarylines.ReadLine()) != null)
                    {
                        lines.Add(" * " + value.Trim().Replace("*/", "*\\"));
                    }
                }

                if (this._type != null)
                {
                    var nctx = NameUtils.CreateNamingContext(this.Scope as ITypeNode);
                    lines.Add(" * @var " + NameHelpers.ShortenNames(this._type, nctx, true, true, true, this.TypeNode)); // type always contain absolute type names
                }

                lines.Add(" */");
            }

            if (at == this)
            {
                // Index of the declaration line that follows.
                atLine = lines.Count;
            }

            // Private is checked before protected and anything else is public; readonly is then
            // put in front, so a protected readonly field x with value 0 gives 'readonly protected
            // $x = 0;'.
            value = _modifiers.IsPrivate() ? "private" : (_modifiers.IsProtected() ? "protected" : "public");
            if (_modifiers.IsReadOnly()) value = "readonly " + value;
            value += " $" + Name;
            if (_initValue != null) value += " = " + _initValue;
            lines.Add(value + ";");
        }

        /// <summary>
        /// Compatibility follows the containing library node, or any platform when the scope is not
        /// one.
        /// </summary>
        internal override LibraryNodeCompatibility Compatibility => (Scope as BaseLibraryNode)?.Compatibility ?? LibraryNodeCompatibility.AnySingleton;

        #endregion

        #region ITableTypeMember

        public PhpMemberAttributes MemberAttributes => _modifiers;

        Name ITableTypeMember.MemberName => new Name(this.Name);

        QualifiedName ITableTypeMember.MemberOf => TypeNode.QualifiedName;

        #endregion

        #region IVariableNode

        public string VariableKeyword => null;

        public string InitialValue => _initValue;

        #endregion

        #region ITableVar

        /// <summary>
        /// A field counts as type-hinted whenever the manual gave any type.
        /// </summary>
        bool IFieldNode.HasTypeHint => _type != null;

        TypeRefMask ITableVar.GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared)
        {
            if (_type != null)
            {
                // WithHintFlag marks the mask as a declared type, whereas constants clear that
                // flag.
                return PHPDoc.GetTypeMask(ctx, _type, null, this.TypeNode, binding).WithHintFlag;
            }

            // Untyped fields accept any type.
            return TypeRefMask.AnyType;
        }

        #endregion
    }
}

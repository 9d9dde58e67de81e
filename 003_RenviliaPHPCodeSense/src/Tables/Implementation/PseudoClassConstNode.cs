/*
 * Models the ::class pseudo-constant of a named type as a class constant member. Only
 * PseudoClassConstUse.Types.Class is handled: for it the constant is named class, typed as string,
 * and its value is the referenced type name. Any other kind makes QualifiedName and MemberName
 * throw. For such a kind the type, value and known-type queries fall back to any type, no value
 * and null.
 */
using System;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.Analysis.Tables;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    sealed class PseudoClassConstNode : IConstantNode, ITableTypeMember
    {
        /// <summary>
        /// Pseudoconstant type.
        /// </summary>
        readonly PseudoClassConstUse.Types _type;

        /// <summary>
        /// Summaries table.
        /// </summary>
        readonly ISummaryTables _summaries;

        /// <summary>
        /// Referenced type name.
        /// </summary>
        readonly QualifiedName _typeName;

        public PseudoClassConstNode(PseudoClassConstUse.Types type, ISummaryTables summaries, QualifiedName typeName)
        {
            _type = type;
            _summaries = summaries;
            _typeName = typeName;
        }

        #region IConstantNode, Name

        public QualifiedName QualifiedName
        {
            get
            {
                switch (_type)
                {
                    default: throw new ArgumentException();
                    // The qualified name is only the member name class, not prefixed with the
                    // referenced type; the type is exposed through MemberOf instead.
                    case PseudoClassConstUse.Types.Class: return new QualifiedName(MemberName);
                }
            }
        }

        public string KnownType
        {
            get
            {
                switch (_type)
                {
                    case PseudoClassConstUse.Types.Class:
                        // KnownType is the text of QualifiedName.String, matching the string mask
                        // that GetType reports for the same kind.
                        return QualifiedName.String.ToString();
                }

                //
                return null;
            }
        }

        public string KnownValue
        {
            get
            {
                object value;
                // Only a string value is shown, wrapped in single quotes; for a type name A\B this
                // gives 'A\B'.
                if (TryGetValue(out value) && value is string)
                {
                    return '\'' + (string)value + '\'';
                }

                //
                return null;
            }
        }

        /// <summary>
        /// Gets name of the constant.
        /// </summary>
        public string Name => MemberName.Value;

        /// <summary>
        /// Gets constant's summary.
        /// </summary>
        public string Summary => null;

        /// <summary>
        /// Gets <see cref="NodeKind.ClassConst"/>.
        /// </summary>
        public NodeKind Kind => NodeKind.ClassConst;

        /// <summary>
        /// Gets type of the constant.
        /// </summary>
        public TypeRefMask GetType(ITypeRefContext ctx, ICallSiteContext binding)
        {
            switch (_type)
            {
                case PseudoClassConstUse.Types.Class:
                    return ctx.GetStringTypeMask();
            }

            //
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Gets evaluated value of the constant at compile time.
        /// </summary>
        public bool TryGetValue(out object value)
        {
            value = null;

            switch (_type)
            {
                case PseudoClassConstUse.Types.Class:
                    // The value is the type name exactly as passed to the constructor, converted
                    // with ToString, with no further resolution.
                    value = _typeName.ToString();
                    return true;
            }

            // Unknown value
            return false;
        }

        #endregion
        
        #region ITableTypeMember

        public PhpMemberAttributes MemberAttributes => PhpMemberAttributes.Const;

        public Name MemberName
        {
            get
            {
                switch (_type)
                {
                    default: throw new ArgumentException();
                    // A new Name is created on each read; Name and QualifiedName both derive from
                    // it.
                    case PseudoClassConstUse.Types.Class: return new Name("class");
                }
            }
        }

        /// <summary>
        /// The owning type is the referenced type, so the constant appears as a member of the type
        /// it names.
        /// </summary>
        public QualifiedName MemberOf => _typeName;

        #endregion
    }
}

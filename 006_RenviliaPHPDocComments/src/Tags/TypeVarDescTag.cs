using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    /// <summary>
    /// Tag with a type, an optional variable name and a description: <c>@tag TypeName $variable description</c>.
    /// </summary>
    public abstract class TypeVarDescTag : CommonTag
    {
        Span _typeNameSpan = Span.Invalid;

        /// <summary>
        /// A <c>$variable</c> may follow the type name (or stand before it).
        /// </summary>
        protected virtual bool AllowsVariableName => true;

        /// <summary>
        /// Only a well-formed type name is read; otherwise the type name is the first word, as older doc comments write it.
        /// </summary>
        protected virtual bool ExtendedTypeNameSyntax => false;

        /// <summary>
        /// <c>...</c> may stand before the variable name (variadic parameter).
        /// </summary>
        protected virtual bool AllowTrippleDotBeforeVariableName => false;

        /// <summary>
        /// The description may be a WordPress hash, <c>{ ... }</c> over more lines with nested <c>@type</c> lines,
        /// which stay in the description.
        /// </summary>
        protected virtual bool AllowWordPressArraySyntax => false;

        internal bool AllowsWordPressArray => AllowWordPressArraySyntax;

        /// <summary>
        /// The type name as it is written, <c>null</c> if there is none.
        /// </summary>
        public virtual string TypeName { get; protected set; }

        /// <summary>
        /// The type name as it is written, <c>null</c> if there is none.
        /// </summary>
        public string GetTypeNameString() => TypeName;

        /// <summary>
        /// Position of <see cref="TypeName"/> in the document, invalid if there is none.
        /// </summary>
        public virtual Span TypeNameSpan => _typeNameSpan;

        /// <summary>
        /// The variable name, without a value if there is none.
        /// </summary>
        public VariableNameRef Variable { get; private set; } = new VariableNameRef(Span.Invalid, default(VariableName));

        /// <summary>
        /// Position of the variable name (with <c>$</c>) in the document, invalid if there is none.
        /// </summary>
        public Span VariableNameSpan => Variable.HasValue ? Variable.Span : Span.Invalid;

        /// <summary>
        /// The description after the type and the variable name.
        /// </summary>
        public string Description => Text;

        /// <summary>
        /// Keeps the type name token.
        /// </summary>
        private protected void StoreTypes(DocParser parser, DocToken type)
        {
            TypeName = parser.Intern(parser.GetSource(type));
            _typeNameSpan = parser.GetSpan(type);
        }

        internal override void Parse(DocParser parser)
        {
            if (parser.TryReadTypeName(ExtendedTypeNameSyntax, out var type))
            {
                StoreTypes(parser, type);
            }

            // "@param $name" has no type
            if (AllowsVariableName)
            {
                TryReadVariable(parser);
            }
        }

        void TryReadVariable(DocParser parser)
        {
            var state = parser.State;
            parser.ConsumeWhitespace();

            // [&][...]$name or [...][&]$name
            parser.Consume('&');
            if (AllowTrippleDotBeforeVariableName && parser.TryConsume("...".AsSpan()))
            {
                parser.Consume('&');
            }

            if (parser.TryReadVariable(out var name, out var span))
            {
                Variable = new VariableNameRef(span, parser.Intern(name));
            }
            else
            {
                parser.State = state;
            }
        }

        public override string ToString()
        {
            var builder = ObjectPool.StringBuilderPool.Allocate();

            builder.Append('@');
            builder.Append(Name);

            if (!string.IsNullOrEmpty(TypeName))
            {
                builder.Append(' ');
                builder.Append(TypeName);
            }

            if (Variable.HasValue)
            {
                builder.Append(" $");
                builder.Append(Variable.Value);
            }

            if (!string.IsNullOrEmpty(Text))
            {
                builder.Append(' ');
                builder.Append(Text);
            }

            return ObjectPool.StringBuilderPool.GetStringAndFree(builder);
        }
    }
}

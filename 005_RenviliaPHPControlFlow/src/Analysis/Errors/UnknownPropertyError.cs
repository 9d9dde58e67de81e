using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// An <see cref="CommonError"/> signalizing that an accessed property on an instance was not declared.
    /// </summary>
    public class UnknownPropertyError : CommonError
    {
        /// <summary>
        /// The <see cref="VariableName"/> used to access the property.
        /// </summary>
        public VariableName PropertyName { get; }

        /// <summary>
        /// All possible <see cref="QualifiedName"/>s of classes with the property not being declared.
        /// </summary>
        public IReadOnlyCollection<QualifiedName> OfType { get; }

        public UnknownPropertyError(Span span, IReadOnlyCollection<QualifiedName> ofType, VariableName property)
            : base(span, Err.UnknownField, string.Join("|", ofType.Select(qn => qn.Name.Value)), property.Value)
        {
            this.OfType = ofType;
            this.PropertyName = property;
        }

        public override void Accept(ErrorVisitor visitor) => visitor.AcceptUnknownPropertyError(this);

        public override CommonError WithSpan(Span span)
        {
            if (span == Span) return this;

            // The suggestion is copied explicitly; otherwise it would be lost on the new instance.
            return new UnknownPropertyError(span, OfType, PropertyName) { Suggestion = this.Suggestion }; ;
        }
    }
}

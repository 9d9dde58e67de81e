using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// An <see cref="CommonError"/> signalizing that an accessed property on an instance has a defined magic-method [p0] for access.
    /// </summary>
    public partial class MagicMethodPropertyError : CommonError
    {
        /// <summary>
        /// These three fields are kept only so WithSpan can rebuild an equivalent error.
        /// </summary>
        readonly QualifiedName __get_class;
        readonly Name __get_name;
        readonly string __get_type;

        /// <summary>
        /// The <see cref="VariableName"/> used to access the property.
        /// </summary>
        public VariableName PropertyName { get; }
        
        /// <summary>
        /// All possible <see cref="QualifiedName"/>s of classes with the property not being declared.
        /// </summary>
        public IReadOnlyCollection<QualifiedName> OfType { get; }

        public override CommonError WithSpan(Span span)
        {
            if (span == Span) return this;

            // Suggestion and severity are reapplied because the constructor does not carry them
            // over.
            return new MagicMethodPropertyError(OfType, new VariableNameRef(span, PropertyName), __get_class, __get_name, __get_type)
                .WithSuggestion(this.Suggestion)
                .WithSeverity(this.Severity);
        }
    }
}

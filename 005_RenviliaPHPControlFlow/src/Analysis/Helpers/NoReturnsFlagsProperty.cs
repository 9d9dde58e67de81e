using System;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    public sealed class NoReturnsFlagsProperty
    {
        #region Property

        /// <summary>
        /// Gets or adds property to a routine AST node.
        /// </summary>
        /// <param name="routine">Routine declaration or lambda function.</param>
        public static NoReturnsFlagsProperty GetOrAdd(IRoutine routine)
            => GetOrAdd(routine.Element);

        /// <summary>
        /// Gets or adds property to a routine AST node.
        /// </summary>
        /// <param name="routine">Routine declaration or lambda function.</param>
        public static NoReturnsFlagsProperty GetOrAdd(ILangElement routine)
        {
            if (routine == null)
                throw new ArgumentNullException();

            // The cast assumes every ILangElement passed here is also an IAstNode; an element that
            // is not throws InvalidCastException rather than ArgumentNullException.
            if (!routine.Properties.TryGetProperty<NoReturnsFlagsProperty>(out var property))
            {
                // A new property starts with default NoReturnFlags; later calls return this same
                // instance, so flags set on it stay with the node.
                property = new NoReturnsFlagsProperty();
                routine.Properties.SetProperty(property);
            }

            return property;
        }

        /// <summary>
        /// Unlike GetOrAdd, a null routine is not an error here; it just yields false with a null
        /// property.
        /// </summary>
        public static bool TryGet(ILangElement routine, out NoReturnsFlagsProperty property)
        {
            property = null;
            return routine != null && routine.Properties.TryGetProperty<NoReturnsFlagsProperty>(out property);
        }

        #endregion

        /// <summary>
        /// <see cref="NoReturnFlags"/> determined for the routine.
        /// </summary>
        public NoReturnFlags NoReturnFlags { get; set; }
    }
}

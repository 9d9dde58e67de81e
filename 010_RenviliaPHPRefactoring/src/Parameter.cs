/*
 * Describes one parameter of an extracted function: its PHP variable name and whether it is passed
 * by value or by reference.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Refactoring
{
    public enum ParameterType
    {
        ByValue,
        ByRef
    }
    
    public struct ExtractMethodParameter
    {
        public VariableName Name { get; }

        public ParameterType ParameterType { get; }

        public ExtractMethodParameter(VariableName name, ParameterType parType)
        {
            this.Name = name;
            this.ParameterType = parType;
        }

        
    }
}

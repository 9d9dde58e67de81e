using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.Analysis.Dynamic
{
    /// <summary>
    /// Describes a global variable: its name, summary and type.
    /// </summary>
    public struct GlobalVarData
    {
        /// <summary>
        /// Fields are public and unvalidated; a default instance has every field unset.
        /// </summary>
        public VariableName Name;
        public string Summary;
        public TypeRefMask Type;
    }
}

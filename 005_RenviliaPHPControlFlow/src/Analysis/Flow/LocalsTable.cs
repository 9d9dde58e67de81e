using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// The local variables of a routine and what the analysis found about the whole routine: the
    /// types each variable was given, the returned and the yielded types.
    /// </summary>
    public sealed class LocalsTable
    {
        readonly Dictionary<VariableName, int> _indices;
        readonly TypeRefMask[] _varTypes;

        /// <summary>
        /// The type context the masks of this table belong to.
        /// </summary>
        public TypeRefContext TypeRefContext { get; }

        /// <summary>
        /// The variables declared in the routine, in order of appearance.
        /// </summary>
        public LocalVariable.VarInfo[] LocalVariables { get; }

        /// <summary>
        /// Whether the routine contains <c>yield</c>, so it is a generator.
        /// </summary>
        public bool HasYield { get; }

        /// <summary>
        /// Union of the types returned by the routine's <c>return</c> statements.
        /// </summary>
        public TypeRefMask ReturnType { get; private set; }

        /// <summary>
        /// Union of the types of the keys yielded by a generator.
        /// </summary>
        public TypeRefMask YieldKeyType { get; private set; }

        /// <summary>
        /// Union of the types of the values yielded by a generator.
        /// </summary>
        public TypeRefMask YieldValueType { get; private set; }

        public LocalsTable(TypeRefContext typeRefContext, LocalVariable.VarInfo[] variables, bool hasYield)
        {
            TypeRefContext = typeRefContext ?? throw new System.ArgumentNullException(nameof(typeRefContext));
            LocalVariables = variables ?? EmptyArray<LocalVariable.VarInfo>.Instance;
            HasYield = hasYield;

            _varTypes = new TypeRefMask[LocalVariables.Length];
            _indices = new Dictionary<VariableName, int>(LocalVariables.Length);
            for (int i = 0; i < LocalVariables.Length; i++)
            {
                // the first declaration wins
                if (!_indices.ContainsKey(LocalVariables[i].Name.Name))
                {
                    _indices[LocalVariables[i].Name.Name] = i;
                }
            }
        }

        /// <summary>
        /// Collects the variables of a routine, see <see cref="LocalsTable.LocalVariables"/>.
        /// </summary>
        /// <param name="routine">The routine.</param>
        /// <param name="tables">Tables of the project, or <c>null</c>.</param>
        /// <param name="additional">More elements declaring variables in the routine's scope, or <c>null</c>.</param>
        /// <param name="variables">The variables.</param>
        /// <param name="hasYield">Whether the routine contains <c>yield</c>.</param>
        /// <param name="hasParams">Whether the routine has parameters.</param>
        /// <param name="thisClassName">The class of <c>$this</c> given by the file's scope (blade components), if any.</param>
        public static void CollectLocals(IRoutine routine, ITables tables, LangElement[] additional, out LocalVariable.VarInfo[] variables, out bool hasYield, out bool hasParams, out QualifiedName? thisClassName)
        {
            LocalsVisitor.Visit(routine, tables, additional, out variables, out hasYield, out hasParams, out thisClassName);
        }

        /// <summary>
        /// Index of the variable in <see cref="LocalVariables"/>, or <c>-1</c>.
        /// </summary>
        internal int GetVarIndex(VariableName name) => _indices.TryGetValue(name, out var index) ? index : -1;

        /// <summary>
        /// Information about the variable; <c>default</c> when the routine does not declare it.
        /// </summary>
        public LocalVariable.VarInfo GetVarInfo(VariableName name)
        {
            var index = GetVarIndex(name);
            return index >= 0 ? LocalVariables[index] : default;
        }

        /// <summary>
        /// Union of all the types the variable was given in the routine; void when it was given
        /// none or is not declared.
        /// </summary>
        public TypeRefMask GetVarType(VariableName name)
        {
            var index = GetVarIndex(name);
            return index >= 0 ? _varTypes[index] : default;
        }

        /// <inheritdoc cref="GetVarType(VariableName)"/>
        public TypeRefMask GetVarType(VariableNameRef name) => GetVarType(name.Name);

        /// <summary>
        /// The type the routine results in: a <c>Generator</c> of the yielded key and value types
        /// for a generator, otherwise the returned type.
        /// </summary>
        /// <param name="routine">The routine (or function), in which the names resolve.</param>
        public TypeRefMask GetResolvedResultType(ITypeContext routine)
        {
            if (HasYield)
            {
                return TypeRefContext.GetTypeMask(
                    new QualifiedName(new Name("Generator"), Name.EmptyNames, true),
                    routine,
                    null,
                    new[] { YieldKeyType.IsVoid ? TypeRefMask.AnyType : YieldKeyType, YieldValueType.IsVoid ? TypeRefMask.AnyType : YieldValueType });
            }

            return ReturnType;
        }

        internal void AddVarType(int index, TypeRefMask type) => _varTypes[index] |= type;

        internal void AddReturnType(TypeRefMask type) => ReturnType |= type;

        internal void AddYieldType(TypeRefMask keyType, TypeRefMask valueType)
        {
            YieldKeyType |= keyType;
            YieldValueType |= valueType;
        }
    }
}

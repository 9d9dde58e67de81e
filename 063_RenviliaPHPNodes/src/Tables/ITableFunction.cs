using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.Nodes.Tables
{
    /// <summary>
    /// A function or a method, as the analysis sees it.
    /// </summary>
    public interface ITableFunction : ITableWithTypeArguments, ITableWithQualifiedName
    {
        /// <summary>
        /// Number of declared parameters.
        /// </summary>
        int ParamsCount { get; }

        /// <summary>
        /// Number of parameters that must be passed.
        /// </summary>
        int RequiredParamsCount { get; }

        /// <summary>
        /// The function returns by reference (<c>function &amp;f()</c>).
        /// </summary>
        bool ReturnsByRef { get; }

        /// <summary>
        /// The function returns <c>static</c>, the class it is called on.
        /// </summary>
        bool ReturnsStatic { get; }

        /// <summary>
        /// The function has no side effects; <c>null</c> if not known.
        /// </summary>
        bool? IsPure { get; }

        /// <summary>
        /// How the function may end without returning.
        /// </summary>
        NoReturnFlags NoReturnFlags { get; }

        /// <summary>
        /// Gets the return type in context <paramref name="ctx"/>, at the call site <paramref name="binding"/>.
        /// </summary>
        TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state);

        /// <summary>
        /// Gets the type expected for the parameter at <paramref name="index"/>.
        /// </summary>
        TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext binding = null);

        bool IsParamByRef(int index);

        bool IsParamVariadic(int index);

        /// <summary>
        /// Gets the index of the parameter named <paramref name="name"/> (without <c>$</c>).
        /// </summary>
        bool TryGetParamByName(string name, out int index);
    }
}

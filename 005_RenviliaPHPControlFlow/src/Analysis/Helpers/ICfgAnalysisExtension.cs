/*
 * Declares extension points the control-flow analysis can consult for the type of a function call,
 * of an array item read by index, and of a lambda argument.
 */
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    public interface ICfgAnalysisExtension
    {
        /// <summary>
        /// Each method returns a bool and can rewrite the passed type mask by reference.
        /// </summary>
        bool TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine routine, ClassRefNode callingClass, QualifiedName function, CallSignature callsignature, ref TypeRefMask tmask);
        bool TryGetArrayItemType(TypeRef.TypeRefContext ctx, ClassRefGraph graph, ITypeContext types, ClassRefNode type, Expression index, ref TypeRefMask tmask);
        bool TryGetExpectedLambdaType(TypeRef.TypeRefContext ctx, TypeRef.IFunctionCallContext call, int pindex, ref TypeRefMask tmask);
    }
}

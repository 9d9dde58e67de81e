using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Creates the <see cref="IRoutine"/> to analyse for a piece of code.
    /// </summary>
    public static class RoutineFactory
    {
        /// <summary>
        /// The global code of a file.
        /// </summary>
        public static IRoutine CreateRoutine(GlobalCode code) => new GlobalCodeRoutine(code);

        /// <summary>
        /// A global function.
        /// </summary>
        public static IRoutine CreateRoutine(FunctionDecl function) => new FunctionDeclRoutine(function);

        /// <summary>
        /// A method; its type is the declaration containing it.
        /// </summary>
        public static IRoutine CreateRoutine(MethodDecl method) => new MethodRoutine(method);

        /// <summary>
        /// A method of <paramref name="type"/>, the declaration containing it (its type context is taken from the tree).
        /// </summary>
        public static IRoutine CreateRoutine(MethodDecl method, TypeDecl type) => new MethodRoutine(method);

        /// <summary>
        /// A property hook.
        /// </summary>
        public static IRoutine CreateRoutine(PropertyHookDecl hook) => new PropertyHookRoutine(hook);

        /// <summary>
        /// A lambda function or an arrow function declared within <paramref name="containingRoutine"/>.
        /// </summary>
        public static IRoutine CreateRoutine(LambdaFunctionExpr lambda, IRoutine containingRoutine = null) => new LambdaRoutine(lambda, containingRoutine);
    }
}

using System;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Extension helpers that classify an IRoutine by the kind of element it wraps and read its
    /// locals, PHPDoc and declared types.
    /// </summary>
    public static class RoutineHelpers
    {
        /// <summary>
        /// The table is stored on the wrapped element, not on the routine object, so every routine
        /// wrapping the same element sees the same table.
        /// </summary>
        public static void SetLocalsTable(this IRoutine routine, LocalsTable locals)
        {
            routine.Element.SetProperty(locals);
        }

        /// <summary>
        /// Returns only what SetLocalsTable stored on the same element; the result may be null.
        /// </summary>
        public static LocalsTable ?GetLocalsTable(this IRoutine routine)
        {
            return routine.Element.GetProperty<LocalsTable>();
        }

        /// <returns><c>true</c> if the routine is a constructor; otherwise <c>false</c>.</returns>
        public static bool IsConstructor(this IRoutine routine)
        {
            // Only methods can be constructors; functions, lambdas, hooks and global code always
            // give false.
            switch (routine.Element)
            {
                // Constructors are identified in PHP either by their name: __construct or classname:
                case MethodDecl md:
                    if (md.Name.Name.IsConstructName)
                    {
                        return true;
                    }

                    // A method named like its class counts as a constructor only when the class
                    // name is simple, the method is not static, and the class declares no
                    // __construct. An explicit __construct always takes precedence.
                    if (routine.TypeCtx is NamedTypeDecl named &&
                        named.QualifiedName.IsSimpleName &&
                        (md.Modifiers & PhpMemberAttributes.Static) == 0 &&
                        md.Name.Name == named.Name.Name &&
                        named.Members.FirstOrDefault(m => m is MethodDecl method && method.Name.Name.IsConstructName) == null)
                    {
                        return true;
                    }

                    break;
            }

            return false;
        }

        public static bool IsDestructor(this IRoutine routine)
        {
            return routine.Element is MethodDecl md && md.Name.Name.IsDestructName;
        }

        public static bool IsMethod(this IRoutine routine)
        {
            MethodDecl method;
            return IsMethod(routine, out method);
        }

        public static bool IsMethod(this IRoutine routine, out MethodDecl method)
        {
            return (method = routine.Element as MethodDecl) != null;
        }

        public static bool HasThisVariable(this IRoutine routine)
        {
            // 1) Methods have implicityly the $this variable.
            // 2) Lambdas inherited from a method can use $this variable.
            // 3) Property hooks have implictly the $this variable.
            return AstUtils.HasThisVariable(routine.Element as MethodDecl) || routine.Element is PropertyHookDecl || routine.Element is LambdaFunctionExpr;
        }

        /// <summary>
        /// Whether the routine is a lambda function.
        /// </summary>
        public static bool IsLambda(this IRoutine routine)
        {
            return routine is LambdaRoutine;
        }

        /// <summary>
        /// Whether the routine is a lambda function; <paramref name="lambda"/> gives it, with its enclosing routine.
        /// </summary>
        public static bool IsLambda(this IRoutine routine, out ILambdaRoutine lambda)
        {
            return (lambda = routine as LambdaRoutine) != null;
        }

        public static bool IsPropertyHook(this IRoutine routine)
        {
            return routine is PropertyHookRoutine;
        }

        /// <summary>
        /// Determines whether the specified routine is a property hook,
        /// and obtains info about the property it refers to.
        /// </summary>
        public static bool IsPropertyHook(this IRoutine routine, out Renvilia.PHP.Syntax.VariableNameRef name, out Renvilia.PHP.Syntax.Ast.TypeRef ?tref)
        {
            PropertyHookRoutine pr;

            // The out values are those from TryGetPropertyDesc only when the routine is a hook
            // whose property can be described.
            if ((pr = routine as PropertyHookRoutine) != null)
            {
                if (SyntaxFacts.TryGetPropertyDesc(pr.PropertyHook, out name, out tref))
                {
                    return true;
                }
            }

            // Out parameters must be assigned on every path; a hook without a property description
            // also ends up here and gives false.
            name = default;
            tref = null;
            return false;
        }

        public static bool IsGlobal(this IRoutine routine)
        {
            return routine.Element is GlobalCode;
        }

        /// <summary>
        /// Gets PHPDoc block or <c>null</c>.
        /// </summary>
        public static IDocBlock GetPHPDoc(this IRoutine routine)
        {
            // A null routine gives null rather than throwing.
            return routine == null
                ? null
                : routine.Element.GetPHPDoc();
        }

        /// <summary>
        /// Resolves expected return type declared as part of the <see cref="IRoutine"/> declaration or it's PHP doc.
        /// </summary>
        /// <param name="tables">Table to resolve types.</param>
        /// <param name="usage">The use of the expected return type.</param>
        /// <remarks>Use <see cref="ExpectedRoutineDocType.IsOverridenParameter(ExpectedRoutineDocType, int)"/> to confirm that the expected types is
        /// suitable for the given parameter in the declared signature of the routine.</remarks>
        public static ExpectedRoutineDocType GetRoutineDocType(this IRoutine routine, PHP.Nodes.Tables.ITables tables, ExpectedRoutineDocType.RoutineDocUse usage = ExpectedRoutineDocType.RoutineDocUse.Any)
        {
            // Only methods resolve through the tables. Functions use their declaration, and all
            // other routines use only their PHPDoc.
            if (routine.Element is MethodDecl method)
            {
                return ExpectedRoutineDocType.Resolve(null, tables, method, usage);
            }

            if (routine.Element is FunctionDecl function)
            {
                return ExpectedRoutineDocType.Resolve(null, function);
            }

            return ExpectedRoutineDocType.Resolve(null, routine.GetPHPDoc());
        }

        /// <summary>
        /// Gets closest PHPDoc valid for active routine defined by this element of by a caller of type method or namespace.
        /// </summary>
        /// <remarks>
        /// <para>E.g. Any element of a function has the function PHPDoc available, element inside anonymous function has it's definition or the previous function definition,
        /// statement in a type method has it's defintion or the function definition,
        /// expression inside global script has no PHPDoc available.</para>
        /// </remarks>
        public static IDocBlock ?GetContainingRoutinePHPDoc(this ILangElement element)
        {
            // Walks outward and returns the first doc block found. The walk ends at the first
            // FunctionDecl, TypeMemberDecl or NamespaceDecl that has none, so it never climbs into
            // global code or a namespace.
            for (var e = element; e != null; e = e.ContainingElement)
            {
                var phpDoc = e.GetPHPDoc();
                if (phpDoc != null)
                {
                    return phpDoc;
                }
                else if (e is FunctionDecl || e is TypeMemberDecl || e is NamespaceDecl)
                {
                    // Do not fall into the global code element or namespace:
                    break;
                }
            }

            return null;
        }

        public static bool NeverReturns(this IRoutine routine)
        {
            // A declared return type decides alone. Attributes and PHPDoc are consulted only when
            // no return type is declared.
            return routine.ReturnType is { } tref
                ? tref.NeverReturns()
                : routine.Element.GetAttributes().NeverReturns() || routine.GetPHPDoc().NeverReturns();
        }

        public static bool TryGetGlobalVarType(this IRoutine routine, VariableName globalName, TypeRef.Helpers.ClassRefGraph? graph, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            if (TryGetGlobalVarType(GetPHPDoc(routine), routine.NamingCtx, routine, null, globalName, ctx, out tmask))
            {
                return true;
            }
            else
            {
                // Try getting undefined global variable type from containing type members:
                if (IsMethod(routine, out var method) &&
                    SyntaxFacts.Visibility(method.Modifiers) != PhpMemberAttributes.Private &&
                    method.Name != Name.SpecialMethodNames.Construct &&
                    graph != null)
                {
                    foreach (var baseType in graph.GetBaseTypes(method.ContainingType.QualifiedName))
                    {
                        var tmethod = baseType.GetMethod(method.Name);
                        if (tmethod is INodeWithElement mnode &&
                            TryGetGlobalVarType(
                                mnode.Element.GetPHPDoc(),
                                mnode.Element.GetNamingContext(),
                                baseType, baseType, globalName, ctx, out tmask))
                        {
                            return true;
                        }
                    }
                }

                tmask = default;
                return false;
            }

            static bool TryGetGlobalVarType(IDocBlock ?docBlock, Renvilia.PHP.Syntax.NamingContext naming, ITypeContext types, ICallSiteContext? binding, VariableName variableName, ITypeRefContext typeRefContext, out TypeRefMask typeRefMask)
            {
                TypeVarDescTag? vardoc = PHPDoc.GetGlobalTag(docBlock, variableName);
                // A tag with a null or empty type name counts as no tag.
                if (vardoc != null && !string.IsNullOrEmpty(vardoc.TypeName) /* !IsEmpty */)
                {
                    typeRefMask = typeRefContext.GetTypeMask(vardoc.TypeName.AsSpan(), naming, types, binding);
                    return true;
                }

                typeRefMask = default;
                return false;
            }
        }
    }
}

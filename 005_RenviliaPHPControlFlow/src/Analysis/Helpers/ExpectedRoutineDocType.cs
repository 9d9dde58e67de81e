/*
 * Finds the documented types of a routine's parameters, return value and local variables from a
 * PHPDoc block, falling back to a table function when no usable block exists. The Resolve
 * overloads build the struct from a doc block, from a function declaration, or from a method. For
 * a method, documentation may come from the first base type that supplies it. The TryResolve
 * methods then read @param, @var and @return tags through PHPDoc and turn their type names into
 * TypeRefMask values in the stored context. A default instance is returned when nothing is found.
 */
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// Either DocBlock or Function carries the types; TypeContext and Binding supply the context in
    /// which type names are resolved.
    /// </summary>
    public struct ExpectedRoutineDocType
    {
        /// <summary>
        /// Whether the DocBlock satisfies the required use.
        /// </summary>
        static bool Satisfies(IDocBlock phpdoc, RoutineDocUse use)
        {
            if (phpdoc == null)
            {
                return false;
            }

            switch (use)
            {
                case RoutineDocUse.Parameters:
                    return phpdoc.GetElementOfType<ParamTag>() != null;
                case RoutineDocUse.Return:
                    return phpdoc.GetElementOfType<ReturnTag>() != null;
                case RoutineDocUse.Summary:
                default:
                    return !phpdoc.IsInheritDoc();
            }
        }

        public IDocBlock DocBlock { get; private set; }
        /// <summary>
        /// Set only for an external base declaration; DocBlock then stays null.
        /// </summary>
        private ITableFunction Function { get; set; }
        private ITypeContext TypeContext { get; set; }
        private ICallSiteContext Binding { get; set; }

        public bool TryResolveParameterType(int pIndex, VariableName pName, ITypeRefContext tctx, out TypeRefMask tmask)
        {
            var ptag = PHPDoc.GetParamTag(DocBlock, pIndex, pName);
            if (ptag != null && !string.IsNullOrEmpty(ptag.TypeName))
            {
                tmask = PHPDoc.GetTypeMask(tctx, ptag.TypeName, DocBlock?.GetNamingContext(), TypeContext, Binding);
                return true;
            }
            else
            {
                if (this.Function != null)
                {
                    tmask = Function.GetExpectedParamType(tctx, pIndex, Binding);
                    return true;
                }
                else
                {
                    tmask = default;
                    return false;
                }
            }
        }

        public bool TryResolveVariableType(VariableName varName, ITypeRefContext tctx, out TypeRefMask tmask)
        {
            // Unlike parameters, variables have no Function fallback, so without a DocBlock the
            // result is false.
            if (this.DocBlock != null)
            {
                var vtag = PHPDoc.GetVarTag(this.DocBlock, varName);

                if (vtag != null && !string.IsNullOrEmpty(vtag.TypeName))
                {
                    tmask = PHPDoc.GetTypeMask(tctx, vtag.TypeName, DocBlock.GetNamingContext(), TypeContext, Binding);
                    return true;
                }
            }

            tmask = default(TypeRefMask);
            return false;
        }

        public bool TryResolveReturnType(ITypeRefContext tctx, out TypeRefMask tmask)
        {
            // Function is used only when the block is missing or has no @return tag; a @return tag
            // with an empty type name ends in false without that fallback.
            if (DocBlock != null && TryGetReturnTag(out var rtag))
            {
                if (!string.IsNullOrEmpty(rtag.TypeName))
                {
                    tmask = PHPDoc.GetTypeMask(tctx, rtag.TypeName, DocBlock.GetNamingContext(), TypeContext, Binding);
                    return true;
                }
            }
            else if (this.Function != null)
            {
                AnalysisContext rcontext = default;
                tmask = this.Function.GetReturnType(tctx, this.Binding, ref rcontext);
                return true;
            }

            tmask = default(TypeRefMask);
            return false;
        }

        public bool TryGetReturnTag(out ReturnTag rtag) => (rtag = DocBlock.GetReturn()) != null;

        /// <summary>
        /// Gets an object describing expected and documented types for an element.
        /// </summary>
        public static ExpectedRoutineDocType Resolve(ICallSiteContext binding, IDocBlock docBlock)
        {
            // Uses the caller's binding; Function stays null, so resolution relies solely on the
            // block's tags.
            return new ExpectedRoutineDocType
            {
                DocBlock = docBlock,
                TypeContext = docBlock.Create(),
                Binding = binding,
            };
        }

        /// <summary>
        /// Gets an object describing expected and documented types for an element.
        /// </summary>
        public static ExpectedRoutineDocType Resolve(ICallSiteContext binding, FunctionDecl function)
        {
            var doc = function.PHPDoc;
            if (doc != null)
            {
                return new ExpectedRoutineDocType
                {
                    DocBlock = doc,
                    TypeContext = function.Create(),
                    Binding = binding,
                };
            }
            else
            {
                // Without PHPDoc the function gets a default instance, for which
                // TryResolveVariableType and TryResolveReturnType return false.
                return default;
            }
        }

        /// <summary>
        /// Gets an object describing expected and documented types for an element.
        /// DocBlock is resolved from the compiled symbols.
        /// </summary>
        public static ExpectedRoutineDocType Resolve(ICallSiteContext binding, ITables tables, MethodDecl method, RoutineDocUse use = RoutineDocUse.Any)
        {
            // The method's own block is kept when the method is private, is a constructor, or has
            // a block that satisfies the requested use. Otherwise base types are searched, and if
            // none qualifies the result is default, which drops the method's own block.
            var doc = method.PHPDoc;

            // private methods and constructors do not inherit documentation:
            if ((method.Modifiers & PhpMemberAttributes.Private) == 0 && !method.Name.Name.IsConstructName && !Satisfies(doc, use))
            {
                // lookup doc in parent:
                if (tables != null && method.ContainingElement != null)
                {
                    // Walks base types in the order GetBaseTypes yields them; a base that declares
                    // the method with an unsatisfying block is skipped and the search goes on.
                    var graph = ClassRefGraph.Get(tables);
                    var containingType = method.ContainingType;
                    var parentDecls = graph.GetBaseTypes(containingType.QualifiedName);
                    
                    foreach(var cref in parentDecls)
                    {
                        var cdecl = cref.GetMethod(method.Name.Name);
                        if (cdecl != null)
                        {
                            // A base method without a syntax element is external: it is returned
                            // at once with Function set and no DocBlock, so its expected types
                            // come from the table.
                            if (cdecl is INodeWithElement node)
                            {
                                doc = node.Element.GetPHPDoc();
                                if (doc != null && Satisfies(doc, use))
                                {
                                    // Types in an inherited block resolve against the base type,
                                    // which also serves as the binding.
                                    return new ExpectedRoutineDocType
                                    {
                                        DocBlock = doc,
                                        TypeContext = cref,
                                        Binding = cref,
                                    };
                                }
                            }
                            else
                            {
                                // external declaration
                                return new ExpectedRoutineDocType
                                {
                                    Function = cdecl,
                                    TypeContext = cref,
                                    Binding = cref,
                                };
                            }
                        }
                    }
                }

                //
                return default;
            }
            else
            {
                // use decl::method
                return new ExpectedRoutineDocType
                {
                    DocBlock = doc,
                    TypeContext = method.Create(),
                    Binding = binding,
                };
            }
        }

        /// <summary>
        /// Any and Summary are treated alike by Satisfies; Parameters and Return require the
        /// matching tag.
        /// </summary>
        public enum RoutineDocUse
        {
            Any,
            Parameters,
            Return,
            Summary,
        }
    }
}

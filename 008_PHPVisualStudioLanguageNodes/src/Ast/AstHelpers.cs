using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using static Renvilia.PHP.ControlFlow.NameUtils;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.Syntax.Comparison;
using static Renvilia.PHP.Syntax.Lexer;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Tags;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Convenience helpers for AST.
    /// </summary>
    public static class AstHelpers
    {
        /// <summary>
        /// Whether the expression may stand where PHP wants a constant expression (constant, property and parameter
        /// initializers, attribute arguments): literals, constants, class constants, arrays and operators over them,
        /// and <c>new</c> with such arguments. <paramref name="invalid"/> gets the parts that may not.
        /// </summary>
        public static bool IsConstantExpression(this IExpression expr, out LangElement[] invalid)
        {
            var list = new List<LangElement>();
            CollectNonConstant(expr as Expression, list);
            invalid = list.ToArray();
            return list.Count == 0;
        }

        static void CollectNonConstant(Expression expr, List<LangElement> invalid)
        {
            switch (expr)
            {
                case null:
                case Literal _:
                case GlobalConstUse _:
                case ClassConstUse _:
                case PseudoConstUse _:
                    return;
                case ArrayEx array:
                    foreach (var item in array.Items)
                    {
                        if (item == null) continue;
                        CollectNonConstant(item.Index, invalid);
                        CollectNonConstant(item.Value, invalid);
                    }
                    return;
                case BinaryEx binary:
                    CollectNonConstant(binary.LeftExpr, invalid);
                    CollectNonConstant(binary.RightExpr, invalid);
                    return;
                case UnaryEx unary:
                    CollectNonConstant(unary.Expr, invalid);
                    return;
                case ConcatEx concat:
                    foreach (var e in concat.Expressions) CollectNonConstant(e, invalid);
                    return;
                case ConditionalEx conditional:
                    CollectNonConstant(conditional.CondExpr, invalid);
                    CollectNonConstant(conditional.TrueExpr, invalid);
                    CollectNonConstant(conditional.FalseExpr, invalid);
                    return;
                case ItemUse item:
                    CollectNonConstant(item.Array, invalid);
                    CollectNonConstant(item.Index, invalid);
                    return;
                case NewEx @new:
                    foreach (var p in @new.CallSignature.Parameters) CollectNonConstant(p.Expression, invalid);
                    return;
                default:
                    invalid.Add(expr);
                    return;
            }
        }

        /// <summary>
        /// The doc comment written right above the statement: the one attached to it, otherwise the last doc comment
        /// of the file that ends before the statement with only white space between them; <c>null</c> if none.
        /// </summary>
        public static IDocBlock GuessPHPDocAbove(this IStatement stmt)
        {
            if (stmt == null) return null;
            if (stmt.GetPHPDoc() is IDocBlock attached) return attached;

            var unit = stmt.LookupContainingElement<GlobalCode>()?.ContainingSourceUnit;
            if (unit is IDocBlocksContainer container && container.PhpDocBlocks is { } blocks)
            {
                for (int i = blocks.Count - 1; i >= 0; i--)
                {
                    var end = blocks[i].Extent.End;
                    if (end <= stmt.Span.Start)
                    {
                        var code = (unit as CodeSourceUnit)?.Code;
                        return code == null || string.IsNullOrWhiteSpace(code.Substring(end, stmt.Span.Start - end)) ? blocks[i] : null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The primitive type of the literal's value; <c>(PrimitiveType)(-1)</c> for a literal of none of them.
        /// </summary>
        public static PrimitiveTypeRef.PrimitiveType GetLiteralPrimitiveType(this Literal literal)
        {
            switch (literal)
            {
                case LongIntLiteral _: return PrimitiveTypeRef.PrimitiveType.@int;
                case DoubleLiteral _: return PrimitiveTypeRef.PrimitiveType.@float;
                case StringLiteral _:
                case BinaryStringLiteral _: return PrimitiveTypeRef.PrimitiveType.@string;
                case BoolLiteral _: return PrimitiveTypeRef.PrimitiveType.@bool;
                case NullLiteral _: return PrimitiveTypeRef.PrimitiveType.@null;
                default: return (PrimitiveTypeRef.PrimitiveType)(-1);
            }
        }

        /// <summary>
        /// Creates a source unit.
        /// </summary>
        public static void CreateUnit(IProjectContainer project, string code, string fname, ErrorSink errors, LexicalStates initialState, out AstSourceUnit unit, out PhpNodesFactory factory)
        {
            // With no project the newest PHP 7 feature set is assumed, so code is parsed and its
            // nodes are built under the same features.
            var features = project?.LanguageFeatures ?? LanguageFeatures.Php7All; // default language features
            var provider = project?.GetService<SourceUnitProvider>() ?? SourceUnitProvider.Shared;

            // The unit is created before the factory because the factory keeps a reference to that
            // unit.
            unit = provider.Create(code, fname, features, initialState);
            factory = new PhpNodesFactory(unit, errors, features);
        }

        /// <summary>
        /// Shared routine to finalize source unit properties after the parse.
        /// </summary>
        public static void FinalizeSourceUnitProperties(this IPropertyCollection props, IProjectContainer project, PhpNodesFactory sink, CommonError[] errors)
        {
            if (project != null)
            {
                props.SetProperty<IProject>(project);         // project
            }

            if (sink != null)
            {
                // Empty collections are not stored, so readers such as GetDeclaredTypes fall back
                // to a shared empty array instead of finding an empty one.
                if (sink.AllTypes.Count > 0)
                {
                    props.SetProperty(sink.AllTypes.ToArray());     // TypeDecl[]
                }

                if (sink.AllFunctions.Count > 0)
                {
                    props.SetProperty(sink.AllFunctions.ToArray()); // FunctionDecl[]
                }

                if (sink.Constants.Count > 0)
                {
                    props.SetProperty(sink.Constants.ToArray());    // ConstantDeclarationInfo[]
                }

                if (sink.LambdaExpressions.Count > 0)
                {
                    props.SetProperty(sink.LambdaExpressions.ToArray()); //LambdaFunctionExpr[]
                }
            }

            if (errors != null && errors.Length != 0)
            {
                props.SetProperty(errors);
            }

            // The span factory is always set, even when there is no project, node sink or error
            // list.
            props.SetProperty<Renvilia.PHP.Nodes.INodeSpanFactory>(NodeSpanFactory.Instance);
        }

        /// <summary>
        /// Collects <see cref="TypeAliasTag"/> from global <see cref="IDocBlock"/> instances.
        /// </summary>
        public static TypeAliasTag[] CollectGlobalTypeAliases(IReadOnlyList<IDocBlock> docblocks)
        {
            bool IsGlobalDocBlock(IDocBlock block)
            {
                // The walk stops at the nearest enclosing namespace, type or function, so a doc
                // block inside a class or function never counts as global.
                for (var parent = block.ContainingElement; parent != null; parent = parent.ContainingElement)
                {
                    if (parent is NamespaceDecl)
                    {
                        return true;
                    }
                    else if (parent is TypeDecl || parent is IFunctionDeclaration md)
                    {
                        return false;
                    }
                }

                // A doc block with no enclosing namespace, type or function lies at file level and
                // counts as global.
                return true;
            }

            // The list comes from a pool and goes back to it when the scope ends, so the result
            // must be copied out with ToArray before that.
            using (var listScope = ListPool<TypeAliasTag>.Scoped(out var tags))
            {
                for (int i = 0; i < docblocks.Count; i++)
                {
                    var block = docblocks[i];
                    if (IsGlobalDocBlock(block))
                    {
                        foreach (var tag in block.OfType<TypeAliasTag>())
                        {
                            tags.Add(tag);
                        }
                    }
                }

                return tags.ToArray();
            }
        }

        /// <summary>
        /// Gets resolved <see cref="IProject"/> associated with given syntax node.
        /// </summary>
        /// <remarks>This is part of <see cref="IPropertyCollection"/> of source unit of given node.</remarks>
        public static IProjectContainer GetProject(this ILangElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            var ast = element.LookupContainingElement<GlobalCode>();
            // Elements outside any GlobalCode yield null instead of throwing.
            return GetProject(ast?.ContainingSourceUnit);
        }

        /// <summary>
        /// Gets resolved <see cref="IProject"/> associated with given syntax tree.
        /// </summary>
        /// <remarks>This is part of <see cref="IPropertyCollection"/> of source unit of given node.</remarks>
        public static IProjectContainer GetProject(this GlobalCode ast)
        {
            return GetProject(ast?.ContainingSourceUnit);
        }

        /// <summary>
        /// Gets resolved <see cref="IProject"/> associated with given syntax tree.
        /// </summary>
        /// <remarks>This is part of <see cref="IPropertyCollection"/> of given node.</remarks>
        public static IProjectContainer GetProject(this SourceUnit unit)
        {
            // A project stored as IProject that does not also implement IProjectContainer yields
            // null.
            return unit?.GetProperty<IProject>() as IProjectContainer;
        }

        /// <summary>
        /// Gets file information about routine.
        /// </summary>
        public static IFileInfo GetFileInfo(this IRoutine routine)
        {
            return GlobalCodeNode.GetNode(routine.SourceUnit.Ast);
        }

        /// <summary>
        /// Whether strict types are enabled for this source unit.
        /// </summary>
        public static bool HasStrictTypes(this SourceUnit unit)
        {
            return unit is IPhpSourceUnit php && php.StrictTypes;
        }

        /// <summary>
        /// Declared types in given source unit.
        /// </summary>
        public static TypeDecl[] GetDeclaredTypes(this GlobalCode ast)
        {
            return ast?.ContainingSourceUnit?.GetProperty<TypeDecl[]>() ?? EmptyArray<TypeDecl>.Instance;
        }

        /// <summary>
        /// Declared functions in given source unit.
        /// </summary>
        public static FunctionDecl[] GetDeclaredFunctions(this GlobalCode ast)
        {
            return ast?.ContainingSourceUnit?.GetProperty<FunctionDecl[]>() ?? EmptyArray<FunctionDecl>.Instance;
        }

        /// <summary>
        /// Declared constants in given source unit.
        /// </summary>
        public static ConstantDeclarationInfo[] GetDeclaredConstants(this GlobalCode ast)
        {
            return ast?.ContainingSourceUnit?.GetProperty<ConstantDeclarationInfo[]>() ?? EmptyArray<ConstantDeclarationInfo>.Instance;
        }

        /// <summary>
        /// Lambda functions in its order of discovery.
        /// </summary>
        public static LambdaFunctionExpr[] GetLambdaExpressions(this GlobalCode ast)
        {
            return ast?.ContainingSourceUnit?.GetProperty<LambdaFunctionExpr[]>() ?? EmptyArray<LambdaFunctionExpr>.Instance;
        }

        /// <summary>
        /// Resolves the path of the source file the element is declared in.
        /// </summary>
        /// <param name="expr">Source element, expected non-<c>null</c> containing source unit.</param>
        /// <param name="rootPathOrUri">Filename.</param>
        /// <returns>Whether the filename has been resolved successfully.</returns>
        /// <remarks>
        /// If nested source units are implemented, the filename should be resolved to the root source unit.
        /// </remarks>
        public static bool TryResolveFilePath(this ILangElement expr, out string rootPathOrUri)
        {
            // LangElement keeps its source unit directly; any other element has to walk up to its
            // GlobalCode first.
            var unit = expr is LangElement lexpr ? lexpr.ContainingSourceUnit : expr?.LookupContainingElement<GlobalCode>()?.ContainingSourceUnit;
            if (unit != null)
            {
                rootPathOrUri = unit.FilePath;
                return true;
            }

            rootPathOrUri = null;
            return false;
        }

        /// <summary>
        /// Whether the unit has some found element.
        /// </summary>
        public static bool Has(this IPhpSourceUnit unit, FoundSpecialElements element)
        {
            return (unit.SpecialElementsMask & element) != 0;
        }

        #region Mapping

        public static INodeSpanFactory TryGetNodeSpanFactory(this SourceUnit unit)
        {
            return unit?.GetProperty<INodeSpanFactory>();
        }

        public static ISpanMapping TryGetProjectionMapping(this SourceUnit unit)
        {
            // Unlike TryGetNodeSpanFactory, this throws on a null unit.
            return unit.GetProperty<ISpanMapping>();
        }

        public static void SetProjectionMapping(this SourceUnit unit, ISpanMapping mapping)
        {
            // Passing null removes any earlier mapping rather than storing a null value.
            if (mapping != null)
            {
                unit.SetProperty(mapping);
            }
            else
            {
                unit.RemoveProperty<ISpanMapping>();
            }
        }

        #endregion

        public static QualifiedNameRef GetQualifiedName(this GlobalConstantDecl decl)
        {
            return new QualifiedNameRef(decl.NameSpan, new Name(decl.Name.Value).FullName(decl.ContainingNamespace));
        }

        /// <summary>
        /// Gets the span of the method modifiers (<c>public static</c>): the heading before the <c>function</c> keyword.
        /// Without the source text, the whole heading before the name.
        /// </summary>
        internal static Span ModifiersSpan(this MethodDecl method)
        {
            var heading = method.HeadingSpan;
            var name = method.NameSpan;
            if (!heading.IsValid || !name.IsValid || name.Start <= heading.Start)
            {
                return heading;
            }

            if (method.ContainingSourceUnit is CodeSourceUnit unit && unit.Code != null &&
                heading.Start >= unit.PositionShift && name.Start - unit.PositionShift <= unit.Code.Length)
            {
                // positions include the shift of a text cut out of a larger one
                var text = unit.Code.Substring(heading.Start - unit.PositionShift, name.Start - heading.Start);
                var fn = text.LastIndexOf("function", StringComparison.OrdinalIgnoreCase);
                if (fn >= 0)
                {
                    var end = fn;
                    while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
                    return Span.FromBounds(heading.Start, heading.Start + end);
                }
            }

            return Span.FromBounds(heading.Start, name.Start);
        }

        /// <summary>
        /// Whether the method is a PHP 5 style constructor, i.e. one named <c>__construct</c>.
        /// </summary>
        public static bool IsPhp5Constructor(this MethodDecl method) => method.Name.Name == Renvilia.PHP.Syntax.Name.SpecialMethodNames.Construct;

        /// <summary>
        /// Checks whether the element is <c>define('name', value)</c>.
        /// </summary>
        public static bool IsDefineCall(this LangElement element) => IsDefineCall(element, out _, out _);

        public static bool IsDefineCall(this LangElement element, out QualifiedNameRef constname, out Expression constvalue)
        {
            if (element is DirectFcnCall fcall && fcall.IsFunctionCall(SpecialNames.define, out ActualParam[] parameters))
            {
                // define() needs at least the name and the value; calls with fewer arguments are
                // not treated as definitions.
                if (parameters.Length >= 2)
                {
                    var paramname = parameters.GetParamExpr(0, "constant_name");
                    var paramvalue = parameters.GetParamExpr(1, "value");
                    // The name only counts when it is a compile-time constant string; a variable
                    // or computed name cannot be resolved here.
                    if (ExpressionValue.TryGetValue(paramname, out object value))
                    {
                        // Names containing "::" point to class constants, which define() cannot
                        // declare here, so they are skipped and the call reports false.
                        if (value is string s && s.IndexOf("::", StringComparison.Ordinal) < 0/*class constants are not handled*/)
                        {
                            constname = new QualifiedNameRef(paramname.Span, QualifiedName.Parse(s, true));
                            constvalue = paramvalue;
                            // The name is still returned through the out parameter when it fails
                            // validation; only the return value says whether it can be used.
                            return constname.QualifiedName.IsValid();
                        }
                    }
                }
            }

            constname = default(QualifiedNameRef);
            constvalue = null;
            return false;
        }

        /// <summary>
        /// Checks whether the element is a call to one of the reflection methods.
        /// </summary>
        public static bool IsFuncArgsCall(Name name) =>
            !string.IsNullOrEmpty(name.Value) &&
            name.Value[0] == 'f' &&
            (
                name.Equals("func_num_args") ||
                name.Equals("func_get_args") ||
                name.Equals("func_get_arg")
                );

        /// <summary>
        /// Checks whether the call either resolved <see cref="TranslatedQualifiedName.Name"/> or <see cref="TranslatedQualifiedName.OriginalName"/> to a reflection method.
        /// </summary>
        public static bool IsFuncArgsCall(TranslatedQualifiedName qname) =>
            IsFuncArgsCall(qname.Name.QualifiedName.Name) &&
            (   // NOTE: go over if the call is used without the namespce. At that time the call name will be fully-qualified (set by resolver).
                // Checking the original name is a backup, should not be used in normal scenarios.
                // We want the check to return false when reflection methods are used with qualified name : `Core\func_num_args()`
                qname.Name.QualifiedName.IsSimpleName ||
                qname.OriginalName.IsSimpleName
                );

        /// <summary>
        /// Expression in a condition is zero number expression that can be removed.
        /// </summary>
        public static bool IsZeroNumber(this Expression/*!*/x)
        {
            // NOTE: this should be the same as EmptyExpressionTest.IsTestableExpr
            // slightly modified

            if (x is LongIntLiteral lng) return lng.Value == 0L;
            // Negative zero also compares equal to 0.0 and so counts as zero.
            if (x is DoubleLiteral dbl) return dbl.Value == 0.0;
            // Only "" and "0" count; strings such as "0.0" or " " are not treated as zero.
            if (x is StringLiteral str) return str.Value == "" || str.Value == "0";
            if (x is BoolLiteral bl) return !bl.Value;
            // The null constant is falsy, so it counts the same as a zero value.
            if (x is GlobalConstUse c && c.Name == QualifiedName.Null) return true;

            return false;
        }

        public static bool IsNull(this IExpression x)
        {
            return x.IsNullConstant();
        }

        public static bool IsArray(this Expression x)
        {
            return x is ArrayEx;
        }

        /// <summary>
        /// Gets value indicating the expression contains a NULL primitive type.
        /// </summary>
        public static bool IsNullable(this TypeRef tref)
        {
            if (tref != null)
            {
                if (tref is NullableTypeRef)
                {
                    return true;
                }

                // Only primitive null inside a union counts; a nested nullable type within the
                // union is not detected.
                if (tref is MultipleTypeRef multiple)
                {
                    foreach (var t in multiple.MultipleTypes)
                    {
                        if (t is PrimitiveTypeRef primitive)
                        {
                            if (primitive.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@null)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            //
            return false;
        }

        /// <summary>
        /// Takes literal expression and returns its primitive type name.
        /// </summary>
        /// <param name="expr">Expression.</param>
        /// <returns>Type name or <B>null</B> reference if <paramref name="expr"/> is not an expression or the type name cannot be specified.</returns>
        public static string GetExpressionTypeName(this Expression expr)
        {
            if (expr != null)
            {
                if (expr is Literal)
                {
                    if (expr is StringLiteral || expr is BinaryStringLiteral)
                    {
                        return Renvilia.PHP.Syntax.QualifiedName.String.Name.Value;
                    }
                    else if (expr is LongIntLiteral)
                    {
                        return Renvilia.PHP.Syntax.QualifiedName.Int.Name.Value;
                    }
                    else if (expr is BoolLiteral)
                    {
                        return Renvilia.PHP.Syntax.QualifiedName.Bool.Name.Value;
                    }
                    else if (expr is NullLiteral)
                    {
                        return Renvilia.PHP.Syntax.QualifiedName.Null.Name.Value;
                    }
                    else if (expr is DoubleLiteral)
                    {
                        return Renvilia.PHP.Syntax.QualifiedName.Float.Name.Value;
                    }
                }
                else if (expr is ConcatEx)
                {
                    return Renvilia.PHP.Syntax.QualifiedName.String.Name.Value;
                }
                else if (expr is ArrayEx)
                {
                    return Renvilia.PHP.Syntax.QualifiedName.Array.Name.Value;
                }
                else if (expr is UnaryEx uex)
                {
                    switch (uex.Operation)
                    {
                        // Unary minus keeps the operand's type name, so -5 gives "int"; unary plus
                        // is not handled and gives null.
                        case Operations.Minus:
                        case Operations.AtSign:
                            return uex.Expr.GetExpressionTypeName();

                        case Operations.LogicNegation:
                            return Renvilia.PHP.Syntax.QualifiedName.Bool.Name.Value;
                    }
                }
                else if (expr is EncapsedExpression e)
                {
                    return e.Expression.GetExpressionTypeName();
                }
            }

            return null;
        }

        /// <summary>
        /// Evaluates simple expression and returns its primitive type.
        /// </summary>
        /// <param name="expr">Expression.</param>
        /// <param name="ctx">Type context.</param>
        /// <param name="types">Types context.</param>
        /// <returns>Type name or <see cref="TypeRefMask.AnyType"/> if the expression is not a literal.</returns>
        public static TypeRefMask GetExpressionType(this Expression expr, ITypeRefContext ctx, ITypeContext types)
        {
            if (expr != null)
            {
                if (expr is Literal)
                {
                    if (expr is StringLiteral || expr is BinaryStringLiteral)
                    {
                        return ctx.GetStringTypeMask();
                    }
                    else if (expr is LongIntLiteral)
                    {
                        return ctx.GetIntTypeMask();
                    }
                    else if (expr is BoolLiteral)
                    {
                        return ctx.GetBooleanTypeMask();
                    }
                    else if (expr is NullLiteral)
                    {
                        return ctx.GetNullTypeMask();
                    }
                    else if (expr is DoubleLiteral)
                    {
                        return ctx.GetDoubleTypeMask();
                    }
                }
                else if (expr is ConcatEx)
                {
                    return ctx.GetStringTypeMask();
                }
                else if (expr is ArrayEx)
                {
                    return ctx.GetArrayTypeMask();
                }
                else if (expr is GlobalConstUse g)
                {
                    // true, false and null are written as global constants rather than literals,
                    // so they are matched here by name.
                    if (g.Name == QualifiedName.True || g.Name == QualifiedName.False)
                    {
                        return ctx.GetBooleanTypeMask();
                    }
                    else if (g.Name == QualifiedName.Null)
                    {
                        return ctx.GetNullTypeMask();
                    }
                }
                else if (expr is UnaryEx uex)
                {
                    switch (uex.Operation)
                    {
                        case Operations.LogicNegation:
                            return ctx.GetBooleanTypeMask();

                        // This mask version follows unary plus, while the name version follows
                        // unary minus; each skips the other sign.
                        case Operations.Plus:
                        case Operations.AtSign:
                            return uex.Expr.GetExpressionType(ctx, types);
                    }
                }
                else if (expr is NewEx n)
                {
                    var tref = ctx.GetTypeMask(n.ClassNameRef, types);
                    // A class that cannot be resolved still yields an object type instead of any
                    // type.
                    if (tref.IsAnyType)
                    {
                        tref = ctx.GetObjectTypeMask();
                    }
                    return tref;
                }
                else if (expr is EncapsedExpression e)
                {
                    return e.Expression.GetExpressionType(ctx, types);
                }
            }

            return TypeRefMask.AnyType;
        }

        #region Doc block

        /// <summary>
        /// Gets <c>@param</c> tag for <paramref name="varname"/> or the only nameless param tag.
        /// </summary>
        public static ParamTag GetParamTag(this IDocBlock phpdoc, VariableName varname)
        {
            ParamTag only = null;
            int namelessc = 0;

            if (phpdoc != null)
            {
                foreach (var ptag in phpdoc.OfType<ParamTag>())
                {
                    var pname = ptag.Variable;
                    if (pname.HasValue)
                    {
                        // A named tag that matches returns at once, even when nameless tags appear
                        // earlier in the doc block.
                        if (pname.Name == varname)
                        {
                            return ptag;
                        }
                    }
                    else
                    {
                        namelessc++;
                        only = ptag;
                    }
                }
            }

            // A nameless tag is used only when it is the single nameless @param tag, since with
            // two or more there is no way to tell which parameter each one describes.
            return namelessc == 1 ? only : null;
        }

        /// <summary>
        /// Gets <c>@param</c> tag at given <paramref name="pindex"/>, or the only nameless param tag.
        /// In case the parameter at given <paramref name="pindex"/> is variadic, param tag with any name is matched as well.
        /// </summary>
        /// <remarks>In one method signature (call signature), there can't be parameters with same name, so the name of the parameter at <paramref name="pindex"/> should identify correct tag.
        /// In case the tag name is omitted, tag at position <paramref name="pindex"/> match is returned.</remarks>
        public static ParamTag GetParamTag(this IDocBlock phpdoc, FormalParam[] parameters, int pindex)
        {
            // An index out of range, or a missing doc block, yields null rather than throwing.
            if (phpdoc != null && pindex >= 0 && pindex < parameters.Length)
            {
                var param = parameters[pindex];
                if (param != null)
                {
                    ParamTag match = null;
                    ParamTag unnamedMatch = null;

                    int index = 0;

                    foreach (var ptag in phpdoc.OfType<ParamTag>())
                    {
                        // see if the parameter is declared

                        if (ptag.Variable.Name == param.Name.Name)
                        {
                            // A plain @param tag that matches is kept, but the loop continues, so
                            // a later non-"param" tag with the same variable name returns first
                            // and replaces it.
                            match = ptag;

                            // Regular (non-variadic) parameters must be identified by name, in case we find match, if is not regular @param tag, we return it.
                            if (ptag.Name != "param")
                            {
                                return ptag;
                            }
                        }

                        // If the parameter is variadic, select the first unnamed tag on position equal or later after the parameter, from all available params, after that only named tags are matched.

                        if (index == pindex)
                        {
                            // A nameless tag counts only when it sits at the same position as the
                            // parameter; named tags still move the position on, so tags are
                            // counted by their place among all @param tags.
                            if (!ptag.Variable.HasValue)
                            {
                                unnamedMatch = ptag;
                            }
                        }

                        index++;
                    }

                    // A named match wins over a positional nameless one.
                    return match ?? unnamedMatch;
                }
            }

            return null;
        }

        public static string GetTypeFromVarTag(this ILangElement element)
        {
            return element.GetPHPDoc().GetTypeFromVarTag();
        }

        public static string GetTypeFromVarTag(this IDocBlock docblock)
        {
            return docblock?.GetElementOfType<VarTag>()?.TypeName;
        }

        #endregion

        #region Utilities

        public static string ToString(this Expression expr)
        {
            if (expr == null)
                return null;

            return expr.GenerateCode();
        }

        public static string ValueToString(object value)
        {
            if (value != null)
            {
                // Exact type checks are used, so boxed enums or other integer widths fall through
                // and return null.
                if (value.GetType() == typeof(int))     // int -> Int32
                {
                    return ((int)value).ToString();
                }
                else if (value.GetType() == typeof(long))  // long -> Int64
                {
                    return ((long)value).ToString();
                }
                else if (value.GetType() == typeof(double))
                {
                    // The invariant culture keeps the decimal point as "." so the text is valid
                    // PHP, for example 1.5 and never 1,5.
                    return ((double)value).ToString(CultureInfo.InvariantCulture);
                }
                else if (value.GetType() == typeof(bool))   // bool -> System.Boolean
                {
                    // PHP constants are case-insensitive; upper case matches how the null case is
                    // written below.
                    return ((bool)value) ? "TRUE" : "FALSE";
                }
                else if (value.GetType() == typeof(string)) // string -> System.String
                {
                    // Strings come out in double-quoted form, escaped by StringGenerator.
                    return AstHelpers.EscapePhpStringValue((string)value);
                }
            }
            else
            {
                return "NULL";
            }

            // unhandled type
            return null;
        }

        public static string EscapeAsDoubleQuotedString(string value)
        {
            return StringGenerator.EscapeAsDoubleQuotedString(value);
        }

        public static string EscapeAsSingleQuotedString(string value)
        {
            return StringGenerator.EscapeAsSingleQuotedString(value);
        }

        private static string EscapePhpStringValue(string value)
        {
            return EscapeAsDoubleQuotedString(value);
        }

        #endregion

        #region docblocks

        /// <summary>
        /// Gets collection of PhpDocBlock objects collected during analysis phase.
        /// </summary>
        public static IReadOnlyList<IDocBlock> GetPhpDocBlocks(this GlobalCode ast)
        {
            var phpSourceUnit = ast?.GetCodeComments();
            return phpSourceUnit?.PhpDocBlocks ?? EmptyArray<IDocBlock>.Instance;
        }

        public static ICodeComments GetCodeComments(this GlobalCode ast)
        {
            // Throws when ast is null; GetPhpDocBlocks guards against that itself before calling.
            return ast.ContainingSourceUnit.GetCodeComments();
        }

        public static ICodeComments GetCodeComments(this SourceUnit unit)
        {
            // Units that do not provide comments get the shared empty set, never null.
            return (unit as ICodeCommentsProvider)?.CodeComments ?? CodeComments.Empty;
        }

        #endregion

        #region Type helpers

        /// <summary>
        /// Gets <c>__construct</c> method in scope of given type, or <c>null</c> reference if invalid.
        /// </summary>
        public static MethodDecl LookupConstructMethod(this TypeDecl /*!*/type)
        {
            return LookupMethod(type, Renvilia.PHP.Syntax.Name.SpecialMethodNames.Construct);
        }

        /// <summary>
        /// Gets method in scope of given type, scanning only this type, not respecting inheritance, or <c>null</c> reference if invalid.
        /// </summary>
        public static MethodDecl LookupMethod(this TypeDecl /*!*/type, Renvilia.PHP.Syntax.Name methodName)
        {
            var members = type.Members;
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i] is MethodDecl method)
                {
                    // Names are compared using Name.Equals, which is case-insensitive for PHP
                    // method names.
                    if (methodName.Equals(method.Name.Name))
                        return method;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets field in scope of given type, scanning only this type, not respecting inheritance, (node) or <c>null</c> reference if invalid.
        /// </summary>
        public static PropertyDecl LookupField(this TypeDecl type, Renvilia.PHP.Syntax.Name propertyName)
        {
            var members = type.Members;
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i] is PropertyDecl prop)
                {
                    if (propertyName.Equals(prop.Name.Name))
                        return prop;
                }
            }

            return null;
        }

        #endregion

        #region StringQuoteCharacter

        public static char? StringQuoteCharacter(this StringLiteral strlit)
        {
            // strlit's parent is EncapsedExpression with token '"' or '\''
            if (strlit == null)
            {
                return null;
            }

            //
            if (strlit.ContainingElement is EncapsedExpression enc)
            {
                if (enc.OpenToken == Tokens.T_SINGLE_QUOTES) return '\'';
                if (enc.OpenToken == Tokens.T_DOUBLE_QUOTES) return '"';
            }

            // or, a string literal begins with ' or "
            if (strlit.SourceText != null && strlit.SourceText.Length >= 2 && (strlit.SourceText[0] == '\'' || strlit.SourceText[0] == '"'))
            {
                return strlit.SourceText[0];
            }

            return null;
        }

        #endregion

        #region Helpers to find out whether the definition is a polyfill

        internal static bool TryResolveDeclarationCondition(this ILangElement element, out IExpression conditionExpression)
        {
            for (var p = element.ContainingElement; p != null; p = p.ContainingElement)
            {
                if (p is IfStmt ifstmt)
                {
                    foreach (var condition in ifstmt.Conditions)
                    {
                        if (condition.Statement != null)
                        {
                            // Only the first enclosing if statement is examined; the loop breaks
                            // after it, so a declaration nested deeper inside another guarded if
                            // is not linked to the outer condition.
                            var branch = condition.Statement.Span; // the branch containing our element
                            // The element belongs to the branch whose statement span holds the
                            // element's start offset, so an element in the else-if or else part
                            // yields that branch's own condition.
                            if (branch.Contains(element.Span.Start)/*refers the path the element been declared in*/)
                            {
                                conditionExpression = condition.Condition;
                                // An else branch has no condition expression, so a declaration
                                // inside it is reported as unguarded even though an enclosing if
                                // exists.
                                return conditionExpression != null;  // whether the element is guarded by if condition
                            }
                        }
                    }

                    // Reaching this point means no branch of the nearest if statement contains the
                    // element's start, so the search stops rather than climbing to outer if
                    // statements.
                    break;
                }
            }

            //
            conditionExpression = null;
            return false;
        }

        /// <summary>
        /// Gets value if given syntax node corresponds to <c>if (!function_exists('name')) { function name() {} }</c>
        /// </summary>
        internal static bool IsFunctionPolyfillCondition(this IExpression condition, QualifiedName qname)
        {
            // Only simple, unqualified function names are treated as polyfills, and the first call
            // argument must be a string literal equal to that name.
            if (qname.IsSimpleName && condition.IsLogicNegation(out var negated) && negated.IsFunctionCall(SpecialNames.function_exists, out var parameters) && parameters.Length != 0)
            {
                return parameters[0].Expression is StringLiteral str && str.Value == qname.Name.Value;
            }

            return false;
        }

        /// <summary>
        /// Gets value if given syntax node corresponds to <c>if (!class_exists('name')) { class name {} }</c>
        /// </summary>
        internal static bool IsClassPolyfillCondition(this IExpression condition, QualifiedName qname)
        {
            // Conditions joined with || are searched recursively on both sides, so a guard like
            // !class_exists('A') || !interface_exists('A') matches either name.
            if (condition.Operation == Operations.Or && condition is BinaryEx binary)
            {
                return
                    IsClassPolyfillCondition(binary.RightExpr, qname) ||
                    IsClassPolyfillCondition(binary.LeftExpr, qname);
            }

            if (condition.IsLogicNegation(out var cond))
            {
                if (cond is DirectFcnCall fcall && fcall.CallSignature.Parameters != null && fcall.CallSignature.Parameters.Length > 0)
                {
                    // The call is matched by its original name as written, not by a resolved name,
                    // so class_exists, interface_exists and trait_exists count only when written
                    // in that form.
                    if (fcall.FullName.OriginalName.Equals(SpecialNames.class_exists) ||
                        fcall.FullName.OriginalName.Equals(SpecialNames.interface_exists) ||
                        fcall.FullName.OriginalName.Equals(SpecialNames.trait_exists))
                    {
                        var firstArg = fcall.CallSignature.Parameters[0].Expression;
                        // A string argument must equal the whole qualified name text exactly,
                        // while the ::class form is compared as a qualified name instead.
                        if (firstArg is StringLiteral strParam && strParam.Value == qname.ToString())
                        {
                            return true;
                        }
                        else if (firstArg.IsClassConstUse(out var tname) && tname is INamedTypeRef ntname && ntname.ClassName == qname)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Gets value indicating the <see cref="ILangElement"/> has flagged invalid letter casing and need to be reported to the user.
        /// </summary>
        public static bool HasInvalidLetterCasingFlag(Renvilia.PHP.Syntax.Ast.ILangElement element) => InvalidLetterCasingFlag.HasInvalidLetterCasingFlag(element);

        internal sealed class InvalidLetterCasingFlag
        {
            InvalidLetterCasingFlag() { }

            /// <summary>
            /// One shared instance serves as the marker; only whether the property is present
            /// matters, never its value.
            /// </summary>
            static readonly InvalidLetterCasingFlag Instance = new InvalidLetterCasingFlag();

            public static bool HasInvalidLetterCasingFlag(Renvilia.PHP.Syntax.Ast.ILangElement element) => element.Properties.GetProperty<InvalidLetterCasingFlag>() != null;

            public static void SetInvalidLetterCasingFlag(Renvilia.PHP.Syntax.Ast.ILangElement element) => element.Properties.SetProperty<InvalidLetterCasingFlag>(Instance);
        }
    }
}

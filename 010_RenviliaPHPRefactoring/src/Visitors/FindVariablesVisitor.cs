/*
 * Finds every reference to one variable, parameter or global variable described by an INodeInfo.
 * FindReferences picks what to walk: all files for a global, the node's own file when there is no
 * scope, or only the scope element otherwise. For a function parameter it then adds named
 * arguments found at call sites. The visit overrides record matches from direct uses,
 * string-literal indirect uses, static declarations, formal parameters, closure use lists,
 * $GLOBALS['name'] items and PHPDoc tags. The class also acts as an ITypeNameFactory so
 * TypeNameParser can report "$name" identifiers in conditional return types. All other factory
 * callbacks return 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.Visitors
{
    internal sealed class FindVariablesVisitor : FindReferenceVisitor, ITypeNameFactory<int, Span>
    {
        /// <summary>A safe reference; the span covers the '$' when it is longer than the variable name.</summary>
        NodeReference AddReference(Span span, ILangElement element, bool definition = false)
            => AddReference(span, element, TypeNameMatch.Safe, definition, hasDollarPrefix: span.Length > _node.ElementName.Length);

        /// <summary>
        /// The search target; every match test compares against its ElementName and NodeKind.
        /// </summary>
        private readonly INodeInfo _node;

        public FindVariablesVisitor(INodeInfo node, ITypeProvider types)
            : base(types, null)
        {
            Contract.ThrowIfNull(node);
            // A parameter must come with its declaring scope; with a null scope FindReferences
            // would walk the whole file instead.
            if (node.Scope == null && node.NodeKind == NodeKind.Parameter)
                throw new ArgumentException();

            _node = node;
        }

        public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
        {
            var visitor = new FindVariablesVisitor(node, types);
            if (node.NodeKind == NodeKind.GlobalVariable)
            {
                // global variable references should be in all files
                foreach (var file in files)
                {
                    // The same visitor walks every file, so the references accumulate into one
                    // result list.
                    visitor.VisitFileInfo(file);
                }
            }
            else if (node.Scope == null)
            {
                // A non-global element without a scope is searched across its whole file.
                visitor.VisitFileInfo(node.File);
            }
            else
            {
                // Only the scope element is walked, so File is assigned just for that walk and
                // reset to null afterwards.
                visitor.File = node.File;
                visitor.VisitElement(node.Scope);
                visitor.File = null;

                if (node.Scope is IFunctionDeclaration funcDecl && node.NodeKind == NodeKind.Parameter)
                {
                    // A negative index means the name is not among the declared formal parameters,
                    // so no call sites are scanned.
                    if (AstUtils.FindIndexOfParameter(funcDecl.Signature.FormalParams, new Renvilia.PHP.Syntax.VariableName(node.ElementName)) >= 0)
                    {
                        // Find named arguments of the local funcion and add it to our references
                        var visitFuncCalls = new FindNamedArgumentVisitor(funcDecl, new Renvilia.PHP.Syntax.VariableName(node.ElementName), types);
                        files.ForEach(visitFuncCalls.VisitFileInfo);
                        // The named-argument matches from all files are merged into this visitor's
                        // own result.
                        visitor.AddReference(visitFuncCalls.References);
                    }
                }
            }

            return visitor.AsList();
        }

        /// <summary>
        /// Visit a direct access to the variable.
        /// Handles the common case with $x. Reference to the $x could be with #x.
        /// </summary>
        public override void VisitDirectVarUse(DirectVarUse x)
        {
            // Only uses that are not a member of another expression count, so member accesses that
            // share the name are skipped.
            if (x.IsMemberOf == null && IsMatch(x.VarName))
            {
                this.AddReference(x.NameSpan, x);
            }

            base.VisitDirectVarUse(x);
        }

        public override void VisitIndirectVarUse(IndirectVarUse x)
        {
            if (x.VarNameEx is StringLiteral stringvalue)
            {
                // ${'x'} is treated as $x over the whole expression span. Returning here skips the
                // base walk of the literal.
                VisitDirectVarUse(DirectVarUse.Create(x.Span, new Renvilia.PHP.Syntax.VariableName(stringvalue.Value)));
                return;
            }

            base.VisitIndirectVarUse(x);
        }

        public override void VisitStaticVarDecl(StaticVarDecl x)
        {
            // static $x declarations are recorded as definitions.
            if (IsMatch(x.Variable))
                this.AddReference(x.NameSpan, x, definition: true);

            base.VisitStaticVarDecl(x);
        }

        public override void VisitFormalParam(FormalParam x)
        {
            // Formal parameters only count when the search is for a parameter; a local or global
            // search ignores parameters with the same name.
            if (_node.NodeKind == NodeKind.Parameter)
            {
                if (IsMatch(x.Name.Name))
                {
                    AddReference(x.Name.Span, x, definition: true);
                }
            }

            base.VisitFormalParam(x);
        }

        public override void VisitItemUse(ItemUse x)
        {
            // replace global variables with global item reference
            if (_node.NodeKind == NodeKind.GlobalVariable &&
                x.IsMemberOf == null && x.Index is StringLiteral && x.Array is DirectVarUse)
            {
                // For example $GLOBALS['counter'] matches the global "counter". The reference is
                // the literal index span without a dollar prefix.
                if (((DirectVarUse)x.Array).VarName.Value == "GLOBALS")
                {
                    var literal = (StringLiteral)x.Index;
                    var name = literal.Value;
                    if (name == _node.ElementName)
                    {
                        AddReference(x.Index.Span, x.Index, ContextVisitor.TypeNameMatch.Safe, false, false);
                    }
                }
            }

            base.VisitItemUse(x);
        }

        public override void VisitPHPDocBlock(IDocBlock x)
        {
            // A missing doc block adds nothing. This override does not call the base visitor.
            if (x == null) return;

            foreach (var tag in x)
            {
                // The tag's expression is parented to the doc block and walked like code, so
                // variables inside it can match.
                if (tag is TraceTag traceTag && traceTag.Expression != null)
                {
                    traceTag.Expression.ContainingElement = x;
                    VisitElement(traceTag.Expression);
                }

                if (tag is VarTag varTag && IsMatch(varTag.Variable))
                {
                    AddReference(varTag.VariableNameSpan, x);
                }

                // @global tags only matter when the search is for a global variable.
                if (_node.NodeKind == NodeKind.GlobalVariable)
                {
                    if (tag is GlobalTag globalTag && IsMatch(globalTag.Variable))
                    {
                        AddReference(globalTag.VariableNameSpan, x);
                    }
                }
            }
        }

        private void VisitPhpDoc(IDocBlock phpdoc)
        {
            if (phpdoc == null) return;

            if (_node.NodeKind == NodeKind.Parameter)
            {
                // $variable, #variable
                foreach (var tag in phpdoc.OfType<TypeVarDescTag>())
                {
                    if (tag is ParamTag paramTag && paramTag.Variable.Value == _node.ElementName)
                    {
                        AddReference(paramTag.VariableNameSpan, phpdoc);
                    }
                    else if (tag is ReturnTag returnTag &&
                        !string.IsNullOrEmpty(returnTag.TypeName))
                    {
                        // The parse result is discarded. Only the EvaluateCondition callbacks made
                        // during parsing add references, for example "$x" in a conditional return
                        // type.
                        TypeNameParser.Parse(returnTag.TypeName.AsSpan(), this, returnTag.TypeNameSpan, out _);
                    }
                    else if (tag is AssertTag assertTag && assertTag.Variable.Value == _node.ElementName)
                    {
                        AddReference(tag.VariableNameSpan, phpdoc);
                    }
                }
            }
            else if (_node.NodeKind == NodeKind.GlobalVariable)
            {
                foreach (var global in phpdoc.OfType<GlobalTag>())
                {
                    if (global.Variable.Name == _node.ElementName)
                    {
                        AddReference(global.VariableNameSpan, phpdoc);
                    }
                }
            }
        }

        public override void VisitFunctionDecl(FunctionDecl x)
        {
            // For a parameter, only the doc of its own declaring function is checked. For a
            // global, every function's doc is checked. The body is walked in both cases.
            if (_node.NodeKind == NodeKind.Parameter && x == _node.Scope)
            {
                VisitPhpDoc(x.PHPDoc);
            }
            else if (_node.NodeKind == NodeKind.GlobalVariable)
            {
                VisitPhpDoc(x.PHPDoc);
            }
            base.VisitFunctionDecl(x);
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            // searching for the #variable reference
            if (_node.NodeKind == NodeKind.Parameter && x == _node.Scope)
            {
                // Same rule as for functions: the declaring method only for parameters, every
                // method for globals.
                VisitPhpDoc(x.PHPDoc);
            }
            else if (_node.NodeKind == NodeKind.GlobalVariable)
            {
                VisitPhpDoc(x.PHPDoc);
            }
            base.VisitMethodDecl(x);
        }

        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            // handle the case when use parameter gets referenced by variable
            // so we do not need to go deeper in the tree and exit from the closure body
            // therefore we are getting better performance
            bool matched = false;
            var useParams = x.UseParams;
            if (useParams != null)
            {
                // Each captured name in use (...) that matches is recorded as a definition; null
                // entries are skipped.
                for (int i = 0; i < useParams.Count; ++i)
                {
                    var param = useParams[i];
                    if (param != null)
                    {
                        if (IsMatch(param.Name.Name))
                        {
                            matched = true;
                            this.AddReference(param.Name.Span, param, definition: true);
                        }
                    }
                }
            }

            // The body is still walked when the closure is the scope itself, captured the name, is
            // static, or the search is not for a parameter.
            if (x != _node.Scope && !matched && _node.NodeKind == NodeKind.Parameter &&
                    !x.Modifiers.IsStatic())
            {
                return;
            }

            base.VisitLambdaFunctionExpr(x);
        }

        bool IsMatch(Renvilia.PHP.Syntax.VariableName name)
        {
            // The name qualifies when its global-ness agrees with the search kind, or when the
            // current locals scope is an arrow function. The spelling must then match exactly with
            // an ordinal comparison.
            bool isRightScope = ((_node.NodeKind == NodeKind.GlobalVariable) == IsGlobalVariable(name)) || (LocalsScope is ArrowFunctionExpr);
            return isRightScope && string.Equals(name.Value, _node.ElementName, StringComparison.Ordinal);
        }

        private void VisitIdentifier(ReadOnlySpan<char> identifier, Span identifier_span)
        {
            // Search for variable that could be references in doc type
            if (identifier[0] == '$' &&
                       identifier.Slice(1).Equals(_node.ElementName.AsSpan(), StringComparison.InvariantCulture))
            {
                AddReference(identifier_span, _node.Scope);
            }
        }

        /// <summary>
        /// Type-building callbacks return a dummy 0 because the parse result is never used.
        /// </summary>
        int ITypeNameFactory<int, Span>.Type(Span arg, Span span, ReadOnlySpan<char> identifier, int[] arguments)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Callable(Span arg, Span span, ReadOnlySpan<char> identifier, NameElementPair<int>[] arguments, int returns)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Array(Span arg, Span span, int element)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.StructuredArray(Span arg, Span span, NameElementPair<int>[] items)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Object(Span arg, Span span, NameElementPair<int>[] items)
        {
            return 0;
        }

        bool? ITypeNameFactory<int, Span>.EvaluateCondition(Span offset, ConditionOperation<int> operation)
        {
            // offset.Start is added to the identifier's relative start to get an absolute
            // position. For example, an offset starting at 120 and an identifier at 1 give a span
            // starting at 121 with the identifier's length.
            VisitIdentifier(
                identifier: operation.identifier,
                identifier_span: new Span(offset.Start + operation.identifierSpan.Start,
                operation.identifier.Length));
            // Returns null instead of a true or false verdict on the condition.
            return null;
        }

        int ITypeNameFactory<int, Span>.ConditionalReturn(Span offset, Span span, ConditionOperation<int> operation, bool? conditionResult, int @true, int @false)
        {
            // The condition's identifier is handled in EvaluateCondition, so nothing is built
            // here.
            return 0;
        }

        int ITypeNameFactory<int, Span>.Nullable(Span arg, Span span, int element)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Negation(Span arg, Span span, int element)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Union(Span arg, int left, int right)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Intersection(Span arg, int left, int right)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Enclosed(Span arg, Span span, int element, bool isInParentheses)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.Literal(Span arg, Span span, ReadOnlySpan<char> value)
        {
            return 0;
        }

        int ITypeNameFactory<int, Span>.TemplateType(Span arg, Span span, int type, int ancestor, ReadOnlySpan<char> templateTypeName, Span templateTypeNameSpan)
        {
            return 0;
        }
    }
}

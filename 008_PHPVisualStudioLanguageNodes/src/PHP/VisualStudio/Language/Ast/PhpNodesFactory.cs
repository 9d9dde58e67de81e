/*
 * Builds the PHP syntax tree for one source unit by overriding the base factory callbacks. While
 * it creates nodes, it also gathers declarations, attaches doc blocks and reports diagnostics.
 * CreateDocBlock collects doc blocks that Foreach and Assignment look up later. Call records
 * func_get_args() calls, and Function, Lambda and ArrowFunc consume them through
 * AdjustFormalParams; since a routine's body is an argument to its callback, the calls inside it
 * are recorded before the routine itself is built. Type callbacks run member checks through a
 * pooled set shared by the Analyze methods, and GlobalCode, which receives the finished
 * statements, checks the collected lists for redeclarations. Dispose returns the pooled lists and
 * the string table.
 */
using Renvilia.PHP.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;
using System;
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Collections;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Acts as the doc block container through PhpDocBlocks and as the string table through the
    /// explicit GetOrAdd. Dispose releases the pooled resources it holds.
    /// </summary>
    public class PhpNodesFactory : BasicCheckingNodesFactory, IDocBlocksContainer, IStringTable, IDisposable
    {
        /// <summary>
        /// Parsed language features.
        /// </summary>
        readonly LanguageFeatures _features;

        #region get AST Elements

        /// <summary>
        /// Exposes this instance through the interface so that literal handling calls the explicit
        /// GetOrAdd implementation below.
        /// </summary>
        IStringTable StringTable => this;

        /// <summary>
        /// Lazily initialized string table.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        StringTable? _lazy_string_table;

        /// <summary>
        /// Returns a shared string for the text, trying the interned set first. The per-factory
        /// table is rented only when the first miss happens, and it is kept until Dispose frees it.
        /// </summary>
        string IStringTable.GetOrAdd(ReadOnlySpan<char> text)
        {
            var result = StringInterns.TryIntern(text);
            // use thread static StringTable otherwise
            if (result == null)
            {
                // Falls back from the rented table to the shared table. If both yield null, it
                // allocates a fresh string, so the result is never null.
                result = (_lazy_string_table ??= Renvilia.PHP.Utilities.StringTable.GetInstance()).Add(text)
                    ?? Renvilia.PHP.Utilities.StringTable.AddShared(text)
                    ?? text.ToString();
            }

            return result;
        }

        /// <summary>
        /// Every named function declaration created by Function, in creation order. GlobalCode
        /// scans it for redeclarations.
        /// </summary>
        public ValueList<FunctionDecl> AllFunctions => _functions;
        ValueList<FunctionDecl> _functions;

        /// <summary>
        /// Named and anonymous type declarations created by Type and AnonymousTypeReference.
        /// GlobalCode checks them for duplicates and alias conflicts.
        /// </summary>
        public ValueList<TypeDecl> AllTypes => _types;
        ValueList<TypeDecl> _types;

        /// <summary>
        /// Constants from define() calls seen by Call and from global const lists seen by DeclList;
        /// reserved names are excluded.
        /// </summary>
        public ValueList<ConstantDeclarationInfo> Constants => _consts;
        ValueList<ConstantDeclarationInfo> _consts;

        /// <summary>
        /// Closures and arrow functions, both stored as LambdaFunctionExpr.
        /// </summary>
        public ValueList<LambdaFunctionExpr> LambdaExpressions => _lambdaexprs;
        ValueList<LambdaFunctionExpr> _lambdaexprs;

        /// <summary>
        /// Flags are OR-ed into the source unit's mask, so they accumulate and are never cleared
        /// here. If the unit is not an IPhpSourceUnit, the flag is dropped.
        /// </summary>
        void AddFlag(FoundSpecialElements flags)
        {
            if (SourceUnit is IPhpSourceUnit unit)
            {
                unit.SpecialElementsMask |= flags;
            }
        }

        List<IDocBlock>? _docblocks;
        /// <summary>
        /// Returns an array snapshot rather than the pooled list itself. Later additions, or the
        /// list going back to the pool in Dispose, do not affect what a caller already holds.
        /// </summary>
        public IReadOnlyList<IDocBlock> PhpDocBlocks => _docblocks != null ? _docblocks.ToArray() : EmptyArray<IDocBlock>.Instance;

        /// <summary>
        /// Calls recognized by AstHelpers.IsFuncArgsCall that are not yet claimed by an enclosing
        /// routine. It is allocated from the pool on the first such call.
        /// </summary>
        List<ILangElement>? _fn_getarg_list;

        /// <summary>
        /// The list is taken by ref so that Add acts on the field's own storage. The value is
        /// returned so callers can record and use a node in one expression.
        /// </summary>
        T AddAndReturn<T>(ref ValueList<T> list, T value)
        {
            list.Add(value);
            return value;
        }

        /// <summary>
        /// Quick analysis specific flag - remembers source text of literals.
        /// </summary>
        public bool RememberLiteralSourceText { get; set; } = true;

        /// <summary>
        /// Quick analysis specific flag - remember whether php parts in strings were specified.
        /// </summary>
        public bool RememberEncapsedExpressions { get; set; } = true;

        /// <summary>
        /// Quick analysis specific flag - remember function bodies which have return tag in doc block.
        /// </summary>
        public bool RememberFunctionBodiesWithReturnTag { get; set; } = true;

        /// <summary>
        /// Quick analysis specific flag - remember array creations whose values are not used.
        /// </summary>
        public bool RememberUselessArrayEx { get; set; } = true;

        /// <summary>
        /// The features decide which language-level checks run, for example the PHP 8.2 deprecation
        /// and the PHP 4 constructor rule.
        /// </summary>
        public PhpNodesFactory(SourceUnit sourceUnit, ErrorSink errorsink, LanguageFeatures features)
            : base(sourceUnit, errorsink)
        {
            _features = features;
        }

        /// <summary>
        /// Free pooled values.
        /// </summary>
        public void Dispose()
        {
            // Either list field may still be null if no doc block or func_get_args() call was ever
            // seen.
            ObjectPool.ListPool<IDocBlock>.Free(ref _docblocks!);
            ObjectPool.ListPool<ILangElement>.Free(ref _fn_getarg_list!);

            // Clearing the field after Free keeps a second Dispose from freeing the same table
            // twice.
            if (_lazy_string_table != null)
            {
                _lazy_string_table.Free();
                _lazy_string_table = null;
            }
        }

        #endregion

        #region DocBlock

        /// <summary>
        /// Blocks are appended in the order the parser reports them. TryGetDocBlockAt scans this
        /// list from the end and stops early, so it relies on that order following source
        /// positions.
        /// </summary>
        public override IDocBlock CreateDocBlock(Span span, string source)
        {
            var docblock = DocBlockFactory.Instance.CreateDocBlock(span, source);

            if (_docblocks == null)
            {
                _docblocks = ObjectPool.ListPool<IDocBlock>.Allocate();
            }

            _docblocks.Add(docblock);

            return docblock;
        }

        /// <summary>
        /// Looks up the doc block at a zero-length span at the given position and, if one is found,
        /// sets it as the element's PHPDoc.
        /// </summary>
        bool TryAssociateDocBlockAt(IAstNode element, int position)
        {
            if (TryGetDocBlockAt(new Span(position, 0), out var docblock))
            {
                element.SetPHPDoc(docblock);
            }

            return false;
        }

        /// <summary>
        /// Scans from the last block backwards and returns the first one whose extent intersects
        /// the range. It stops once a block ends before the range starts. For example, with blocks
        /// [0,10) and [20,30) and a range at 35, the block [20,30) ends at 30, which is before 35,
        /// so the search stops and no block is returned.
        /// </summary>
        bool TryGetDocBlockAt(Span range, out IDocBlock docblock)
        {
            var docblocks = _docblocks;
            if (docblocks != null)
            {
                for (var i = docblocks.Count - 1; i >= 0; i--)
                {
                    var block = docblocks[i];
                    if (block.Extent.IntersectsWith(range))
                    {
                        docblock = block;
                        return true;
                    }
                    else if (block.Extent.End < range.Start)
                    {
                        break;  // found nearest block, so other are futher
                    }
                }
            }

            // The out value must be assigned on every path; callers read it only when the method
            // returns true.
            docblock = null!;
            return false;
        }

        /// <summary>
        /// Removes every recorded call that overlaps the routine span and reports whether any were
        /// found. Iterating backwards keeps RemoveAt from skipping entries. A nested closure is
        /// built before the function that contains it, so the closure claims its own calls first
        /// and the outer function is not marked for them.
        /// </summary>
        bool GetAndCleanFuncGetArgsAt(Span span)
        {
            bool found = false;
            var list = _fn_getarg_list;
            if (list != null)
            {
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    if (span.OverlapsWith(list[i].Span))
                    {
                        list.RemoveAt(i);
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Runs only when the routine contains a claimed call. Trailing null slots are trimmed, and
        /// an unnamed variadic parameter with an invalid span is appended unless the last real
        /// parameter is already variadic. For example, [$a, null] becomes [$a, ...]. If the list is
        /// empty, the result is a single variadic parameter. If the last parameter is already
        /// variadic, formalParams is left untouched, trailing nulls included.
        /// </summary>
        void AdjustFormalParams(Span routineSpan, ref FormalParam[] formalParams)
        {
            if (GetAndCleanFuncGetArgsAt(routineSpan))
            {
                var paramsSpan = formalParams.AsSpan();
                while (!paramsSpan.IsEmpty && paramsSpan[paramsSpan.Length - 1] == null)
                {
                    paramsSpan = paramsSpan.Slice(0, paramsSpan.Length - 1);
                }

                // add var-args
                if (paramsSpan.Length == 0 || !paramsSpan[paramsSpan.Length - 1].IsVariadic)
                {
                    // The synthetic parameter has an empty name and no type hint, so it stands
                    // only for accepting extra arguments.
                    formalParams = ArrayUtils<FormalParam>.Concat(
                        paramsSpan,
                        FormalParam.Create(
                            Span.Invalid,
                            new VariableNameRef(Span.Invalid, string.Empty),
                            (TypeRef)null,
                            FormalParam.Flags.IsVariadic,
                            null));
                }
            }
        }

        #endregion

        #region Expressions

        /// <summary>
        /// The `${` interpolation form is reported as deprecated only when the PHP 8.2 feature set
        /// is enabled. A `$name` replacement is suggested only when the expression is a plain
        /// variable that is not a member access. When RememberEncapsedExpressions is off, the
        /// wrapper node is dropped and the inner expression is returned, except for NewEx, which is
        /// always wrapped.
        /// </summary>
        public override LangElement EncapsedExpression(Span span, LangElement expression, Tokens openDelimiter)
        {
            // deprecated since PHP 8.2
            if (openDelimiter == Tokens.T_DOLLAR_OPEN_CURLY_BRACES && _features.HasFeature(LanguageFeatures.Php82Set))
            {
                ErrorsCollection.Error(Err.CreateDeprecatedConstruct(span, "", "${} string interpolation", "8.2")
                    .WithSuggestion(expression is DirectVarUse varUse && varUse.IsMemberOf == null ? $"${varUse.VarName.Value}" : null));
            }

            //
            return RememberEncapsedExpressions || expression is NewEx
              ? base.EncapsedExpression(span, expression, openDelimiter)
              : expression;
        }

        /// <summary>
        /// Same switch as EncapsedExpression, but with no exception for NewEx and no deprecation
        /// check.
        /// </summary>
        public override LangElement StringEncapsedExpression(Span span, LangElement expression, Tokens openDelimiter)
        {
            if (!RememberEncapsedExpressions)
            {
                return expression;
            }
            else
            {
                return base.StringEncapsedExpression(span, expression, openDelimiter);
            }
        }

        /// <summary>
        /// The parameters are adjusted before the base call so the declaration is built with the
        /// synthetic variadic parameter. AnalyzeSignature then reports any constructor-promoted
        /// parameter, since a plain function is never a constructor.
        /// </summary>
        public override LangElement Function(Span span, bool conditional, bool aliasReturn, PhpMemberAttributes attributes, TypeRef returnType, Name name, Span nameSpan, FormalTypeParam[] typeParamsOpt, FormalParam[] formalParams, Span formalParamsSpan, LangElement body)
        {
            // detect var-args by checking `func_get_args()` call
            AdjustFormalParams(span, ref formalParams);

            var result = AddAndReturn(ref _functions, (FunctionDecl)base.Function(span, conditional, aliasReturn, attributes, returnType, name, nameSpan, typeParamsOpt, formalParams, formalParamsSpan, body));
            AnalyzeSignature(result, result.Signature);

            return result;
        }

        /// <summary>
        /// Member checks run as soon as the type is built. Whole-file checks such as redeclaration
        /// wait for GlobalCode.
        /// </summary>
        public override LangElement Type(Span span, Span headingSpan, bool conditional, PhpMemberAttributes attributes, Name name, Span nameSpan, IEnumerable<FormalTypeParam>? typeParamsOpt, INamedTypeRef? baseClassOpt, INamedTypeRef[]? implements, IEnumerable<LangElement> members, Span bodySpan)
        {
            var td = AddAndReturn(ref _types, (NamedTypeDecl)base.Type(span, headingSpan, conditional, attributes, name, nameSpan, typeParamsOpt, baseClassOpt, implements, members, bodySpan));
            AnalyzeTypeErrors(td);

            return td;
        }

        /// <summary>
        /// The anonymous class's declaration joins _types and gets the same member checks as a
        /// named type. The reference, not the declaration, is returned to the parser.
        /// </summary>
        public override TypeRef AnonymousTypeReference(Span span, Span headingSpan, bool conditional, PhpMemberAttributes attributes, IEnumerable<FormalTypeParam>? typeParamsOpt, INamedTypeRef? baseClassOpt, IEnumerable<INamedTypeRef> implements, IEnumerable<LangElement> members, Span bodySpan)
        {
            var anonymousType = (AnonymousTypeRef)base.AnonymousTypeReference(span, headingSpan, conditional, attributes, typeParamsOpt, baseClassOpt, implements, members, bodySpan);
            AddAndReturn(ref _types, anonymousType.TypeDeclaration);
            this.AnalyzeTypeErrors(anonymousType.TypeDeclaration);
            return anonymousType;
        }

        /// <summary>
        /// Handled like Function: the var-args adjustment, recording in _lambdaexprs and the
        /// promoted-parameter check.
        /// </summary>
        public override LangElement Lambda(Span span, Span headingSpan, bool aliasReturn, TypeRef? returnType, FormalParam[] formalParams, Span formalParamsSpan, FormalParam[]? lexicalVars, LangElement body)
        {
            // detect var-args by checking `func_get_args()` call
            AdjustFormalParams(span, ref formalParams);

            var result = AddAndReturn(ref _lambdaexprs, (LambdaFunctionExpr)base.Lambda(span, headingSpan, aliasReturn, returnType, formalParams, formalParamsSpan, lexicalVars, body));
            AnalyzeSignature(result, result.Signature);

            return result;
        }

        /// <summary>
        /// Arrow functions share _lambdaexprs with closures and get the same var-args and signature
        /// handling.
        /// </summary>
        public override LangElement ArrowFunc(Span span, Span headingSpan, bool aliasReturn, TypeRef? returnType, FormalParam[] formalParams, Span formalParamsSpan, LangElement expression)
        {
            // detect var-args by checking `func_get_args()` call
            AdjustFormalParams(span, ref formalParams);

            var result = AddAndReturn(ref _lambdaexprs, (LambdaFunctionExpr)base.ArrowFunc(span, headingSpan, aliasReturn, returnType, formalParams, formalParamsSpan, expression));
            AnalyzeSignature(result, result.Signature);

            return result;
        }

        /// <summary>
        /// The key and value variables each take a doc block positioned at their own start, so an
        /// inline type annotation placed there attaches to that variable.
        /// </summary>
        public override LangElement Foreach(Span span, LangElement enumeree, ForeachVar? keyOpt, ForeachVar value, LangElement body)
        {
            if (keyOpt != null) TryAssociateDocBlockAt(keyOpt, keyOpt.Span.Start);
            if (value != null) TryAssociateDocBlockAt(value, value.Span.Start);
            return base.Foreach(span, enumeree, keyOpt, value, body);
        }

        public override LangElement Assignment(Span span, LangElement target, LangElement value, Operations assignOp)
        {
            // The lookup uses the target's end position, not its start as in Foreach.
            TryAssociateDocBlockAt(target, target.Span.End);    // enable to reference variables which are not yet assigned (eg. global variables) 
            return base.Assignment(span, target, value, assignOp);
        }
        
        /// <summary>
        /// With the PHP 5.5 feature set, any casing of `class` turns into a pseudo class constant.
        /// For example, `Foo::CLASS` still becomes one but is flagged for invalid letter casing,
        /// while `Foo::class` is not flagged. The feature test passes if any flag of the set is
        /// enabled.
        /// </summary>
        public override LangElement ClassConstUse(Span span, TypeRef tref, Name name, Span nameSpan)
        {
            if ((_features & LanguageFeatures.Php55Set) != 0 && name.Value.Equals("class", StringComparison.OrdinalIgnoreCase))
            {
                var result = new PseudoClassConstUse(span, tref, PseudoClassConstUse.Types.Class, nameSpan);

                if (!name.Value.Equals("class", StringComparison.Ordinal))
                {
                    AstHelpers.InvalidLetterCasingFlag.SetInvalidLetterCasingFlag(result);
                }

                //
                return result;
            }

            //
            return base.ClassConstUse(span, tref, name, nameSpan);
        }

        /// <summary>
        /// Compares the exact source text against the canonical token text using an ordinal
        /// comparison. For example, `__line__` is flagged while `__LINE__` is not. The check is
        /// skipped when no snapshot is available or the span is invalid or runs past the text.
        /// </summary>
        public override LangElement PseudoConstUse(Span span, PseudoConstUse.Types type)
        {
            var result = base.PseudoConstUse(span, type);

            if (SourceUnit is IPhpSourceUnit phpSourceUnit
                && phpSourceUnit.TryGetSnapshot(out var text)
                && text.Length >= span.End && span.IsValid)
            {
                var name = SyntaxFacts.GetTokenText(SyntaxFacts.GetPseudoConstUseToken(type));
                var actual = text.AsSpan(span);
                if (!actual.Equals(name.AsSpan(), StringComparison.Ordinal))
                {
                    AstHelpers.InvalidLetterCasingFlag.SetInvalidLetterCasingFlag(result);
                }
            }

            //
            return result;
        }

        /// <summary>
        /// The branches are exclusive. A define() call is recorded as a constant. An unqualified
        /// func_get_args() call is kept for AdjustFormalParams. A method call is checked against
        /// the Laravel method names.
        /// </summary>
        public override LangElement Call(Span span, TranslatedQualifiedName name, CallSignature signature, LangElement? memberOfOpt)
        {
            var result = base.Call(span, name, signature, memberOfOpt);

            if (AstHelpers.IsDefineCall(result, out var nameArg, out var valueArg) == true)
            {
                AddAndReturn(ref _consts, ConstantDeclarationInfo.Create(result));
            }
            else if (memberOfOpt == null && AstHelpers.IsFuncArgsCall(name))
            {
                _fn_getarg_list ??= ObjectPool.ListPool<ILangElement>.Allocate();
                _fn_getarg_list.Add(result);
            }
            else if (memberOfOpt != null)
            {
                // check supported frameworks
                if (!Renvilia.PHP.ControlFlow.NameUtils.IsEmpty(name.OriginalName.Name))
                {
                    // The first letter is a cheap filter before the full name comparisons. The
                    // emptiness check above guarantees index 0 exists.
                    switch (name.OriginalName.Name.Value[0])
                    {
                        case 'l':
                            if (name.OriginalName.Name.Equals("loadViewsFrom") ||
                                name.OriginalName.Name.Equals("loadTranslationsFrom"))   // ServiceProvider::loadViewsFrom'pathToViews', 'namespace'
                            {
                                AddFlag(FoundSpecialElements.Laravel_loadFrom_MtdCall);
                            }
                            break;
                    }
                }
            }
            //
            return result;
        }
        /// <summary>
        /// Every static method call sets DirectStMtdCall. A named class reference may also set the
        /// Blade flag or the view flag, checked in that order, so only one of the two is set.
        /// </summary>
        public override LangElement Call(Span span, Name name, Span nameSpan, CallSignature signature, TypeRef typeRef)
        {
            var result = base.Call(span, name, nameSpan, signature, typeRef);

            AddFlag(FoundSpecialElements.DirectStMtdCall);

            // check frameworks
            if (typeRef is INamedTypeRef typeName)
            {
                if (typeName.ClassName.Name.Equals("Blade"))
                {
                    AddFlag(FoundSpecialElements.Blade_StMtdCall);
                }
                else if (typeName.ClassName.IsViewClass())
                {
                    AddFlag(FoundSpecialElements.View_StMtdCall);
                }
            }

            return result;
        }

        #endregion

        #region Statements

        /// <summary>
        /// Rejects callable, void and never. Nullable types are unwrapped recursively, so
        /// `?callable` is rejected too. Any other type reference, such as a class name, is
        /// accepted.
        /// </summary>
        static bool IsSupportedPropertyType(TypeRef type)
        {
            if (type is PrimitiveTypeRef primitive)
            {
                return primitive.PrimitiveTypeName is not PrimitiveTypeRef.PrimitiveType.callable
                    and not PrimitiveTypeRef.PrimitiveType.@void
                    and not PrimitiveTypeRef.PrimitiveType.never;
            }

            if (type is NullableTypeRef nullable)
            {
                return IsSupportedPropertyType(nullable.TargetType);
            }

            return true;
        }
  
        /// <summary>
        /// Reports an unsupported property type but still builds the list. A global constant whose
        /// name is reserved is reported as redeclared and is not added to _consts.
        /// </summary>
        public override LangElement DeclList(Span span, PhpMemberAttributes attributes, IReadOnlyList<LangElement> decls, TypeRef type)
        {
            // invalid type?
            if (type != null && !IsSupportedPropertyType(type))
            {
                ErrorsCollection.Error(Err.UnsupportedPropertyType.At(type.Span));
            }

            // check decls for errors
            for (int i = 0; i < decls.Count; i++)
            {
                if (decls[i] is GlobalConstantDecl constdecl)
                {
                    if (AstExtension.ReservedConstName.Contains(constdecl.Name.Value))
                    {
                        ErrorsCollection.Error(constdecl.NameSpan, FatalErrors.ConstantRedeclared, constdecl.Name.Value);
                    }
                    else
                    {
                        // remember global declaration
                        AddAndReturn(ref _consts, ConstantDeclarationInfo.Create(constdecl));
                    }
                }
            }

            //
            return base.DeclList(span, attributes, decls, type);
        }

        /// <summary>
        /// Once StrictTypes is true, it is not recomputed, so a later declare block cannot reset
        /// it. It becomes true only for a strict_types entry with a non-zero integer literal; for
        /// example, strict_types=1 sets it, while strict_types=0 leaves it false.
        /// </summary>
        public override LangElement Declare(Span span, IEnumerable<LangElement> decls, LangElement statement)
        {
            if (SourceUnit is IPhpSourceUnit unit && !unit.StrictTypes)
            {
                unit.StrictTypes = decls.Any(d => d is ConstantDecl c && c.Name.Value == "strict_types" && c.Initializer is LongIntLiteral literal && literal.Value != 0);
            }

            return base.Declare(span, decls, statement);
        }

        public override LangElement GlobalCode(Span span, Statement[] statements, NamingContext context)
        {
            // By this point every function and type callback for the file has run, so the lists
            // are complete.
            var lang = (GlobalCode) base.GlobalCode(span, statements, context);

            // Conditional declarations are excluded from the function duplicate check. Each
            // declaration that SelectDuplicities yields is reported at its heading.
            foreach (var dup in _functions.SelectDuplicities<FunctionDecl, QualifiedName>(f => f.GetQualifiedName(), f => !f.IsConditional))
            {
                ErrorsCollection.Error(dup.HeadingSpan, FatalErrors.FunctionRedeclared, dup.GetQualifiedName().ToString());
            }
            // Only non-conditional NamedTypeDecl entries take part in the type duplicate check.
            foreach (var dup in _types.SelectDuplicities<TypeDecl, QualifiedName>(t => t.QualifiedName, t => t is NamedTypeDecl && !t.IsConditional))
            {
                ErrorsCollection.Error(dup.HeadingSpan, FatalErrors.TypeRedeclared, dup.QualifiedName.ToString());
            }

            // Reports a type whose short name is also imported as a type alias in its naming
            // context; for example, `use A\Foo;` followed by `class Foo {}`.
            foreach (var type in _types)
            {
                var namedtype = Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(type);
                if (namedtype.Aliases != null && namedtype.Aliases.TryGetValue(new Alias(type.Name.Name, AliasKind.Type), out var a))
                {
                    ErrorsCollection.Error(type.Name.Span, FatalErrors.TypeRedeclared, type.Name.ToString());
                }
            }


            return lang;
        }

        #endregion

        #region Literals

        /// <summary>
        /// Returns empty when the flag is off or there is no text, and also for a single decimal
        /// digit. Two-character empty string literals map to constants without a table lookup.
        /// Anything else is shared through the string table. For example, `7` gives an empty
        /// result, `''` gives the constant, and `0x1F` is interned.
        /// </summary>
        ReadOnlySpan<char> LiteralSourceText(ReadOnlySpan<char> originalValue)
        {
            if (RememberLiteralSourceText && !originalValue.IsEmpty)
            {
                if (originalValue.Length == 1 && originalValue[0] >= '0' && originalValue[0] <= '9')
                {
                    return ReadOnlySpan<char>.Empty;
                }
                else if (originalValue.Length == 2)
                {
                    if (originalValue[0] == '\'' && originalValue[1] == '\'')
                    {
                        return "''".AsSpan();
                    }
                    else if (originalValue[0] == '"' && originalValue[1] == '"')
                    {
                        return "\"\"".AsSpan();
                    }
                }

                return StringTable.GetOrAdd(originalValue).AsSpan();
            }
            else
            {
                return ReadOnlySpan<char>.Empty;
            }
        }

        /// <summary>
        /// All three overloads pass the source text through LiteralSourceText before delegating to
        /// the base factory.
        /// </summary>
        public override LangElement Literal(Span span, object value, ReadOnlySpan<char> originalValue)
        {
            return base.Literal(span, value, LiteralSourceText(originalValue));
        }

        public override LangElement Literal(Span span, double value, ReadOnlySpan<char> originalValue)
        {
            return base.Literal(span, value, LiteralSourceText(originalValue));
        }

        public override LangElement Literal(Span span, long value, ReadOnlySpan<char> originalValue)
        {
            return base.Literal(span, value, LiteralSourceText(originalValue));
        }

        #endregion

        /// <summary>
        /// Reports a reserved type name, then checks each member against a pooled set shared by
        /// methods, fields, enum cases, constants and promoted constructor parameters. Keys include
        /// the member kind, so a constant and a field with the same name do not clash. A promoted
        /// parameter and a field do clash, because both use the FieldDecl kind.
        /// </summary>
        void AnalyzeTypeErrors(TypeDecl node)
        {
            if (node.Name.Name.IsReservedClassName)
                ErrorsCollection.Error(node.Name.Span, Renvilia.PHP.Errors.Errors.CannotUseReservedName, node.Name.Name.Value);

            //
            var members = node.Members;
            var check = ObjectPool.HashSetPool<MemberKey>.Allocate();

            for (int i = 0; i < members.Count; i++)
            {
                var m = members[i];
                if (m is MethodDecl method)
                {
                    AnalyzeMethod(node, method, check);
                }
                else if (m is FieldDeclList fields)
                {
                    AnalyzeFields(node, fields.Fields, check);

                    // readonly property must have type
                    if (fields.Type == null && fields.Modifiers.IsReadOnly() && fields.Fields.Count != 0)
                    {
                        var firstfield = fields.Fields[0];
                        ErrorsCollection.Error(Err.ReadOnlyPropertyMustHaveType.At(firstfield.NameSpan));
                    }
                }
                else if (m is EnumCaseDecl casedecl)
                {
                    // duplicite case?
                    if (!check.Add(new MemberKey(typeof(EnumCaseDecl), new VariableName(casedecl.Name.Name.Value))))
                    {
                        ErrorsCollection.Error(Err.EnumCaseRedeclared.At(casedecl.Name.Span, node.QualifiedName.Name.Value, casedecl.Name.Name.Value));
                    }
                }
                else if (m is ConstDeclList consts)
                {
                    AnalyzeConstants(node, consts.Constants, check);
                }
            }

            //
            ObjectPool.HashSetPool<MemberKey>.Free(check);
        }

        /// <summary>
        /// Reports duplicates across the whole type, including promoted parameters already added to
        /// the set. Every field declared in an interface is also reported.
        /// </summary>
        void AnalyzeFields(TypeDecl node, IReadOnlyList<FieldDecl> fields, HashSet<MemberKey> check)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];

                // check duplicities
                if (!check.Add(new MemberKey(typeof(FieldDecl), field.Name)))
                {
                    ErrorsCollection.Error(Err.FieldRedeclared.At(field.NameSpan, node.QualifiedName.ToString(), field.Name.Value));
                }
                //
                if (node.MemberAttributes.IsInterface())
                {
                    ErrorsCollection.Error(Err.InterfaceProperty.At(field.NameSpan, node.QualifiedName.ToString(), field.Name.Value));
                }
            }
        }

        /// <summary>
        /// The redeclaration message names the constant as `Type::NAME`.
        /// </summary>
        void AnalyzeConstants(TypeDecl node, IList<ClassConstantDecl> consts, HashSet<MemberKey> check)
        {
            for (int i = 0; i < consts.Count; i++)
            {
                var cnst = consts[i];

                // check duplicities
                if (!check.Add(new MemberKey(typeof(ClassConstantDecl), cnst.Name)))
                {
                    ErrorsCollection.Error(cnst.NameSpan, FatalErrors.ConstantRedeclared, $"{node.QualifiedName}::{cnst.Name.Value}");
                }
            }
        }

        /// <summary>
        /// Runs the promoted-parameter check, tags static-returning methods, reports the PHP 4
        /// style constructor, dispatches `__` names to the magic checks, and checks abstract/body
        /// consistency.
        /// </summary>
        void AnalyzeMethod(TypeDecl node, MethodDecl member, HashSet<MemberKey> check)
        {
            this.AnalyzeSignature(member, member.Signature);

            // mark method as returning static (if it has proper return type)
            if (member.ReturnType == null || member.ReturnType is ReservedTypeRef reserved && reserved.Type == ReservedTypeRef.ReservedType.Self || (member.ReturnType is TranslatedTypeRef returntype && node.ImplementsList.Any(i => i.ClassName == returntype.ClassName)))
            {
                if (member.Body != null && SemanticUtils.ReturnsStatic(member.Body.ElementsInScope<JumpStmt>()))
                {
                    ReturnsStaticTag.Set(member);
                }
            }

            // PHP4 constructor (a method having the same name as the type)
            // type has to have non-qualified name,
            if (member.Name.Name == node.QualifiedName.Name
                // the namespace have to be empty
                && node.QualifiedName.Namespaces.Length == 0

                // language level is PHP 7 or newer, but older than PHP 8
                && (_features & LanguageFeatures.Php80Set) != LanguageFeatures.Php80Set
                && (_features & LanguageFeatures.Php70Set) == LanguageFeatures.Php70Set

                // the type is not an interface or a trait
                && (node.MemberAttributes & (PhpMemberAttributes.Interface | PhpMemberAttributes.Trait)) == 0

                // the class has no __construct defined
                && (node.LookupConstructMethod() == null)

                // the method is not static
                && ((member.Modifiers & PhpMemberAttributes.Static) == 0))
            {
                ErrorsCollection.Error(
                    Err.Php4ConstructorDeprecated.At(member.HeadingSpan, node.QualifiedName.ToString())
                );
            }

            // check magic methods and parameters based on method name
            if (member.Name.Name.Value.StartsWith("__", StringComparison.Ordinal))
            {
                this.AnalyzeMagicMethod(node, member, check);
            }

            // For abstract methods: a class that is neither abstract nor a trait is reported,
            // private (but not protected) abstract methods outside traits are reported, and
            // abstract final methods are reported. A body is reported with a different message for
            // interfaces.
            if ((member.Modifiers & PhpMemberAttributes.Abstract) != 0)
            {
                if ((node.MemberAttributes & (PhpMemberAttributes.Trait | PhpMemberAttributes.Abstract)) == 0)
                {
                    ErrorsCollection.Error(Err.AbstractMethodInNonabstractClassError.At(member.HeadingSpan, member.Name.Name.Value, node.Name.Name.Value));
                }

                if ((member.Modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected)) == PhpMemberAttributes.Private && !node.MemberAttributes.IsTrait())
                {
                    ErrorsCollection.Error(member.ModifiersSpan(), Renvilia.PHP.Errors.Errors.AbstractPrivateMethodDeclared);
                }
                if ((member.Modifiers & PhpMemberAttributes.Final) != 0)
                {
                    ErrorsCollection.Error(member.ModifiersSpan(), Renvilia.PHP.Errors.Errors.AbstractFinalMethodDeclared);
                }

                //
                if (member.Body != null)
                {
                    ErrorsCollection.Error(
                        member.HeadingSpan,
                        !node.MemberAttributes.IsInterface()
                            ? Renvilia.PHP.Errors.Errors.AbstractMethodWithBody
                            : Renvilia.PHP.Errors.Errors.InterfaceMethodWithBody,
                        node.Name.Name.Value,
                        member.Name.Name.Value);
                }
            }
            else // concrete method:
            {
                // Interface methods without a body are allowed here; only concrete methods in
                // other types must have a body.
                if (!node.MemberAttributes.IsInterface() && member.Body == null)
                {
                    ErrorsCollection.Error(member.HeadingSpan, Renvilia.PHP.Errors.Errors.NonAbstractMethodWithoutBody, node.Name.Name.Value, member.Name.Name.Value);
                }
            }
        }

        #region Magic Methods analysis

        /// <summary>
        /// Checks the magic method is public and not static.
        /// </summary>
        void CheckPublicNonStatic(MethodDecl method)
        {
            // Any static modifier, or private or protected visibility, triggers the warning, which
            // suggests `public function`.
            if ((method.Modifiers & PhpMemberAttributes.Static) != 0 ||
                (method.Modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected)) != 0)
            {
                ErrorsCollection.Error(CommonError
                    .Create(method.ModifiersSpan(), Renvilia.PHP.Errors.Warnings.MagicMethodMustBePublicNonStatic, method.Name.Name.Value)
                    .WithSuggestion("public function"));
            }
        }

        /// <summary>
        /// Checks the magic method takes exactly the expected number of arguments.
        /// </summary>
        void CheckMethodTakesExactlyArgs(TypeDecl type, MethodDecl method, int expectedArgs)
        {
            // Counts real parameters with SemanticUtils.GetRealParamsCount. An expected count of 0
            // uses its own message; otherwise a null list or any other count is reported. For
            // example, `__get($a, $b)` counts 2 against the expected 1 and is reported.
            var formalparams = method.Signature.FormalParams;
            var realparams = SemanticUtils.GetRealParamsCount(formalparams);

            if (expectedArgs == 0)
            {
                // This method cannot accept any arguments
                if (realparams != 0)
                {
                    ErrorsCollection.Error(method.ParametersSpan, Renvilia.PHP.Errors.Errors.MethodCannotTakeArguments, type.QualifiedName.ToString(), method.Name.Name.Value);
                }
            }
            else if (formalparams == null || realparams < expectedArgs || realparams > expectedArgs)
            {
                // This [__unserialize] method must take exactly 1 argument
                ErrorsCollection.Error(Err.MustTakeExactlyArgs.At(method.ParametersSpan, type.QualifiedName.ToString(), method.Name.Name.Value, expectedArgs.ToString()));
            }
        }

        /// <summary>
        /// Dispatches on the method name; unrecognized `__` names get no checks. __callStatic must
        /// be public and static, while __clone is only required to be non-static, and __sleep and
        /// __wakeup get only the argument count check.
        /// </summary>
        void AnalyzeMagicMethod(TypeDecl node, MethodDecl method, HashSet<MemberKey> check)
        {
            var magic = method.Name.Name;

            if (magic.IsConstructName)
            {
                if ((method.Modifiers & PhpMemberAttributes.Static) != 0)
                {
                    ErrorsCollection.Error(method.HeadingSpan, Renvilia.PHP.Errors.Errors.ConstructCannotBeStatic, node.Name.Name.Value, magic.Value);
                }

                if (method.ReturnType != null)
                {
                    ErrorsCollection.Error(Err.MustNotDeclareReturnType.At(method.ReturnType.Span, magic.Value));
                }

                // ctor must have its parameters well formed
                AnalyzeCtorSignature(method, node, method.Signature, check);
            }
            else if (magic.IsDestructName)
            {
                CheckMethodTakesExactlyArgs(node, method, 0);

                if ((method.Modifiers & PhpMemberAttributes.Static) != 0)
                {
                    ErrorsCollection.Error(method.HeadingSpan, Renvilia.PHP.Errors.Errors.DestructCannotBeStatic, node.Name.Name.Value);
                }

                if (method.ReturnType != null)
                {
                    ErrorsCollection.Error(Err.MustNotDeclareReturnType.At(method.ReturnType.Span, magic.Value));
                }
            }
            else if (magic.IsToStringName)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 0);

                if (method.ReturnType != null)
                {
                    if (!(method.ReturnType is PrimitiveTypeRef returnType && returnType.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@string))
                    {
                        ErrorsCollection.Error(Err.MustReturnString.At(method.ReturnType.Span, magic.Value));
                    }
                }
            }
            else if (magic.IsCallName)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 2);
            }
            else if (magic.IsCallStaticName)
            {
                this.CheckMethodTakesExactlyArgs(node, method, 2);

                if ((method.Modifiers & PhpMemberAttributes.Static) == 0 ||
                    (method.Modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected)) != 0)
                {
                    ErrorsCollection.Error(method.HeadingSpan, Renvilia.PHP.Errors.Warnings.CallStatMustBePublicStatic);
                }
            }
            else if (magic.IsCloneName)
            {
                this.CheckMethodTakesExactlyArgs(node, method, 0);

                if ((method.Modifiers & PhpMemberAttributes.Static) != 0)
                {
                    ErrorsCollection.Error(method.ModifiersSpan(), Renvilia.PHP.Errors.Warnings.MagicMethodMustBePublicNonStatic, method.Name.Name.Value);
                }

                //
                if (method.ReturnType != null && !(method.ReturnType is PrimitiveTypeRef returnType && returnType.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@void))
                {
                    ErrorsCollection.Error(Err.MustNotReturnValue.At(method.ReturnType.Span, magic.Value));
                }
            }
            else if (magic == Name.SpecialMethodNames.Get)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 1);
            }
            else if (magic == Name.SpecialMethodNames.Set)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 2);
            }
            else if (magic == Name.SpecialMethodNames.Isset)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 1);
            }
            else if (magic == Name.SpecialMethodNames.Unset)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 1);
            }
            else if (magic == Name.SpecialMethodNames.Invoke)
            {
                this.CheckPublicNonStatic(method);
            }
            else if (magic == Name.SpecialMethodNames.Sleep)
            {
                this.CheckMethodTakesExactlyArgs(node, method, 0);
            }
            else if (magic == Name.SpecialMethodNames.Wakeup)
            {
                this.CheckMethodTakesExactlyArgs(node, method, 0);
            }
            else if (magic == Name.SpecialMethodNames.Serialize)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 0);
            }
            else if (magic == Name.SpecialMethodNames.Unserialize)
            {
                this.CheckPublicNonStatic(method);
                this.CheckMethodTakesExactlyArgs(node, method, 1);
            }
        }

        #endregion

        #region Signature

        /// <summary>
        /// A promoted parameter is accepted only on a method named like a constructor. For
        /// functions, closures and arrow functions the routine is not a MethodDecl, so each
        /// promoted parameter is reported.
        /// </summary>
        void AnalyzeSignature(LangElement routine, Signature signature)
        {
            foreach (var f in signature.FormalParams)
            {
                if (f != null && f.IsConstructorProperty)
                {
                    if (routine is MethodDecl m && m.Name.Name.IsConstructName)
                    {
                        // ok
                        continue;
                    }
                    else
                    {
                        ErrorsCollection.Error(Err.CtorPropertyNotConstructor.At(f.Span));
                    }
                }
            }
        }

        /// <summary>
        /// For each promoted parameter, it checks the type with the same rule as property types,
        /// requires a type when readonly, forbids variadic, and forbids abstract methods and
        /// interfaces. It then records the parameter under the FieldDecl kind, so a field with the
        /// same name is reported by whichever declaration comes second.
        /// </summary>
        void AnalyzeCtorSignature(MethodDecl routine, TypeDecl type, Signature signature, HashSet<MemberKey> check)
        {
            foreach (var f in signature.FormalParams)
            {
                if (f != null && f.IsConstructorProperty)
                {
                    if (f.TypeHint != null && !IsSupportedPropertyType(f.TypeHint))
                    {
                        ErrorsCollection.Error(Err.UnsupportedPropertyType.At(f.TypeHint.Span));
                    }
                    if (f.TypeHint == null && f.ConstructorPropertyFlags.IsReadOnly())
                    {
                        ErrorsCollection.Error(Err.ReadOnlyPropertyMustHaveType.At(f.Name.Span));
                    }

                    //
                    if (f.IsVariadic)
                    {
                        ErrorsCollection.Error(Err.CtorPropertyVariadic.At(f.Span));
                    }
                    if (routine.Modifiers.IsAbstract() || type.MemberAttributes.IsInterface())
                    {
                        ErrorsCollection.Error(Err.CtorPropertyInAbstractMember.At(f.Span));
                    }

                    //
                    if (!check.Add(new MemberKey(typeof(FieldDecl), f.Name.Name)))
                    {
                        ErrorsCollection.Error(Err.FieldRedeclared.At(f.Name.Span, type.QualifiedName.ToString(), f.Name.Name.Value));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Identifies a member by its kind and name within one type's duplicate check.
        /// </summary>
        struct MemberKey : IEquatable<MemberKey>
        {
            public Type MemberType { get; }
            public VariableName MemberName { get; }
            public MemberKey(Type type, VariableName name)
            {
                MemberType = type;
                MemberName = name;
            }

            public bool Equals(MemberKey other) => this.MemberName == other.MemberName && this.MemberType == other.MemberType;

            /// <summary>
            /// The hash uses only the name, so same-named keys of different kinds share a bucket,
            /// but Equals still keeps them distinct.
            /// </summary>
            public override int GetHashCode() => MemberName.GetHashCode();

            public override bool Equals(object? obj) => obj is MemberKey k && Equals(k);
        }
    }
}

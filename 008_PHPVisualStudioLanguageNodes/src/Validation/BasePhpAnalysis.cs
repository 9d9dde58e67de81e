/*
 * Walks a parsed PHP syntax tree as a visitor and turns language rule violations into diagnostics:
 * misordered or missing modifiers, duplicate keys, cases, enum values, hooks and parameters,
 * invalid type combinations, deprecated syntax, PSR-4 file name mismatches and malformed regular
 * expression patterns. Each overridden Visit method runs its own checks and then, in most cases,
 * hands control back to the base visitor so child nodes are still reached. Every finding passes
 * through HandleError, which appends to the ErrorSink list when one is set. The per-file flags
 * _hasNamespaceDecl and _namedTypeDeclCount are reset in VisitGlobalCode, filled in while the tree
 * is walked, and read once that walk returns. Several checks are virtual so derived analyses can
 * change individual rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Manual;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Text;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Composer;
using PHP.VisualStudio.Language.Nodes.Composer.PSR;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Utilities;
using Text = Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Nodes.Validation
{
    
    /// <summary>
    /// Serves as the tree visitor and also as the error receiver for PHPDoc analysis and legacy
    /// syntax errors; both paths end in HandleError.
    /// </summary>
    internal class BasePhpAnalysis : TreeVisitor, ICommonErrorObserver, Renvilia.PHP.Errors.IErrorSink<Text.Span>
    {
        #region Fields

        /// <summary>
        /// Class reference graph used to resolve attribute class names; the constructor rejects
        /// null, so checks can index it without a null test.
        /// </summary>
        protected readonly Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefGraph _graph;
        /// <summary>
        /// When false, unknown-type diagnostics for attribute classes are suppressed, and the flag
        /// is also passed on to PHPDoc analysis.
        /// </summary>
        protected readonly bool _reportUnknown;

        /// <summary>
        /// Set by VisitNamespaceDecl during the walk of one file and read by VisitGlobalCode
        /// afterwards to decide whether the namespace placement check runs.
        /// </summary>
        private bool _hasNamespaceDecl;
        
        /// <summary>
        /// Counts named type declarations in the current file; the PSR file name check runs only
        /// when this is exactly 1, so a file with two classes is never checked.
        /// </summary>
        private int _namedTypeDeclCount;
        
        /// <summary>
        /// Receives every reported error; if it is null, errors are created and returned but not
        /// stored anywhere.
        /// </summary>
        public List<Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError> ErrorSink { get; set; }

        #endregion

        #region ICommonErrorObserver

        /// <summary>
        /// Errors raised by observers such as the PHPDoc analysis reach the same sink as the
        /// visitor's own findings.
        /// </summary>
        void ICommonErrorObserver.OnError(Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError error) => HandleError(error);

        /// <summary>
        /// Adapts the span and error info interface to a CommonError; argsOpt become the message
        /// arguments.
        /// </summary>
        void IErrorSink<Text.Span>.Error(Text.Span span, Renvilia.PHP.Errors.ErrorInfo info, params string[] argsOpt) => HandleError(CommonError.Create(span, info, argsOpt));

        /// <summary>
        /// Central reporting point: returns the same error so callers can chain on it, even when no
        /// sink is attached.
        /// </summary>
        protected Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError HandleError(Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError err)
        {
            ErrorSink?.Add(err);
            return err;
        }

        /// <summary>
        /// Reports a syntax error whose argument is the offending token text, for example "static"
        /// or "case".
        /// </summary>
        protected void OnSyntaxError(Text.Span span, string token)
            => ((IErrorSink<Text.Span>)this).Error(span, FatalErrors.SyntaxError, token);

        #endregion

        public BasePhpAnalysis(ClassRefGraph graph, bool reportUnknown)
        {
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));

            _reportUnknown = reportUnknown;
        }

        /// <summary>
        /// Wraps the error in an UnsupportedConstruct diagnostic at the given span, with the
        /// construct name and version text as message arguments.
        /// </summary>
        protected Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError UnsupportedConstruct(Text.Span span, string construct, string version)
            => HandleError(Err.UnsupportedConstruct.At(span, construct, version));

        protected void PrimitiveTypeWarning(Text.Span span, string msg)
            => HandleError(Err.PrimitiveType.At(span, msg));

        /// <summary>
        /// The span covers the text between the two operands, meaning the operator and any
        /// surrounding whitespace; for "a ?? b", the left end at 1 and right start at 5 give a span
        /// starting at 1 with length 4.
        /// </summary>
        protected void ReportOperator(BinaryEx x, string op, string version)
        {
            var span = new Text.Span(x.LeftExpr.Span.End, x.RightExpr.Span.Start - x.LeftExpr.Span.End);
            UnsupportedConstruct(span, "operator " + op, version);
        }

        /// <summary>
        /// Same span rule as ReportOperator, measured between the assigned target and the assigned
        /// value.
        /// </summary>
        protected void ReportAssignOperator(ValueAssignEx x, string op, string version)
        {
            var span = new Text.Span(x.LValue.Span.End, x.RValue.Span.Start - x.LValue.Span.End);
            UnsupportedConstruct(span, "assign operator " + op, version);
        }

        /// <summary>
        /// Virtual so derived analyses can change or silence the deprecation report for the (unset)
        /// cast; the version argument is passed through as given.
        /// </summary>
        protected virtual void CheckUnsetCast(UnaryEx x)
        {
            HandleError(Err.CreateDeprecatedConstruct(x.Span, "", "(unset)", "7.2"));
        }

        /// <summary>
        /// Virtual hook for the $a{0} style element access; the whole access expression is the
        /// reported span.
        /// </summary>
        protected virtual void CheckItemUseWithCurlyBraces(ItemUse x)
        {
            HandleError(Err.CreateDeprecatedConstruct(x.Span, "", "curly brace array access syntax", "8.0"));
        }

        /// <summary>
        /// The per-file flags must be reset before base.VisitGlobalCode, because the namespace and
        /// type visits set them during that walk, and the checks below read them only after the
        /// walk.
        /// </summary>
        public override void VisitGlobalCode(GlobalCode x)
        {
            _hasNamespaceDecl = false;
            _namedTypeDeclCount = 0;

            base.VisitGlobalCode(x);

            if (_hasNamespaceDecl)
            {
                CheckNamespaceMustBeTheOnlyStatement(x.Statements);
            }

            // The PSR mapping is checked only for files that declare exactly one named type.
            if (_namedTypeDeclCount == 1)
            {
                CheckPsrClassNameMissmatch(x.GetProject(), x.ContainingSourceUnit, x.GetDeclaredTypes());
            }
        }

        /// <summary>
        /// Scans the top-level statements in order and reports only the first one that may not
        /// appear alongside a namespace declaration; the break stops after that single report.
        /// </summary>
        private void CheckNamespaceMustBeTheOnlyStatement(Statement[] statements)
        {
            for (var i = 0; i < statements.Length; i++)
            {
                switch (statements[i])
                {
                    // Namespace declarations, doc comments, declare statements and empty
                    // statements may coexist with namespace declarations at file level.
                    case NamespaceDecl:
                    case PHPDocStmt:
                    case DeclareStmt:
                    case EmptyStmt:
                        // allowed before declaration
                        continue;

                    // Inline HTML is allowed only when it is the single literal that begins an
                    // HTML comment or a shebang line; any other HTML text is reported.
                    case EchoStmt {IsHtmlCode: true, Parameters.Length: 1} html when
                        // HTML comment or shebang line before the declaration
                        html.Parameters[0] is StringLiteral literal && (literal.Value.StartsWith("<!--") || literal.Value.StartsWith("#!")):
                        continue;
                }

                // Statements with an invalid span have no source position to point at, so they are
                // skipped rather than reported.
                if (!statements[i].Span.IsValid)
                {
                    continue;
                }

                HandleError(Err.NamespaceMustBeTheOnlyStatement.At(statements[i].Span));
                break;
            }
        }

        /// <summary>
        /// Composer's PSR rule is looked up for the file; the check proceeds only when a rule
        /// exists and the file lies under the rule root, and relative_path is the part of the path
        /// below that root, compared case-insensitively.
        /// </summary>
        private void CheckPsrClassNameMissmatch(IProject project, SourceUnit unit, TypeDecl[] types)
        {
            if (project != null)
            {
                var composer = project.GetService<IComposerNodesCollection>() as ComposerNodesCollection;
                if (composer != null && composer.TryGetPsrRule(unit.FilePath, out var rule_root, out var rule) && PathUtils.IsSubPath(rule_root.AsSpan(), unit.FilePath.AsSpan(), out var relative_path, StringComparison.InvariantCultureIgnoreCase))
                {
                    for (var i = 0; i < types.Length; i++)
                    {
                        // Anonymous type declarations have no Name, so only named declarations are
                        // compared with the file name.
                        if (types[i] is NamedTypeDecl decl && decl.Name.HasValue)
                        {
                            CheckPsrClassNameMissmatch(decl.QualifiedName, decl.Name, relative_path, rule_root, rule);
                            CheckPsrNamespaceNameMissmatch(decl.ContainingNamespace, relative_path, rule_root, rule);
                        }
                    }

                }
            }
        }

        private void CheckPsrNamespaceNameMissmatch(NamespaceDecl ns, ReadOnlySpan<char> relative_path, string rule_root, PsrRule rule)
        {
        }

        /// <summary>
        /// Compares the file name, without extension, with the declared class name; PSR-0 rules
        /// produce no diagnostic, so only PSR-4 rules lead to a report.
        /// </summary>
        private void CheckPsrClassNameMissmatch(QualifiedName fqn, NameRef className, ReadOnlySpan<char> relative_path, string rule_root, PsrRule rule)
        {
            var filename = PathUtils.GetFileNameWithoutExtension(relative_path);
            var classname = className.Name.Value.AsSpan();

            switch (rule.Version)
            {
                case PsrVersion.Psr0:
                    break;

                case PsrVersion.Psr4:
                    // A case-insensitive match counts as correct, so "user.php" declaring class
                    // User is accepted.
                    if (!filename.Equals(classname, StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            string fqn_prefix = fqn.ToString();
                            // The expected path is built only when the fully qualified name starts
                            // with the rule prefix; for prefix "App\" and class "App\Models\User",
                            // the remainder "Models\User" plus ".php" is appended to the rule root
                            // and rule path.
                            if (fqn_prefix.StartsWith(rule.Prefix, StringComparison.InvariantCultureIgnoreCase))
                            {
                                string expected_path = Path.Combine(rule_root, rule.Path, fqn_prefix.Substring(rule.Prefix.Length) + ".php");
                                // The suggested new class name is the file name placed in the
                                // class's namespaces when that file name is a valid class
                                // identifier; otherwise an empty base name is suggested, and
                                // renaming the class to the file name is offered as the fix.
                                HandleError(new PsrClassNameMissmatchError(className.Span, fqn, Renvilia.PHP.ControlFlow.TypeRef.Helpers.TypeHelpers.IsValidClassName(filename) ? new QualifiedName(new Name(filename.ToString()), fqn.Namespaces) : new QualifiedName(Name.EmptyBaseName), expected_path)
                                    .WithSuggestion(filename.ToString()));
                            }
                        }
                        catch
                        {
                            // ignore exceptions, like when paths are too long
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Walks outward through containing elements; the first enclosing type, lambda or function
        /// decides, and reaching the root without one means 'parent' is not valid.
        /// </summary>
        private static bool IsValidScopeForParent(ILangElement scope)
        {
            for (; scope != null; scope = scope.ContainingElement)
            {
                switch (scope)
                {
                    case TypeDecl t:
                        // Inside a type, 'parent' is valid only when the type extends a base class
                        // or is a trait.
                        return t.BaseClass != null || (t.MemberAttributes.IsTrait());
                    // A closure settles the question as valid no matter where the closure itself
                    // is declared.
                    case LambdaFunctionExpr:
                        return true;
                    // A plain function outside any closure makes 'parent' invalid even if the
                    // function sits inside a class method body.
                    case FunctionDecl:
                        return false;
                    default:
                        continue;
                }
            }

            return false;
        }

        #region TypeDecl

        /// <summary>
        /// Counts every named type in the file before the base visit, feeding the single-type
        /// condition used by VisitGlobalCode.
        /// </summary>
        public override void VisitNamedTypeDecl(NamedTypeDecl x)
        {
            _namedTypeDeclCount++;

            base.VisitNamedTypeDecl(x);
        }

        public override void VisitTypeDecl(TypeDecl tdecl)
        {
            // Enum-wide checks (backing type, duplicate case values) run once per enum here, while
            // individual cases are checked in VisitEnumCaseDecl.
            if (tdecl.MemberAttributes.IsEnum())
            {
                CheckEnum(tdecl);
            }

            base.VisitTypeDecl(tdecl);
        }

        public override void VisitTraitsUse(TraitsUse x)
        {
            base.VisitTraitsUse(x);
        }

        #endregion

        #region Constants

        public override void VisitConstDeclList(ConstDeclList x)
        {
            // The modifier span runs from the start of the constant list to its type, or to the
            // first constant when untyped, so it includes only the leading keywords; a list with
            // no constants and no type would fail on the index.
            CheckModifiers(x.ContainingSourceUnit,
                Text.Span.FromBounds(x.Span.Start, x.Type != null ? x.Type.Span.Start : x.Constants[0].Span.Start),
                true);

            base.VisitConstDeclList(x);
        }

        public override void VisitConstantDecl(ConstantDecl x)
        {
            // Constant initializers must be constant expressions; the first offending
            // subexpression is reported.
            CheckConstantExpression(x.Initializer);
            base.VisitConstantDecl(x);
        }

        #endregion

        #region Fields

        public override void VisitFieldDeclList(FieldDeclList x)
        {
            // The rough modifier span ends where the field type or the first field name begins, so
            // it may still include trailing whitespace.
            var modifiersSpan = Text.Span.FromBounds(x.Span.Start, x.Type != null ? x.Type.Span.Start : x.Fields[0].NameSpan.Start);

            // trim whitespaces at end
            if (x.ContainingSourceUnit is IPhpSourceUnit unit &&
                unit.TryGetSnapshot(out var unitText) &&
                modifiersSpan.End <= unitText.Length)
            {
                // The trailing whitespace is trimmed from the text and the span is shortened to
                // match, so diagnostics underline only the keywords; this runs only when a
                // snapshot is available and the span fits inside it.
                var modifiers = unitText.AsSpan(modifiersSpan).TrimEnd();
                modifiersSpan = new Text.Span(modifiersSpan.Start, modifiers.Length);

                // A readonly property inside a readonly class repeats the class-level modifier, so
                // the keyword is flagged as unnecessary.
                if (x.Modifiers.IsReadOnly() && x.ContainingType is { } declaringType && declaringType.MemberAttributes.IsReadOnly())
                {
                    // The modifier text is split on whitespace to locate the "readonly" word; its
                    // offset is relative to the modifiers and is shifted by the span start.
                    var split = modifiers.Split(" \t\r\n");
                    var readonlySpan = split.SpanOf("readonly".AsSpan());
                    if (readonlySpan.IsValid)
                    {
                        // extend by trailing white space
                        readonlySpan = new Text.Span(modifiersSpan.Start + readonlySpan.Start, readonlySpan.Length + 1);
                        // The span takes one extra character so that removing it with the
                        // empty-string suggestion also removes the space after the keyword.
                        HandleError(Err.UnnecessaryReadOnly.At(readonlySpan).WithSuggestion(string.Empty));
                    }
                }

                // Fields require a visibility modifier, so the same ordering and
                // missing-visibility checks as for methods and constants apply.
                CheckModifiers(modifiers, modifiersSpan, true);
            }

            base.VisitFieldDeclList(x);
        }

        public override void VisitFieldDecl(FieldDecl x)
        {
            CheckConstantExpression(x.Initializer);
            base.VisitFieldDecl(x);
        }

        #endregion

        #region Modifiers

        /// <summary>
        /// Resolves the modifier text from the file snapshot; trailing whitespace and a trailing
        /// '&amp;' are stripped so the span ends at the last real modifier word. Nothing is
        /// reported when the span is invalid or no snapshot is available.
        /// </summary>
        void CheckModifiers(SourceUnit unit, Text.Span roughModifiersSpan, bool visibilityRequired)
        {
            if (roughModifiersSpan.IsValid)
            {
                if (unit is IPhpSourceUnit phpunit && phpunit.TryGetSnapshot(out var unitText) &&
                    roughModifiersSpan.End <= unitText.Length)
                {
                    var modifiers = unitText.AsSpan(roughModifiersSpan).TrimEnd().TrimEnd('&').TrimEnd();
                    var modifiersSpan = new Text.Span(roughModifiersSpan.Start, modifiers.Length);

                    CheckModifiers(modifiers, modifiersSpan, visibilityRequired);
                }
            }
        }

        /// <summary>
        /// Runs two independent checks on the same text: ordering of the written modifiers, then
        /// presence of a visibility keyword when one is required.
        /// </summary>
        void CheckModifiers(ReadOnlySpan<char> modifiers, Text.Span modifiersSpan, bool visibilityRequired)
        {
            // check modifiers order
            if (!ModifiersAreInOrder(modifiers, out var ordered, out var visibilitySpecified))
            {
                // A null suggestion means comments sit between the modifiers and no safe
                // reordering text can be produced, so the misorder is not reported.
                if (ordered != null) // report error
                {
                    this.HandleError(Err.WrongModifiersOrder.At(modifiersSpan).WithSuggestion(ordered));
                }
            }

            // check visibility modifier is required
            if (!visibilitySpecified && visibilityRequired)
            {
                // check the order of already specified modifiers:
                ModifiersAreInOrder(modifiers, out ordered, out _, implicitPublic: true);
                if (ordered is { } toOrder)
                {
                    // The common leading and trailing characters of the written text and the
                    // suggestion are removed so only the differing part is reported; for "static"
                    // against "public static", the shared suffix "static" is stripped, leaving an
                    // empty span at the start and the suggestion "public ".
                    var span = modifiersSpan;
                    var order = toOrder.AsSpan();

                    // get intersection
                    while (modifiers.Length != 0 && span.Length > 0 && order.Length != 0 && modifiers[0] == order[0]) { modifiers = modifiers.Slice(1); order = order.Slice(1); span = span.Slice(1); }
                    while (modifiers.Length != 0 && span.Length > 0 && order.Length != 0 && modifiers[^1] == order[^1]) { modifiers = modifiers.Slice(0, modifiers.Length - 1); order = order.Slice(0, order.Length - 1); span = span.Slice(0, span.Length - 1); }

                    // The span and suggestion now cover only the insertion point and the inserted
                    // text.
                    this.HandleError(Err.MissingVisibilityModifier.At(span).WithSuggestion(order.ToString()));
                }
            }
        }
        #endregion

        #region Constant Expression

        /// <summary>
        /// Checks each argument expression independently; a null argument array is ignored.
        /// </summary>
        private void CheckConstantExpression(ActualParam[] ps)
        {
            if (ps != null)
            {
                for (int i = 0; i < ps.Length; i++)
                {
                    CheckConstantExpression(ps[i].Expression);
                }
            }
        }
        private void CheckConstantExpression(IExpression expr)
        {
            if (expr != null)
            {
                // When the expression is not constant, the first invalid subexpression is reported
                // using its entire span; a non-constant result with no invalid nodes produces no
                // error.
                if (!expr.IsConstantExpression(out var invalid))
                {
                    if (invalid != null && invalid.Length > 0)
                    {
                        this.HandleError(Err.InvalidConstantExpression.At(SyntaxFacts.EntireSpan(invalid[0])));
                    }
                }
            }
        }

        #endregion
                                                                               
        /// <summary>
        /// Returns true when the modifier words are already in canonical kind order; otherwise
        /// returns false and, when possible, outputs the corrected text in ordered. With
        /// implicitPublic, "public" is seeded first and a suggestion is always built and false
        /// returned, so callers use only the ordered output.
        /// </summary>
        static bool ModifiersAreInOrder(ReadOnlySpan<char> modifiers, out string ordered, out bool visibilitySpecified, bool implicitPublic = false)
        {
            visibilitySpecified = false;

            // Each modifier kind maps to one bit, so a mask larger than the current bit shows a
            // kind with a higher index was already written earlier.
            uint modifierMask = 0;
            bool result = true;


            // The pooled list holds the modifier tokens in their corrected order and is returned
            // to the pool when the using block ends.
            using (var pooledlist = Renvilia.PHP.DocComments.ObjectPool.ListPool<Tokens>.Scoped(out var list))
            {
                if (implicitPublic)
                {
                    list.Add(Tokens.T_PUBLIC);
                    modifierMask |= 1u << (int)SyntaxFacts.ModifierKind.Visibility;
                }

                var additional_sections = string.Empty;
                var split = modifiers.Split(" \t\r\n");

                foreach (var word in split)
                {
                    // A comment word makes the order impossible to rewrite without losing text, so
                    // null is returned instead of a suggestion.
                    if (word.StartsWith("/*".AsSpan(), StringComparison.Ordinal) || word.StartsWith("//".AsSpan(), StringComparison.Ordinal) || word.StartsWith("#".AsSpan(), StringComparison.Ordinal))
                    {
                        ordered = null; // we cannot fix the order with comments in the way
                        return false;
                    }
                    else if (word.EqualsIgnoreCase("var") && implicitPublic)
                    {
                        continue; // var is ignored in PHP
                    }
                    else if (word.EqualsIgnoreCase("var") || word.EqualsIgnoreCase("const") || word.EqualsIgnoreCase("function"))
                    {
                        // order does not matter for these words, they just have to be at the end
                        if (additional_sections.Length == 0)
                            additional_sections = word.ToString();
                        else
                            additional_sections += " " + word.ToString();
                        continue;
                    }
                    else if (SyntaxFacts.TryGetModifierKind(word, out var modifierToken, out var modifierKindToken) && modifierKindToken != default)
                    {
                        visibilitySpecified |= modifierKindToken == SyntaxFacts.ModifierKind.Visibility;

                        // check the order of the modifier
                        int current_modifier_index = (int)modifierKindToken;
                        uint current_modifier = 1u << current_modifier_index;
                        // Example with kinds 1 and 3: text "B A" first adds bit 8 for B, then A's
                        // bit 2 is below mask 8, so A is inserted before B, giving the list "A B"
                        // and result false.
                        if (current_modifier < modifierMask)
                        {
                            // we need to sort the modifier, since it is not at the correct postion

                            // find lowest index of the modifier greater than the current one
                            int lowest_modifier_index = 0;
                            for (int m = 0; m < list.Count; m++)
                            {
                                var list_modifier = list[m];
                                // The same token written twice is neither reinserted nor treated
                                // as misordered.
                                if (list_modifier == modifierToken)
                                {
                                    // duplicit modifier - do nothing
                                    lowest_modifier_index = -1;
                                    break;
                                }

                                var list_modifier_kind = (int)SyntaxFacts.GetModifierKind(list_modifier);
                                // Keeps moving the insert index past entries of equal or lower
                                // kind, so the new token lands just before the first entry of a
                                // higher kind.
                                if (list_modifier_kind <= current_modifier_index) // list_modifier_kind is always higher then 0 for existing modifier
                                {
                                    // NOTE <= we need the insert index
                                    lowest_modifier_index = m + 1;

                                }
                            }

                            if (lowest_modifier_index >= 0)
                            {
                                // modifier can be inserted into the list,
                                // and the order is not right yet
                                result = false; // user has to fix the order before re-run
                                list.Insert(lowest_modifier_index, modifierToken);
                            }
                        }
                        else
                        {
                            // A kind at or above every kind seen so far simply follows the
                            // existing tokens.
                            list.Add(modifierToken);
                        }

                        modifierMask |= current_modifier;
                    }
                }

                // The suggestion text is built when the order was wrong or when the caller asked
                // for implicit public; the token texts are joined with spaces, followed by the
                // trailing keyword section.
                if (result == false || implicitPublic)
                {
                    var sb = StringBuilderPool.Allocate();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i != 0) sb.Append(' ');
                        sb.Append(SyntaxFacts.GetTokenText(list[i]));
                    }
                    if (additional_sections.Length != 0)
                    {
                        if (sb.Length != 0) sb.Append(' ');
                        sb.Append(additional_sections);
                    }

                    ordered = StringBuilderPool.GetStringAndFree(sb);
                    return false;
                }
            }

            ordered = null;
            return result;
        }

        #region Visits


        /// <summary>
        /// PHPDoc blocks are checked against the class graph, with this instance receiving their
        /// errors; a null block is skipped entirely.
        /// </summary>
        public override void VisitPHPDocBlock(IDocBlock x)
        {
            if (x == null) return;
            PHPDocAnalysis.AnalysePHPDoc(_graph, x, this, _reportUnknown);
            base.VisitPHPDocBlock(x);
        }

        /// <summary>
        /// Attribute arguments must be constant expressions, and the attribute class should resolve
        /// to a known type.
        /// </summary>
        public override void VisitAttribute(AttributeElement x)
        {
            CheckAttributeClass(x.ClassRef as INamedTypeRef);
            CheckConstantExpression(x.CallSignature.Parameters);

            base.VisitAttribute(x);
        }

        /// <summary>
        /// Only reports when unknown types are wanted and the class graph has no type info for the
        /// name; the result is a suggestion-level error.
        /// </summary>
        protected void CheckAttributeClass(INamedTypeRef namedtype)
        {
            if (namedtype != null && _reportUnknown)
            {
                var refnode = _graph[namedtype.ClassName];
                // check if we know the type based on navigation service
                var typeInfo = refnode?.TypeInfo;
                if (typeInfo == null)
                {
                    // Names translated from a reserved type keyword are not reported as unknown.
                    if (!(namedtype is TranslatedTypeRef ttr && ttr.OriginalType is ReservedTypeRef))
                    {
                        HandleError(new UnknownTypeError(namedtype).WithSeverity(Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Suggestion));
                    }
                }
            }
        }

        /// <summary>
        /// Sealed so every binary expression goes through this stack-safe path; derived classes
        /// hook CheckBinaryEx instead.
        /// </summary>
        public sealed override void VisitBinaryEx(BinaryEx expression)
        {
            if (expression == null) return;

            // Nested binary operands are unrolled with explicit stacks instead of recursion, so
            // deeply chained expressions such as long concatenations do not overflow the call
            // stack.
            if (expression.LeftExpr is BinaryEx || expression.RightExpr is BinaryEx)
            {
                // Stack overflow mitigation
                // Preprocess the expression using a custom stack in a non-recursive way

                using (StackPool<BinaryEx>.Scoped(out var stack))
                {
                    using (StackPool<BinaryEx>.Scoped(out var checkStack))
                    {
                        checkStack.Push(expression);

                        do
                        {
                            // Each binary node is recorded for checking; non-binary operands are
                            // visited right away, so operands are not visited in strict source
                            // order.
                            var current = checkStack.Pop();

                            stack.Push(current);

                            if (current.LeftExpr is BinaryEx leftBinaryEx)
                            {
                                checkStack.Push(leftBinaryEx);
                            }
                            else
                            {
                                current.LeftExpr.VisitMe(this);
                            }

                            if (current.RightExpr is BinaryEx rightBinaryEx)
                            {
                                checkStack.Push(rightBinaryEx);
                            }
                            else
                            {
                                current.RightExpr.VisitMe(this);
                            }
                        } while (checkStack.Count > 0);
                    }

                    // Nodes are popped in reverse of discovery, so inner expressions are checked
                    // before the ones containing them; for (a/0)+b the inner division is checked,
                    // and reported, before the addition.
                    do
                    {
                        var check = stack.Pop();
                        CheckBinaryEx(check);

                    } while (stack.Count > 0);
                }
            }
            else
            {
                // Without nested binary operands, normal recursion is used and the check runs
                // after the children are visited.
                base.VisitBinaryEx(expression);

                CheckBinaryEx(expression);
            }
        }

        /// <summary>
        /// Only a right operand that is recognised as a zero number literal is flagged; division by
        /// a variable is not analysed.
        /// </summary>
        protected virtual void CheckBinaryEx(BinaryEx x)
        {
            // Division by zero
            if (x.Operation == Operations.Div && x.RightExpr.IsZeroNumber())
            {
                HandleError(Err.DivisionByZero.At(x.Span));
            }
        }

        /// <summary>
        /// Children are visited before the duplicate case check, so errors inside case expressions
        /// are reported first.
        /// </summary>
        public override void VisitSwitchStmt(SwitchStmt x)
        {
            base.VisitSwitchStmt(x);

            CheckDuplicitCases(x.SwitchItems);
        }

        /// <summary>
        /// Curly-brace element access is reported through the virtual hook before the element's
        /// children are visited.
        /// </summary>
        public override void VisitItemUse(ItemUse x)
        {
            if (x.IsBraces)
            {
                CheckItemUseWithCurlyBraces(x);
            }

            base.VisitItemUse(x);
        }

        public override void VisitArrayEx(ArrayEx x)
        {
            base.VisitArrayEx(x);

            // Duplicate keys are checked after the items are visited.
            CheckDuplicitKeys(x.Items);
        }

        public override void VisitMatchEx(MatchEx x)
        {
            base.VisitMatchEx(x);

            CheckDuplicitCases(x.MatchItems);
        }

        /// <summary>
        /// Only the 'parent' keyword is checked; self and static are accepted anywhere here.
        /// </summary>
        public override void VisitReservedTypeRef(ReservedTypeRef x)
        {
            // 'parent' outside of class context:
            if (x.Type == ReservedTypeRef.ReservedType.@parent && !IsValidScopeForParent(x.ContainingElement))
            {
                this.HandleError(Err.ParentAccessedInParentlessClass.At(x.Span));
            }
        }

        /// <summary>
        /// The suggestion is the type without the '?' prefix, since these types cannot be made
        /// nullable.
        /// </summary>
        public override void VisitNullableTypeRef(NullableTypeRef x)
        {
            if (x.TargetType is PrimitiveTypeRef pt)
            {
                // Cannot be used as a nullable member, mixed|null, void|null, never|null
                if (pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.mixed || pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@void || pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.never)
                {
                    this.HandleError(Err.TypeCannotBeNullable.At(x.Span, pt).WithSuggestion(pt.ToString()));
                }
            }

            base.VisitNullableTypeRef(x);
        }

        /// <summary>
        /// Primitive names used where a class name is expected are reported as warnings.
        /// </summary>
        public override void VisitClassTypeRef(ClassTypeRef x)
        {
            //Primitive types cannot be used as a class type reference
            if (x.QualifiedName.HasValue)
            {
                if (x.QualifiedName.Value.IsPrimitiveTypeName)
                {
                    PrimitiveTypeWarning(x.Span, x.QualifiedName.ToString());
                }
            }

            // Simplified name
            if (x.ClassName.IsFullyQualifiedName) // has leading Separator
            {
                var context = x.GetNamingContext();
                var aliases = context?.Aliases;
                if (!(aliases is null) && aliases.Count > 0)
                {
                    foreach (var alias in aliases)
                    {
                        if (alias.Key.Kind == AliasKind.Namespace && alias.Value == x.ClassName)
                        {
                            // The name can be simplified to the namespace name
                            HandleError(Err.NameCanBeSimplified.At(x.Span, "\\" + x.ClassName.ToString(), alias.Key.Name.Value).WithSuggestion(alias.Key.Name.Value));
                        }
                    }
                }
            }

            base.VisitClassTypeRef(x);
        }

        public override void VisitMultipleTypeRef(MultipleTypeRef x)
        {
            // Builds the suggested replacement for a union: void and never members are dropped,
            // mixed collapses the union to mixed, and true, false and null are moved to the end in
            // that order; for int|void|null the result is int and null joined by the PHPDoc
            // separator.
            static string UnionToString(IEnumerable<TypeRef> trefs)
            {
                var items = ListPool<string>.Allocate();

                bool checkNull = false;
                bool checkFalse = false;
                bool checkTrue = false;

                foreach (var tref in trefs)
                {
                    if (tref.IsNullPseudoType())
                    {
                        checkNull = true;
                    }
                    else if (tref.IsFalsePseudoType())
                    {
                        checkFalse = true;
                    }
                    else if (tref.IsTruePseudoType())
                    {
                        checkTrue = true;
                    }
                    else
                    {
                        if (tref is PrimitiveTypeRef pt)
                        {
                            if (pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@void || pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.never)
                            {
                                continue;
                            }
                            else if (pt.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.mixed)
                            {
                                // unions including mixed types are treated as mixed types
                                return PHPDoc.MixedTypeName;
                            }
                        }

                        // Translated type references are printed as originally written, so the
                        // suggestion matches the source spelling.
                        var text = (tref is TranslatedTypeRef translatedTypeRef
                            ? translatedTypeRef.OriginalType.ToString()
                            : tref.ToString());
                        items.Add(text);
                    }
                }

                if (checkTrue)
                {
                    items.Add("true");
                }
                if (checkFalse)
                {
                    items.Add("false");
                }
                if (checkNull)
                {
                    items.Add("null");
                }

                var result = String.Join(PHPDoc.TypeNamesSeparatorString, items);
                ListPool<string>.Free(items);

                // Dropping every member, for example from void|never, leaves an empty string,
                // which is turned into "void".
                if (result.Length == 0)
                {
                    return "void";
                }
                else
                {
                    return result;
                }
            }

            // Each void, mixed or never member of the union yields its own error, all at the
            // union's span and with the same suggestion.
            var types = x.MultipleTypes;
            for (int i = 0; i < types.Count; i++)
            {
                if (types[i] is PrimitiveTypeRef tref)
                {
                    switch (tref.PrimitiveTypeName)
                    {
                        case PrimitiveTypeRef.PrimitiveType.@void:
                        case PrimitiveTypeRef.PrimitiveType.mixed:
                        case PrimitiveTypeRef.PrimitiveType.never:
                            HandleError(Err.UnsupportedUnionType.At(x.Span, tref).WithSuggestion(UnionToString(types)));
                            break;
                        default:
                            break;
                    }
                }
            }

            base.VisitMultipleTypeRef(x);
        }

        public override void VisitIntersectionTypeRef(IntersectionTypeRef x)
        {
            // An intersection type is read through its multiple-type base to reach the member
            // list.
            MultipleTypeRef mref = x;
            foreach (var tref in mref.MultipleTypes)
            {
                if (tref is PrimitiveTypeRef prim)
                {
                    // e.g. 'int[]&Traversable'
                    HandleError(Err.CannotBeUsedAsIntersectionType.At(tref.Span, tref));
                }
                else if (tref is ClassTypeRef cref && cref.ClassName == QualifiedName.Null)
                {
                    // 'null' in intersection type
                    HandleError(Err.CannotBeUsedAsIntersectionType.At(tref.Span, tref));
                }
                // self,static,parent can't even be parsed in intersection type
            }

            base.VisitIntersectionTypeRef(x);
        }

        /// <summary>
        /// Only the (unset) cast is inspected; other unary operators pass straight to the base
        /// visit.
        /// </summary>
        public override void VisitUnaryEx(UnaryEx x)
        {
            Operations op = x.Operation; 
            if (op == Operations.UnsetCast)
            {
                CheckUnsetCast(x);
            }

            base.VisitUnaryEx(x);
        }

        /// <summary>
        /// The parameter's type hint is checked, then its default value must be a constant
        /// expression.
        /// </summary>
        public override void VisitFormalParam(FormalParam x)
        {
            if (x.TypeHint != null)
            {
                CheckParameterType(x);
            }

            CheckConstantExpression(x.InitValue);

            base.VisitFormalParam(x);
        }

        /// <summary>
        /// Parameter names are checked for duplicates, and a 'static' return type on a free
        /// function is reported as a syntax error.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x)
        {
            CheckSignature(x.Signature);
            if (x.ReturnType is ReservedTypeRef rt)
            {
                if (rt.Type == ReservedTypeRef.ReservedType.@static)
                {
                    // syntax error
                    OnSyntaxError(rt.Span, "static");
                }
            }

            base.VisitFunctionDecl(x);
        }

        public override void VisitMethodDecl(MethodDecl x)
        {
            CheckSignature(x.Signature);
            // Methods require a visibility modifier, so a missing public/protected/private
            // produces a suggestion.
            CheckModifiers(x.ContainingSourceUnit, x.ModifiersSpan(), true);

            base.VisitMethodDecl(x);
        }

        public override void VisitEnumCaseDecl(EnumCaseDecl x)
        {
            // A case outside an enum is reported as a syntax error, but the remaining checks still
            // run.
            if (!x.ContainingType.MemberAttributes.IsEnum())
            {
                this.OnSyntaxError(x.Span, "case");
            }

            var encl = x.ContainingType;
            var enumBackingType = encl.GetEnumBackingType();

            // Only literal case values can be compared with a primitive backing type; computed
            // values are not compared here.
            if (enumBackingType is PrimitiveTypeRef primitiveType)
            {
                if (x.Expression is Literal literal)
                {
                    var actualType = literal.GetLiteralPrimitiveType();
                    if (!CheckEnumBackingType(primitiveType, actualType))
                    {
                        this.HandleError(CommonError.Create(literal.Span, Err.TypeMismatch, actualType.ToString(), primitiveType.ToString()));
                    }
                }
            }

            // A backed enum requires a value on every case, and a pure enum forbids one.
            if (enumBackingType != null && x.Expression == null)
            {
                this.HandleError(Err.EnumCaseMustHaveAValue.At(x.Name.Span, x.Name.Name.Value, encl.Name.Name.Value));
            }
            else if (enumBackingType == null && x.Expression != null)
            {
                this.HandleError(Err.EnumCaseMustNotHaveAValue.At(x.Expression.Span, x.Name.Name.Value, encl.Name.Name.Value));
            }


            base.VisitEnumCaseDecl(x);
        }

        /// <summary>
        /// Checks the enum declaration for errors including backing type and duplicit values.
        /// </summary>
        /// <param name="tdecl"></param>
        private void CheckEnum(TypeDecl tdecl)
        {
            // A missing backing type is accepted; a present one must pass the virtual validity
            // check.
            var enumBackingType = tdecl.GetEnumBackingType();
            if (enumBackingType != null && !IsValidEnumBackingType(enumBackingType))
            {
                this.HandleError(Err.EnumBackingTypeMustBeIntOrString.At(enumBackingType.Span, enumBackingType.ToString()));
            }

            CheckDuplicitEnumValues(tdecl);
        }

        /// <summary>
        /// Virtual. Checks if the enum backing type is valid.
        /// </summary>
        protected virtual bool IsValidEnumBackingType(TypeRef backingType)
        {
            // Valid cases:
            // - Null (no backing type)
            // - int, string

            // Invalid cases:
            // - void, mixed, never, bool, float, other class type references, etc.

            if (backingType == null)
                return true;

            // Only int and string primitive backing types are accepted; class references and other
            // primitives are rejected.
            if (backingType is PrimitiveTypeRef primitive)
            {
                switch (primitive.PrimitiveTypeName)
                {
                    case PrimitiveTypeRef.PrimitiveType.@int:
                    case PrimitiveTypeRef.PrimitiveType.@string:
                        return true;
                    default:
                        return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if the enum case's type is valid for the enum's backing type.
        /// </summary>
        /// <param name="backingType">Information from <see cref="AstExtensions.GetEnumBackingType(TypeDecl)"/>.</param>
        /// <param name="ptype">Type of the value of expression used in case declaration.</param>
        /// <returns>True, if valid, otherwise false.</returns>
        static bool CheckEnumBackingType(PrimitiveTypeRef backingType, PrimitiveTypeRef.PrimitiveType ptype)
        {
            // types might be rewritten as result of binary or unary expression
            // and can't be determined at this time without semantic analysis
            if (ptype < 0)
            {
                return true;
            }

            switch (backingType.PrimitiveTypeName)
            {
                case PrimitiveTypeRef.PrimitiveType.@string:
                    // string is required
                    return ptype == PrimitiveTypeRef.PrimitiveType.@string;

                case PrimitiveTypeRef.PrimitiveType.@int:
                    // int is required
                    return ptype == PrimitiveTypeRef.PrimitiveType.@int;
                
                // Float and bool backing types are rejected earlier, but the case check is still
                // permissive for them so only one error is raised.
                case PrimitiveTypeRef.PrimitiveType.@float:
                    
                    // allow tentative conversion between int and float
                    return (ptype == PrimitiveTypeRef.PrimitiveType.@float || ptype == PrimitiveTypeRef.PrimitiveType.@int);

                case PrimitiveTypeRef.PrimitiveType.@bool:
                    // expressions with bool can return int
                    return ptype == PrimitiveTypeRef.PrimitiveType.@bool || ptype == PrimitiveTypeRef.PrimitiveType.@int;

                default:
                    // report unresolved type error elswhere
                    return true;
            }
        }

        #region LambdaDeclExpr

        /// <summary>
        /// Closure parameters get the same duplicate name check as functions and methods.
        /// </summary>
        public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            CheckSignature(x.Signature);

            base.VisitLambdaFunctionExpr(x);
        }

        #endregion
        #region DirectFcnCall

        /// <summary>
        /// A chain of calls whose receiver is another direct call is walked in a loop instead of
        /// recursively; each call's arguments are visited and the check runs only on calls with no
        /// receiver and a simple name.
        /// </summary>
        public override void VisitDirectFcnCall(DirectFcnCall fn)
        {
            for (DirectFcnCall? prev;; fn = prev)
            {
                base.VisitList(fn.CallSignature.Parameters);

                var memberOf = fn.IsMemberOf;
                if (memberOf == null)
                {
                    if (fn.FullName.OriginalName.IsSimpleName)
                    {
                        CheckSimpleFunctionCall(fn);
                    }
                }

                // The loop ends at the first receiver that is not a direct call; that receiver is
                // visited normally.
                prev = memberOf as DirectFcnCall;
                if (prev == null)
                {
                    VisitElement(memberOf);
                    break;
                }
            }
        }

        #endregion

        #endregion

        #region Semantic Checks
        public override void VisitNewEx(NewEx x)
        {
            // A "new" expression with first-class callable syntax is reported as a syntax error at
            // the first argument.
            if (x.CallSignature.IsCallableConvert)
            {
                // new callable is a syntax error
                this.OnSyntaxError(x.CallSignature.Parameters[0].Span, SyntaxFacts.GetTokenText(Tokens.T_CALLABLE));
            }

            base.VisitNewEx(x);
        }

        public override void VisitNamespaceDecl(NamespaceDecl x)
        {
            // Marks the file for the namespace placement check done after the walk.
            _hasNamespaceDecl = true;

            // "Empty namespace declaration"
            if (x.IsSimpleSyntax)
            {
                // Only the semicolon form of namespace is checked; a braced namespace with an
                // empty body is not reported here.
                if (x.Body == null || x.Body.Statements.Length == 0)
                {
                    this.HandleError(Err.EmptyNamespaceDecl.At(x.QualifiedName.Span, x.QualifiedName.QualifiedName.NamespacePhpName));
                }
            }

            base.VisitNamespaceDecl(x);
        }

        public override void VisitPropertyDecl(PropertyDecl x)
        {
            // Hook names must be unique within one property; every repeat after the first
            // occurrence is reported at its own name.
            if (x.PropertyHooks.Count > 1)
            {
                using (HashSetPool<Name>.Scoped(out var hookNames))
                {
                    for (int i = 0; i < x.PropertyHooks.Count; i++)
                    {
                        var hookName = x.PropertyHooks[i].Name;
                        if (!hookNames.Add(hookName.Name))
                        {
                            this.HandleError(Err.DuplicitHookName.At(hookName.Span, hookName.Name.Value));
                        }
                    }
                }
            }

            base.VisitPropertyDecl(x);
        }

        private void CheckParameterType(FormalParam x)
        {
            var tref = x.TypeHint;

            // Primitive hints get specific checks: an iterable default must be null or an array,
            // and void or never are not allowed as parameter types.
            if (tref is PrimitiveTypeRef primitive)
            {
                // iterable default
                if (primitive.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.iterable)
                {
                    if (x.InitValue != null && !AstHelpers.IsNull(x.InitValue) && !AstHelpers.IsArray(x.InitValue))
                    {
                        this.HandleError(Err.InvalidIterableDefault.At(x.InitValue.Span));
                    }
                }
                else if (primitive.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@void)
                {
                    this.HandleError(Err.ParameterTypeCannotBeVoid.At(primitive.Span));
                }
                else if (primitive.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.never)
                {
                    this.HandleError(Err.ParameterTypeCannotBeNever.At(primitive.Span));
                }
            }
            else if (tref is ReservedTypeRef reservedRef)
            {
                if (reservedRef.Type == ReservedTypeRef.ReservedType.@static)
                {
                    this.HandleError(Err.ParameterTypeCannotBeStatic.At(reservedRef.Span));
                }
            }
            else if (tref is MultipleTypeRef unionRef)
            {
                // Inside a union, each 'static' member is reported separately.
                var multiple = unionRef.MultipleTypes;
                for (int i = 0; i < multiple.Count; i++)
                {
                    if (IsStatic(multiple[i]))
                    {
                        this.HandleError(Err.ParameterTypeCannotBeStatic.At(multiple[i].Span));
                    }
                }
            }

            // Runs for every typed parameter, whichever branch above matched.
            CheckImplicitNullableParameter(x);
        }

        /// <summary>
        /// A default of null with a non-nullable type makes the parameter implicitly nullable;
        /// mixed and null already accept null, so they are skipped.
        /// </summary>
        protected virtual void CheckImplicitNullableParameter(FormalParam x)
        {
            var tref = x.TypeHint;
            if (tref != null && x.InitValue.IsNull() && !tref.IsNullable())
            {
                if (tref.IsPrimitiveType(out var ptref))
                {
                    if (ptref.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.mixed ||
                        ptref.PrimitiveTypeName == PrimitiveTypeRef.PrimitiveType.@null)
                    {
                        // mixed or null type allows null implicitly, do not warn
                        return;
                    }
                }

                HandleError(new ImplicitlyNullableParameterError(x));
            }
        }

        static bool IsStatic(TypeRef tref) => (tref is ReservedTypeRef reservedref && reservedref.Type == ReservedTypeRef.ReservedType.@static);

        private void DuplicateParameterName(FormalParam p)
        {
            HandleError(Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.DuplicateParameterName).At(p.Name.Span, VariableName.DollarSign + p.Name.Name.Value));
        }

        /// <summary>
        /// Two parameters are compared directly to avoid allocating a set; for more, a pooled set
        /// reports each name already seen, so a name used three times yields two errors.
        /// </summary>
        protected virtual void CheckSignature(Signature signature)
        {
            var formalparams = signature.FormalParams;
            if (formalparams != null)
            {
                var count = SemanticUtils.GetParamsCount(formalparams);
                if (count > 1)
                {
                    if (count == 2)
                    {
                        if (formalparams[0].Name.Name == formalparams[1].Name.Name)
                        {
                            DuplicateParameterName(formalparams[1]);
                        }
                    }
                    else
                    {
                        if (formalparams[0] is FormalParam p0)
                        {
                            var list = HashSetPool<VariableName>.Allocate();
                            list.Add(p0.Name.Name);

                            for (int i = 1; i < count; i++)
                            {
                                if (formalparams[i] is FormalParam p)
                                {
                                    if (!list.Add(p.Name.Name))
                                    {
                                        DuplicateParameterName(p);
                                    }
                                }
                            }

                            HashSetPool<VariableName>.Free(list);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The pooled sets compare elements with the semantic comparer, so equal expressions
        /// written at different places count as duplicates; each set is cleared when it is returned
        /// to the pool.
        /// </summary>
        static readonly Renvilia.PHP.Utilities.ObjectPool<HashSet<ILangElement>> ElementHashSetPool = new Renvilia.PHP.Utilities.ObjectPool<HashSet<ILangElement>>(() => new HashSet<ILangElement>(SemanticComparer.Instance), o => o.Clear());

        /// <summary>
        /// Items without an explicit key are ignored, and reporting stops after MaxDuplicitKeys
        /// duplicates in one array.
        /// </summary>
        private void CheckDuplicitKeys(ReadOnlySpan<ArrayItem> items)
        {
            if (items.Length <= 1) return;

            var hashSet = ElementHashSetPool.Allocate();

            var max_errors = MaxDuplicitKeys;
            foreach (var item in items)
            {
                if (item.Index != null)
                {
                    if (!hashSet.Add(item.Index))
                    {
                        this.HandleError(Err.DuplicitKey.At(item.Index.Span));
                        if (--max_errors <= 0)
                            break;
                    }
                }
            }

            ElementHashSetPool.Free(hashSet);
        }

        private const int MaxDuplicitKeys = 10;

        /// <summary>
        /// A match arm with no conditions is the default arm; a second default is reported over the
        /// first seven characters of the arm, the length of "default".
        /// </summary>
        private void CheckDuplicitCases(MatchArm[] items)
        {
            bool seenDefault = false;

            var hashSet = ElementHashSetPool.Allocate();

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] is { } matchArm)
                {
                    var conditions = matchArm.ConditionList;
                    if (conditions == null || conditions.Length == 0)
                    {
                        // default case:

                        if (seenDefault)
                        {
                            this.HandleError(Err.DuplicitCase.At(new Text.Span(matchArm.Span.Start, "default".Length)));
                        }

                        seenDefault = true;
                    }
                    else
                    {
                        // Each condition is compared against all earlier conditions of every arm,
                        // not only its own.
                        for (int j = 0; j < conditions.Length; j++)
                        {
                            if (!hashSet.Add(conditions[j]))
                            {
                                this.HandleError(Err.DuplicitCase.At(conditions[j].Span));
                            }
                        }
                    }
                }
            }

            ElementHashSetPool.Free(hashSet);
        }

        /// <summary>
        /// Same rules as for match arms, except that a switch with at most one item is skipped at
        /// once.
        /// </summary>
        private void CheckDuplicitCases(SwitchItem[] items)
        {
            if (items.Length <= 1) return;

            bool seenDefault = false;
            var hashSet = ElementHashSetPool.Allocate();

            for (int i = 0; i < items.Length; i++)
            {
                switch (items[i])
                {
                    case DefaultItem:
                        // default case
                        if (seenDefault)
                        {
                            this.HandleError(Err.DuplicitCase.At(new Text.Span(items[i].Span.Start, "default".Length)));
                        }
                        seenDefault = true;

                        break;

                    case CaseItem c:
                        if (!hashSet.Add(c.CaseVal))
                        {
                            this.HandleError(Err.DuplicitCase.At(c.CaseVal.Span));
                        }
                        break;
                }
            }

            ElementHashSetPool.Free(hashSet);
        }

        /// <summary>
        /// Only cases with a value are compared; on a duplicate, the earlier equal value is looked
        /// up to name both cases in the message.
        /// </summary>
        private void CheckDuplicitEnumValues(TypeDecl enumdecl)
        {
            if (enumdecl is not null && enumdecl.Members.Count > 1)
            {
                var hashSet = ElementHashSetPool.Allocate();
                var members = enumdecl.Members;
                for (int i = 0; i < members.Count; i++)
                {
                    if (members[i] is EnumCaseDecl enumCase && enumCase.Expression != null)
                    {
                        if (!hashSet.Add(enumCase.Expression))
                        {
                            EnumCaseDecl? other = null;
                            // The set holds the first occurrence, so searching it with IsSame
                            // finds the case that already used this value.
                            foreach (var x in hashSet)
                            {
                                if (x.IsSame(enumCase.Expression))
                                {
                                    other = x.LookupContainingElement<EnumCaseDecl>();
                                    break;
                                }
                            }

                            // If the enclosing case of the earlier value cannot be found, the
                            // duplicate goes unreported.
                            if (other != null)
                            {
                                this.HandleError(Err.DuplicateEnumCaseValue.At(enumCase.Expression.Span, enumdecl.Name.Name.Value, other.Name.Name.Value, enumCase.Name.Name.Value));
                            }
                        }
                    }
                }

                ElementHashSetPool.Free(hashSet);
            }
        }       

        /// <summary>
        /// Regex patterns are validated for preg_* calls, and special-cased native functions called
        /// from inside a namespace without a leading backslash get a warning.
        /// </summary>
        protected virtual void CheckSimpleFunctionCall(DirectFcnCall fn)
        {
            Name fname = fn.SimpleName;

            if (!fn.CallSignature.IsCallableConvert) // strlen($x)
            {
                var ps = fn.CallSignature.Parameters;
                if (ps != null && ps.Length > 0)
                {
                    // preg_*()
                    if (fname.StartsWith("preg_") && s_pcreWithPattern.Contains(fname))
                    {
                        if (!ps[0].IsUnpack)
                            CheckPCREPattern(ps[0].Expression);
                    }
                }
            }

            var orig = fn.FullName;
            // A leading backslash already selects the global function, so such calls are not
            // reported.
            if (!orig.OriginalName.IsFullyQualifiedName) // \chr(...) tells us that user want to use global version
            {
                var simple_name = orig.Name.QualifiedName.IsSimpleName;
                if (!simple_name) // strlen is not optimized if there is a namespace prefix
                {
                    // A fallback name means the call resolves in the current namespace first and
                    // falls back to the global function; for names in the special set this
                    // triggers the warning.
                    if (orig.FallbackName.HasValue && s_compile_special_func.Contains(fname))
                    {
                        HandleError(new UnoptimizedNativeFunctionInvocationError(orig.Span, fname.Value, fn.GetNamingContext()));
                    }
                }
            }
        }

        private void CheckPCREPattern(Expression patternExpression)
        {
            // Only patterns whose value is known at analysis time and is a string are compiled.
            if (ExpressionValue.TryGetValue(patternExpression, out var pattern))
            {
                if (pattern is string strval)
                {
                    try
                    {
                        // The regex is constructed only to trigger parse errors; the object itself
                        // is not used.
                        var regex = new Peachpie.Library.RegularExpressions.Regex(strval);
                    }
                    catch (Peachpie.Library.RegularExpressions.RegexParseException ex)
                    {
                        HandlePcreParseError(patternExpression, ex.Message, ex.Offset);
                    }
                    catch { }   // other exceptions should not be occuring, but we can't afford throwing them now, since Visitor.Walk is outside of analyzer Task and DirectFcnCall visiting occurs before any checking. We don't want any crashes.
                }
            }
        }

        /// <summary>
        /// Maps the parser's offset inside the pattern value back into the source literal so the
        /// error span starts at the broken character; without an offset or a literal, the whole
        /// expression is reported.
        /// </summary>
        private void HandlePcreParseError(Expression patternExpression, string message, int? offset)
        {
            var span = patternExpression.Span;
            if (offset.HasValue)
            {
                if (patternExpression is StringLiteral sl && sl.SourceText != null)
                {
                    // sl.SourceText includes quotes

                    var src = sl.SourceText;
                    bool esc = false;
                    // Starts at 1 to skip the opening quote and counts a backslash with its next
                    // character as one value character; for source "a\tb" and offset 2, 'a' and
                    // the escape pair consume the count and the span starts at 'b', index 4.
                    for (int i = offset.Value, k = 1; k < src.Length && i >= 0; k++)
                    {
                        if (i == 0)
                        {
                            // this char is the broken one:
                            if (k < span.Length)
                            {
                                span = Text.Span.FromBounds(span.Start + k, span.End);
                            }

                            break;
                        }

                        if (esc)
                        {
                            esc = false;
                            i--;
                        }
                        else if (src[k] == '\\')
                        {
                            esc = true;
                        }
                        else
                        {
                            i--;
                        }
                    }
                }
            }
            HandleError(new PCREPatternError(span, message, offset));
        }

        /// <summary>
        /// Regex functions whose first argument is a PCRE pattern.
        /// </summary>
        static readonly HashSet<Name> s_pcreWithPattern = new HashSet<Name>
        {
            new Name("preg_filter"), new Name("preg_grep"), new Name("preg_match_all"), new Name("preg_match"),
            new Name("preg_replace_callback"), new Name("preg_replace"), new Name("preg_split"),
        };

        /// <summary>
        /// Native function names whose call is reported as unoptimized when it is resolved through
        /// a namespace fallback.
        /// </summary>
        static readonly HashSet<Name> s_compile_special_func = new HashSet<Name>()
        {
            new Name("strlen"), // VisitStrLen
            new Name("is_null"), // VisitIsType
            new Name("is_bool"),
            new Name("is_long"),
            new Name("is_int"),
            new Name("is_integer"),
            new Name("is_float"),
            new Name("is_double"),
            new Name("is_string"),
            new Name("is_array"),
            new Name("is_object"),
            new Name("is_resource"),
            new Name("is_scalar"),
            new Name("boolval"),
            new Name("intval"),
            new Name("floatval"),
            new Name("doubleval"),
            new Name("strval"),
            new Name("defined"),
            new Name("chr"),
            new Name("ord"),
            new Name("call_user_func_array"),
            new Name("call_user_func"),
            new Name("in_array"),
            new Name("sizeof"),
            new Name("count"),
            new Name("get_class"),
            new Name("get_called_class"),
            new Name("gettype"),
            new Name("func_num_args"),
            new Name("func_get_args"),
            new Name("array_slice"),
            new Name("array_key_exists"),
            new Name("sprintf"),
            new Name("printf"),
            Name.CloneName,
        };
        #endregion
    }
}

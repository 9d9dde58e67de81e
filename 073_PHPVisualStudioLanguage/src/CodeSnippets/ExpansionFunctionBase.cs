using static PHP.VisualStudio.Language.EditorParts;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Linq;
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Query;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.ControlFlow;

namespace PHP.VisualStudio.Language.CodeSnippets {
    /// <summary>
    /// Base for snippet field functions. Subclasses give a value or, by overriding
    /// BuildIntelliSenseList, a list of choices.
    /// </summary>
    internal abstract class ExpansionFunctionBase : IVsExpansionFunction {
        /// <summary>
        /// The value returned from GetCurrentValue
        /// </summary>
        public abstract string CurrentValue { get; }

        /// <summary>
        /// Default value for an placeholder. By default, this is the same as the CurrentValue,
        /// but can be overriden if needed.
        /// </summary>
        public virtual string DefaultValue { get { return CurrentValue; } }

        /// <summary>
        /// The argument to FieldChanged. This is usually used to determine whether the value
        /// returned by CurrentValue has been changed.
        /// </summary>
        public string[]? Arguments { get; set; }

        /// <summary>
        /// Name of field to editor
        /// </summary>
        public string? FieldName { get; set; }

        // cache for the intellisense list
        private string[]? _list;

        /// <summary>
        /// The intellisense list for the field.
        /// </summary>
        public string[]? IntelliSenseList {
            // The list is built on first use and cached for the life of the function, so later
            // project changes are not reflected.
            get { return _list ??= BuildIntelliSenseList(); }
        }

        protected virtual string[]? BuildIntelliSenseList() { return null; }

        int IVsExpansionFunction.FieldChanged(string bstrField, out int fRequeryFunction) {
            // Asks to requery only when a changed field is named among the arguments in $name$
            // form.
            fRequeryFunction = Arguments?.Contains($"${bstrField}$") == true ? 1 : 0; // true : false;
            return VSConstants.S_OK;
        }

        int IVsExpansionFunction.GetCurrentValue(out string bstrValue, out int fHasCurrentValue) {
            bstrValue = CurrentValue;
            // A null value reports that there is no current value.
            fHasCurrentValue = bstrValue != null ? 1 : 0; // true : false;
            return VSConstants.S_OK;
        }

        int IVsExpansionFunction.GetDefaultValue(out string bstrValue, out int fHasDefaultValue) {
            bstrValue = DefaultValue;
            fHasDefaultValue = bstrValue != null ? 1 : 0; // true : false;
            return VSConstants.S_OK;
        }

        int IVsExpansionFunction.GetFunctionType(out uint pFuncType) {
            const uint list = 0; // list type
            const uint value = 1; // value type

            // A field with an IntelliSense list is a list function,
            // otherwise the function only provides a value.
            pFuncType = IntelliSenseList != null ? list : value;

            return VSConstants.S_OK;
        }

        int IVsExpansionFunction.GetListCount(out int iCount) {
            iCount = IntelliSenseList?.Length ?? 0;
            return VSConstants.S_OK;
        }

        int IVsExpansionFunction.GetListText(int iIndex, out string pbstrText) {
            // Indexes outside the list give null text rather than an exception.
            pbstrText = IntelliSenseList != null && iIndex < IntelliSenseList.Length && iIndex >= 0
                ? IntelliSenseList[iIndex]
                : null;
            return VSConstants.S_OK;
        }

        int IVsExpansionFunction.ReleaseFunction() {
            return VSConstants.S_OK;
        }
    }

    // This expansion function doesn't provide an IntelliSense
    // list of values.
    internal class IndexerExpansionFunction : ExpansionFunctionBase {
        /// <summary>
        /// The counter is shared by all instances, so each new function yields the next name: the
        /// first gives "Foo1", the next "Foo2". It is never reset and is not thread safe.
        /// </summary>
        private static int counter;
        int nameCount;

        public IndexerExpansionFunction() {
            nameCount = ++counter;
        }

        public override string CurrentValue {
            get { return "Foo" + nameCount.ToString(); }
        }
    }

    /// <summary>
    /// An expansion function that has a set of IntelliSense values
    /// </summary>
    internal class ExceptionClassListExpansionFunction : ExpansionFunctionBase {
        /// <summary>
        /// Text contained in the names of listed exception classes.
        /// </summary>
        private const string ExceptionClassName = "Exception";

        /// <summary>
        /// PHP Ast.
        /// </summary>
        private readonly GlobalCode _ast;

        /// <summary>
        /// Position of the caret.
        /// </summary>
        private readonly int _position;

        /// <summary>
        /// Constructs <see cref="ExceptionClassListExpansionFunction"/>.
        /// </summary>
        /// <param name="view">Text view.</param>
        public ExceptionClassListExpansionFunction(ITextView view) {
            // Uses the first PHP buffer whose AST belongs to a project; with none, _ast stays null
            // and the list is empty.
            foreach (var buffer in view.BufferGraph.GetTextBuffers(ClassifyUtils.IsPhpBuffer)) {
                var provider = AstProvider.GetProvider(buffer);
                if (provider != null && provider.Ast.GetProject() != null) {
                    _ast = provider.Ast;
                    break;
                }
            }

            var point = view.Caret.Position.Point.GetPoint(buffer => buffer.ContentType.IsOfType("Phalanger"), PositionAffinity.Predecessor);
            // Without a PHP caret position the naming context is resolved at offset 0.
            _position = point.HasValue ? point.Value.Position : 0;
        }

        /// <summary>
        /// Returns null, meaning no default available.
        /// </summary>
        public override string CurrentValue { get { return null; } }

        /// <summary>
        /// Determines whether a symbol is an exception class.
        /// </summary>
        /// <param name="type">Analyzed type.</param>
        /// <returns><code>True</code> if the given type is a exception class.</returns>
        bool IsExceptionClassSymbol(ITypeNode type) {
            // Any non-interface type whose name contains "Exception" counts, without checking its
            // base class.
            return type != null && !type.IsInterface && type.Name.Contains(ExceptionClassName);
        }

        /// <summary>
        /// Return a naming context based on the namespace declaration
        /// in effect at the given position.
        /// </summary>
        /// <param name="position">Position from which to get the naming context.</param>
        /// <returns>The naming context based on the namespace declaration at the given position.</returns>
        NamingContext ResolveNamingAt(int position) {
            NamespaceDecl? current = null;

            // scan for namespcae declaration untill caret position
            foreach (var ns in _ast.EnumerateNamespaceDecl()) {
                // A valid span marks the statement form, which applies only to declarations
                // starting before the position; the loop relies on declarations being in source
                // order to stop early.
                if (ns.Span.IsValid) {
                    // syntax like namespace A\B; configures the namespace after the declaration
                    if (ns.Span.Start >= position) {
                        break;
                    }
                    current = ns;
                } else if (ns.Body != null){
                    if (ns.Body.Span.IsValid) {
                        // syntax like namespace A\B { ... } applies when its body starts before the position
                        if (ns.Body.Span.Start < position) {
                            current = ns;
                        }
                    }
                }
            }

            // A null declaration gives the naming context outside any namespace.
            return Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(current, _ast);
        }

        /// <summary>
        /// Build the intellisense list.
        /// </summary>
        /// <returns>The intellisense list</returns>
        protected override string[]? BuildIntelliSenseList() {
            string[] result = ArrayUtils.EmptyStrings;

            if (_ast != null) {

                // currently working on the whole project
                IProjectContainer project = _ast.GetProject();
                if (project != null && project.Analysis != null) {
                    NamingContext naming = ResolveNamingAt(_position);

                    // get short name of analyzed type using current naming context
                    result = project.Analysis.Tables.Types
                        .Where(x => IsExceptionClassSymbol(x))
                        .OfType<INodeWithQualifiedName>()
                        .Select(x => x.QualifiedName.ToShortString(AliasKind.Type, naming)).ToArray();

                    // sort results
                    Array.Sort(result, StringComparer.InvariantCultureIgnoreCase);
                }
            }
            return result;
        }
    }
}

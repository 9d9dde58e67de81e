/*
 * Tracks the debugger's current stack frame and turns it into inline values for the PHP editor.
 * DTE context changes record the frame's file, its 1-based line and whether it is a CLR module,
 * then raise OnContextChanged, which view controllers use to recompute; option changes and debug
 * mode changes raise it too. ResolveInlineValues walks the AST scope around the break line to list
 * expressions, and EvaluateExpressionAsync sends each one to the PHP debug session of the current
 * process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.CodeSense.DebugInlines;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Debugger;
using static Renvilia.VisualStudio.Shell.Services;
using EnvDTE;
using EnvDTE90a;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.VisualStudio.Features;

namespace PHP.VisualStudio.Language.Editor.DebugInlines
{
    [Export(typeof(DebugInlinesController))]
    class DebugInlinesController : IDisposable
    {
        public const string AdornmentLayerName = "DebugInlines";

        public event EventHandler OnContextChanged;

        /// <summary>
        /// True only while a frame with a known file is recorded and the debugger is in break mode.
        /// Leaving break mode clears the file, so this stays false until a new frame arrives.
        /// </summary>
        public bool IsInBreakMode => CurrentFileName != null && VsDebugger.IsInBreakMode;

        public string CurrentFileName { get; private set; }

        public uint CurrentLine { get; private set; }

        public bool IsClr { get; private set; } = false;

        public bool IsEnabled { get; private set; } = false;

        readonly IOptionsService _options;
        readonly DebuggerEvents _debuggerEvents;

        /// <summary>
        /// Wraps the resolution so that an ArgumentOutOfRangeException, including the one thrown
        /// below when the break line cannot be mapped, yields an empty list.
        /// </summary>
        public IReadOnlyList<InlineValuesResolver.InlineValue> ResolveInlineValues(ITextView view, GlobalCode ast)
        {
            try
            {
                return ResolveInlineValuesInternal(view, ast);
            }
            catch (ArgumentOutOfRangeException)
            {
                // ClassifyUtils.MapSourcePosition sometimes throws exceptions
                return EmptyArray<InlineValuesResolver.InlineValue>.Instance;
            }
        }

        IReadOnlyList<InlineValuesResolver.InlineValue> ResolveInlineValuesInternal(ITextView view, GlobalCode ast)
        {
            // Nothing is resolved unless the AST belongs to the file the debugger stopped in
            // (compared ignoring case) and a line has been recorded.
            if (ast == null || !IsInBreakMode || CurrentLine <= 0 || !string.Equals(CurrentFileName, ast.ContainingSourceUnit.FilePath, StringComparison.InvariantCultureIgnoreCase))
            {
                return EmptyArray<InlineValuesResolver.InlineValue>.Instance;
            }

            var textVersion = AstProperties.GetTextVersion(ast);
            if (textVersion == null)
            {
                return EmptyArray<InlineValuesResolver.InlineValue>.Instance;
            }

            var snapshot = textVersion.TextBuffer.CurrentSnapshot;

            var line = view.TextBuffer.CurrentSnapshot.GetLineFromLineNumber((int)CurrentLine - 1);
            var previousOriginalPosition = ClassifyUtils.MapSourcePosition(view, line.End.Position, textVersion.TextBuffer);

            // maps the position from the debugee code version to the actual one
            if (previousOriginalPosition < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Takes the whole line around the mapped position and tracks it back to the text
            // version the AST was built from, so the span matches the AST's offsets after later
            // edits.
            var element = snapshot.GetLineFromPosition(previousOriginalPosition).Extent.Span;
            var mappedPosition = element.TrackSpan(snapshot.Version, textVersion, SpanTrackingMode.EdgeInclusive);
            // Values are searched in the function that contains the break line, or in the whole
            // global code when there is none. CLR frames use a resolver that writes plain names
            // and dotted member access.
            var scope = InlineValuesResolver.ResolveFunctionScope(GlobalCodeNode.GetNode(ast), mappedPosition.ToSpan()) ?? (ILangElement)ast;
            var result = new List<InlineValuesResolver.InlineValue>();
            var resolver = IsClr
                ? new ClrInlineValuesResolver(mappedPosition.ToSpan(), scope)
                : new InlineValuesResolver(mappedPosition.ToSpan(), scope);
            // Keeps only values with a non-blank expression and a valid span; the visit below
            // reports each value it finds here.
            resolver.Callback += value =>
            {
                if (!string.IsNullOrWhiteSpace(value.Expression) && value.Span.IsValid)
                {
                    result.Add(value);
                }
            };

            scope.VisitMe(resolver);
            return result;
        }

        /// <summary>
        /// Returns null instead of throwing when the expression is empty, the debugger is not in
        /// break mode, there is no current process, or no PHP debug session exists for its id. A
        /// COMException is also turned into null after being passed to TrackHelpers.
        /// </summary>
        public async Task<string> EvaluateExpressionAsync(string expression, TimeSpan timeout = default(TimeSpan), CancellationToken cancellation = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(expression) || !IsInBreakMode)
            {
                return null;
            }

            try
            {
                var process = Services.DTE.Debugger.CurrentProcess;
                if (process == null)
                {
                    return null;
                }
                var session = PhpDebugger.GetPhpDebugSession(process.ProcessID);
                if (session == null)
                {
                    return null;
                }
                using (TrackHelpers.TrackDuration("EvaluateExpressionAsync"))
                {
                    return await session.EvaluateExpressionAsync(expression, timeout, cancellation);
                }
            }
            catch (COMException ex)
            {
                TrackHelpers.TrackException(ex);
                return null; // failed to execute
            }
        }

        class ClrInlineValuesResolver : InlineValuesResolver
        {
            public ClrInlineValuesResolver(Renvilia.PHP.Text.Span position, Renvilia.PHP.Syntax.Ast.IAstNode scope) : base(position, scope)
            {
            }

            /// <summary>
            /// For CLR frames a variable is written as its bare name and a property as "obj.prop".
            /// </summary>
            protected override string GetExpression(VariableName variable) => variable.Value;

            protected override string GetExpression(VariableName memberOf, VariableName property) => memberOf.Value + "." + property.Value;
        }

        /// <summary>
        /// Subscribes to DTE debugger context changes, to the advanced options when an options
        /// service exists, and to debug mode changes.
        /// </summary>
        private DebugInlinesController()
        {
            _debuggerEvents = Services.DTE.Events.DebuggerEvents;
            _debuggerEvents.OnContextChanged += DebuggerEvents_OnContextChanged;
            _options = OptionsService.GetOptions();
            if (_options != null)
            {
                _options.AdvancedOptions.OnOptionChanged += AdvancedOptions_OnOptionChanged;
            }

            VsDebugger.OnDebugModeChange += VsDebugger_OnDebugModeChange;
        }

        void AdvancedOptions_OnOptionChanged(object sender, OptionChangedEventArgs e)
        {
            // Toggling ShowDebugInlines raises the event only while stopped.
            if (e.OptionName == nameof(IAdvancedOptions.ShowDebugInlines) && IsInBreakMode) // if not in break mode no change
            {
                FireContextChanged();
            }
        }

        void FireContextChanged()
        {
            // IsEnabled is recomputed before listeners run, so they read the current option and
            // license state.
            UpdateIsEnabled();
            OnContextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A frame counts as CLR when its module name ends in .dll or .exe, ignoring case (for
        /// example "App.DLL"). A null frame or module does not count.
        /// </summary>
        bool IsClrStackFrame(StackFrame frame) => frame?.Module is string module &&
            (module.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || module.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));

        void VsDebugger_OnDebugModeChange(object sender, VsDebugger.DbgModeChangeArgs e)
        {
            // Leaving break mode forgets the frame so that IsInBreakMode turns false for
            // listeners. IsEnabled is not recomputed on this path.
            if (!VsDebugger.IsInBreakMode)
            {
                CurrentFileName = null;
                CurrentLine = 0;
            }

            OnContextChanged?.Invoke(this, EventArgs.Empty);
        }

        // This code is also called when the user switches to a different call stack (not only when the debugger advanced).
        void DebuggerEvents_OnContextChanged(Process NewProcess, Program NewProgram, EnvDTE.Thread NewThread, StackFrame NewStackFrame)
        {
            // Only StackFrame2 carries a file name and line; for other frames the previously
            // recorded location stays.
            if (NewStackFrame is StackFrame2 newStackFrame2)
            {
                CurrentFileName = newStackFrame2.FileName;
                CurrentLine = newStackFrame2.LineNumber;
            }

            IsClr = IsClrStackFrame(NewStackFrame);
            FireContextChanged();
        }

        void UpdateIsEnabled()
        {
            // A missing options service counts as the option being on, and the DebugInlines
            // license check must pass as well.
            IsEnabled = (_options == null || _options.AdvancedOptions.ShowDebugInlines)
                && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.DebugInlines, true);
        }

        public void Dispose()
        {
            // Detaches the DTE and options handlers attached in the constructor.
            _debuggerEvents.OnContextChanged -= DebuggerEvents_OnContextChanged;
            if (_options != null)
            {
                _options.AdvancedOptions.OnOptionChanged -= AdvancedOptions_OnOptionChanged;
            }
        }
    }
}

using System;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// One frame of a DBGp <c>stack_get</c> response. Level 0 is the top of the stack.
    /// </summary>
    internal sealed class PhpStackFrame
    {
        /// <param name="frameKind">The DBGp <c>type</c> attribute of the frame: "file" or "eval".</param>
        public PhpStackFrame(PhpThread thread, string functionName, string fileName, uint lineNo, int frameId, int level, string frameKind, bool isInPhar)
        {
            Thread = thread;
            FunctionName = functionName;
            FileName = fileName;
            LineNo = lineNo;
            FrameId = frameId;
            Level = level;
            FrameKind = frameKind;
            IsInPhar = isInPhar;
        }

        public PhpThread Thread { get; }

        public string FunctionName { get; }

        public string FileName { get; }

        public uint LineNo { get; }

        /// <summary>
        /// The position of the frame in the response it came from.
        /// </summary>
        public int FrameId { get; }

        /// <summary>
        /// The DBGp stack depth, passed as <c>-d</c> to the commands that read this frame.
        /// </summary>
        public int Level { get; }

        public string FrameKind { get; }

        public bool IsInPhar { get; }

        public bool IsTopLevel => Level == 0;

        /// <summary>
        /// Evaluates PHP code on this frame in the process of its thread. An expression with side
        /// effects is cached on the frame with its result, so evaluating it again reads the result.
        /// </summary>
        public void EvaluateText(string text, Action<PhpEvaluationResult> completion)
        {
            Thread.Process.EvaluateText(text, this, completion, saveEvalResult: true);
        }

        private string _cachedExpression;

        /// <summary>
        /// Remembers an expression with side effects whose result the evaluation stores in
        /// <see cref="PhpDebuggerTools.EvalCachePropertyFullName"/>.
        /// </summary>
        public void SetCachedExpression(string expression)
        {
            _cachedExpression = expression;
        }

        /// <summary>
        /// The expression cached on this frame is replaced by its stored result, so evaluating
        /// it again does not repeat its side effects.
        /// </summary>
        public void ReplaceCachedExpression(ref string expression)
        {
            if (_cachedExpression != null && string.Equals(expression, _cachedExpression, StringComparison.Ordinal))
            {
                expression = PhpDebuggerTools.EvalCachePropertyFullName;
            }
        }

        /// <summary>
        /// DBGp knows only "file" and "eval" frames; any other kind is one the engine made up
        /// (for example after a fatal error), where nothing can be evaluated.
        /// </summary>
        public bool IsSynthetic =>
            !string.Equals(FrameKind, "file", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(FrameKind, "eval", StringComparison.OrdinalIgnoreCase);
    }
}

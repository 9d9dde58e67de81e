/*
 * Evaluates a watch or immediate expression in up to two stages. Unless the expression starts with
 * ".", it is first tried as a property lookup through `GetProperty`. If that answer carries
 * `InvisibleVariableErrorCode`, the expression is evaluated again as full code through
 * `EvaluateText`. When side effects are forbidden and the parser flags them, an error result is
 * returned instead of running the code. The asynchronous path chains the stages through callbacks,
 * while the synchronous path waits up to the timeout for each stage.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Linq;
using System.Threading;
using PHP.Utils;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    class UncalculatedAD7Expression : IDebugExpression2
    {
        /// <summary>
        /// The result error code that makes both paths retry with forced code evaluation.
        /// </summary>
        private const int InvisibleVariableErrorCode = 300;

        private readonly AD7StackFrame _frame;
        private readonly string _expression;
        /// <summary>
        /// Set to true whenever the property path is taken and never set back to false, so it stays
        /// true for any later result from this instance.
        /// </summary>
        private bool _writable;

        public UncalculatedAD7Expression(AD7StackFrame frame, string expression) {
            _frame = frame;
            _expression = expression;
            _writable = false;
        }

        #region IDebugExpression2 Members

        int IDebugExpression2.Abort() {
            return VSConstants.E_NOTIMPL;
        }
        int IDebugExpression2.EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback) {
            // Asynchronous results are wrapped with `uncalculated: true`, while synchronous ones
            // use false.
            Action<PhpEvaluationResult> exprEvaluated = (obj) => {
                _frame.Engine.Send(
                    new AD7ExpressionEvaluationCompleteEvent(
                        this,
                        new AD7Property(_frame, obj, _writable, uncalculated: true)),
                    AD7ExpressionEvaluationCompleteEvent.IID,
                    _frame.Engine,
                    _frame.Thread);
            };

            // when the variable is reported as invisible, evaluate the expression as code instead
            Action<PhpEvaluationResult> falsePositively = (obj) => {
                // The retry is forced and sends its result straight to `exprEvaluated`, so there
                // is at most one retry.
                if (obj != null && obj.ErrorCode == InvisibleVariableErrorCode) {
                    evaluateExpression(dwFlags, exprEvaluated, true);
                }
                else {
                    exprEvaluated(obj);
                }
            };

            evaluateExpression(dwFlags, falsePositively);

            return VSConstants.S_OK;
        }

        int IDebugExpression2.EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult) {
            // Each stage can use the full `dwTimeout`, so in the worst case the call waits about
            // twice that long.
            var result = EvaluateAndWait(dwFlags, dwTimeout, false);
            if (result != null && result.ErrorCode == InvisibleVariableErrorCode) {
                result = EvaluateAndWait(dwFlags, dwTimeout, true);
            }

            if (result == null) {
                ppResult = null;
                return VSConstants.E_FAIL;
            }
            else {
                ppResult = new AD7Property(_frame, result, _writable, uncalculated: false);
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// Uses the same 100 ms slicing as `GetPropertyAD7Expression`. It returns null if nothing
        /// arrived in time; a callback that arrives later only writes a local variable that is no
        /// longer read.
        /// </summary>
        private PhpEvaluationResult EvaluateAndWait(enum_EVALFLAGS dwFlags, uint dwTimeout, bool forceEval) {
            AutoResetEvent completion = new AutoResetEvent(false);
            PhpEvaluationResult result = null;
            Action<PhpEvaluationResult> exprEvaluated = (obj) => { result = obj; completion.Set(); };

            evaluateExpression(dwFlags, exprEvaluated, forceEval);

            // we approximate synchronous evaluation by repeatedly sleeping to check if
            // async evaluation completed
            while (!completion.WaitOne(Math.Min((int)dwTimeout, 100))) {
                if (dwTimeout <= 100) {
                    break;
                }
                else {
                    dwTimeout -= 100;
                    continue;
                }
            }

            return result;
        }

        private void evaluateExpression(enum_EVALFLAGS dwFlags, Action<PhpEvaluationResult> exprEvaluated, bool forceEval = false) {
            // Internal commands skip parsing, the property path and the side-effect check.
            if (!IsInternalCommand(_expression)) {
                PhpExpressionInfo expinfo = new PhpExpressionInfo(_expression);
                // The property path is taken when not forced and the text either fails to parse as
                // PHP or converts to a property name. A use of an auto-global passes a null frame.
                if (!forceEval && (!expinfo.IsValid || expinfo.TryConvertToPropertyName(out var _))) {
                    _writable = true;
                    _frame.Thread.GetDebuggedThread().Process.GetProperty(_expression, expinfo.IsAutoGlobalVarUse ? null : _frame.StackFrame, exprEvaluated);
                    return;
                }

                // Reached by parseable expressions that are not property names, and by forced
                // retries. When the flags forbid side effects and the parser reports them, a
                // result carrying the message is delivered in place of running the code.
                if ((dwFlags & enum_EVALFLAGS.EVAL_NOSIDEEFFECTS) != 0 && expinfo.HasSideEfects) {
                    exprEvaluated(new PhpEvaluationResult(_frame.Thread.GetDebuggedThread().Process, "This expression causes side effects and will not be evaluated",
                        _expression, _frame.StackFrame, true, 0));
                    return;
                }
            }

            // cannot directly set property => evaluate the expression as complete code
            _frame.StackFrame.EvaluateText(_expression, exprEvaluated);
        }

        /// <summary>
        /// True when the expression begins with "."; a null expression throws
        /// `NullReferenceException`.
        /// </summary>
        internal static bool IsInternalCommand(string expression)
        {
            return expression.StartsWith(".");
        }

        #endregion
    }
}

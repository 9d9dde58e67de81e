/*
 * Evaluates one named property through the debugged process's `GetProperty`, either in the frame's
 * scope or, when flagged global, with no frame. The asynchronous path sends a completion event
 * whose `AD7Property` carries the writable flag. The synchronous path waits on an `AutoResetEvent`
 * in slices of at most 100 ms until the callback arrives or the timeout runs out.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Linq;
using System.Threading;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    internal class GetPropertyAD7Expression : IDebugExpression2
    {
        private readonly AD7StackFrame _frame;
        private readonly string _expression;
        private readonly bool _writable;
        private readonly bool _global;

        public GetPropertyAD7Expression(AD7StackFrame frame, string expression, bool writable = false, bool global = false) {
            _frame = frame;
            _expression = expression;
            _writable = writable;
            _global = global;
        }

        #region IDebugExpression2 Members

        int IDebugExpression2.Abort() {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugExpression2.EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback) {
            // Passing null in place of a frame is how a global lookup is requested.
            _frame.Thread.GetDebuggedThread().Process.GetProperty(_expression, _global ? null : _frame.StackFrame, (result) => {
                _frame.Engine.Send(
                    new AD7ExpressionEvaluationCompleteEvent(
                        this,
                        new AD7Property(_frame, result, _writable)),
                    AD7ExpressionEvaluationCompleteEvent.IID,
                    _frame.Engine,
                    _frame.Thread);
            });

            return VSConstants.S_OK;
        }

        int IDebugExpression2.EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback,
            out IDebugProperty2 ppResult) {
            // The callback can run on another thread; it stores the result and then signals this
            // event.
            AutoResetEvent completion = new AutoResetEvent(false);
            PhpEvaluationResult result = null;
            _frame.Thread.GetDebuggedThread().Process.GetProperty(_expression, _global ? null : _frame.StackFrame, (obj) => { result = obj; completion.Set(); });
            // we approximate synchronous evaluation by repeatedly sleeping to check if
            // async evaluation completed
            waitAsync(dwTimeout, completion);
            // A null result means either that the callback delivered null or that it did not
            // arrive before the timeout.
            if (result == null) {
                ppResult = null;
                return VSConstants.E_FAIL;
            }
            else {
                ppResult = new AD7Property(_frame, result, _writable);
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// Waits in slices of at most 100 ms, taking 100 off the budget each round. With a timeout
        /// of 250, it waits 100 (budget 150), 100 (budget 50), then 50 and stops. A timeout of 0
        /// gives a single check with no waiting.
        /// </summary>
        private static void waitAsync(uint dwTimeout, AutoResetEvent completion) {
            while (!completion.WaitOne(Math.Min((int)dwTimeout, 100))) {
                if (dwTimeout <= 100) {
                    break;
                }
                else {
                    dwTimeout -= 100;
                    continue;
                }
            }
        }
        #endregion
    }
}

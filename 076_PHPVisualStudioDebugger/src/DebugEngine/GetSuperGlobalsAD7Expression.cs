/*
 * Builds a container of the PHP superglobals for the frame's stack frame by calling the process
 * synchronously, and wraps it in a read-only `AD7Property`. The asynchronous path sends the
 * completion event before it returns; the synchronous path returns E_FAIL when no container is
 * built.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Threading;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    class GetSuperGlobalsAD7Expression : IDebugExpression2
    {
        private readonly AD7StackFrame _frame;

        public GetSuperGlobalsAD7Expression(AD7StackFrame frame) {
            _frame = frame;
        }

        #region IDebugExpression2 Members

        int IDebugExpression2.Abort() {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugExpression2.EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback) {
            // Because the container is built synchronously, the completion event is sent on the
            // calling thread before `EvaluateAsync` returns.
            var prop = _frame.Thread.GetDebuggedThread().Process.CreateSuperglobalsContainer(_frame.StackFrame);
            _frame.Engine.Send(
				new AD7ExpressionEvaluationCompleteEvent(
					this,
					new AD7Property(_frame, prop, false)),
				AD7ExpressionEvaluationCompleteEvent.IID,
				_frame.Engine,
				_frame.Thread);

            return VSConstants.S_OK;
        }

        int IDebugExpression2.EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult) {
            var prop = _frame.Thread.GetDebuggedThread().Process.CreateSuperglobalsContainer(_frame.StackFrame);
            if (prop == null) {
                ppResult = null;
                return VSConstants.E_FAIL;
            }

            ppResult = new AD7Property(_frame, prop, false);
            return VSConstants.S_OK;
        }

        #endregion
    }
}

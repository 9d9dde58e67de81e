/*
 * Turns one PhpStackFrame into the frame object that the IDE lists in the call stack and evaluates
 * expressions against. The constructor builds an AD7MemoryAddress and an AD7DocumentContext for
 * the frame's file and line once. The code-context, document-context and language calls all return
 * or delegate to those objects. SetFrameInfo fills FRAMEINFO both for GetInfo and for AD7Thread's
 * frame enumeration. Reading locals hands the work to the process, and parsed expressions receive
 * this frame as their context.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// One frame of the stack the process read at a stop; it is also the context that PHP
    /// expressions typed in the IDE are evaluated in.
    /// </summary>
    class AD7StackFrame : IDebugStackFrame2, IDebugExpressionContext2
    {
        /// <summary>
        /// Built once in the constructor and shared by every call that returns a code or document
        /// context, so repeated calls give the same objects.
        /// </summary>
        private readonly AD7DocumentContext _documentContext;

        public AD7StackFrame(AD7Engine engine, AD7Thread thread, PhpStackFrame stackFrame)
        {
            Engine = engine;
            Thread = thread;
            StackFrame = stackFrame;

            // DBGp lines are one-based, TEXT_POSITION lines zero-based.
            var position = new TEXT_POSITION { dwLine = stackFrame.LineNo > 0 ? stackFrame.LineNo - 1 : 0, dwColumn = 0 };
            var codeContext = new AD7MemoryAddress(engine, stackFrame.FileName, stackFrame.LineNo, stackFrame.FunctionName);
            // Start and end are the same position, so the frame marks a single line rather than a
            // range. The phar flag is passed through unchanged.
            _documentContext = new AD7DocumentContext(stackFrame.FileName, position, position, codeContext, stackFrame.IsInPhar);
        }

        public AD7Engine Engine { get; }

        public AD7Thread Thread { get; }

        public PhpStackFrame StackFrame { get; }

        /// <summary>
        /// The function name carries the line when FIF_FUNCNAME_LINES is asked for, as "f() Line
        /// 12". The stack range is the DBGp level, so frames compare by depth.
        /// </summary>
        public void SetFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, out FRAMEINFO frameInfo)
        {
            frameInfo = new FRAMEINFO();
            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
            {
                var name = StackFrame.FunctionName;
                if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_LINES) != 0)
                {
                    // FIF_FUNCNAME_LINES has no effect without FIF_FUNCNAME, because it is tested
                    // only inside that branch.
                    name += " Line " + StackFrame.LineNo;
                }
                frameInfo.m_bstrFuncName = name;
                frameInfo.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
            }
            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
            {
                frameInfo.m_bstrLanguage = AD7ProgramNode.EngineName;
                frameInfo.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
            }
            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_MODULE) != 0 && StackFrame.FileName != null)
            {
                frameInfo.m_bstrModule = System.IO.Path.GetFileName(StackFrame.FileName);
                frameInfo.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_MODULE;
            }
            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_STACKRANGE) != 0)
            {
                // Min and max are both the level, so each frame covers a single point.
                frameInfo.m_addrMin = (ulong)StackFrame.Level;
                frameInfo.m_addrMax = (ulong)StackFrame.Level;
                frameInfo.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_STACKRANGE;
            }
            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
            {
                frameInfo.m_pFrame = this;
                frameInfo.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
            }
            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
            {
                // Every frame claims to have debug info, and none is ever reported as stale code.
                frameInfo.m_fHasDebugInfo = 1;
                frameInfo.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
            }
            if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_STALECODE) != 0)
            {
                frameInfo.m_fStaleCode = 0;
                frameInfo.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_STALECODE;
            }
        }

        #region IDebugStackFrame2 Members

        int IDebugStackFrame2.GetCodeContext(out IDebugCodeContext2 ppCodeCxt)
        {
            ppCodeCxt = _documentContext.CodeContext;
            return VSConstants.S_OK;
        }

        int IDebugStackFrame2.GetDocumentContext(out IDebugDocumentContext2 ppCxt)
        {
            ppCxt = _documentContext;
            return VSConstants.S_OK;
        }

        int IDebugStackFrame2.GetName(out string pbstrName)
        {
            pbstrName = StackFrame.FunctionName;
            return VSConstants.S_OK;
        }

        int IDebugStackFrame2.GetInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, FRAMEINFO[] pFrameInfo)
        {
            SetFrameInfo(dwFieldSpec, out pFrameInfo[0]);
            return VSConstants.S_OK;
        }

        int IDebugStackFrame2.GetPhysicalStackRange(out ulong paddrMin, out ulong paddrMax)
        {
            // The same single-point range, based on the level, that FIF_STACKRANGE reports in
            // SetFrameInfo.
            paddrMin = (ulong)StackFrame.Level;
            paddrMax = (ulong)StackFrame.Level;
            return VSConstants.S_OK;
        }

        int IDebugStackFrame2.GetExpressionContext(out IDebugExpressionContext2 ppExprCxt)
        {
            // The frame is its own expression context, so ParseText below receives whatever the
            // IDE types while this frame is selected.
            ppExprCxt = this;
            return VSConstants.S_OK;
        }

        int IDebugStackFrame2.GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
        {
            // Delegates to the frame's code context, so the frame and its address report the same
            // language.
            return ((IDebugCodeContext2)_documentContext.CodeContext).GetLanguageInfo(ref pbstrLanguage, ref pguidLanguage);
        }

        int IDebugStackFrame2.GetDebugProperty(out IDebugProperty2 ppProperty)
        {
            ppProperty = null;
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The locals of the frame (context_get), which the process follows with the Superglobals
        /// and Constants containers. Every filter gets the same list: DBGp does not tell arguments
        /// from other locals. dwTimeout is in milliseconds; INFINITE (0xFFFFFFFF) waits for good.
        /// </summary>
        int IDebugStackFrame2.EnumProperties(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, ref Guid guidFilter, uint dwTimeout, out uint pcelt, out IEnumDebugPropertyInfo2 ppEnum)
        {
            pcelt = 0;
            ppEnum = null;
            // The process is reached through the thread. A thread with no process gives E_FAIL
            // before anything is sent.
            var process = Thread.GetDebuggedThread().Process;
            if (process == null)
            {
                return VSConstants.E_FAIL;
            }

            PhpEvaluationResult[] locals = null;
            var completion = new ManualResetEvent(false);
            // The callback stores the list before it sets the event, so after a successful wait,
            // locals holds the callback's value.
            process.EnumFrameProperties(StackFrame, (result) => { locals = result; completion.Set(); });
            // unchecked maps INFINITE to -1, which WaitOne takes as no limit. A timeout or a null
            // list gives E_FAIL with pcelt 0 and no enumerator.
            if (!completion.WaitOne(unchecked((int)dwTimeout)) || locals == null)
            {
                return VSConstants.E_FAIL;
            }

            var properties = new DEBUG_PROPERTY_INFO[locals.Length];
            for (int i = 0; i < locals.Length; i++)
            {
                // writable: true only allows edits in principle; each property's IsWritable still
                // refuses containers, constants and readonly members. Every value is built now
                // with the same timeout, so the whole call can take longer than dwTimeout.
                properties[i] = new AD7Property(this, locals[i], writable: true).ConstructDebugPropertyInfo(dwFields, nRadix, dwTimeout);
            }
            pcelt = (uint)properties.Length;
            ppEnum = new AD7PropertyInfoEnum(properties);
            return VSConstants.S_OK;
        }

        int IDebugStackFrame2.GetThread(out IDebugThread2 ppThread)
        {
            ppThread = Thread;
            return VSConstants.S_OK;
        }

        #endregion

        #region IDebugExpressionContext2 Members

        int IDebugExpressionContext2.GetName(out string pbstrName)
        {
            pbstrName = StackFrame.FunctionName;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Nothing is parsed here: the expression is checked when it is evaluated. The name of
        /// the Superglobals container stands for the container itself.
        /// </summary>
        int IDebugExpressionContext2.ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
        {
            pbstrError = null;
            pichError = 0;
            // The ordinal comparison means only the exact name, in the same case, selects the
            // container. Every other text, valid or not, becomes an UncalculatedAD7Expression, and
            // pbstrError stays null.
            ppExpr = string.Equals(pszCode, PhpEvaluationResult.SuperGlobalsContainerName, StringComparison.Ordinal)
                ? new GetSuperGlobalsAD7Expression(this)
                : (IDebugExpression2)new UncalculatedAD7Expression(this, pszCode);
            return VSConstants.S_OK;
        }

        #endregion
    }
}

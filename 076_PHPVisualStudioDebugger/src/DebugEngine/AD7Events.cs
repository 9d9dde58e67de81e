/*
 * Defines the event objects the debug engine hands to the IDE. Three base classes fix the event
 * attributes: asynchronous, asynchronous stop and synchronous. Every concrete event derives from
 * one of them, implements the matching IDebug event interface and takes its IID from that
 * interface's GUID, so the two stay in step. Payloads such as exit codes, breakpoints, exceptions
 * and evaluation results are stored at construction and only read back by the interface getters.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// The events the engine sends to the session debug manager. Each event class carries the IID
    /// of the interface it stands for, which <see cref="AD7Engine.Send"/> passes on.
    /// </summary>
    class AD7AsynchronousEvent : IDebugEvent2
    {
        int IDebugEvent2.GetAttributes(out uint pdwAttrib)
        {
            // Asynchronous events need no reply from the IDE, so the engine carries on after
            // sending one.
            pdwAttrib = (uint)enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Stops the debuggee: the IDE enters break mode until it continues the program.
    /// </summary>
    class AD7StoppingEvent : IDebugEvent2
    {
        int IDebugEvent2.GetAttributes(out uint pdwAttrib)
        {
            // EVENT_ASYNC_STOP marks a stopping event that the engine sends without waiting. Its
            // subclasses here are the load-complete, entry-point, step-complete, break, breakpoint
            // and exception events.
            pdwAttrib = (uint)enum_EVENTATTRIBUTES.EVENT_ASYNC_STOP;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// The IDE answers with <see cref="IDebugEngine2.ContinueFromSynchronousEvent"/>.
    /// </summary>
    class AD7SynchronousEvent : IDebugEvent2
    {
        int IDebugEvent2.GetAttributes(out uint pdwAttrib)
        {
            // Of the events in this file, only the program-destroy event derives from this base.
            pdwAttrib = (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS;
            return VSConstants.S_OK;
        }
    }

    sealed class AD7EngineCreateEvent : AD7AsynchronousEvent, IDebugEngineCreateEvent2
    {
        /// <summary>
        /// Every sealed event sets its IID this way, from the GUID of the interop interface it
        /// implements, so the IID and the interface cannot disagree.
        /// </summary>
        public static readonly System.Guid IID = typeof(IDebugEngineCreateEvent2).GUID;

        /// <summary>
        /// Typed as the interface, so GetEngine hands the engine back without a cast.
        /// </summary>
        private readonly IDebugEngine2 _engine;

        public AD7EngineCreateEvent(AD7Engine engine)
        {
            _engine = engine;
        }

        int IDebugEngineCreateEvent2.GetEngine(out IDebugEngine2 engine)
        {
            engine = _engine;
            return VSConstants.S_OK;
        }
    }

    sealed class AD7ProgramCreateEvent : AD7AsynchronousEvent, IDebugProgramCreateEvent2
    {
        /// <summary>
        /// Carries no payload, only its IID and the asynchronous attributes it inherits.
        /// </summary>
        public static readonly System.Guid IID = typeof(IDebugProgramCreateEvent2).GUID;
    }

    /// <summary>
    /// Synchronous, so the engine lets go of the program only when the IDE has seen the event.
    /// </summary>
    sealed class AD7ProgramDestroyEvent : AD7SynchronousEvent, IDebugProgramDestroyEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugProgramDestroyEvent2).GUID;

        private readonly uint _exitCode;

        public AD7ProgramDestroyEvent(uint exitCode)
        {
            _exitCode = exitCode;
        }

        int IDebugProgramDestroyEvent2.GetExitCode(out uint exitCode)
        {
            // Returns the exit code given to the constructor unchanged.
            exitCode = _exitCode;
            return VSConstants.S_OK;
        }
    }

    sealed class AD7ThreadCreateEvent : AD7AsynchronousEvent, IDebugThreadCreateEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugThreadCreateEvent2).GUID;
    }

    sealed class AD7ThreadDestroyEvent : AD7AsynchronousEvent, IDebugThreadDestroyEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugThreadDestroyEvent2).GUID;

        private readonly uint _exitCode;

        public AD7ThreadDestroyEvent(uint exitCode)
        {
            _exitCode = exitCode;
        }

        int IDebugThreadDestroyEvent2.GetExitCode(out uint exitCode)
        {
            // Returns the thread's exit code exactly as it was passed in.
            exitCode = _exitCode;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// The program is loaded; the IDE binds its breakpoints now and then continues.
    /// </summary>
    sealed class AD7LoadCompleteEvent : AD7StoppingEvent, IDebugLoadCompleteEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugLoadCompleteEvent2).GUID;
    }

    sealed class AD7EntryPointEvent : AD7StoppingEvent, IDebugEntryPointEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugEntryPointEvent2).GUID;
    }

    sealed class AD7StepCompleteEvent : AD7StoppingEvent, IDebugStepCompleteEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugStepCompleteEvent2).GUID;
    }

    sealed class AD7AsyncBreakCompleteEvent : AD7StoppingEvent, IDebugBreakEvent2
    {
        /// <summary>
        /// Reported to the IDE as IDebugBreakEvent2, the event that completes an asynchronous
        /// break.
        /// </summary>
        public static readonly System.Guid IID = typeof(IDebugBreakEvent2).GUID;
    }

    sealed class AD7BreakpointEvent : AD7StoppingEvent, IDebugBreakpointEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugBreakpointEvent2).GUID;

        private readonly IEnumDebugBoundBreakpoints2 _boundBreakpoints;

        public AD7BreakpointEvent(IEnumDebugBoundBreakpoints2 boundBreakpoints)
        {
            _boundBreakpoints = boundBreakpoints;
        }

        int IDebugBreakpointEvent2.EnumBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            // Hands out the enumerator it was given rather than a fresh one, so its cursor is
            // shared between calls. A second reader starts where the first one stopped unless
            // Reset is called.
            ppEnum = _boundBreakpoints;
            return VSConstants.S_OK;
        }
    }

    sealed class AD7BreakpointBoundEvent : AD7AsynchronousEvent, IDebugBreakpointBoundEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugBreakpointBoundEvent2).GUID;

        private readonly AD7PendingBreakpoint _pendingBreakpoint;
        private readonly AD7BoundBreakpoint _boundBreakpoint;

        public AD7BreakpointBoundEvent(AD7PendingBreakpoint pendingBreakpoint, AD7BoundBreakpoint boundBreakpoint)
        {
            _pendingBreakpoint = pendingBreakpoint;
            _boundBreakpoint = boundBreakpoint;
        }

        int IDebugBreakpointBoundEvent2.EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            // Builds a new one-element enumerator on each call, so every caller starts reading
            // from the beginning.
            ppEnum = new AD7BoundBreakpointsEnum(new IDebugBoundBreakpoint2[] { _boundBreakpoint });
            return VSConstants.S_OK;
        }

        int IDebugBreakpointBoundEvent2.GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBP)
        {
            ppPendingBP = _pendingBreakpoint;
            return VSConstants.S_OK;
        }
    }

    sealed class AD7BreakpointErrorEvent : AD7AsynchronousEvent, IDebugBreakpointErrorEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugBreakpointErrorEvent2).GUID;

        private readonly AD7ErrorBreakpoint _errorBreakpoint;

        public AD7BreakpointErrorEvent(AD7ErrorBreakpoint errorBreakpoint)
        {
            _errorBreakpoint = errorBreakpoint;
        }

        int IDebugBreakpointErrorEvent2.GetErrorBreakpoint(out IDebugErrorBreakpoint2 ppErrorBP)
        {
            ppErrorBP = _errorBreakpoint;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// A PHP exception or error the user asked to stop on. PHP cannot hand an exception back to
    /// the script, so it is never passed to the debuggee.
    /// </summary>
    sealed class AD7ExceptionEvent : AD7StoppingEvent, IDebugExceptionEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugExceptionEvent2).GUID;

        private readonly AD7Engine _engine;
        private readonly PhpException _exception;

        public AD7ExceptionEvent(AD7Engine engine, PhpException exception)
        {
            _engine = engine;
            _exception = exception;
        }

        int IDebugExceptionEvent2.GetException(EXCEPTION_INFO[] pExceptionInfo)
        {
            // Writes straight into the caller's first element and leaves its other members
            // untouched. The engine itself is reported as the program, and the engine GUID as the
            // exception type.
            pExceptionInfo[0].pProgram = _engine;
            pExceptionInfo[0].guidType = AD7Engine.DebugEngineGuid;
            pExceptionInfo[0].bstrExceptionName = _exception.TypeName;
            // If UserUnhandled is true, the state is user-uncaught; otherwise it is first chance.
            // The IDE matches this state against the user's stop settings.
            pExceptionInfo[0].dwState = _exception.UserUnhandled
                ? enum_EXCEPTION_STATE.EXCEPTION_STOP_USER_UNCAUGHT
                : enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE;
            return VSConstants.S_OK;
        }

        int IDebugExceptionEvent2.GetExceptionDescription(out string pbstrDescription)
        {
            pbstrDescription = _exception.GetDescription();
            return VSConstants.S_OK;
        }

        int IDebugExceptionEvent2.CanPassToDebuggee()
        {
            // S_FALSE answers the IDE's question with no.
            return VSConstants.S_FALSE;
        }

        int IDebugExceptionEvent2.PassToDebuggee(int fPass)
        {
            // fPass is ignored. E_NOTIMPL here agrees with CanPassToDebuggee answering S_FALSE.
            return VSConstants.E_NOTIMPL;
        }
    }

    sealed class AD7OutputStringEvent : AD7AsynchronousEvent, IDebugOutputStringEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugOutputStringEvent2).GUID;

        private readonly string _text;

        public AD7OutputStringEvent(string text)
        {
            _text = text;
        }

        int IDebugOutputStringEvent2.GetString(out string pbstrString)
        {
            // The text goes to the IDE exactly as given, with no added line ending.
            pbstrString = _text;
            return VSConstants.S_OK;
        }
    }

    sealed class AD7ExpressionEvaluationCompleteEvent : AD7AsynchronousEvent, IDebugExpressionEvaluationCompleteEvent2
    {
        public static readonly System.Guid IID = typeof(IDebugExpressionEvaluationCompleteEvent2).GUID;

        private readonly IDebugExpression2 _expression;
        private readonly IDebugProperty2 _property;

        /// <summary>
        /// Pairs the evaluated expression with its resulting property, so the IDE can match the
        /// result to the request it made.
        /// </summary>
        public AD7ExpressionEvaluationCompleteEvent(IDebugExpression2 expression, IDebugProperty2 property)
        {
            _expression = expression;
            _property = property;
        }

        int IDebugExpressionEvaluationCompleteEvent2.GetExpression(out IDebugExpression2 ppExpr)
        {
            ppExpr = _expression;
            return VSConstants.S_OK;
        }

        int IDebugExpressionEvaluationCompleteEvent2.GetResult(out IDebugProperty2 ppResult)
        {
            ppResult = _property;
            return VSConstants.S_OK;
        }
    }
}

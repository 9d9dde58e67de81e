/*
 * Holds one breakpoint's location, condition, pass count and enabled state, and forwards each
 * change to the owning BaseProcess by passing the breakpoint itself. Enable and Disable call the
 * process only when the state actually flips. SetCondition calls ResetBreakpoint only when the
 * condition or its kind differs, while SetPassCount always forwards. Hit counts are not stored
 * here but are read and written through the process. File name and line number can be rewritten
 * locally without any process call.
 */
namespace PHP.VisualStudio.Debugger {
    /// <summary>
    /// Represents a breakpoint in the program.
    /// </summary>
    internal class PhpBreakpoint
    {
        /// <summary>
        /// Every command is routed through this process, which receives this breakpoint instance as
        /// its argument.
        /// </summary>
        private readonly BaseProcess _process;
        private readonly string _functionName;
        private readonly int _id;
        private string _filename;
        private uint _lineNo;
        private readonly bool _isInPhar;
        private PhpBreakpointConditionKind _conditionKind;
        private string _condition;
        private PhpBreakpointPassCountKind _passCountKind;
        private uint _passCount;
        /// <summary>
        /// Mirrors the enabled state so that Enable and Disable call the process only on a change;
        /// for example, Enable on an already enabled breakpoint does nothing.
        /// </summary>
        private bool _enabled;

        public PhpBreakpoint(BaseProcess process, string functionName, string filename, uint lineNo, bool enabled,
            string condition, PhpBreakpointConditionKind conditionKind,
            PhpBreakpointPassCountKind passCountKind, uint passCount, int id, bool isInPhar)
        {
            _process = process;
            _functionName = functionName;
            _filename = filename;
            _lineNo = lineNo;
            _enabled = enabled;
            _id = id;
            _condition = condition;
            _conditionKind = conditionKind;
            _passCountKind = passCountKind;
            _passCount = passCount;

            _isInPhar = isInPhar;
        }

        /// <summary>
        /// The constructor makes no process call, so binding happens only here.
        /// </summary>
        public void Add()
        {
             _process.BindBreakpoint(this);
        }

        public void Remove()
        {
            _process.RemoveBreakpoint(this);
        }

        public void Enable()
        {
            if(!_enabled)
            {
                _process.EnableBreakPoint(this);
                // The flag is set after the process call, so if that call throws, the breakpoint
                // still reports disabled.
                _enabled = true;
            }
        }

        public void Disable()
        {
            if(_enabled)
            {
                _process.DisableBreakPoint(this);
                _enabled = false;
            }
        }

        public PhpBreakpointLocationKind LocationKind
        {
            get
            {
                // A non-empty function name makes this a function breakpoint regardless of file
                // and line; a null or empty name falls back to a line breakpoint.
                if (!string.IsNullOrEmpty(_functionName))
                    return PhpBreakpointLocationKind.Function;
                return PhpBreakpointLocationKind.Line;
            }
        }

        public string Filename
        {
            get { return _filename; }
        }

        public uint LineNo
        {
            get { return _lineNo; }
        }

        public string FunctionName
        {
            get { return _functionName; }
        }
        
        public bool IsEnabled
        {
            get { return _enabled; }
        }

        public string Condition
        {
            get { return _condition; }
        }

        public PhpBreakpointPassCountKind PassCountKind
        {
            get { return _passCountKind; }
        }

        public uint PassCount
        {
            get { return _passCount; }
        }

        /// <summary>
        /// Stored as int and widened to long on read.
        /// </summary>
        internal long Id { get { return _id; } }

        public bool IsInPhar { get { return _isInPhar; } }

        public PhpBreakpointConditionKind ConditionKind
        {
            get
            {
                return _conditionKind;
            }
        }

        internal void SetCondition(string condition, PhpBreakpointConditionKind kind)
        {
            // An unchanged condition and kind skip the reset entirely, so repeated identical calls
            // cost no process round trip.
            if(_condition == condition && _conditionKind == kind)
            {
                return;
            }
            _condition = condition;
            _conditionKind = kind;
            // The fields are assigned before ResetBreakpoint, which is passed this breakpoint
            // already carrying the new values.
            _process.ResetBreakpoint(this);
        }

        internal void SetPassCount(PhpBreakpointPassCountKind kind, uint passCount)
        {
            // Unlike SetCondition, there is no equality check, so the process is called even when
            // the kind and count are unchanged.
            _passCountKind = kind;
            _passCount = passCount;
            _process.SetPassCount(this, kind, passCount);
        }

        /// <summary>
        /// The hit count lives in the process rather than in this object, so each call asks the
        /// process anew.
        /// </summary>
        internal long GetHitCount()
        {
            return _process.GetHitCount(this);
        }

        internal void SetHitCount(uint hitCount)
        {
            _process.SetHitCount(this, hitCount);
        }

        /// <summary>
        /// Only the local fields change; unlike the setters above, no process call is made.
        /// </summary>
        internal void UpdateFileNameAndLineNumber(string fileName, uint lineNumber)
        {
            _filename = fileName;
            _lineNo = lineNumber;
        }
    }
}

using System;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Contains information about breakpoint.
    /// </summary>
    class PhpBreakpointInfo
    {
        private readonly long _breakpointId;
        private readonly BreakpointType _type;
        private readonly BreakpointState _state;
        private readonly string _resolved;
        private readonly string _filename;
        private readonly int _lineNo;
        private readonly string _function;
        private readonly string _exception;
        private readonly string _expression;
        /// <summary>
        /// This is the hit count as reported; HitCountOffset is held separately and is never folded
        /// into it.
        /// </summary>
        private readonly uint _hitCount;
        private readonly PhpBreakpointPassCountKind _passCountKind;
        private readonly uint _passCount;

        /// <summary>
        /// This is the only mutable field, changed only through SetHitCountOffset.
        /// </summary>
        private uint _hitCountOffset;

        /// <summary>
        /// Unique identifier of this breakpoint session wide.
        /// </summary>
        public long BreakpointId { get { return _breakpointId; } }
        /// <summary>
        /// Gets a breakpoint type.
        /// </summary>
        internal BreakpointType Type { get { return _type; } }
        /// <summary>
        /// Gets a breakpoit state.
        /// </summary>
        internal BreakpointState State { get { return _state; } }
        /// <summary>
        /// Gets a source representation of breakpoint.
        /// </summary>
        public string Resolved { get { return _resolved; } }
        /// <summary>
        /// Gets a file name where breakpoint is set to.
        /// </summary>
        public string Filename { get { return _filename; } }
        /// <summary>
        /// Gets a line number where breakpoint is set to.
        /// </summary>
        public int LineNo { get { return _lineNo; } }
        /// <summary>
        /// Gets a function where breakpoint is set to.
        /// </summary>
        public string Function { get { return _function; } }
        /// <summary>
        /// Gets an exception where breakpoint is set to.
        /// </summary>
        public string Exception { get { return _exception; } }
        /// <summary>
        /// Gets an expressions where breakpoint is set to.
        /// </summary>
        public string Expressions { get { return _expression; } }
        /// <summary>
        /// Gets a hit count.
        /// </summary>
        public uint HitCount { get { return _hitCount; } }

        /// <summary>
        /// Offsets hit count (in <see cref="HitCount"/> property) with specified value.
        /// </summary>
        public uint HitCountOffset { get { return _hitCountOffset; } }

        /// <summary>
        /// Gets a pass count kind.
        /// </summary>
        internal PhpBreakpointPassCountKind PassCountKind { get { return _passCountKind; } }
        /// <summary>
        /// Gets a pass count.
        /// </summary>
        public uint PassCount { get { return _passCount; } }

        /// <summary>
        /// Initialize breakpoint infor.
        /// </summary>
        public PhpBreakpointInfo(long breakpointId, string type, string state, string resolved, string filename, int lineNo,
            string function, string exception, string expression, uint hitCount, string hitCondtion, uint hitValue)
        {
            // Unknown type or state strings throw ArgumentException here, so a breakpoint with an
            // unrecognised type or state can't be constructed.
            this._breakpointId = breakpointId;
            this._type = ResolveBreakpointType(type);
            this._state = ResolveBreakpointState(state);
            this._resolved = resolved;
            this._filename = filename;
            this._lineNo = lineNo;
            this._function = function;
            this._exception = exception;
            this._expression = expression;
            this._hitCount = hitCount;
            // The hit condition maps to a pass-count kind, and any unknown or null condition
            // becomes Always.
            this._passCountKind = ResolveBreakpointPassCountKind(hitCondtion);
            this._passCount = hitValue;
        }

        /// <summary>
        /// Resolves breakpoint type from string identifier.
        /// </summary>
        private static BreakpointType ResolveBreakpointType(string type)
        {
            switch (type)
            {
                case "line": return BreakpointType.Line;
                case "call": return BreakpointType.Call;
                case "return": return BreakpointType.Return;
                case "exception": return BreakpointType.Exception;
                case "conditional": return BreakpointType.Conditional;
                case "watch": return BreakpointType.Watch;
                default: throw new ArgumentException(string.Format(ResourceStrings.UnrecognizedEnumValue, typeof(BreakpointType)), "type");
            }
        }

        /// <summary>
        /// Resolves breakpoint state from string identifier.
        /// </summary>
        private static BreakpointState ResolveBreakpointState(string state)
        {
            switch (state)
            {
                case "enabled": return BreakpointState.Enabled;
                case "disabled": return BreakpointState.Disabled;
                default: throw new ArgumentException(string.Format(ResourceStrings.UnrecognizedEnumValue, typeof(BreakpointState)), "state");
            }
        }

        /// <summary>
        /// Resolves breakpoint resolution from string identifier.
        /// </summary>
        private static BreakpointResolution ResolveBreakpointResolution(string resolution)
        {
            switch (resolution)
            {
                case "resolved": return BreakpointResolution.Resolved;
                case "unresolved": return BreakpointResolution.Unresolved;
                default: throw new ArgumentException(string.Format(ResourceStrings.UnrecognizedEnumValue, typeof(BreakpointResolution)), "resolution");
            }
        }

        /// <summary>
        /// Resolves breakpoint pass count kind from string identifier.
        /// </summary>
        private static PhpBreakpointPassCountKind ResolveBreakpointPassCountKind(string hitCondtion)
        {
            // ">=", "==" and "%" are recognised, and every other value, including null, falls back
            // to Always instead of throwing.
            switch (hitCondtion)
            {
                case ">=": return PhpBreakpointPassCountKind.WhenEqualOrGreater;
                case "==": return PhpBreakpointPassCountKind.WhenEqual;
                case "%": return PhpBreakpointPassCountKind.Every;
                default: return PhpBreakpointPassCountKind.Always;
            }
        }

        /// <summary>
        /// Offsets hit count with specified value.
        /// </summary>
        internal void SetHitCountOffset(uint offset)
        {
            _hitCountOffset = offset;
        }
    }
}

/*
 * Maps a breakpoint pass-count kind onto the Xdebug hit-condition enum, so Always becomes no
 * condition and Every becomes a modulo check.
 */
using PHP.VisualStudio.Debugger.XDebug;
using System;

namespace PHP.VisualStudio.Debugger
{
    static class PhpBreakpointPassCountKindExtensions
    {
        public static HitCondition ToHitCondition(this PhpBreakpointPassCountKind kind)
        {
            switch (kind)
            {
                case PhpBreakpointPassCountKind.Always: return HitCondition.None;
                case PhpBreakpointPassCountKind.Every: return HitCondition.Mod;
                case PhpBreakpointPassCountKind.WhenEqual: return HitCondition.Equal;
                case PhpBreakpointPassCountKind.WhenEqualOrGreater: return HitCondition.GreaterOrEqual;
                // Any other value, such as an undefined enum cast, throws instead of falling back
                // to a default.
                default: throw new ArgumentOutOfRangeException("kind", kind, "Value is not supported.");
            }
        }
    }
}

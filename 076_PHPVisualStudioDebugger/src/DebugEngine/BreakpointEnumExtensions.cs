/*
 * Converts Visual Studio pass-count and condition styles into the PHP engine's own kinds, which
 * are used when runtime breakpoints are created or updated. Any value outside the mapped cases
 * throws an `ArgumentException` whose message names the enum type.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    internal static class BreakpointEnumExtensions
	{
        /// <summary>
        /// None maps to Always, MOD to Every, EQUAL to WhenEqual, and EQUAL_OR_GREATER to
        /// WhenEqualOrGreater.
        /// </summary>
        public static PhpBreakpointPassCountKind ToPhp(this enum_BP_PASSCOUNT_STYLE style) {
            switch (style) {
                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_NONE: return PhpBreakpointPassCountKind.Always;
                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_MOD: return PhpBreakpointPassCountKind.Every;
                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL: return PhpBreakpointPassCountKind.WhenEqual;
                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL_OR_GREATER: return PhpBreakpointPassCountKind.WhenEqualOrGreater;
                default: throw new ArgumentException(string.Format(ResourceStrings.UnrecognizedEnumValue, typeof(enum_BP_PASSCOUNT_STYLE)), nameof(style));
            }
        }

        /// <summary>
        /// Condition style none maps to Always; when-changed and when-true keep their meaning.
        /// </summary>
        public static PhpBreakpointConditionKind ToPhp(this enum_BP_COND_STYLE style) {
            switch (style) {
                case enum_BP_COND_STYLE.BP_COND_NONE: return PhpBreakpointConditionKind.Always;
                case enum_BP_COND_STYLE.BP_COND_WHEN_CHANGED: return PhpBreakpointConditionKind.WhenChanged;
                case enum_BP_COND_STYLE.BP_COND_WHEN_TRUE: return PhpBreakpointConditionKind.WhenTrue;
                default: throw new ArgumentException(string.Format(ResourceStrings.UnrecognizedEnumValue, typeof(enum_BP_COND_STYLE)), nameof(style));
            }
		}
	}
}

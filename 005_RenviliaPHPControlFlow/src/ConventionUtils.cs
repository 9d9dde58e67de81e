/*
 * Maps numeric error codes to diagnostic convention names and turns severity text into an
 * ErrorSeverity. Each name is the code padded to four digits and appended to a fixed prefix. A
 * small table holds ready-made names for some codes, and any other code gets the same format built
 * on demand. Severity parsing accepts optional "prefix:" segments ahead of a keyword. A "false"
 * prefix suppresses the diagnostic, any other prefix is stripped, and the rest is parsed again.
 * Unrecognized words keep the caller's previous severity.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Errors;

namespace Renvilia.PHP.ControlFlow
{
    public static class ConventionUtils
    {
        /// <summary>
        /// Codes listed here reuse stored strings, and codes outside it produce identical text
        /// without caching.
        /// </summary>
        static readonly Dictionary<int, string> s_knownconventions = new Dictionary<int, string>
        {
            {406, CreateConventionName(406)},
            {413, CreateConventionName(413)},
            {417, CreateConventionName(417)},
            {418, CreateConventionName(418)},
            {419, CreateConventionName(419)},
            {7101, CreateConventionName(7101)},
            {7102, CreateConventionName(7102)},
            {7104, CreateConventionName(7104)},
        };

        public static string DefaultConventionName
        {
            get
            {
                return "php_diagnostic";
            }
        }

        static string CreateConventionName(int errcode)
        {
            // D4 pads to at least four digits, so 406 gives php_diagnostic_php0406 while 7101
            // stays php_diagnostic_php7101.
            return $"php_diagnostic_php{errcode:D4}";
        }

        public static string/*!*/ConventionName(int errcode)
        {
            // The result is the same whether or not the code is in the table, which only avoids
            // rebuilding the string.
            return s_knownconventions.TryGetValue(errcode, out string/*!*/name)
                ? name
                : CreateConventionName(errcode);
        }

        /// <summary>
        /// ParseSeverity compares these with ordinal, case-sensitive equality, so "Error" is not
        /// recognized and keeps the old severity.
        /// </summary>
        public static string Severity_False => "false";
        public static string Severity_Error => "error";
        public static string Severity_Message => "message";
        public static string Severity_Warning => "warning";
        public static string Severity_AutoFix => "autofix";
        public static string Severity_Force => "force";


        public static ErrorSeverity ParseSeverity(ReadOnlySpan<char> value, ErrorSeverity oldseverity)
        {
            if (value.Length != 0)
            {
                var delimiter = value.IndexOf(':');
                // Only the first colon splits. For "a:b:warning", the prefix "a" is dropped,
                // "b:warning" is parsed again, and the result is Warning.
                if (delimiter >= 0)
                {
                    var slice = value.Slice(0, delimiter);
                    // {false:whereerrormeans, false:whereerroriscategorizedas}
                    if (slice.Equals(Severity_False.AsSpan(), StringComparison.Ordinal))
                    {
                        // A leading "false" wins regardless of what follows, so "false:error" is
                        // Suppressed.
                        return ErrorSeverity.Suppressed;
                    }
                    // {whereerrormeans:newseverity, whereerroriscategorizedas:newseverity}
                    value = value.Slice(delimiter + 1);
                    // An empty remainder, as in "x:", reaches the default below and returns
                    // oldseverity.
                    return ParseSeverity(value, oldseverity);
                }
                else
                {
                    // {none}
                    if (value.Equals("silent".AsSpan(), StringComparison.Ordinal) || value.Equals("none".AsSpan(), StringComparison.Ordinal) || value.Equals("off".AsSpan(), StringComparison.Ordinal) || value.Equals("hide".AsSpan(), StringComparison.Ordinal) || value.Equals(Severity_False.AsSpan(), StringComparison.Ordinal))
                        return ErrorSeverity.Suppressed;
                    // {true, on} = current warning state
                    if (value.Equals("true".AsSpan(), StringComparison.Ordinal) || value.Equals("on".AsSpan(), StringComparison.Ordinal))
                        return oldseverity;
                    // {fatalerror}
                    if (value.Equals("fatalerror".AsSpan(), StringComparison.Ordinal))
                        return ErrorSeverity.FatalError;
                    // {error, force}
                    if (value.Equals(Severity_Error.AsSpan(), StringComparison.Ordinal) || value.Equals(Severity_Force.AsSpan(), StringComparison.Ordinal))
                        return ErrorSeverity.Error;
                    // {warning}
                    if (value.Equals(Severity_Warning.AsSpan(), StringComparison.Ordinal))
                        return ErrorSeverity.Warning;
                    // {suggestion, autofix, message}
                    if (value.Equals("suggestion".AsSpan(), StringComparison.Ordinal) || value.Equals(Severity_AutoFix.AsSpan(), StringComparison.Ordinal) || value.Equals(Severity_Message.AsSpan(), StringComparison.Ordinal))
                        return ErrorSeverity.Message;
                }
            }
            // default
            return oldseverity;
        }

        public static ErrorSeverity ParseSeverity(string value, ErrorSeverity oldseverity)
        {
            // Null or empty input returns oldseverity directly, because AsSpan cannot be called on
            // a null string.
            return string.IsNullOrEmpty(value) ? oldseverity : ParseSeverity(value.AsSpan(), oldseverity);
        }
    }
}

/*
 * Builds Xdebug protocol commands as lists of ASCII byte segments and writes them to a socket.
 * Every command starts with its name, "-i" and the transaction id; each command name and "-i"
 * carries a trailing space. Subclasses then append arguments, each with its own leading space, for
 * example "breakpoint_get -i 7 -d 12". Send appends a NUL terminator and writes all the segments
 * in one gather send. Data arguments introduced by "--" are appended last. HitConditionHelper maps
 * hit-condition values to their operator text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Debugger.XDebug
{
    internal class Command
    {
        /// <summary>
        /// Each keyword is encoded once into a static ASCII array that all commands share. End is a
        /// single NUL byte that terminates a command on the wire.
        /// </summary>
        protected class CommandBytes
        {
            private static byte[] MakeCommand(string command)
            {
                // Appends a trailing space, so "run" becomes the bytes of "run " and the next part
                // follows after one space.
                return Encoding.ASCII.GetBytes(command + ' ');
            }

            internal static byte[] Run = MakeCommand("run");
            internal static byte[] StepInto = MakeCommand("step_into");
            internal static byte[] StepOut = MakeCommand("step_out");
            internal static byte[] StepOver = MakeCommand("step_over");
            internal static byte[] Stop = MakeCommand("stop");
            internal static byte[] Detach = MakeCommand("detach");
            internal static byte[] Break = MakeCommand("break");
            internal static byte[] SetBreakPoint = MakeCommand("breakpoint_set");
            internal static byte[] GetBreakPoint = MakeCommand("breakpoint_get");
            internal static byte[] RemoveBreakPoint = MakeCommand("breakpoint_remove");
            internal static byte[] UpdateBreakPoint = MakeCommand("breakpoint_update");
            internal static byte[] ListBreakPoints = MakeCommand("breakpoint_list");
            internal static byte[] GetStack = MakeCommand("stack_get");
            internal static byte[] GetStackFrameProperties = MakeCommand("context_get");
            internal static byte[] SetProperty = MakeCommand("property_set");
            internal static byte[] GetProperty = MakeCommand("property_get");
            internal static byte[] GetPropertyValue = MakeCommand("property_value");
            internal static byte[] FeatureSet = MakeCommand("feature_set");
            internal static byte[] FeatureGet = MakeCommand("feature_get");
            internal static byte[] Eval = MakeCommand("eval");
            internal static byte[] StdOut = MakeCommand("stdout");
            internal static byte[] StdErr = MakeCommand("stderr");
            internal static byte[] ProxyInit = MakeCommand("proxyinit");
            internal static byte[] ProxyStop = MakeCommand("proxystop");
            internal static byte[] xcmd_get_executable_lines = MakeCommand("xcmd_get_executable_lines");

            internal static byte[] TransactionIDArg = MakeCommand("-i");
            internal static byte[] End = Encoding.ASCII.GetBytes("\0");

            internal static class BreakpointType
            {
                internal static readonly byte[] Line = MakeCommand("line");
                internal static readonly byte[] Call = MakeCommand("call");
                internal static readonly byte[] Return = MakeCommand("return");
                internal static readonly byte[] Exception = MakeCommand("exception");
                internal static readonly byte[] Conditional = MakeCommand("conditional");
                internal static readonly byte[] Watch = MakeCommand("watch");
            }
        }

        /// <summary>
        /// The parts in send order. Each ArraySegment wraps its array without copying, so the
        /// static CommandBytes arrays are referenced directly.
        /// </summary>
        private List<ArraySegment<byte>> _parts;

        /// <summary>
        /// Must be called BEFORE adding other parts.
        /// </summary>
        protected Command(byte[] cmdName, string transId)
        {
            // Example: Run with transId "5" gives "run -i 5" so far. The id is followed by no
            // space, so every later argument must begin with its own space.
            _parts = new List<ArraySegment<byte>>();
            Add(cmdName);
            Add(CommandBytes.TransactionIDArg);
            Add(transId);
        }

        /// <summary>
        /// Adds command for sending as an argument.
        /// </summary>
        protected void Add(byte[] part)
        {
            _parts.Add(new ArraySegment<byte>(part));
        }

        /// <summary>
        /// Writes the number as decimal ASCII text with no separator.
        /// </summary>
        protected void Add(int part)
        {
            Add(Encoding.ASCII.GetBytes(part.ToString()));
        }

        protected void Add(string str)
        {
            // Encoding.ASCII replaces any non-ASCII character with '?', so non-ASCII arguments do
            // not reach Xdebug intact.
            Add(Encoding.ASCII.GetBytes(str));
        }

        public void Send(Socket socket)
        {
            // Null or disconnected sockets are skipped silently. Each call appends another End
            // segment before sending.
            if (socket == null || !socket.Connected)
                return;

            Add(CommandBytes.End);
            socket.Send(_parts);
        }

        /// <summary>
        /// The Conditional attribute removes calls to this method from builds without DEBUG
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugOutput()
        {
            StringBuilder commandBuilder = new StringBuilder();
            foreach (ArraySegment<byte> part in _parts)
            {
                commandBuilder.Append(Encoding.ASCII.GetString(part.Array));
            }

        }
    }

    internal class RunCmd : Command
    {
        internal RunCmd(string transId): base(CommandBytes.Run, transId)
        { }
    }

    internal class StepOutCmd : Command
    {
        internal StepOutCmd(string transId) : base(CommandBytes.StepOut, transId)
        { }
    }

    internal class StepIntoCmd : Command
    {
        internal StepIntoCmd(string transId) : base(CommandBytes.StepInto, transId)
        { }
    }

    internal class StepOverCmd : Command
    {
        internal StepOverCmd(string transId) : base(CommandBytes.StepOver, transId)
        { }
    }

    internal class BreakCmd : Command
    {
        internal BreakCmd(string transId) : base(CommandBytes.Break, transId)
        { }
    }

    internal class StopCmd : Command
    {
        // Stopping the script immediately ends executing.
        // The status will be set to stopped when the command is successful.
        internal StopCmd(string transId) : base(CommandBytes.Stop, transId)
        { }
    }

    internal class DetachCmd : Command
    {
        internal DetachCmd(string transId) : base(CommandBytes.Detach, transId)
        { }
    }

    internal class GetBreakpointCmd : Command
    {
        internal GetBreakpointCmd(string transId, long breakpointId) : base(CommandBytes.GetBreakPoint, transId)
        {
            // Appends " -d <id>", giving for example "breakpoint_get -i 3 -d 12".
            Add(string.Format(" -d {0}", breakpointId));
        }
    }

    internal class ListBreakpointsCmd : Command
    {
        internal ListBreakpointsCmd(string transId) : base(CommandBytes.ListBreakPoints, transId)
        { }
    }

    internal abstract class SetBreakpointInternal : Command
    {
        protected SetBreakpointInternal(byte[] cmdName, string transId) : base(cmdName, transId) { }

        protected void SetHitCondition(HitCondition type, long hitValue)
        {
            // Example: GreaterOrEqual with hitValue 3 appends " -o >= -h 3". A None condition
            // would throw inside GetStringRepr, so callers check for None first.
            Add(string.Format(" -o {0} -h {1}", HitConditionHelper.GetStringRepr(type), hitValue));
        }
    }

    internal class UpdateBreakpointCmd : SetBreakpointInternal
    {
        internal UpdateBreakpointCmd(string transId, long breakpointId,
            BreakpointState state = BreakpointState.Unspecified,
            HitCondition hitCondition = HitCondition.None, uint hitValue = 0)
            : base(CommandBytes.UpdateBreakPoint, transId)
        {
            // The breakpoint id is always sent. State is sent only when it is not Unspecified, as
            // its enum name in lower case. A hit condition is sent only when it is not None.
            Add(string.Format(" -d {0}", breakpointId));
            if (state != BreakpointState.Unspecified)
                // Other states: disabled, unresolved
                Add(" -s " + Enum.GetName(typeof(BreakpointState), state).ToLowerInvariant());

            if (hitCondition != HitCondition.None)
                SetHitCondition(hitCondition, hitValue);
        }
    }

    internal class SetBreakpointCmd : SetBreakpointInternal
    {
        internal SetBreakpointCmd(string transId, string functioName, string filename, Encoding encoding, uint lineNumber, string condition,
            BreakpointState state = BreakpointState.Unspecified, HitCondition hitCondition = HitCondition.None, uint hitValue = 0,
            bool isInPhar = false) : base(CommandBytes.SetBreakPoint, transId)
        {
            // Other states: disabled, unresolved
            if (state != BreakpointState.Unspecified)
                Add(" -s " + Enum.GetName(typeof(BreakpointState), state).ToLowerInvariant());

            // A function name takes priority and makes a call breakpoint; the filename is then
            // ignored. If both are null or empty, no -t type is added at all.
            if (!string.IsNullOrEmpty(functioName))
            {
                Add(" -t call -m " + functioName);
            }
            else if (!string.IsNullOrEmpty(filename))
            {
                string rawUrl = string.Empty;

                if (!filename.StartsWith("file://") && !filename.StartsWith("phar://"))
                {
                    // We assume that current implementation
                    // always uses absolute paths when setting breakpoints.
                    rawUrl = isInPhar ? "phar://" : "file://";
                }

                if (isInPhar)
                {
                    var file = new Uri(filename);
                    rawUrl = "phar://";
                    filename = file.AbsolutePath;
                }

                // The encoding argument is passed to Utils.UrlPathEncode. Backslash replacement
                // runs after encoding.
                rawUrl += Utils.UrlPathEncode(filename, encoding);

                // Note:
                // Fixes port "php 7.3" issue, when backslashes ("\", instead of "/") are used in breakpoints url paths ("file://d:\path..")
                rawUrl = rawUrl.Replace("\\", "/");
                Add(string.Format(" -t line -f {0} -n {1}", rawUrl, lineNumber));
            }

            if (hitCondition != HitCondition.None)
                // Xdebug ignores this condition if combined with exception, return or call bp type
                SetHitCondition(hitCondition, hitValue);

            // A null condition is omitted. The condition follows "--", so it must stay the last
            // argument.
            if (condition != null)
                Add(" -- " + condition);
        }
    }

    internal class SetExceptionBreakpointCmd : Command
    {
        internal SetExceptionBreakpointCmd(string transId, string exception) : base(CommandBytes.SetBreakPoint, transId)
        {
            // The exception name goes through Utils.EnsureSafePropertyName before it is appended.
            Add(" -t exception -x " + Utils.EnsureSafePropertyName(exception));
        }
    }

    internal class RemoveBreakpointCmd : Command
    {
        internal RemoveBreakpointCmd(string transId, long breakpointId) : base(CommandBytes.RemoveBreakPoint, transId)
        {
            Add(string.Format(" -d {0}", breakpointId));
        }
    }

    internal class GetStackCmd : Command
    {
        internal GetStackCmd(string transId, int depth = -1) : base(CommandBytes.GetStack, transId)
        {
            // A depth of -1 means the -d argument is omitted.
            if (depth != -1)
                Add(string.Format(" -d {0}", depth));
        }
    }

    internal class GetContextPropertiesCmd : Command
    {
        internal GetContextPropertiesCmd(string transId, int depth = -1, ContextId contextId = ContextId.None)
            : base(CommandBytes.GetStackFrameProperties, transId)
        {
            if (depth != -1)
                Add(string.Format(" -d {0}", depth));

            if (contextId != ContextId.None)
                Add(string.Format(" -c {0}", (int)contextId));
        }
    }

    internal class GetPropertyCmd : Command
    {
        internal GetPropertyCmd(string transId, string fullName, int depth = -1, ContextId contextId = ContextId.None,
            int page = -1)
            : base(CommandBytes.GetProperty, transId)
        {
            // Arguments are appended in the order -n, -p, -d, -c; -1 and ContextId.None leave out
            // their arguments.
            Add(" -n " + Utils.EnsureSafePropertyName(fullName));

            if (page != -1)
                Add(string.Format(" -p {0}", page));

            if (depth != -1)
                Add(string.Format(" -d {0}", depth));

            if (contextId != ContextId.None)
                Add(string.Format(" -c {0}", (int)contextId));
        }
    }

    internal class GetPropertyValueCmd : Command
    {
        internal GetPropertyValueCmd(string transId, string fullName, long size, int depth = -1, ContextId contextId = ContextId.None) : base(CommandBytes.GetPropertyValue, transId)
        {
            Add(" -n " + Utils.EnsureSafePropertyName(fullName));
            // The maximum size -m is always sent, unlike depth and context.
            Add(string.Format(" -m {0}", size));

            if (depth != -1)
                Add(string.Format(" -d {0}", depth));

            if (contextId != ContextId.None)
                Add(string.Format(" -c {0}", (int)contextId));
        }
    }

    internal class GetExecutableLinesCmd : Command
    {
        internal GetExecutableLinesCmd(string transId, int depth) : base(CommandBytes.xcmd_get_executable_lines, transId)
        {
            // The depth is always sent here, with no -1 default.
            Add(string.Format(" -d {0}", depth));
        }
    }

    internal class SetPropertyCmd : Command
    {
        internal SetPropertyCmd(string transId, string fullName, string data, int depth = -1, ContextId contextId = ContextId.None) : base(CommandBytes.SetProperty, transId)
        {
            Add(" -n " + Utils.EnsureSafePropertyName(fullName));

            if (depth != -1)
                Add(string.Format(" -d {0}", depth));

            if (contextId != ContextId.None)
                Add(string.Format(" -c {0}", (int)contextId));

            // The data follows "--" and must be the final argument.
            Add(" -- " + data);
        }
    }

    internal class FeatureSetCmd : Command
    {
        internal FeatureSetCmd(string transId, Features feature, object value) : base(CommandBytes.FeatureSet, transId)
        {
            // The feature is sent under its enum member name, case preserved. string.Format writes
            // a null value as an empty string after -v.
            string featureName = Enum.GetName(typeof(Features), feature);
            Add(string.Format(" -n {0} -v {1}", featureName, value));
        }
    }

    internal class FeatureGetCmd : Command
    {
        internal FeatureGetCmd(string transId, Features feature) : base(CommandBytes.FeatureGet, transId)
        {
            string featureName = Enum.GetName(typeof(Features), feature);
            Add(" -n " + featureName);
        }
    }

    internal class EvalCmd : Command
    {
        internal EvalCmd(string transId, string text, int page = -1) : base(CommandBytes.Eval, transId)
        {
            // The page is sent only when it is not -1. The expression text after "--" comes last.
            if (page != -1)
                Add(string.Format(" -p {0}", page));

            Add(" -- " + text);
        }
    }

    internal class StdOutCmd : Command
    {
        internal StdOutCmd(string transId, StdOutputRedirection redirection) : base(CommandBytes.StdOut, transId)
        {
            // The redirection mode is sent as its integer value.
            Add(string.Format(" -c {0}", (int)redirection));
        }
    }

    internal class StdErrCmd : Command
    {
        internal StdErrCmd(string transId, StdOutputRedirection redirection) : base(CommandBytes.StdErr, transId)
        {
            Add(string.Format(" -c {0}", (int)redirection));
        }
    }



    internal static class HitConditionHelper
    {
        internal static string GetStringRepr(HitCondition type)
        {
            // Only GreaterOrEqual, Equal and Mod map to operators. Every other value, None
            // included, throws.
            switch (type)
            {
                case HitCondition.GreaterOrEqual:
                    return ">=";
                case HitCondition.Equal:
                    return "==";
                case HitCondition.Mod:
                    return "%";
            }

            throw new Exception("HitConditionType doesn't contain provided type");
        }
    }

}

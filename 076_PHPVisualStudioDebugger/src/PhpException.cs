/*
 * Carries the details of a PHP exception or error for the debugger and formats them as text.
 * GetDescription builds a header from the type name and message, and appends the file and line
 * only when Utils.TryParseDescription cannot parse the message. GetStackFrame renders StackTrace
 * as numbered lines, one per frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PHP.VisualStudio.Debugger
{
    internal class PhpException
    {
        public string ExceptionMessage { get; set; }
        public string TypeName { get; set; }
        public bool UserUnhandled { get; set; }
        public string FileName { get; set; }
        public uint LineNumber { get; set; }
        public string Code { get; set; }
        public string ExceptionObjectExpression { get; set; }
        public uint HResult { get; set; }
        public PhpException InnerException { get; set; }
        public string Source { get; set; }
        public IReadOnlyList<PhpStackFrame> StackTrace { get; set; }

        public string GetDescription()
        {
            var sb = new StringBuilder();
            // With a type name the text reads 'Type: message'; with no type, only the message is
            // shown.
            if(!string.IsNullOrEmpty(TypeName)) // exception thrown with known type
            {
                sb.Append(TypeName);
                if (!string.IsNullOrEmpty(ExceptionMessage))  // with message
                {
                    sb.Append(": ");
                    sb.AppendLine(ExceptionMessage);
                }
            } 
            else // exception triggered by error - display just message
            {
                if (!string.IsNullOrEmpty(ExceptionMessage))  // with message
                {
                    sb.AppendLine(ExceptionMessage);
                }
            }

            // If the message parses as a description, the file suffix is skipped; otherwise
            // FileName a.php and LineNumber 7 append ' in a.php:7'.
            if(!Utils.TryParseDescription(ExceptionMessage, out var _, out var _)) // no message telling in which file exception occurred - add just when no message
            {
                if(!string.IsNullOrEmpty(FileName))
                {
                    sb.AppendLine(string.Format(" in {0}:{1}", FileName, LineNumber));
                }
            }

            return sb.ToString();
        }

        public string GetStackFrame()
        {
            // A null StackTrace yields null rather than an empty string, while an empty list
            // yields an empty string.
            if(StackTrace == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach(var p in StackTrace)
            {
                string functionName = p.FunctionName;
                if(functionName != "{main}")
                {
                    functionName += "()";
                }
                sb.Append(string.Format("#{0} {1}({2}): {3} \n", p.Level, p.FileName, p.LineNo, functionName));
            }

            return sb.ToString();
        }
    }
}

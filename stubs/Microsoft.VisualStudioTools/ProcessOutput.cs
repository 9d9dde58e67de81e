// Stand-in: only the members that the project calls.
using System.Text;

namespace Microsoft.VisualStudioTools.Infrastructure
{
    public sealed class ProcessOutput
    {
        /// <summary>
        /// Quotes an argument for a Windows command line so that it is read back as one argument:
        /// an argument without white space or quotes stays as it is; otherwise it is enclosed in
        /// quotes, inner quotes are escaped, and the backslashes before a quote or the closing
        /// quote are doubled.
        /// </summary>
        public static string QuoteSingleArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return "\"\"";
            }

            if (arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return arg;
            }

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var ch in arg)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (ch == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                backslashes = 0;
                sb.Append(ch);
            }

            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}

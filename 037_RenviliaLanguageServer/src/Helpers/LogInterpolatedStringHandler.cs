/*
 * Collects interpolated-string pieces into a StringBuilder so the Trace extensions receive the
 * finished text through GetFormattedText.
 */
using System.Text;

namespace Renvilia.LanguageServer.Helpers
{
    [System.Runtime.CompilerServices.InterpolatedStringHandler]
    public struct LogInterpolatedStringHandler
    {
        StringBuilder builder;

        public LogInterpolatedStringHandler(int literalLength, int formattedCount)
        {
            this.builder = new StringBuilder(literalLength);
        }

        public void AppendLiteral(string s)
        {
            builder.Append(s);
        }

        public void AppendFormatted<T>(T t)
        {
            // A null hole appends nothing, because t?.ToString() yields null.
            builder.Append(t?.ToString());
        }

        public string GetFormattedText() => builder.ToString();
    }
}

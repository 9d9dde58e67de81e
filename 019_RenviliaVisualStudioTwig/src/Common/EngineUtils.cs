using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Twig.Completion;
using Renvilia.VisualStudio.Twig.Frameworks;

namespace Renvilia.VisualStudio.Twig.Common
{
    /// <summary>
    /// Helpers of the Twig editor: characters, spans, argument checks, editor preferences and
    /// the custom filters and variables the Twig framework found in the project's PHP code.
    /// </summary>
    internal static class EngineUtils
    {
        /// <summary>Whitespace that ends or surrounds a Twig delimiter.</summary>
        public static readonly char[] Whitespaces = { ' ', '\t', '\r', '\n' };

        public static bool IsWhitespace(char ch) => Array.IndexOf(Whitespaces, ch) >= 0;

        public static bool IsAlphaNumeric(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

        public static void ThrowIf(bool condition, string paramName)
        {
            if (condition)
            {
                throw new ArgumentException(paramName);
            }
        }

        public static void ThrowIfNull(object value, string paramName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>Orders spans by start, then by length.</summary>
        public sealed class SpanComparer : IComparer<Span>
        {
            public int Compare(Span x, Span y)
            {
                int result = x.Start.CompareTo(y.Start);
                return result != 0 ? result : x.Length.CompareTo(y.Length);
            }
        }

        /// <summary>Whether <paramref name="position"/> lies in <paramref name="span"/> or at its end.</summary>
        public static bool ContainsInclusive(this Span span, int position) => position >= span.Start && position <= span.End;

        public static Renvilia.PHP.Text.Span ToPhpSpan(this Span span) => new Renvilia.PHP.Text.Span(span.Start, span.Length);

        /// <summary>
        /// <paramref name="span"/>, taken in version <paramref name="from"/> of a buffer, in its later
        /// version <paramref name="to"/>.
        /// </summary>
        public static Span InVersion(Span span, ITextVersion from, ITextVersion to)
        {
            if (from == null || to == null || from == to)
            {
                return span;
            }
            return Tracking.TrackSpanForwardInTime(SpanTrackingMode.EdgeExclusive, span, from, to);
        }

        /// <summary>
        /// Whether <paramref name="name"/> occurs as a variable name at <paramref name="position"/>.
        /// </summary>
        public static bool IsName(this Dictionary<string, List<Span>> names, string name, Span position)
            => names != null && name != null && names.TryGetValue(name, out var spans) && spans != null && spans.Contains(position);

        /// <summary>The editor's settings for the language <paramref name="languageGuid"/>.</summary>
        public static LANGPREFERENCES3 GetLanguagePreferences3(Guid languageGuid)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var preferences = new[] { new LANGPREFERENCES3 { guidLang = languageGuid } };
            var textManager = Package.GetGlobalService(typeof(SVsTextManager)) as IVsTextManager4;
            textManager?.GetUserPreferences4(null, preferences, null);
            return preferences[0];
        }

        /// <summary>
        /// The template variables, custom filters and functions the Twig framework found in the
        /// project's PHP code.
        /// </summary>
        public static IEnumerable<INode> GetTwigFiltersVariables(ICommonProjectContainer project)
        {
            if (project == null)
            {
                return Enumerable.Empty<INode>();
            }
            var result = new List<INode>();
            foreach (var session in project.GetFrameworkSession<TwigFramework>())
            {
                if (session.Custom is Dictionary<IFileInfo, IEnumerable<INode>> variables)
                {
                    lock (variables)
                    {
                        result.AddRange(variables.Values.SelectMany(v => v));
                    }
                }
            }
            return result;
        }

        /// <summary>The custom filters and functions the Twig framework found in the project.</summary>
        public static IEnumerable<TwigCustomFilterNode> GetTwigFilters(ICommonProjectContainer project)
            => GetTwigFiltersVariables(project).OfType<TwigCustomFilterNode>();
    }
}

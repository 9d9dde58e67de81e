/*
 * Converts between local paths and URIs and turns glob patterns into regular expressions.
 * NormalizePath reduces a file URI or a path to a local path, passing untitled documents through
 * unchanged because they have no path. ToUri goes the other way, producing an absolute URI string.
 * GlobToRegex maps either slash to both separators, escapes dots, and expands the star wildcards.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvilia.LanguageServer.Utils
{
    public static class PathUtils
    {
        /// <summary>
        /// True for identifiers that begin with the untitled: prefix; StartsWith is called on the
        /// value, so a null argument throws.
        /// </summary>
        public static bool IsUntitled(this string pathOrUri) => pathOrUri.StartsWith("untitled:");

        /// <summary>
        /// Returns string correctly representing local path.
        /// </summary>
        public static string NormalizePath(this Uri uri) => uri.LocalPath;

        public static string NormalizePath(this string pathOrUri)
        {
            // File URIs are unescaped first, so percent-encoded characters such as %20 become
            // plain characters before parsing.
            if (pathOrUri.StartsWith("file:///"))
            {
                pathOrUri = Uri.UnescapeDataString(pathOrUri);
            }
            else if (pathOrUri.IsUntitled())
            { 
                // 'pathOrUri' cannot be normalized. It is used directly across the server as unque file identifier.
                return pathOrUri;
            }

            // Any parse failure becomes an ArgumentException that names the input; the original
            // exception is not attached.
            try
            {
                return new Uri(pathOrUri, UriKind.Absolute).NormalizePath();
            }
            catch (Exception) { throw new ArgumentException($"Invalid path or URI: '{pathOrUri}'. Cannot be parsed."); }
        }

        /// <summary>
        /// Normalizes input uri and creates new one.
        /// </summary>
        public static string ToUri(this string pathOrUri)
        {
            var uri = new Uri(pathOrUri).AbsoluteUri;
            if (uri.StartsWith("file://file:/"))
                uri = "file://" + uri.Substring("file://file:/".Length);
            return uri;
        }

        public static Regex GlobToRegex(string glob)
        {
            if (string.IsNullOrEmpty(glob))
                throw new ArgumentException();

            var regex = new StringBuilder(glob.Length + 4);
            for (int i = 0; i < glob.Length; i++)
            {
                switch (glob[i])
                {
                    // Either slash in the glob matches either slash in a path, so patterns work
                    // with both separator styles.
                    case '\\':
                    case '/':
                        regex.Append(@"[/\\]");
                        break;
                    case '.':
                        regex.Append(@"\.");
                        break;
                    case '*':
                        if (i + 1 < glob.Length && glob[i + 1] == '*')
                        {
                            i++;
                            regex.Append(".*");
                        }
                        else
                            regex.Append(@"[^/\\]+");
                        break;
                    // Other characters pass through unescaped, so regex metacharacters such as ?
                    // or [ keep their regex meaning.
                    default:
                        regex.Append(glob[i]);
                        break;
                }
            }
            // No anchors are added, so the pattern matches anywhere inside a path; matching
            // ignores case.
            return new Regex(regex.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Helper functions for working with URIs.
    /// </summary>
    public static class UriUtilities
    {
        /// <summary>
        /// Determines if one URI is the base of another URI.
        /// </summary>
        /// <param name="baseUri">Base URI to check against.</param>
        /// <param name="otherUri">Other URI.</param>
        /// <returns>true if otherUri is contained within or the same as baseUri; otherwise false.</returns>
        public static bool UriIsBaseOfOtherUri(Uri baseUri, Uri otherUri)
        {
            string baseString = GetStringForComparison(baseUri);
            string otherString = GetStringForComparison(otherUri);

            if (!baseString.EndsWith("/"))
            {
                baseString = baseString + "/";
            }
            // Only a string exactly one character shorter can be the base without its trailing
            // slash, e.g. base "c:/a/" and other "c:/a".
            if (otherString.Length == baseString.Length - 1)
            {
                // basePath doesn't end with a slash, but otherPath is otherwise the same as basePath, so it must be a match
                return baseString.StartsWith(otherString, StringComparison.OrdinalIgnoreCase);
            }
            // both end with trailing slashes, so otherUri must start with baseUri to match
            return otherString.StartsWith(baseString, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if two URIs are the same path, ignoring scheme, query, and fragment.
        /// </summary>
        /// <param name="uri1">First URI.</param>
        /// <param name="uri2">Second URI.</param>
        /// <returns>true if the URIs have identical paths in a case-insensitive comparison; otherwise false.</returns>
        public static bool PathsAreEquivalent(Uri uri1, Uri uri2)
        {
            string s1 = GetStringForComparison(uri1);
            string s2 = GetStringForComparison(uri2);
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Calculates a hash code for the path of the URI and ignores its scheme, query and fragment.
        /// The hash is compatible with the definition of <see cref="PathsAreEquivalent"/>. Comparing paths is case-insensitive.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static int GetPathsAreEquivalentHashCode(Uri uri)
        {
            // Lower-cased before hashing so that URIs equal under the case-insensitive
            // PathsAreEquivalent also produce equal hash codes.
            return GetStringForComparison(uri).ToLower().GetHashCode();
        }

        /// <summary>
        /// Copies the query and fragment from input onto toUri. Ignores the schemes of the input - the URI being
        /// used as a source of query and fragment can be relative.
        /// </summary>
        /// <param name="fromUri">URI to copy the query and fragment from.</param>
        /// <param name="toUri">URI to copy the query and fragment to.</param>
        /// <returns></returns>
        public static Uri TransferQueryAndFragment(Uri fromUri, Uri toUri)
        {
            string queryAndFragment;
            if (GetQueryAndFragment(fromUri, out queryAndFragment))
            {
                // Resolving the query and fragment against toUri keeps toUri's path and replaces
                // only what follows it.
                return new Uri(toUri, queryAndFragment);
            }
            return toUri;
        }

        /// <summary>
        /// Null gives an empty string, so two null URIs compare as equivalent. Absolute URIs keep
        /// scheme, host, port and path; relative URIs are cut at the first '?' or '#'.
        /// </summary>
        private static string GetStringForComparison(Uri uri)
        {
            if (uri == null)
                return string.Empty;
            if (uri.IsAbsoluteUri)
                return uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.SafeUnescaped);
            string s = uri.ToString();
            int i = FindQueryOrFragment(s);
            if (i >= 0)
                return s.Substring(0, i);
            return s;
        }

        private static bool GetQueryAndFragment(Uri fromUri, out string queryAndFragment)
        {
            queryAndFragment = null;
            // Relative URIs that are not app-relative ("~/...") never yield a query or fragment
            // here.
            if (fromUri.IsAbsoluteUri)
            {
                queryAndFragment = fromUri.GetComponents(UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
            }
            else if (IsAppRelativeUrl(fromUri))
            {
                int i = FindQueryOrFragment(fromUri.ToString());
                if (i >= 0)
                {
                    queryAndFragment = fromUri.ToString().Substring(i);
                }
            }
            // A query or fragment consisting only of whitespace counts as absent.
            return !string.IsNullOrWhiteSpace(queryAndFragment);
        }

        private static int FindQueryOrFragment(string stringForComparison)
        {
            return stringForComparison.IndexOfAny(new char[] { '?', '#' });
        }

        /// <summary>
        /// Encapsulates <see cref="Uri.TryCreate(string,UriKind,out Uri)"/> for convenience.
        /// </summary>
        /// <param name="input">String URI to safely convert to a Uri instance.</param>
        /// <param name="output">Out parameter for created URI. May be null.</param>
        /// <returns>True if conversion was successful; false if it was not, or if the input is null or empty.</returns>
        public static bool SafeCreateUri(string input, out Uri output)
        {
            // TryCreate accepts relative strings too, so success does not imply an absolute URI;
            // callers check IsAbsoluteUri themselves.
            if (input != null && Uri.TryCreate(input, UriKind.RelativeOrAbsolute, out output))
            {
                return true;
            }
            output = null;
            return false;
        }

        /// <summary>
        /// Copies the suffix from old base that is beyond new base onto new base. 
        /// If the input is not based on the old base, then the input is just passed 
        /// through (without the new base).
        /// </summary>
        public static bool Rebase(Uri input, Uri oldBase, Uri newBase, out Uri output)
        {
            if (UriIsBaseOfOtherUri(oldBase, input))
            {
                string baseString = newBase.ToString();
                string relativeString = input.ToString().Substring(Math.Min(oldBase.ToString().Length, input.ToString().Length));
                // Strip off leading '/' if there is one - we're about to ensure newBase ends with a '/', 
                // so we don't want one beginning the relative path too
                if ((relativeString.Length > 0) && (relativeString[0] == '/'))
                {
                    relativeString = relativeString.Substring(1);
                }
                // Ensure newBase ends with '/'
                if ((baseString.Length > 0) && (baseString[baseString.Length - 1] != '/'))
                {
                    baseString = baseString + "/";
                }
                // Always builds an absolute URI; a relative newBase makes this constructor throw.
                output = new Uri(baseString + relativeString);
                return true;
            }
            // On failure the input is returned unchanged, and the return value tells the caller
            // whether it was rebased.
            output = input; // could not rebase
            return false;
        }

        /// <summary>
        /// Determine if the given URI represents an app-relative path - eg '~/default.aspx'.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static bool IsAppRelativeUrl(Uri uri)
        {
            return ((uri != null) && (!uri.IsAbsoluteUri) && (uri.ToString().StartsWith("~/")));
        }

        /// <summary>
        /// Adds a query string value - 'queryName=queryValue' - if it doesn't already exist.
        /// If queryName already exists in the query string, 'queryValue' will be replaced with 
        /// the given value.
        /// </summary>
        /// <param name="originalUrl">The url to add the query value to.</param>
        /// <param name="queryName">The name of a query string variable.</param>
        /// <param name="queryValue">The value of the query string variable.</param>
        /// <returns>queryName=queryValue in the query string.</returns>
        public static Uri AddQueryStringValueToUrl(Uri originalUrl, string queryName, string queryValue)
        {
            string leftPart;
            List<string> query;
            string fragment;

            ParseQueryAndFragmentFromUrl(originalUrl, out leftPart, out query, out fragment);

            AddValueToQuery(query, queryName, queryValue);

            return BuildUrlFromParts(leftPart, query, fragment);
        }

        public static string MakeSecureUrl(string httpUrl, int sslPort)
        {
            UriBuilder ub = new UriBuilder(httpUrl);
            ub.Scheme = Uri.UriSchemeHttps;
            ub.Port = sslPort;
            return ub.Uri.AbsoluteUri;
        }

        public static bool IsSSLUri(this Uri uri)
        {
            // The scheme comparison is ordinal, which works because Uri normalises schemes to
            // lower case.
            return uri.Scheme.Equals(Uri.UriSchemeHttps);
        }

        public static bool IsSSLUrl(this string url)
        {
            return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a string representation of the URL, without it being escaped.
        /// (Uri.OriginalString can have escaped characters in there)
        /// </summary>
        public static string GetUnescapedUrl(this Uri uri, bool includeQuery)
        {
            if (includeQuery)
            {
                return uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port |
                    UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.SafeUnescaped);
            }
            else
            {
                return uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port |
                    UriComponents.Path, UriFormat.SafeUnescaped);
            }
        }

        /// <summary>
        /// Creates a string representation of the PATH of the Uri, without it being escaped.
        /// Also, it ensures that the result always has a slash in front of it.
        /// (Uri.OriginalString can have escaped characters in there, and doesn't necessarily begin with a slash.)
        /// </summary>
        public static string GetUnescapedPath(this Uri uri)
        {
            string path = uri.GetComponents(UriComponents.Path, UriFormat.SafeUnescaped);

            // Ensure that path always includes leading slash, and no trailing slash
            if (!path.StartsWith("/"))
            {
                // Only a leading slash is added; a trailing slash that is already present is left
                // in place.
                return "/" + path;    // Add leading slash if not already present
            }

            return path;
        }

        private static void AddValueToQuery(List<string> query, string queryName, string queryValue)
        {
            // Matching on "name=" rather than just the name keeps "id" from matching "idx=1"; the
            // match is case-sensitive.
            string prefix = queryName + "=";

            string newValue = prefix + queryValue;
            bool replaced = false;

            // Loop through query if there is data in the querystring
            for (int i = 0; i < query.Count; i++)
            {
                // Replace the current query value if it exists
                if (query[i].StartsWith(prefix))
                {
                    query[i] = newValue;
                    replaced = true;
                    // Only the first occurrence is replaced, and any later duplicates of the same
                    // name stay in the query.
                    break;
                }
            }

            // Add if we find the query is not already in the query string
            if (!replaced)
            {
                query.Add(newValue);
            }
        }

        private static Uri BuildUrlFromParts(string leftPart, List<string> query, string fragment)
        {
            var sbUrl = new StringBuilder();

            // Add base path
            sbUrl.Append(leftPart);

            // Add querystring if there are values
            if (query.Count > 0)
            {
                sbUrl.Append("?");
                // Stored items already contain "name=value", so joining them with '&' rebuilds the
                // query string.
                sbUrl.Append(string.Join<string>("&", query));
            }

            // Add fragment
            if (!string.IsNullOrEmpty(fragment))
            {
                sbUrl.Append(fragment);
            }

            // RelativeOrAbsolute lets a relative input come back out as a relative URI.
            return new Uri(sbUrl.ToString(), UriKind.RelativeOrAbsolute);
        }

        private static void ParseQueryAndFragmentFromUrl(Uri originalUrl, out string leftPart, out List<string> query, out string fragment)
        {
            string queryRaw;

            if (originalUrl.IsAbsoluteUri)
            {
                // For absolute URIs, Query keeps its leading '?' and Fragment keeps its leading
                // '#', matching what the relative branch below produces.
                leftPart = originalUrl.GetLeftPart(UriPartial.Path);
                fragment = originalUrl.Fragment;
                queryRaw = originalUrl.Query;
            }
            else
            {
                leftPart = originalUrl.ToString();

                // Strip the fragment and store it if there is one
                fragment = ParseFragmentFromRelativeUrl(ref leftPart);

                // Strip the query string and return it if there is one
                queryRaw = ParseQueryStringFromRelativeUrl(ref leftPart);
            }

            query = new List<string>();

            // Add all existing query parameters except for the ? (first split)
            if (!string.IsNullOrEmpty(queryRaw))
            {
                // Remove the leading '?'
                query.AddRange(queryRaw.Split('?', '&').Skip(1));
            }
        }

        private static string ParseFragmentFromRelativeUrl(ref string leftPart)
        {
            int fragmentStart = leftPart.IndexOf("#");
            string fragment;
            if (fragmentStart >= 0)
            {
                fragment = leftPart.Substring(fragmentStart);
                leftPart = leftPart.Substring(0, fragmentStart);
            }
            else
            {
                fragment = null;
            }
            return fragment;
        }

        private static string ParseQueryStringFromRelativeUrl(ref string leftPart)
        {
            int queryStart = leftPart.IndexOf("?");
            string rawQuery;
            if (queryStart >= 0)
            {
                rawQuery = leftPart.Substring(queryStart);
                leftPart = leftPart.Substring(0, queryStart);
            }
            else
            {
                rawQuery = null;
            }
            return rawQuery;
        }

        /// <summary>
        /// Equality comparer for dictionaries and sets keyed by path; Equals and GetHashCode are
        /// kept consistent with each other.
        /// </summary>
        public class PathsAreEquivalentComparer : IEqualityComparer<Uri>
        {
            public bool Equals(Uri uri1, Uri uri2)
            {
                return PathsAreEquivalent(uri1, uri2);
            }

            public int GetHashCode(Uri uri)
            {
                return GetPathsAreEquivalentHashCode(uri);
            }
        }
    }
}

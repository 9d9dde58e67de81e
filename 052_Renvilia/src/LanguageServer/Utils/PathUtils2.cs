using PHP.VisualStudio.Language.Nodes;
using Renvilia.LanguageServer.TextDocument;
using System;
using System.IO;
using System.Linq;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Syntax;

namespace Renvilia.LanguageServer.Utils
{
    internal static class PathUtils2
    {
        /// <summary>
        /// A manual URI always counts as metadata; otherwise the "$Metadata$" marker may appear
        /// anywhere in the string, matched case-insensitively.
        /// </summary>
        public static bool IsMetadataUri(this string uri) => uri != null && (IsManualUri(uri) || uri.IndexOf("$Metadata$", StringComparison.OrdinalIgnoreCase) >= 0);
        public static bool IsManualUri(string uri) => uri != null && uri.StartsWith("phpmanual://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The scheme is everything before the first colon, so "untitled:Untitled-1" gives
        /// "untitled". A leading colon or no colon yields false with an empty span.
        /// </summary>
        public static bool TryGetSchema(this string uri, out ReadOnlySpan<char> schema)
        {
            schema = ReadOnlySpan<char>.Empty;
            if (uri != null)
            {
                var schemaSepIndex = uri.IndexOf(':');
                if (schemaSepIndex > 0)
                {
                    schema = uri.AsSpan(0, schemaSepIndex); // "scheme:path" format
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive, and the "preview" and "chat" checks match
        /// substrings, so any scheme merely containing those words is treated as special.
        /// </summary>
        public static bool IsSpecialUriSchema(ReadOnlySpan<char> schema)
        {
            return
                schema.Equals("embedded-html", StringComparison.Ordinal) ||   // JS in HTML
                schema.Equals("untitled", StringComparison.Ordinal) ||        // unsaved file in VSC
                schema.Equals("phpmanual", StringComparison.Ordinal) || // PHP manual URI
                schema.Equals("_claude_vscode_fs_right", StringComparison.Ordinal) || // Claude ACP URI
                schema.IndexOf("preview".AsSpan(), StringComparison.Ordinal) >= 0 || // "git" for git preview (new in XUB 0.15.6) and such
                schema.EndsWith("-anysphere".AsSpan(), StringComparison.Ordinal) || // cursor.com URI scheme
                schema.IndexOf("chat".AsSpan(), StringComparison.Ordinal) >= 0;   // GitHub Copilot Chat
        }

        /// <summary>
        /// Checks whether the path is special and can not be used through File API.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static bool IsSpecialUri(this string uri)
        {
            // Null, a scheme-less path or an unknown scheme all fall through to false, so they are
            // treated as usable through the File API.
            if (uri != null)
            {
                // question mark in the path means there is additional URI decoration which is fine for special URIs only
                if (uri.IndexOf('?') >= 0)
                    return true;

                // A Windows path such as "C:\a.php" parses as scheme "C", which is not in the
                // special list and so stays non-special.
                if (TryGetSchema(uri, out var schema))
                {
                    if (schema.Equals("file", StringComparison.Ordinal))
                        return false;

                    if (IsSpecialUriSchema(schema))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets a file <paramref name="name"/> extension or its empty span of chars.
        /// </summary>
        /// <param name="name">Can be a path, can be null.</param>
        /// <returns></returns>
        public static ReadOnlySpan<char> GetExtension(this ReadOnlySpan<char> name)
        {
            // Only the last segment is searched, so "dir.v1/file" has no extension rather than
            // "v1/file".
            var lastSepIndex = name.LastIndexOfAny('\\', '/'); // directory separator
            var fileName = lastSepIndex >= 0 ? name.Slice(lastSepIndex + 1) : name;

            // For "a.blade.php" this returns "php", and for a trailing dot it returns an empty
            // span.
            var extIndex = fileName.LastIndexOf('.');
            if (extIndex < 0)
                return ReadOnlySpan<char>.Empty;

            return fileName.Slice(extIndex + 1);
        }

        /// <summary>
        /// Null or empty input is returned unchanged, as are strings that already contain a scheme
        /// separator or the "untitled:" prefix; only bare local paths are converted.
        /// </summary>
        public static string ToUri(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            if (path.IndexOf("://", StringComparison.Ordinal) >= 0)
                return path;

            // The length check keeps the index inside the string, so a plain "untitled" is
            // converted as a path.
            if (path.Length > "untitled".Length && path.StartsWith("untitled", StringComparison.Ordinal) &&
                path["untitled".Length] == ':')
            {
                return path;
            }

            return ClientUri.FromLocalPath(path).Uri;
        }

        /// <summary>
        /// A hidden segment must be at least three characters long before it is compared, so "."
        /// and ".." are never matched.
        /// </summary>
        public static bool IsInDefaultIgnoredFolder(ReadOnlySpan<char> path)
        {
            foreach (var part in Renvilia.PHP.ControlFlow.PathUtils.EnumerateSegments(path))
            {
                // A hidden folder
                if (part.Length >= 3 && part[0] == '.')
                {
                    // known runtime related folders that we want to omit from namespace inference and class listings for example
                    if (part.Equals(".git", StringComparison.Ordinal) ||
                        part.Equals(".svn", StringComparison.Ordinal) ||
                        part.Equals(".hg", StringComparison.Ordinal) ||
                        part.Equals(".DS_Store", StringComparison.Ordinal) ||
                        part.Equals(".vs", StringComparison.Ordinal) ||
                        part.Equals(".history", StringComparison.Ordinal) ||
                        part.Equals(".vscode", StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Any failure, such as a bad path, falls back to the current UTC time. A missing file does
        /// not throw; it returns the File API's placeholder time.
        /// </summary>
        public static DateTime LastWriteTimeOrNow(this string filePath)
        {
            try
            {
                return File.GetLastWriteTimeUtc(filePath);
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        private static readonly char[] s_globChars = new char[] { '\\', '/', '*' };

        private static readonly char[] s_directorySeparators = new char[] { '\\', '/' };

        /// <summary>
        /// Replaces the filename of the path in <paramref name="filePath"/> with the filename in <paramref name="fileName"/>.
        /// </summary>
        /// <param name="filePath">The path in which the filename should be replaced.</param>
        /// <param name="fileName">The filename only without the path. The filename should contain file extension.</param>
        /// <returns>The new path including the path of <paramref name="filePath"/> and the new filename in <paramref name="fileName"/>.</returns>
        public static string ChangeFileName(string filePath, string fileName)
        {
            // Find position of last directory separator '\\' or '/'
            var lastSlashIndex = filePath.LastIndexOfAny(s_directorySeparators);

            return filePath.Substring(0, lastSlashIndex + 1) + fileName;
        }

        public static bool IsDirectorySeparator(this char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;

        /// <summary>
        /// The .phar check ignores case, but the Blade check is case-sensitive.
        /// </summary>
        public static bool IsPharFile(this string path) => path != null && path.EndsWithOrdinalIgnoreCase(".phar");

        public static bool IsBladeFile(this string path) => IsBladeFile(path.AsSpan());

        public static bool IsBladeFile(ReadOnlySpan<char> path) => path.EndsWith(".blade.php".AsSpan(), StringComparison.Ordinal);

        /// <summary>
        /// The URI must contain "_ide_helper" and also sit under one of the two helper folders or
        /// end with "/_ide_helper.php"; forward slashes are required.
        /// </summary>
        public static bool IsIdeHelper(string uri) => uri != null && uri.IndexOf("_ide_helper", StringComparison.Ordinal) >= 0 &&
            (uri.IndexOf("/_laravel_idea/", StringComparison.Ordinal) >= 0 || uri.IndexOf("/_laravel_ide/", StringComparison.Ordinal) >= 0 || uri.EndsWithOrdinal("/_ide_helper.php"));
    }
}

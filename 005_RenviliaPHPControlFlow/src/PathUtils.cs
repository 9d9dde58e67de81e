using System;
using System.IO;
using System.Reflection;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow
{
    /// <summary>
    /// Helpers for file paths and <c>file://</c> URIs given as strings or character spans; both kinds of slash separate segments.
    /// </summary>
    public static class PathUtils
    {
        const string FileScheme = "file://";

        /// <summary>
        /// Whether the character separates path segments.
        /// </summary>
        public static bool IsSlash(char c) => c == '/' || c == '\\';

        static int LastIndexOfSlash(ReadOnlySpan<char> path)
        {
            for (int i = path.Length - 1; i >= 0; i--)
            {
                if (IsSlash(path[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The file name: the part after the last slash.
        /// </summary>
        public static ReadOnlySpan<char> GetFileName(this ReadOnlySpan<char> path) => path.Slice(LastIndexOfSlash(path) + 1);

        /// <summary>
        /// The file name without its extension.
        /// </summary>
        public static ReadOnlySpan<char> GetFileNameWithoutExtension(this ReadOnlySpan<char> path) => TrimExtension(GetFileName(path));

        /// <summary>
        /// The path without the extension of its file name.
        /// </summary>
        public static ReadOnlySpan<char> TrimExtension(this ReadOnlySpan<char> path)
        {
            for (int i = path.Length - 1; i >= 0 && !IsSlash(path[i]); i--)
            {
                if (path[i] == '.')
                {
                    return path.Slice(0, i);
                }
            }

            return path;
        }

        /// <summary>
        /// The directory of the path, without the trailing slash; empty if the path has no directory.
        /// </summary>
        public static ReadOnlySpan<char> GetDirectoryName(this ReadOnlySpan<char> path)
        {
            var slash = LastIndexOfSlash(path);
            return slash > 0 ? path.Slice(0, slash) : ReadOnlySpan<char>.Empty;
        }

        /// <summary>
        /// The directory of the path, without the trailing slash; empty if the path has no directory.
        /// </summary>
        public static ReadOnlyMemory<char> GetDirectoryName(this ReadOnlyMemory<char> path)
        {
            var slash = LastIndexOfSlash(path.Span);
            return slash > 0 ? path.Slice(0, slash) : ReadOnlyMemory<char>.Empty;
        }

        /// <summary>
        /// The path of a <c>file://</c> URI, or the given path if it is not one.
        /// On Windows (<c>file:///C:/...</c>) the slash before the drive letter is removed too.
        /// </summary>
        public static string TrimFileScheme(this string path)
        {
            if (path != null && path.StartsWith(FileScheme, StringComparison.OrdinalIgnoreCase))
            {
                var local = path.Substring(FileScheme.Length);
                if (local.Length >= 3 && local[0] == '/' && char.IsLetter(local[1]) && local[2] == ':')
                {
                    local = local.Substring(1);
                }

                return Uri.UnescapeDataString(local);
            }

            return path;
        }

        /// <summary>
        /// The path of a <c>file://</c> URI, or the given path if it is not one (see <see cref="TrimFileScheme(string)"/>).
        /// </summary>
        public static ReadOnlySpan<char> TrimFileScheme(this ReadOnlySpan<char> path)
            => path.StartsWith(FileScheme.AsSpan(), StringComparison.OrdinalIgnoreCase) ? TrimFileScheme(path.ToString()).AsSpan() : path;

        /// <summary>
        /// The path of a <c>file://</c> URI, or the given path if it is not one (see <see cref="TrimFileScheme(string)"/>).
        /// </summary>
        public static ReadOnlyMemory<char> TrimFileScheme(this ReadOnlyMemory<char> path)
            => path.Span.StartsWith(FileScheme.AsSpan(), StringComparison.OrdinalIgnoreCase) ? TrimFileScheme(path.ToString()).AsMemory() : path;

        /// <summary>
        /// The path without trailing slashes.
        /// </summary>
        public static ReadOnlySpan<char> TrimSlash(this ReadOnlySpan<char> path) => path.TrimEnd("/\\".AsSpan());

        /// <summary>
        /// The path without trailing slashes.
        /// </summary>
        public static string TrimSlash(this string path) => path?.TrimEnd('/', '\\');

        /// <summary>
        /// Whether the path ends with the whole segments of <paramref name="suffix"/> (either kind of slash, ordinal case-insensitive).
        /// </summary>
        public static bool EndsWithPath(this ReadOnlySpan<char> path, ReadOnlySpan<char> suffix)
        {
            if (path.Length < suffix.Length || !IsEqual(path.Slice(path.Length - suffix.Length), suffix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return path.Length == suffix.Length || IsSlash(path[path.Length - suffix.Length - 1]) || (suffix.Length != 0 && IsSlash(suffix[0]));
        }

        /// <summary>
        /// Whether both paths denote the same file, either kind of slash and a trailing slash ignored.
        /// </summary>
        public static bool IsEqual(ReadOnlySpan<char> a, ReadOnlySpan<char> b, StringComparison comparison)
        {
            a = a.TrimEnd("/\\".AsSpan());
            b = b.TrimEnd("/\\".AsSpan());

            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (IsSlash(a[i]) ? !IsSlash(b[i]) : !a.Slice(i, 1).Equals(b.Slice(i, 1), comparison))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether <paramref name="path"/> is <paramref name="root"/> or lies below it (either kind of slash);
        /// <paramref name="relative"/> gets the rest of the path, without the leading slash.
        /// A <c>file://</c> URI and a local path are compared by the URI's path.
        /// </summary>
        public static bool IsSubPath(this ReadOnlySpan<char> root, ReadOnlySpan<char> path, out ReadOnlySpan<char> relative, StringComparison comparison)
        {
            if (root.StartsWith(FileScheme.AsSpan(), StringComparison.OrdinalIgnoreCase) != path.StartsWith(FileScheme.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                root = root.TrimFileScheme();
                path = path.TrimFileScheme();
            }

            root = root.TrimEnd("/\\".AsSpan());

            if (path.Length >= root.Length && IsEqual(path.Slice(0, root.Length), root, comparison)
                && (path.Length == root.Length || IsSlash(path[root.Length]) || root.Length == 0))
            {
                relative = path.Slice(root.Length).TrimStart("/\\".AsSpan());
                return true;
            }

            relative = default;
            return false;
        }

        /// <summary>
        /// Position of the first whole segment of <paramref name="path"/> equal to <paramref name="segment"/>, or <c>-1</c>.
        /// </summary>
        public static int IndexOfPathSegment(this ReadOnlySpan<char> path, ReadOnlySpan<char> segment, StringComparison comparison)
        {
            var segments = EnumerateSegments(path);
            while (segments.MoveNext())
            {
                if (segments.Current.Equals(segment, comparison))
                {
                    return segments.CurrentSpan.Start;
                }
            }

            return -1;
        }

        /// <summary>
        /// The non-empty segments of the path.
        /// </summary>
        public static SegmentEnumerator EnumerateSegments(this ReadOnlySpan<char> path) => new SegmentEnumerator(path);

        /// <summary>
        /// Enumerates the non-empty segments of a path; usable in <c>foreach</c>.
        /// </summary>
        public ref struct SegmentEnumerator
        {
            readonly ReadOnlySpan<char> _path;
            Span _current;

            internal SegmentEnumerator(ReadOnlySpan<char> path)
            {
                _path = path;
                _current = new Span(0, 0);
            }

            public SegmentEnumerator GetEnumerator() => this;

            /// <summary>
            /// The current segment.
            /// </summary>
            public ReadOnlySpan<char> Current => _path.Slice(_current.Start, _current.Length);

            /// <summary>
            /// Position of the current segment in the path.
            /// </summary>
            public Span CurrentSpan => _current;

            /// <summary>
            /// The rest of the path after the current segment.
            /// </summary>
            public ReadOnlySpan<char> Tail => _path.Slice(_current.End);

            public bool MoveNext()
            {
                var start = _current.End;
                while (start < _path.Length && IsSlash(_path[start]))
                {
                    start++;
                }

                if (start >= _path.Length)
                {
                    _current = new Span(_path.Length, 0);
                    return false;
                }

                var end = start;
                while (end < _path.Length && !IsSlash(_path[end]))
                {
                    end++;
                }

                _current = Span.FromBounds(start, end);
                return true;
            }

            /// <summary>
            /// Moves to the next segment equal to <paramref name="segment"/> (ordinal).
            /// </summary>
            public bool MoveTo(ReadOnlySpan<char> segment)
            {
                while (MoveNext())
                {
                    if (Current.Equals(segment, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Moves to the next segment equal to one of the <c>|</c>-separated <paramref name="segments"/>.
            /// </summary>
            public bool MoveToAny(ReadOnlySpan<char> segments, StringComparison comparison)
            {
                while (MoveNext())
                {
                    var rest = segments;
                    while (true)
                    {
                        var bar = rest.IndexOf('|');
                        var candidate = bar < 0 ? rest : rest.Slice(0, bar);
                        if (Current.Equals(candidate, comparison))
                        {
                            return true;
                        }

                        if (bar < 0)
                        {
                            break;
                        }

                        rest = rest.Slice(bar + 1);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Resolves a symbolic link (or junction) to its final target.
        /// </summary>
        /// <returns><c>true</c> if <paramref name="path"/> is a link; <paramref name="target"/> is then the full path it points to.</returns>
        public static bool TryResolveLinkTarget(string path, out string target)
        {
            try
            {
                FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // FileSystemInfo.ResolveLinkTarget(bool) is there on the runtimes the tools run on (.NET 6+), not in netstandard2.0
                    var resolve = typeof(FileSystemInfo).GetMethod("ResolveLinkTarget", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(bool) }, null);
                    if (resolve?.Invoke(info, new object[] { true }) is FileSystemInfo resolved)
                    {
                        target = resolved.FullName;
                        return true;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (TargetInvocationException) { }

            target = path;
            return false;
        }
    }
}

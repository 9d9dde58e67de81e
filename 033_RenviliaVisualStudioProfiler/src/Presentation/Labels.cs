/*
 * Turns profiler function records into display labels. TryParseFn sorts a function name into one
 * kind: file, closure, instance call, static call or plain function call. It also splits the class
 * from the function name. GetFullLabel and GetPhpFunctionLabel both switch on that kind. The full
 * label keeps the whole class name and appends the line, while the short label drops the namespace
 * through ShortClassName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renvilia.PHP.Profiler.Cachegrind.Model;

namespace Renvilia.VisualStudio.Profiler.Presentation
{
    internal static class Labels
    {
        public static string PhpInternalPath => "php:internal";

        public static string MainFnName => "{main}";

        /// <summary>
        /// Filled by TryParseFn. className is set only for instance and static calls, and prefix
        /// only for require/include names.
        /// </summary>
        public struct ParsedFnName
        {
            public string path;
            public string prefix;
            public string className;
            public string fnName;
            public ParsedFnFlags flags;

            public bool IsFunctionCall => (this.flags & ParsedFnFlags.CallMask) == ParsedFnFlags.IsFunctionCall;
            public bool IsInstanceCall => (this.flags & ParsedFnFlags.CallMask) == ParsedFnFlags.IsInstanceCall;
            public bool IsStaticCall => (this.flags & ParsedFnFlags.CallMask) == ParsedFnFlags.IsStaticCall;
            public bool IsClosure => (this.flags & ParsedFnFlags.CallMask) == ParsedFnFlags.IsClosure;
            public bool IsFile => (this.flags & ParsedFnFlags.CallMask) == ParsedFnFlags.IsFile;
        }

        /// <summary>
        /// The members are kinds, not independent bits. Masking with CallMask and comparing picks
        /// one kind, and because IsFunctionCall is 0 a default-initialised name reads as a plain
        /// function call.
        /// </summary>
        public enum ParsedFnFlags
        {
            CallMask = 7,
            IsFunctionCall = 0,
            IsInstanceCall = 1,
            IsStaticCall = 2,
            IsClosure = 3,
            IsFile = 4,
        }

        /// <summary>
        /// Ordinal set of the name prefixes that mark a file inclusion rather than a function.
        /// </summary>
        static readonly HashSet<string> s_include_prefixes = new HashSet<string>(StringComparer.Ordinal)
        {
            "require",
            "include",
            "require_once",
            "include_once"
        };

        public static string GetFullLabel(this FnCallSite callsite)
        {
            TryParseFn(callsite.Callee, out var name);

            int line = callsite.Callee.Line;
            // A negative line means no line is known, and no suffix is appended.
            var lineinfo = line >= 0 ? string.Format(": {0}", line) : String.Empty;

            switch (name.flags & ParsedFnFlags.CallMask)
            {
                case ParsedFnFlags.IsClosure:
                    // Uses the raw callee name, since parsing reduces every closure to
                    // "{closure}".
                    return callsite.Callee.Name + lineinfo;

                case ParsedFnFlags.IsFile:
                    // Empty for functions whose path is php:internal.
                    return name.path;

                default:
                    if (!string.IsNullOrEmpty(name.className))
                    {
                        return name.className + "::" + name.fnName + "()" + lineinfo;
                    }
                    else
                    {
                        return name.fnName + "()" + lineinfo;
                    }
            }
        }

        public static string GetPhpFunctionLabel(this FnCallSite callsite) => GetPhpFunctionLabel(callsite.Callee);

        /// <summary>
        /// Checks run in a fixed order: {main}, the "php::" and include prefixes, "{closure:",
        /// "-&gt;", then "::". Earlier matches win. Returns false only when fn or its name is null
        /// or empty.
        /// </summary>
        public static bool TryParseFn(Fn fn, out ParsedFnName name)
        {
            name = default(ParsedFnName);

            if (fn == null || string.IsNullOrEmpty(fn.Name))
            {
                return false;
            }

            name.path = fn.Path != PhpInternalPath ? fn.Path : String.Empty;

            var fname = fn.Name;

            if (fname == MainFnName)
            {
                name.flags |= ParsedFnFlags.IsFile;
                name.fnName = Path.GetFileName(fn.Path);
                return true;
            }

            // "php::strlen" loses its prefix and is then classified as the plain function
            // "strlen". "require_once::…" becomes a file named after fn.Path.
            var idx = fname.IndexOf(@"::", StringComparison.Ordinal);
            if (idx >= 0)
            {
                var prefix = fname.Remove(idx);
                if (prefix == @"php")
                {
                    fname = fname.Substring(idx + 2);
                }
                else if (s_include_prefixes.Contains(prefix))
                {
                    name.prefix = prefix;
                    name.flags |= ParsedFnFlags.IsFile;
                    name.fnName = Path.GetFileName(fn.Path);
                    return true;
                }
            }

            // Any name containing "{closure:" is a closure, even if it also holds "->" or "::".
            idx = fname.IndexOf(@"{closure:", StringComparison.Ordinal);
            if (idx >= 0)
            {
                name.flags |= ParsedFnFlags.IsClosure;
                fname = fname.Remove(idx);
                name.fnName = "{closure}";
                return true;
            }

            // "->" is tested before "::", so "A->b" is an instance call with className "A" and
            // fnName "b".
            idx = fname.IndexOf(@"->", StringComparison.Ordinal);
            if (idx >= 0)
            {
                name.flags |= ParsedFnFlags.IsInstanceCall;
                name.className = fname.Substring(0, idx);
                name.fnName = fname.Substring(idx + 2);
                return true;
            }

            idx = fname.IndexOf(@"::", StringComparison.Ordinal);
            if (idx >= 0)
            {
                name.flags |= ParsedFnFlags.IsStaticCall;
                name.className = fname.Substring(0, idx);
                name.fnName = fname.Substring(idx + 2);
                return true;
            }

            name.flags |= ParsedFnFlags.IsFunctionCall;
            name.fnName = fname;
            return true;
        }

        /// <summary>
        /// Keeps the text after the last backslash, e.g. "App\Models\User" gives "User". Null or
        /// empty gives an empty string.
        /// </summary>
        static string ShortClassName(string className)
        {
            if (string.IsNullOrEmpty(className))
            {
                return string.Empty;
            }

            var idx = className.LastIndexOf('\\');
            if (idx >= 0)
            {
                return className.Substring(idx + 1);
            }

            return className;
        }

        /// <summary>
        /// Short label with no line, e.g. "App\Foo::bar" gives "Foo::bar()". A closure gives
        /// "{closure}", and {main} gives the script's file name.
        /// </summary>
        public static string GetPhpFunctionLabel(this Fn fn)
        {
            TryParseFn(fn, out var name);

            switch (name.flags & ParsedFnFlags.CallMask)
            {
                case ParsedFnFlags.IsClosure:
                case ParsedFnFlags.IsFile:
                    // {file, {closure}}
                    return name.fnName;

                default:
                    if (!string.IsNullOrEmpty(name.className))
                    {
                        return ShortClassName(name.className) + "::" + name.fnName + "()";
                    }
                    else
                    {
                        return name.fnName + "()";
                    }
            }
        }

    }
}

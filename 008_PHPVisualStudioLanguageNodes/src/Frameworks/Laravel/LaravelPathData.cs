/*
 * Plain value holder pairing a full path with a namespace and prefix, plus a shared empty array.
 */
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    public struct LaravelPathData
    {
        public string FullPath;
        public string Namespace;
        public string Prefix;

        public static LaravelPathData[] EmptyArray => Renvilia.PHP.Syntax.EmptyArray<LaravelPathData>.Instance;
    }
}

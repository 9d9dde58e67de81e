/*
 * Turns a function name typed for a breakpoint into candidate symbols found across the loaded
 * projects. ResolveName strips any argument list and an optional "module!" prefix, then filters
 * ResolveNameExact's results by whether the module text occurs in each symbol's file path.
 * ResolveNameExact passes namespace-qualified names through unsearched and matches either
 * "Type::method" against class methods or a bare name against both methods and global functions.
 * The project manager service is fetched lazily and cached in a static field shared by every call.
 */
using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using System.Linq;
using Renvilia.PHP.Syntax;
using static Renvilia.VisualStudio.Shell.Services;

namespace PHP.Utils
{
    public static class PhpNameResolver
    {
        /// <summary>
        /// Pairs the name to use for the breakpoint with a file and line. Without a node carrying a
        /// span, FilePath is null and LineNumber is -1.
        /// </summary>
        public struct ResolvedSymbol
        {
            public string BreakpointName { get; }
            public string FilePath { get; }
            public long LineNumber { get; }

            public ResolvedSymbol(string name, IFunctionNode node)
            {
                BreakpointName = name ?? throw new System.ArgumentNullException(nameof(name));
                FilePath = null;
                LineNumber = -1;
                if (node is INodeWithSpan nodeWithSpan && nodeWithSpan.NodeSpan is INodeSpan nodeSpan)
                {
                    FilePath = nodeSpan.FileName;
                    LineNumber = nodeSpan.PositionInFile.Line;
                }
            }
        }

        private static IProjectManagerService _projectManagerService;
        /// <summary>
        /// A null result from the lookup is not cached, so the lookup is retried on the next
        /// access.
        /// </summary>
        private static IProjectManagerService ProjectManagerService { get { return _projectManagerService ?? (_projectManagerService = Renvilia.VisualStudio.Shell.Services.ComponentModel.GetService<IProjectManagerService>()); } }

        /// <summary>
        /// For example, "mod!A::f(int)" is cut to "mod!A::f", giving module "mod" and name "A::f".
        /// A null or empty name yields nothing.
        /// </summary>
        public static IEnumerable<ResolvedSymbol> ResolveName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                yield break;
            }

            int parenIndex = name.IndexOf('(');
            if (parenIndex >= 0)
            {
                name = name.Remove(parenIndex);
            }

            string modulename = string.Empty;

            int index = name.IndexOf('!');
            if (index >= 0)
            {
                modulename = name.Remove(index);
                name = name.Substring(index + 1);
            }

            foreach (var symbol in ResolveNameExact(name))
            {
                // A symbol without a file path always passes. Otherwise the module must occur
                // anywhere in the path, ignoring case.
                if (string.IsNullOrEmpty(symbol.FilePath) || string.IsNullOrEmpty(modulename) || symbol.FilePath.IndexOf(modulename, System.StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    yield return symbol;
                }
            }
        }

        static IEnumerable<ResolvedSymbol> ResolveNameExact(string name)
        {
            string typename = null;

            // A name containing a backslash is returned as-is, without any project search and with
            // no location.
            if (name.IndexOf('\\') >= 0)
            {
                yield return new ResolvedSymbol(name, node: null);
                yield break;
            }

            // For "A::m", only types named A are searched, and "m" is compared against member
            // names below.
            int index = name.IndexOf("::");
            if (index >= 0)
            {
                typename = name.Substring(0, index);
                name = name.Substring(index + 2);
            }

            foreach (var project in ProjectManagerService.Projects)
            {
                foreach (var type in project.Types)
                {
                    // Anonymous classes and traits are skipped entirely.
                    if (!type.IsAnonymous && !type.IsTrait)
                    {
                        if(!string.IsNullOrEmpty(typename))
                        {
                            // Only the unqualified type name is compared, so same-named classes in
                            // different namespaces all match.
                            if (!type.QualifiedName.Name.Equals(typename))
                            {
                                continue;
                            }
                        }

                        foreach (var method in type.Methods)
                        {
                            // Abstract methods are skipped.
                            if ((method.MemberAttributes & Renvilia.PHP.Syntax.PhpMemberAttributes.Abstract) == 0)
                            {
                                // An aliasing method matches by either its alias or its original
                                // name. The breakpoint name uses the original name, while the
                                // location comes from the aliasing node.
                                if (method is IAliasedNode)
                                {
                                    if (((IAliasedNode)method).Original is IMethodNode)
                                    {
                                        IMethodNode original_method = (IMethodNode)((IAliasedNode)method).Original;

                                        if (!method.MemberName.Equals(name) && !original_method.MemberName.Equals(name))
                                        {
                                            continue;
                                        }

                                        yield return new ResolvedSymbol(type.QualifiedName.ToString(original_method.MemberName, false), method);
                                        continue;
                                    }
                                }

                                if (method.MemberName.Equals(name))
                                {
                                    yield return new ResolvedSymbol(type.QualifiedName.ToString(method.MemberName, false), method);
                                }
                            }
                        }
                    }
                }

                // Global functions are searched only when no "Type::" part was given. They match
                // on their unqualified name and report their fully qualified name.
                if (typename == null)
                {
                    foreach (var method in project.Functions.Where(f => f.QualifiedName.Name.Equals(name)))
                    {
                        yield return new ResolvedSymbol(method.QualifiedName.ToString(), method);
                    }
                }
            }
        }
    }
}

/*
 * Exposes class aliases found in project code as one framework per project. Every query rescans
 * the AST of each project file that has one with a fresh visitor, so results always follow the
 * current trees and nothing is cached. CollectAliases yields lazily, one file at a time.
 * TryResolveAlias therefore stops reading files once it finds a match, and the earliest matching
 * pair in file order wins.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// Class aliases declared in the project code with <c>class_alias('Original', 'Alias')</c>
    /// (the names given as strings or as <c>Original::class</c>).
    /// </summary>
    internal sealed class AliasesFrameworkResolver : IPhpFrameworkResolver
    {
        public IProjectFrameworks ResolveFrameworks(IProject project) => new AliasesFramework(project);

        sealed class AliasesFramework : BasePhpFramework, IProjectFrameworks, IAliasesFramework
        {
            readonly IProject _project;

            public AliasesFramework(IProject project)
            {
                _project = project ?? throw new ArgumentNullException(nameof(project));
            }

            /// <summary>
            /// The framework reports only itself as the project's framework.
            /// </summary>
            public IEnumerable<IPhpFramework> Frameworks => new[] { this };

#pragma warning disable 67 // the aliases are read from the files on every request, nothing to notify
            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;
#pragma warning restore 67

            /// <summary>
            /// Duplicate aliases, within a file or across files, are yielded once per call.
            /// </summary>
            public IEnumerable<QualifiedName> Aliases
            {
                get
                {
                    foreach (var pair in CollectAliases())
                    {
                        yield return pair.Key;
                    }
                }
            }

            public bool TryResolveAlias(QualifiedName qname, out QualifiedName classname)
            {
                // For example, class_alias('App\Foo', 'Bar') yields the pair (Bar, App\Foo), so
                // TryResolveAlias(Bar) returns App\Foo.
                foreach (var pair in CollectAliases())
                {
                    if (pair.Key.Equals(qname))
                    {
                        classname = pair.Value;
                        return true;
                    }
                }

                classname = default;
                return false;
            }

            /// <summary>
            /// Pairs alias - original class of every class_alias() call in the project files.
            /// </summary>
            IEnumerable<KeyValuePair<QualifiedName, QualifiedName>> CollectAliases()
            {
                foreach (var file in _project.Files)
                {
                    var ast = file.Ast;
                    if (ast != null)
                    {
                        // A new visitor per file keeps each Aliases list to that file's calls.
                        var visitor = new ClassAliasVisitor();
                        ast.VisitMe(visitor);

                        foreach (var pair in visitor.Aliases)
                        {
                            yield return pair;
                        }
                    }
                }
            }

            sealed class ClassAliasVisitor : TreeVisitor
            {
                public List<KeyValuePair<QualifiedName, QualifiedName>> Aliases { get; } = new List<KeyValuePair<QualifiedName, QualifiedName>>();

                public override void VisitDirectFcnCall(DirectFcnCall x)
                {
                    var args = x.CallSignature.Parameters;
                    // A call counts only if it is not a member call, is named class_alias, and has
                    // at least two arguments that both resolve to class names. Further arguments
                    // are ignored.
                    if (x.IsMemberOf == null &&
                        x.FullName.OriginalName.Name.Equals(NameUtils.SpecialNames.class_alias.Name) &&
                        args != null && args.Length >= 2 &&
                        TryGetClassName(args[0].Expression, out var original) &&
                        TryGetClassName(args[1].Expression, out var alias))
                    {
                        // The pair is keyed by the alias because lookups search by alias.
                        Aliases.Add(new KeyValuePair<QualifiedName, QualifiedName>(alias, original));
                    }

                    // The base visit walks into the call's children, so class_alias calls nested
                    // inside other expressions are found too.
                    base.VisitDirectFcnCall(x);
                }

                static bool TryGetClassName(Expression expr, out QualifiedName name)
                {
                    // Only non-empty string literals count. Variables, concatenations and other
                    // expressions fail the check.
                    if (expr is StringLiteral literal && !string.IsNullOrEmpty(literal.Value))
                    {
                        name = QualifiedName.Parse(literal.Value, true);
                        return true;
                    }

                    // This is the Original::class form. Only a ClassTypeRef is accepted; any other
                    // kind of type reference yields no name.
                    if (expr != null && expr.IsClassConstUse(out var tref) && tref is ClassTypeRef classRef)
                    {
                        name = classRef.ClassName;
                        return true;
                    }

                    name = default;
                    return false;
                }
            }
        }
    }
}

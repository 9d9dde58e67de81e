namespace PHP.VisualStudio.Language.IntelliSense
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;

    using Renvilia.PHP.CodeSense.Completion;
    using Renvilia.PHP.CodeSense.Parser;
	using Renvilia.PHP.Nodes;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Nodes.Tables;
    using Renvilia.PHP.Refactoring;
    using PHP.VisualStudio.Language.Classify;
	using PHP.VisualStudio.Language.Navigation;
	using PHP.VisualStudio.Language.Nodes;
	using PHP.VisualStudio.Language.Nodes.Ast;
	using PHP.VisualStudio.Language.Nodes.Helpers;
	using PHP.VisualStudio.Language.Nodes.Project;
	using PHP.VisualStudio.Language.Refactoring;
    using Renvilia.VisualStudio.Features;
	using Renvilia.PHP.Syntax;
	using Renvilia.PHP.ControlFlow;
using Span = Renvilia.PHP.Text.Span;
    using Renvilia.PHP.Text;
    using Renvilia.VisualStudio.Shell;
    using Renvilia.PHP.Syntax.Ast;
    using Renvilia.PHP.ControlFlow.Analysis.Tables;
    using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
    using Renvilia.PHP.ControlFlow.Collections;

    /// <summary>
    /// Static entry points for Go To Definition and Go To Implementation. Each one resolves what
    /// sits at a snapshot point and funnels into HandleGotoNodes. That method jumps straight to a
    /// single result and lists several in the find symbol window.
    /// </summary>
    internal sealed class GoToHandler
    {
		#region Editor Events

		/// <summary>
		/// Executed on Go To Definition command. Navigates editor to the node definition at caret position.
		/// </summary>
		/// <param name="view">A text viev instance, not null.</param>
		/// <returns>Indication about the command handling.</returns>
		public static bool HandleGoTo(ITextView view)
        {
            // Predecessor affinity maps the caret into the PHP buffer, using the character before
            // the caret. This resolves the symbol when the caret sits just past its last letter.
            var pt = view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
            if (pt.HasValue)
            {
                HandleGoTo(pt.Value);
                // Returns true whenever the caret maps into a PHP buffer, even if nothing was
                // found. The command counts as handled and is not passed on.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Navigates to the definition of the symbol or callback at given position.
        /// </summary>
        /// <param name="pt">Position in a PHP buffer.</param>
        /// <returns>True if a definition was found, otherwise false.</returns>
        public static bool HandleGoTo(SnapshotPoint pt)
        {
            TrackHelpers.TrackFeature(KnownPhpFeatures.GoToDefinition);

            // An unlicensed package returns false before any lookup, but the feature use is still
            // tracked above.
            if (!PhpLanguage.IsPackageLicensed(KnownPhpFeatures.GoToDefinition, false))
            {
                return false;
            }

            // Declaration lookup runs first. Callback resolution is tried only when no node
            // resolves, so a plain symbol never also opens its callable target.
            return HandleGotoNode(pt) || HandleGotoCallback(pt);
        }

        #endregion

        #region Go To Implementation

        /// <summary>
        /// Handles Go To Implementation command and shows any reachable/possible implementation for the symbol in source code.
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        public static bool HandleGoToImplementation(ITextView view)
        {
            // Tracked under the Go To Definition feature, the same as the definition command.
            TrackHelpers.TrackFeature(KnownPhpFeatures.GoToDefinition);

            var pt = view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);

            if (pt.HasValue)
            {
                HandleGoToImplementation(pt.Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether the 'Go To Implementation' command can be performed at given location.
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        public static bool IsGoToImplementationAvailable(ITextView view)
        {
            var pt = view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);

            if (pt.HasValue)
            {
                var node = CodeSenseHelpers.FindNodeAt(pt.Value, MatchMode.NodeStartToNodeEnd);

                // Only method and field declarations offer the command. For any other node, or
                // when no node is at the caret, it reports unavailable.
                return
                    //either method or field with implementations
                    node != null &&
                    (
                        node.NodeKind == NodeKind.MethodDecl ||
                        node.NodeKind == NodeKind.FieldDecl
                    );
            }

            return false;
        }

        /// <summary>
        /// Sets a caret position in a text view (if any) and scrolls to implementation at given position.
        /// </summary>
        /// <param name="pt"></param>
        public static bool HandleGoToImplementation(SnapshotPoint pt)
        {
            var tnode = CodeSenseHelpers.FindNodeAt(pt, MatchMode.NodeStartToNodeEnd);
            if (tnode != null)
            {
                // enum all php files

                if (tnode.File.Project is IProjectContainer project)
                {
                    // Implementations are searched in the files of every referenced project
                    // container, not just the current one.
                    var containers = NodeHelpers.EnumerateReferences(project).OfType<IProjectContainer>();
                    var projectFiles = containers.SelectMany(p => p.Files);

                    var provider = new RefactoringTypeProvider(project.Tables, null);

                    return HandleGotoNodes(
                        RefactoringFactory.FindImplementationsAt(projectFiles, provider, tnode).ToArraySafe(),
                        tnode.ToString()
                    );
                }
            }

            //
            return false;
        }

        #endregion

        #region Go To Node

        /// <summary>
        /// Navigates to symbol declaration.
        /// </summary>
        static bool HandleGotoNode(SnapshotPoint pt)
        {
            var tnode = CodeSenseHelpers.FindNodeAt(pt, MatchMode.NodeStartToNodeEnd);
            if (tnode != null)
            {
                // Resolved nodes are mapped back to their original nodes. Keywords are dropped, so
                // a target that is only a keyword gives no jump.
                var nodes = CodeSenseHelpers.ResolveNodes(tnode)
                    .Select(n => n.OriginalNode)
                    .Where(n => !(n is IKeywordNode))// skip keywords, {this} in class constructor is resolved as a class but {this} keyword is prefered
                    .OfType<INodeWithSpan>()
                    .ToArray();

                return HandleGotoNodes(nodes, tnode.ToString());
            }

            return false;
        }

        /// <summary>
        /// Finds definition (a class or a function or a method or a field) based on given string expression and navigates to its file and position.
        /// </summary>
        /// <returns>True if a definition was found, otherwise false.</returns>
        public static bool HandleGotoSymbol(IProjectContainer project, NamingContext naming, ReadOnlySpan<char> name)
        {
            TrackHelpers.TrackFeature(KnownPhpFeatures.GoToDefinition);

            if (name.IsEmpty)
            {
                return false;
            }

            // A parenthesis marks the name as a call. From that point only functions and methods
            // are looked up, never fields, constants or classes.
            var functionOnly = false;
            var origin = name.ToString();

            // look accross PARSED tables resolved nodes
            var symbols = new ValueList<object>();

            // function , like get_class or get_class() 
            var openindex = name.IndexOf('(');
            if (openindex >= 0)
            {
                functionOnly = true;
                // Everything from the first '(' onward is dropped, so "get_class()" and
                // "get_class(" both search "get_class".
                name = name.Slice(0, openindex);
            }


            // search Function, Class::method, Class, TypeHintFunction(), TypeHintMethod, Class->method, Class::method().
            var idx = name.IndexOf("::".AsSpan(), StringComparison.Ordinal);
            // A leading "::" gives idx 0 and falls through to the function and class lookup, since
            // a type name needs at least one character.
            if (idx > 0)// at least 1 char for type name
            {
                // type::function|field|property
                var typename = name.Slice(0, idx);
                // For "Foo::$bar", typename is "Foo" and memberName is "$bar"; the "$" is stripped
                // before the field lookup.
                var memberName = name.Slice(idx + 2);    // "::".Length
                var qualifiedTypename = typename.ToString().MakeQualifiedName(false).TranslateTypeName(naming);

                // find type by qualified name
                var type = project.Tables.GetClass(qualifiedTypename);
                // An unknown type or an empty member after "::" adds no symbols, so the method
                // returns false.
                if (type != null && (!memberName.IsEmpty))
                {
                    // method
                    symbols.Add(type.GetMethod(new Name(memberName.ToString())));

                    //
                    if (!functionOnly)
                    {
                        // A "$" prefix means a field only. Without it the name is tried as a
                        // method, a field and a constant.
                        var isField = memberName[0] == '$';
                        if (isField)
                            memberName = memberName.Slice(1);

                        // field (cls::$ prefix or cls::field)
                        symbols.Add(type.GetField(new VariableName(memberName.ToString())));

                        // constant (not with "field::$" prefix)
                        if (!isField)
                        {
                            symbols.Add(type.GetConstant(new VariableName(memberName.ToString())));
                        }
                    }
                }
            }
            else
            {
                // Without "::" the name is tried both as a function and, unless followed by '(',
                // as a class. One name can therefore give several results.
                var qualifiedName = name.ToString().MakeQualifiedName(false);

                // function or function()
                var qualifiedFunction = qualifiedName.TranslateFunctionName(Span.Invalid, naming);
                symbols.Add(project.Tables.GetFunction(qualifiedFunction.Name.QualifiedName));

                if (!functionOnly)
                {
                    // type
                    var qualifiedType = qualifiedName.TranslateTypeName(naming);
                    symbols.Add(project.Tables.GetClass(qualifiedType));
                }
            }

            // convert to nodes
            var nodes = new ValueList<INodeWithSpan>();
            // Lookups that found nothing add null, which matches none of the patterns and is
            // skipped. Merged symbols expand into all of their declaring nodes.
            foreach (var item in symbols)
            {
                if (item is MergedFunction merged)
                {
                    nodes.AddRange(merged.Nodes.OfType<INodeWithSpan>());
                }

                if (item is MergedClass mergedclass)
                {
                    nodes.AddRange(mergedclass.Nodes.OfType<INodeWithSpan>());
                }

                if (item is INodeWithSpan fun)
                {
                    nodes.Add(fun);
                }
            }

            //
            return HandleGotoNodes(nodes.ToArray(), origin);
        }

        /// <summary>
        /// Known type it translated to subnodes with definitions.
        /// </summary>
        public static bool HandleGotoNodes(ITableType node, string expressionString)
        {
            // A merged class expands to all of its partial declarations. Any other type that is
            // not a node gives an empty array, and the method returns false.
            return HandleGotoNodes(
                (node is MergedClass merged) ? merged.Nodes.OfType<INodeWithSpan>().ToArray() : ((node is INodeWithSpan single) ? new[] { single } : EmptyArray<INodeWithSpan>.Instance),
                expressionString
            );
        }

        /// <summary>
        /// Returns false only for null or empty input. With one node the editor jumps to it; with
        /// several they are listed under expressionString.
        /// </summary>
        static bool HandleGotoNodes(INodeWithSpan[] nodes, string expressionString)
        {
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }

            if (nodes.Length == 1)
            {
                // Find the single node and take us to it
                NavigationHelpers.GoToDef(nodes[0].NodeSpan);
            }
            else
            {
                // Show the find symbol results
                NavigationHelpers.ShowFindSymbolResults(nodes.OfType<BaseNode>().ToArray(), expressionString);
            }

            return true;
        }

        public static bool HandleGotoNodes(NodeReference[] nodes, string expressionString)
        {
            if (nodes == null || nodes.Length == 0)
            {
                return false;
            }

            // Duplicates are removed before counting, so repeated references to one location still
            // jump directly instead of opening a list.
            nodes = nodes.DistinctToArray();

            if (nodes.Length == 1)
            {
                // Find the single node and take us to it
                NavigationHelpers.GoToDef(nodes[0].NodeSpan);
            }
            else
            {
                // Show the find symbol results
                NavigationHelpers.ShowFindSymbolResults((IEnumerable<NodeReference>)nodes, expressionString);
            }

            return true;
        }

        #endregion

        #region Expression Lookup resolving call-bacl to its definition

        /// <summary>
        /// Navigates to a callback declaration of an expression that resolves to a callable.
        /// </summary>
        static bool HandleGotoCallback(SnapshotPoint pt)
        {
            // Handles expressions such as strings or arrays that name a callable, which do not
            // resolve as ordinary nodes.
            var expr = Editor.TextView.ExpressionSpanLookup.FindExpression(pt);
            if (expr != null)
            {
                var project = expr.ContainingSourceUnit.GetProject();
                if (project != null && project.TryResolveCallable(expr, out var fnode))
                {
                    // Split expands a merged function into its separate declarations, so each of
                    // them becomes a candidate.
                    return HandleGotoNodes(MergedFunction.Split(fnode).OfType<INodeWithSpan>().ToArray(), AstHelpers.ToString(expr));
                }
            }

            //
            return false;
        }

        #endregion
    }
}

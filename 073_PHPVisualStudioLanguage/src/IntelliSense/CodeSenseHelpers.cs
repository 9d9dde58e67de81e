/*
 * Maps an editor point to the PHP syntax node under it and resolves that node to its declarations
 * through the project tables. FindNodeAt converts the snapshot offset into the coordinates of the
 * parsed AST and returns node info. ResolveNodes and ResolveCallable turn that node info into
 * bound nodes. Both report any exception through the exception handler and return an empty
 * collection instead of throwing. ResolveConstructors swaps type nodes for their constructors
 * where one is found.
 */
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;

namespace PHP.VisualStudio.Language.IntelliSense
{
	internal static class CodeSenseHelpers
	{
		/// <summary>
		/// Finds nodes at position.
		/// </summary>
		/// <returns>Returns nodes info or <c>null</c>.</returns>
		public static ICodeSenseNodeInfo FindNodeAt(SnapshotPoint point, MatchMode mode)
		{
			var buffer = point.Snapshot.TextBuffer;
			// Only buffers whose content type is or derives from "Phalanger" are accepted; any
			// other buffer makes the method throw.
			if (!buffer.ContentType.IsOfType("Phalanger"))
			{
				throw new ArgumentException("point");
			}

			// ast and tokens are synchonized:
			var ast_provider = AstProvider.GetProvider(buffer);
			var tokens = TokensProvider.GetTokens(buffer);
			var ast = ast_provider.Ast;
			// No parse is available yet, so there is no node; callers treat null as "nothing
			// here".
			if (ast == null)
			{
				return null;
			}

			var ast_textversion = AstProperties.GetTextVersion(ast);
			int position;

			// TrackPosition maps the point's offset from its own snapshot version to the version
			// the AST was parsed from, so the offset lines up with the tree.
			if (ast_textversion != null && ast_textversion.TextBuffer == buffer)
			{
				// ast is constructed for this point snapshot, we can compute it directly
				position = Utils.TrackPosition(point.Position, point.Snapshot.Version, ast_textversion);
			}
			else
			{
				// Fallback: the raw offset is used, which can point at the wrong node if the text
				// changed after parsing.
				position = point.Position;

				// ast is constructed for older version version because
				// analysis is being reanalyzed or the ast provider does not update ast version

				// attempt to use ITextVersion through projection mapping
				if (ast_textversion == null)
				{
					// For a projection buffer the offset is mapped to the source snapshot; if
					// mapping throws, the raw offset is kept.
					var projection = buffer as Microsoft.VisualStudio.Text.Projection.IProjectionBuffer;
					if (projection != null)
					{
						try
						{
							position = projection.CurrentSnapshot.MapToSourceSnapshot(point.Position).Position;
						}
						catch (Exception)
						{
						}
					}
				}
			}
			// Both the translated position and the original editor offset are passed on.
			return Renvilia.PHP.CodeSense.Parser.ParserFactory.FindNodeAt(GlobalCodeNode.GetNode(ast), position, tokens, point.Position, mode);
		}

		public static System.Collections.Generic.IReadOnlyCollection<Renvilia.PHP.CodeSense.Completion.BoundNode> ResolveNodes(ICodeSenseNodeInfo nodeinfo)
		{
			try
			{
				// A null nodeinfo, a file that is not a GlobalCodeNode, or a file with no project
				// gives an empty result.
				if (nodeinfo != null &&
					nodeinfo.File is GlobalCodeNode globalcodenode &&
					globalcodenode.Project != null)
				{
					return NodeResolver.ResolveNodes(globalcodenode.Project.Tables, nodeinfo, false);
				}
			}
			catch (Exception e)
			{
				ExceptionUtils.HandleException(e);
			}

			return ArrayUtils<Renvilia.PHP.CodeSense.Completion.BoundNode>.Empty;
		}

		public static IReadOnlyList<Renvilia.PHP.CodeSense.Completion.BoundNode> ResolveConstructors(IEnumerable<Renvilia.PHP.CodeSense.Completion.BoundNode> nodes, IFileInfo context)
		{
			ExceptionUtils.ThrowIfNull(nodes);
			ExceptionUtils.ThrowIfNull(context);

			// The cast throws if the context is not a GlobalCodeNode.
			var file = (GlobalCodeNode)context;

			// follow inheritance or implement clause:
			var set = new Renvilia.PHP.ControlFlow.Collections.ValueList<Renvilia.PHP.CodeSense.Completion.BoundNode>();

			foreach (var node in nodes)
			{
				var typenode = node.OriginalNode as ITypeNode;
				// The set is passed by ref so entries added by ResolveConstructor stay in this
				// local. A node that is not a type, or whose constructor is not resolved, is kept
				// as is. The result can therefore mix constructors with original nodes.
				if (typenode == null || !NodeResolver.ResolveConstructor(ref set, ClassRefGraph.Get(file.Project.Analysis.Tables), typenode))
				{
					set.Add(node);
				}
			}

			return set.AsReadOnly();
		}

		/// <summary>
		/// Resolve NodeInfo to nodes.
		/// </summary>
		public static IReadOnlyList<Renvilia.PHP.CodeSense.Completion.BoundNode> ResolveCallable(ICodeSenseNodeInfo nodeinfo)
		{
			try
			{
				// A null nodeinfo, File or Project raises an exception here. It is caught below
				// and turned into an empty result.
				return NodeResolver.ResolveCallable(nodeinfo.File.Project.Tables, nodeinfo);
			}
			catch (Exception e)
			{
				ExceptionUtils.HandleException(e);
			}

			return ArrayUtils<Renvilia.PHP.CodeSense.Completion.BoundNode>.Empty;
		}
	}
}

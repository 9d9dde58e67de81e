/*
 * Collects the declaration of a goto label and every goto that names it, matching the name in
 * _node. FindReferences requires the node's file and walks the node's Scope, or else the whole
 * file AST. VisitElement sets File for the walk and clears it in a finally block. Functions,
 * methods and lambdas other than the scope are skipped, and so is every type declaration. With no
 * scope, this means only top-level labels are matched.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.Visitors
{
	internal sealed class FindLabelVisitor : FindReferenceVisitor
	{
		#region Fields and Properties

		private readonly INodeInfo _node;

		#endregion
		#region Constructors

		public FindLabelVisitor(INodeInfo node, ITypeProvider types)
			: base(types)
		{
			Contract.ThrowIfNull(node);
			_node = node;
		}

		#endregion
		#region Methods

		public static IReadOnlyList<NodeReference> FindReferences(IEnumerable<IFileInfo> files, ITypeProvider types, INodeInfo node)
		{
			if (node.File == null)
			{
				// Without a file there is neither an AST to walk nor a file to attach references
				// to.
				throw new ArgumentException();
			}

			//if the node is bound to a specific scope, only search that scope

			var visitor = new FindLabelVisitor(node, types);
			visitor.VisitElement(node.Scope ?? node.File.Ast, node.File);
			return visitor.AsList();
		}

		public void VisitElement(ILangElement element, IFileInfo file)
		{
			// GlobalCode goes to VisitGlobalCode with the file. Other elements set File only for
			// the duration of the base walk, and it is reset even if the walk throws.
			var code = element as GlobalCode;
			if (code != null)
			{
				VisitGlobalCode(code, file);
			}
			else
			{
				File = file;
				try
				{
					base.VisitElement(element);
				}
				finally
				{
					File = null;
				}
			}
		}

		#endregion
		#region Visitors

		#region if not node, do nothing

		public override void VisitFunctionDecl(FunctionDecl x)
		{
			// A null scope never equals x, so with no scope every function is skipped.
			if (x != _node.Scope)
			{
				return;
			}

			base.VisitFunctionDecl(x);
		}

		public override void VisitTypeDecl(TypeDecl x)
		{
			return;
		}

		public override void VisitMethodDecl(MethodDecl x)
		{
			if (x != _node.Scope)
			{
				return;
			}

			base.VisitMethodDecl(x);
		}

		public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
		{
			if (x != _node.Scope)
			{
				return;
			}

			base.VisitLambdaFunctionExpr(x);
		}

		#endregion

		#region labels

		public override void VisitLabelStmt(LabelStmt x)
		{
			if (x.Label == _node.ElementName)
			{
				// The declaration is added using LabelSpan, which covers the label name.
				AddReference(x.LabelSpan, x, ContextVisitor.TypeNameMatch.Safe, true);
			}
		}

		public override void VisitGotoStmt(GotoStmt x)
		{
			if (x.LabelName.Name == _node.ElementName)
			{
				// The span covers only the label name. For example, "goto end;" gives a span of
				// length 3 starting at "end".
				var span = new Text.Span(x.LabelName.Span.Start, x.LabelName.Name.Value.Length);
				AddReference(span, x, ContextVisitor.TypeNameMatch.Safe);
			}
		}

		#endregion

		#endregion
	}
}

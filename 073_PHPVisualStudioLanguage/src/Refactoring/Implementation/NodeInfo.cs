/*
 * Holds a settable description of one code element: its name, span, file, kind, scope and type
 * names. It can be copied from any INodeInfo, so a renamed variant can be built without changing
 * the instance it came from.
 */
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Refactoring.Implementation
{
	public class NodeInfo : INodeInfo
	{
		public string ElementName { get; set; }

		public Span ElementSpan { get; set; }

		public IFileInfo File { get; set; }

		public NodeKind NodeKind { get; set; }

		public ILangElement Scope { get; set; }

		public IList<QualifiedName> TypeNames { get; set; }

		/// <summary>
		/// This is a shallow copy: the new instance points at the same TypeNames list, so changes
		/// made to that list show through both objects.
		/// </summary>
		public static NodeInfo FromNodeInfo(INodeInfo other)
		{
			return new NodeInfo
			{
				ElementName = other.ElementName,
				ElementSpan = other.ElementSpan,
				File = other.File,
				NodeKind = other.NodeKind,
				Scope = other.Scope,
				TypeNames = other.TypeNames
			};
		}

		public NodeInfo WithElementName(string newname)
		{
			// When the name is unchanged this returns the same instance, so callers cannot count
			// on getting a separate object back.
			if (newname == ElementName)
				return this;

			var result = FromNodeInfo(this);
			result.ElementName = newname;
			return result;
		}
	}
}

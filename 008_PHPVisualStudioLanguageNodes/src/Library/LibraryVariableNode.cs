/*
 * Describes a library-defined global variable from a type string, a summary delegate and an
 * optional version range, and exposes it to the node tables and type analysis. The declared type
 * is parsed into a type mask each time it is asked for. BuiltinVariableNode passes no scope and
 * adds a PHP manual help link built from the name.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Manual;

namespace PHP.VisualStudio.Language.Nodes.Library
{
	/// <summary>
	/// Library global variable node.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("${Name,nq}")]
	public class LibraryVariableNode : BaseLibraryNode, IVariableNode, ITableVar, INodeWithTypeString
	{
		readonly string _type;

		private readonly LibraryNodeCompatibility _compatibility;

		public LibraryVariableNode(string name, string type, Func<string> summary, BaseNode scope, string phpversion = null, string deprecatedversion = null) : base(scope)
		{
			this.Name = Intern(name);
			this._type = type;
			// When TryCreate gives null, the shared AnySingleton is used, so Compatibility is
			// never null.
			this._compatibility = LibraryNodeCompatibility.TryCreate(new CompatibilityInfo { AvailableVersionRange = phpversion, DeprecatedFrom = deprecatedversion }) ?? LibraryNodeCompatibility.AnySingleton;
			StoreSummary(summary);
		}

		public override string Name { get; }

		public override string Summary => ResolveSummary();

		public override NodeKind Kind => NodeKind.Variable;

		public override void GenerateCode(List<String> lines, INode at, ref int atLine)
		{
			// Code generation always throws for this node.
			throw new NotSupportedException();
		}

		internal override LibraryNodeCompatibility Compatibility => _compatibility;

		#region IVariableNode

		public string VariableKeyword => null;
		public string InitialValue => null;

		TypeRefMask ITableVar.GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared)
		{
			// Parses the stored type string as a PHPDoc type with no naming context and an empty
			// type context, then sets the mask's hint flag.
			return PHPDoc.GetTypeMask(ctx, _type, (NamingContext)null, TypeContextExtensions.EmptyTypeContext, binding, false).WithHintFlag;
		}

		string INodeWithTypeString.TypeString => _type;

		#endregion
	}

	public class BuiltinVariableNode : LibraryVariableNode
	{
		public BuiltinVariableNode(string name, string type, Func<string> summary, string sinceVersion = null, string untilVersion = null)
			: base(name, type, summary, null, sinceVersion, untilVersion)
		{
		}

		public override string F1HelpUrl => PhpManualDocRefProvider.GetAutoGlobalVarHelpUrl(Name);
	}
}

/*
 * Wraps a method node and presents it as a field named by the given name. The method supplies the
 * node's summary, its span, its declaring type and its type, which is the method's return type.
 * The wrapper reports itself as a field of kind Field with no type hint, no member attributes and
 * no initial value. Original points back to the method, so code that follows aliases reaches the
 * method node.
 */
using System;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Common
{
	/// <summary>
	/// Livewire computed property node.
	/// Representsa a method with attribute <c>Livewire\Attribues\Computed</c>.
	/// </summary>
	internal sealed class LivewireComponentFieldNode : IFieldNode, ITableField, ITableVar, ITableTypeMember, IVariableNode, INode, IHasName, IAliasedNode, INodeWithSpan, INodeWithHelp
	{
		/// <summary>
		/// Source of every derived member. The constructor rejects null, so later calls can use it
		/// without checks.
		/// </summary>
		readonly IMethodNode _method;

		public LivewireComponentFieldNode(IMethodNode method, string name)
		{
			_method = method ?? throw new ArgumentNullException(nameof(method));
			MemberName = new Name(name);
		}

		#region ITableField

		/// <inheritdoc/>
		public bool HasTypeHint => false;

		/// <inheritdoc/>
		public PhpMemberAttributes MemberAttributes => 0;

		/// <inheritdoc/>
		public QualifiedName MemberOf => _method.MemberOf;

		#endregion

		#region ITableVar

		/// <summary>
		/// Declaration keyword <c>computed</c>.
		/// </summary>
		public string VariableKeyword => "computed";

		/// <inheritdoc/>
		public string InitialValue => null;

		#endregion

		#region IVariableNode

		/// <inheritdoc/>
		public Name MemberName { get; }

		#endregion

		#region INode

		public string Summary => _method.Summary;
		public NodeKind Kind => NodeKind.Field;

		#endregion

		#region INodeWithSpan

		/// <summary>
		/// Null when the method node does not carry a span.
		/// </summary>
		INodeSpan INodeWithSpan.NodeSpan => (_method as INodeWithSpan)?.NodeSpan;

		#endregion

		#region IAliasedNode

		public INode Original => _method;

		#endregion

		#region IHasName

		public string Name => MemberName.Value;

		public string F1HelpUrl => "https://livewire.laravel.com/docs/computed-properties";

		#endregion

		#region ITableField

		/// <summary>
		/// The method's return type is used as the field's type, whatever value is passed in
		/// declared. A fresh default AnalysisContext is passed by ref for each call, so no analysis
		/// state carries over between calls.
		/// </summary>
		public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
		{
			var a = default(AnalysisContext);
			return _method.GetReturnType(ctx, binding, ref a);
		}

		#endregion
	}
}

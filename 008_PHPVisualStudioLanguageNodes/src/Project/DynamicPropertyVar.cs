/*
 * Exposes one dynamically assigned property as a field node, built from its class and property key
 * plus the type entries collected for it. Every answer is computed from those two values on
 * request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Project
{
	/// <summary>
	/// Immutable representation of a property assigned dynamically to a class.
	/// </summary>
	[DebuggerDisplay("var {_key,nq}")]
	sealed class DynamicPropertyVar : Renvilia.PHP.Nodes.IFieldNode, ITableVar
	{
		readonly Renvilia.PHP.ControlFlow.Analysis.Dynamic.DynamicPropertyKey _key;
		readonly DynamicPropertyType[] _types;

		public DynamicPropertyVar(Renvilia.PHP.ControlFlow.Analysis.Dynamic.DynamicPropertyKey key, DynamicPropertyType[] types)
		{
			this._key = key;
			this._types = types;
		}

		#region Node

		public PhpMemberAttributes MemberAttributes => PhpMemberAttributes.None;

	    public Renvilia.PHP.Syntax.Name MemberName { get {
				return new Renvilia.PHP.Syntax.Name(_key.PropertyName.Value);
		}}

		QualifiedName ITableTypeMember.MemberOf => this._key.ClassName;

		/// <summary>
		/// Translates each entry's mask from its own context into the caller's and ORs them
		/// together, starting from void; with no entries the result stays void.
		/// </summary>
		public TypeRefMask GetExpectedType(ITypeRefContext ctx, bool declared = false)
		{
			var result = TypeRefMask.VoidType;

			foreach (var vartype in _types)
			{
				result |= ctx.AddToContext(vartype.TypeCtx, vartype.ValueType);
			}

			return result;
		}

		public string Name => this._key.PropertyName.Value;

        public string Summary => null;

        public Renvilia.PHP.Nodes.NodeKind Kind => Renvilia.PHP.Nodes.NodeKind.Field;

        #endregion

        #region ITableVar

        public string VariableKeyword => null;

        /// <summary>
        /// Renders each entry's mask as text in its own context, splits it into single type names,
        /// and joins the distinct names (compared case-sensitively) with the separator. With no
        /// entries this gives an empty string, not null.
        /// </summary>
        public string KnownType
		{
			get
			{
				var types = new HashSet<string>(StringComparer.Ordinal);

				foreach (var vartype in _types)
				{
					var names = Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.SplitTypeName(vartype.TypeCtx.ToString(vartype.ValueType));
					if (names != null)
						types.UnionWith(names);
				}

				return string.Join(PHPDoc.TypeNamesSeparatorString, types);
			}
		}

		public string InitialValue=> null;

        #endregion
    }
}

/*
 * Holds what code sense learned about one name at a position: its text, span, kind and source
 * context, and optionally the expression it is a member of and its type names. PreviewText renders
 * it for display, TypeNames falls back from an explicit list to the single stored name, and With
 * merges it with another node of the same name.
 */
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvilia.PHP.CodeSense.Parser.Implementation {
	[DebuggerDisplay("{PreviewText,nq}")]
	class NodeInfo : ICodeSenseNodeInfo {
		private readonly string _name;
		private readonly Span _span;
		private readonly NodeKind _nodeKind;
		Expression _isMemberOf;
		QualifiedName _qname;
		IList<QualifiedName> _qname_array;

		readonly IFileInfo _file;

		public QualifiedName TypeName { get => _qname; set => _qname = value; }

		/// <summary>
		/// Member access shows as "expr-&gt;name"; otherwise a non-empty type name qualifies the
		/// element name; otherwise the bare name is shown.
		/// </summary>
		public string PreviewText {
			get {
				if (this._isMemberOf != null) {
					return AstNodeText.GetText(this._isMemberOf) + "->" + this.ElementName;
				} else if (!string.IsNullOrEmpty(this._qname.Name.Value)) {
					return this._qname.ToString(new Name(this.ElementName), false);
				}
				return this.ElementName;
			}
		}

		public NodeInfo(CodeSenseContext ctx, string name, Span nameSpan, NodeKind type) {
			this.Context = ctx;
			this._file = ctx.File;
			this._name = name;
			this._span = nameSpan;
			this._nodeKind = type;
			this._qname = new QualifiedName();
			this._isMemberOf = null;
			NameSpan = nameSpan;
		}

		#region ICodeSenseNodeInfo Members

		public CodeSenseContext Context { get; set; }

		public NodeUsage Usage { get; set; }

		public Expression IsMemberOf {
			get { return this._isMemberOf; }
			set { this._isMemberOf = value; }
		}

		public Expression ArrayExpression { get; set; }

		public Span NameSpan { get; set; }

		public string[] Expected { get; set; }

		public HashSet<string> Except { get; set; }

		ICodeSenseNodeInfo ICodeSenseNodeInfo.With(INodeInfo other) {
			// Names match ignoring case; the result keeps this context, takes the other node's
			// name, span and type names, and unions both kinds' flags, while a null or differently
			// named node returns this same instance.
			if (other != null && string.Equals(other.ElementName, ElementName, StringComparison.InvariantCultureIgnoreCase)) {
				return new NodeInfo(Context, other.ElementName, other.ElementSpan, NodeKind | other.NodeKind) { TypeNames = other.TypeNames };
			}
			else {
				return this;
			}
		}

		#endregion

		#region INodeInfo Members

		public IFileInfo File { get { return this._file; } }

		public ILangElement/*!*/ Scope { get { return this.Context.RoutineElement; } }

		public string ElementName { get { return this._name; } }

		public Span ElementSpan { get { return this._span; } }

		public NodeKind NodeKind { get { return this._nodeKind; } }

		public IList<QualifiedName> TypeNames {
			get {
				var array = _qname_array;
				if (array == null) {
					// Builds a fresh one-element array on each call when only a single name was
					// set; with neither set, a shared empty array is returned.
					if (!string.IsNullOrEmpty(_qname.Name.Value)) return new[] { _qname };
					else array = EmptyArray<QualifiedName>.Instance;
				}
				return array;
			}
			set {
				this._qname_array = value;
			}
		}

		#endregion

		public override string ToString() {
			return this.PreviewText;
		}
	}
}

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using PHP.VisualStudio.Language.Editor.Outlining;

namespace PHP.VisualStudio.Language.Editor.Structure
{
	/// <summary>
	/// Outlining region tag of a PHP outlining region.
	/// </summary>
	public sealed class PhpBlockTag : IStructureTag, IOutliningRegionTag
	{
		readonly PhpBlockTag _parent;

		#region IStructureTag

		/// <summary>
		/// Parent forms the nesting; Level counts parents, so a top-level tag has level 0.
		/// </summary>
		public IStructureTag Parent => _parent;

		/// <summary>
		/// A tag with an empty outline span, such as a script block, can never be collapsed.
		/// </summary>
		public bool IsCollapsible => !OutlineSpan.IsEmpty && OutliningHelper.IsOutliningRegionEnabled(this, OptionsService.GetOptions().AdvancedOptions);

		ITextSnapshot IStructureTag.Snapshot => this.Span.Snapshot;

		Span? IStructureTag.OutliningSpan => OutlineSpan.IsEmpty ? (Span?)null : OutlineSpan.Span;

		Span? IStructureTag.HeaderSpan => null;
		
		Span? IStructureTag.GuideLineSpan => Span.Span;

		int? IStructureTag.GuideLineHorizontalAnchorPoint => OutliningHelper.IsGuidelinesEnabled(this, OptionsService.GetOptions().AdvancedOptions) ? Span.Start.Position : new int?();

		string IStructureTag.Type => 
			// these types has defined colors in current color scheme (Default C#, but this applies to others):
			BlockType == BlockTypes.Class ? "Type" :
			BlockType == BlockTypes.Function ? "Member" :
			BlockType == BlockTypes.Namespace ? "Namespace" :
			BlockType == BlockTypes.Code ? "Structural" :
			BlockType == BlockTypes.TraitUse ? "Member" :
			BlockType == BlockTypes.Comment ? "Comment" :
			BlockType == BlockTypes.DocComment ? "Comment" :
			BlockType == BlockTypes.ScriptBlock ? "Structural" :
			BlockType == BlockTypes.Region ? "PreprocessorRegion" :
			"Nonstructural";

		// If the form of a collapsed region of the outline depends
		// on when the collapsed outline is generated, return the 
		// form here.
		// Otherwise, return NULL and override GetCollapsedHintForm.
		object IStructureTag.GetCollapsedForm()
		{
			return CollapsedForm;
		}

		// Since CollapsedNonHintText needs to be called on the UI 
		// thread, any stashed information from snapshot is needed 
		// to generate this. Returning NULL is acceptable.
		object IStructureTag.GetCollapsedHintForm()
		{
			return CollapsedHintForm;
		}

		#endregion

		/// <summary>
		/// Gets or sets tag representation for the collapsed region.
		/// </summary>
		public object CollapsedForm { get; set; }

		/// <summary>
		/// Gets or sets collapsed representation which will be displayed as a tooltip.
		/// </summary>
		public object CollapsedHintForm { get; set; }

		/// <summary>
		/// Whether the region is collapsed by the default.
		/// </summary>
		public bool IsDefaultCollapsed { get; set; }

		/// <summary>
		/// Whether the region is collapsed as implementation.
		/// </summary>
		public bool IsImplementation { get; set; }

		/// <summary>
		/// Span of the element's statement (excluding body).
		/// </summary>
		public SnapshotSpan StatementSpan
		{
			get
			{
				// When the body starts before the element span, the statement span is empty at the
				// body start; otherwise it runs from element start up to the body, for example 10
				// to 25 gives length 15.
				if (OutlineSpan.IsEmpty)
					return Span;
				return OutlineSpan.Start < Span.Start
					? new SnapshotSpan(Span.Snapshot, OutlineSpan.Start, 0)
					: new SnapshotSpan(Span.Snapshot, Span.Start, OutlineSpan.Start - Span.Start);
			}
		}

		/// <summary>
		/// Type of the region.
		/// </summary>
		public string Type => BlockType.ToString();

		/// <summary>
		/// Outlining level of the region.
		/// </summary>
		public int Level => _parent != null ? _parent.Level + 1 : 0;

		/// <summary>
		/// Block type of the region.
		/// </summary>
		public BlockTypes BlockType { get; }

		/// <summary>
		/// Span where the element is stored in non-visual AST tree.
		/// </summary>
		public SnapshotSpan Span { get; private set; }

		/// <summary>
		/// Completely outlined span, without any exceptions (even for toplevel classes, namespaces, functions). Empty for "scripting block" region tag.
		/// Span of the element's body and may be equal to <see cref="Span"/>.
		/// </summary>
		public SnapshotSpan OutlineSpan { get; private set; }

		public PhpBlockTag(ITextSnapshot snapshot, Span entireSpan, Span outlineSpan,	
			bool defaultCollapsed, bool implementation,	object collapsedForm, object collapsedHintForm,
			BlockTypes type, PhpBlockTag parent = null)
		{
			var options = OptionsService.GetOptions();
			_parent = parent;
			BlockType = type;

			//
			Span = new SnapshotSpan(snapshot, entireSpan);
			// A zero-length outline span is stored as the default span, which IsEmpty reports and
			// OutliningSpan returns as null.
			OutlineSpan = outlineSpan.Length == 0 ? default(SnapshotSpan) : new SnapshotSpan(snapshot, outlineSpan);
			
			IsDefaultCollapsed = defaultCollapsed;
			IsImplementation = implementation;

			CollapsedForm = collapsedForm;
			CollapsedHintForm = collapsedHintForm;
		}
	}
}

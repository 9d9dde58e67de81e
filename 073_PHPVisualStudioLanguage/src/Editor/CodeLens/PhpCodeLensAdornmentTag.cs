using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Editor.CodeLens
{
    /// <summary>
    /// Represents and <see cref="InterLineAdornmentTag"/> which contains the collection of <see cref="PhpCodeLensData"/> elements
    /// to be available to the view adornment factory and creation of <see cref="PhpCodeLensControl"/>
    /// </summary>
    internal sealed class PhpCodeLensAdornmentTag : InterLineAdornmentTag, ITagSpan<InterLineAdornmentTag>
    {
        IReadOnlyList<PhpCodeLensData> _data = Array.Empty<PhpCodeLensData>();
        public IReadOnlyList<PhpCodeLensData> Data
        {
            // Starts as an empty array, so readers never see null.
            get => _data;
            internal set
            {
                // Assigning the same list instance again raises no event; a new list with equal
                // contents still raises DataChanged.
                if (!ReferenceEquals(_data, value))
                {
                    // Null is rejected before the field changes, so the old data stays in place.
                    _data = value ?? throw new ArgumentNullException(nameof(value));
                    // The event is raised through GuardedOperations rather than invoked directly.
                    GuardedOperations.RaiseEvent(this, DataChanged);
                }
            }
        }

        public event EventHandler DataChanged;

        /// <summary>
        /// Hands the same context to every data item whether or not it changed.
        /// </summary>
        public void UpdateContext(CodeLensDataContext context)
        {
            for (int i = 0; i < _data.Count; i++)
            {
                // Whether node has changed(even not significant things) it is easier
                // to just update it than trying to find out if the same node is there
                _data[i].Context = context;
            }
        }

        /// <summary>
        /// The tag serves as its own tag value, so one object is both the tag span and the
        /// adornment.
        /// </summary>
        InterLineAdornmentTag ITagSpan<InterLineAdornmentTag>.Tag => this;

        public SnapshotSpan Span { get; internal set; }

        /// <summary>
        /// The adornment is placed relative to the text with no horizontal offset.
        /// </summary>
        public PhpCodeLensAdornmentTag(InterLineAdornmentFactory factory, double initialHeight, AdornmentRemovedCallback removalCallback = null)
            : base(factory, true, initialHeight, HorizontalPositioningMode.TextRelative, 0.0, removalCallback)
        {
        }
    }
}

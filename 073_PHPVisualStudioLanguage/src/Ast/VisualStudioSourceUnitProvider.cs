/*
 * Creates source units that are tied to an editor text snapshot, through one shared provider. A
 * unit reads its ITextSnapshot from its property collection and prefers that snapshot's text. It
 * offers itself as ISpanMapping only when a snapshot is attached. Its mapping members track a
 * parse-time offset forward to the buffer's current snapshot. For a projection buffer they then
 * map that offset to the source snapshot, giving an offset, a line/column pair or the source text.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using static Renvilia.PHP.Syntax.Lexer;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Classify;
using System;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Hosts the implementation of a Visual Studio source unit provider.
    /// </summary>
    sealed class VisualStudioSourceUnitProvider : SourceUnitProvider
    {
        /// <summary>
        /// Shared instance of the source unit provider.
        /// </summary>
        public static readonly VisualStudioSourceUnitProvider Shared = new VisualStudioSourceUnitProvider();

        /// <summary>
        /// The constructor is private, so instances are obtained only through Shared.
        /// </summary>
        VisualStudioSourceUnitProvider() { }

        public override AstSourceUnit Create(string code, string fname, LanguageFeatures features, LexicalStates initialState = LexicalStates.INITIAL)
        {
            return new VisualStudioSourceUnit(code, fname, features, initialState);
        }
    }

    /// <summary>
    /// Implements a Visual Studio source unit.
    /// </summary>
    sealed class VisualStudioSourceUnit : AstSourceUnit, Renvilia.PHP.Nodes.ISpanMapping
    {
        /// <summary>
        /// The snapshot is whatever was stored in the unit's property collection. The mapping
        /// members below dereference it directly.
        /// </summary>
        public ITextSnapshot TextSnapshot => base.PropertyCollection.GetProperty<ITextSnapshot>();

        public VisualStudioSourceUnit(string code, string fname, LanguageFeatures features, LexicalStates initialState = LexicalStates.INITIAL)
            : base(code, fname, features, initialState)
        {
        }

        public override bool TryGetSnapshot(out string snapshot)
        {
            if (TextSnapshot is ITextSnapshot textSnapshot)
            {
                snapshot = textSnapshot.GetText();
                return true;
            }
            return base.TryGetSnapshot(out snapshot);
        }

        public override bool TryGetProperty(object key, out object value)
        {
            // Callers asking for ISpanMapping get this unit only while a snapshot is attached,
            // which is what the mapping members need.
            if (typeof(ISpanMapping) == key as Type && TextSnapshot != null)
            {
                value = this;
                return true;
            }
            return base.TryGetProperty(key, out value);
        }

        #region ISpanMapping

        /// <summary>
        /// The offset is tracked from the unit's snapshot version to the current one. For example,
        /// if 5 characters were inserted before offset 100 since parsing, position_in_current
        /// becomes 105. A plain buffer yields a point in its current snapshot. A projection buffer
        /// yields the mapped source point, or false with a default point when mapping throws.
        /// </summary>
        bool TryMapToSource(int position, out int position_in_current, out SnapshotPoint source)
        {
            var topbuffer = TextSnapshot.TextBuffer;
            var topsnapshot = topbuffer.CurrentSnapshot;

            // current position within visible snapshot:
            position_in_current = position.TrackPosition(TextSnapshot.Version, topsnapshot.Version);

            // visible document snapshot:
            if (topbuffer is IProjectionBuffer projection)
            {
                // current document snapshot:
                var positionSnapshot = projection.CurrentSnapshot;
                source = default;

                // visible document position resolution:
                try
                {
                    source = positionSnapshot.MapToSourceSnapshot(position_in_current);
                    return true;
                }
                catch { }

                return false;
            }

            source = new SnapshotPoint(topsnapshot, position_in_current);
            return true;
        }

        public bool TryMapToSource(Int32 position, out Int32 line, out Int32 col)
        {
            SnapshotPoint source;
            Int32 position_in_current;
            // Both outputs stay -1 when the offset cannot be mapped to the source.
            col = line = -1;
            return TryMapToSource(position, out position_in_current, out source)
                && PHP.VisualStudio.Utils.TryGetLineColFromPosition(source.Snapshot, source.Position, out line, out col);
        }

        public bool TryMapToSource(Int32 position, out Int32 source)
        {
            SnapshotPoint sourcetmp;
            Int32 position_in_current;
            if (TryMapToSource(position, out position_in_current, out sourcetmp))
            {
                source = sourcetmp.Position;
                return true;
            }

            // A failed mapping gives -1.
            source = -1;
            return false;
        }

        public bool TryGetSourceText(out string source)
        {
            // For a projection buffer the text is the whole disk-buffer document, not the
            // projected text. Without a disk buffer the result is false with null.
            if (TextSnapshot.TextBuffer is IProjectionBuffer projection)
            {
                var diskbuffer = ClassifyUtils.GetDiskBuffer(projection);
                if (diskbuffer != null)
                {
                    source = diskbuffer.CurrentSnapshot.GetText();
                    return true;
                }

                source = null;
                return false;
            }

            // This is the buffer's current text, not the text of the parse-time snapshot.
            source = TextSnapshot.TextBuffer.CurrentSnapshot.GetText();
            return true;
        }

        public int TrackToSource(int position, out ShortPosition sourcepos)
        {
            var topsnapshot = TextSnapshot.TextBuffer.CurrentSnapshot;

            // current position within visible snapshot:
            position = position.TrackPosition(TextSnapshot.Version, topsnapshot.Version);

            // The line/column lookup result is not checked. sourcepos starts as the position in
            // the current top snapshot.
            int line, offset;
            PHP.VisualStudio.Utils.TryGetLineColFromPosition(topsnapshot, position, out line, out offset);
            sourcepos = new ShortPosition(line, offset);

            // original file position
            if (TextSnapshot.TextBuffer is IProjectionBuffer projection)
            {
                var positionSnapshot = projection.CurrentSnapshot;

                try
                {
                    // When projection mapping succeeds, both the returned offset and sourcepos are
                    // replaced with source-snapshot values. If it throws, both keep their
                    // top-snapshot values.
                    var resultorigin = positionSnapshot.MapToSourceSnapshot(position);
                    position = resultorigin.Position;
                    PHP.VisualStudio.Utils.TryGetLineColFromPosition(resultorigin.Snapshot, position, out line, out offset);
                    sourcepos = new ShortPosition(line, offset);
                }
                catch { }
            }

            return position;
        }

        #endregion
    }
}

/*
 * Extension helpers for projection buffer graphs. They find the PHP-typed buffer behind a view or
 * projection buffer, and descend to the first underlying buffer that is neither a projection nor
 * of the "inert" content type. They also convert a position in a projection buffer into the
 * matching position in one chosen source buffer by walking the projection's source spans in order.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using System;
using System.Linq;

namespace PHP.VisualStudio.Language.Classify
{
    internal static class ClassifyUtils
    {
        public static bool IsPhpBuffer(this ITextBuffer buffer)
        {
            return buffer.ContentType.IsOfType("Phalanger");
        }

        public static bool IsPhpBuffer(this ITextSnapshot snapshot)
        {
            return snapshot.ContentType.IsOfType("Phalanger");
        }

        public static ITextBuffer GetPhpBuffer(this ITextView view)
        {
            // Returns the first buffer in the view's buffer graph whose content type matches, or
            // null when none does.
            return view.BufferGraph.GetTextBuffers(IsPhpBuffer).FirstOrDefault();
        }

        /// <summary>
        /// Gets PHP text buffer incorporated in Projection text buffer.
        /// </summary>
        public static ITextBuffer GetPhpBuffer(this ITextBuffer buffer)
        {
            if (IsPhpBuffer(buffer))
            {
                return buffer;
            }

            // Only direct source buffers are checked, so a PHP buffer nested two projection levels
            // deep is not found and null is returned.
            if (buffer is IProjectionBuffer projectionBuffer)
            {
                var sources = projectionBuffer.SourceBuffers;

                for (int i = 0; i < sources.Count; i++)
                {
                    if (IsPhpBuffer(sources[i]))
                    {
                        return sources[i];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the underlying text buffer incorporated in Projection text buffer.
        /// </summary>
        public static ITextBuffer GetDiskBuffer(ITextBuffer buffer)
        {
            // Inert buffers hold no real document text, so they are skipped; returning null lets
            // the caller's loop try the next source.
            if (string.Equals(buffer.ContentType.TypeName, "inert", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!(buffer is IProjectionBuffer projectionBuffer))
            {
                return buffer;
            }

            var sources = projectionBuffer.SourceBuffers;

            // Depth-first search: each source is resolved recursively, and the first non-null
            // result in source order wins.
            for (int i = 0; i < sources.Count; i++)
            {
                var textBuffer = GetDiskBuffer(sources[i]);

                if (textBuffer != null)
                {
                    return textBuffer;
                }
            }

            return null;
        }

        public static int MapSourcePosition(this ITextView view, int position, ITextBuffer buffer)
        {
            return MapSourcePosition(view.TextBuffer, position, buffer);
        }

        public static int MapSourcePosition(this ITextBuffer projectionbuffer, int position, ITextBuffer buffer)
        {
            // The same buffer needs no mapping, so the position passes through unchanged.
            if (projectionbuffer == buffer)
            {
                return position;
            }

            int mapped_position = 0;
            // Source spans come in projection order, so a running sum of their lengths gives each
            // span's start offset in the projection.
            var sourcespans = ((IProjectionBuffer)projectionbuffer).CurrentSnapshot.GetSourceSpans();
            int current_position = 0;
            foreach (var span in sourcespans)
            {
                // Stops once the spans have passed the requested position, so later spans cannot
                // change the result.
                if (current_position > position)
                {
                    break;
                }

                if (span.Snapshot.TextBuffer == buffer && span.Length > 0)
                {
                    // Example: spans [other buffer, length 5] then [target, start 10, length 4],
                    // position 7. The first span moves current_position to 5; 7 lies in [5,9), so
                    // the result is 10 + (7 - 5) = 12.
                    if (position >= current_position && position < current_position + span.Length)
                    {
                        mapped_position = span.Start + (position - current_position);
                        break;
                    }

                    // When the position lies beyond this target span, its last character is kept
                    // as a fallback. A position inside a later non-target span maps there, and 0
                    // is returned if no target span precedes it.
                    mapped_position = span.End - /* back index*/1;
                }

                current_position += span.Length;
            }

            return mapped_position;
        }
    }
}

/*
 * Keeps one parsed list of Blade blocks per text buffer. Both lookups first reparse the whole
 * snapshot when it differs from the last one seen, then answer from the stored list.
 */
using Renvilia.VisualStudio.Editor.Htmlx;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Blade;

namespace Renvilia.PHP.Editor.Laravel
{
    class BladeTokenCache : ITokenCache<BladeBlock>
    {
        /// <summary>
        /// The snapshot last parsed, compared by reference; null at first, so the first call always
        /// parses.
        /// </summary>
        ITextSnapshot _currentVersion;
        List<BladeBlock> _tokens = new List<BladeBlock>();

        public static BladeTokenCache GetInstance(ITextBuffer buffer)
        {
            // Stored in the buffer's property bag, so the classifier, completion and quick info
            // share one parse per buffer.
            return buffer.Properties.GetOrCreateSingletonProperty(typeof(BladeTokenCache), () => new BladeTokenCache());
        }

        public IList<BladeBlock> GetTokens(ITextSnapshot snapshot)
        {
            Update(snapshot);
            return _tokens;
        }

        /// <summary>
        /// Returns the first block containing the position, scanning in list order, or null when
        /// none does.
        /// </summary>
        public BladeBlock? GetTokenAt(ITextSnapshot snapshot, int position)
        {
            Update(snapshot);
            for (int i = 0; i < _tokens.Count; i++)
            {
                if (_tokens[i].Contains(position))
                {
                    return _tokens[i];
                }
            }

            return null;
        }

        void Update(ITextSnapshot snapshot)
        {
            if (snapshot != _currentVersion)
            {
                // A new snapshot from any edit triggers a full reparse of the text.
                var text = snapshot.GetText();
                _tokens = new BladeBlockParser(text, null).ResolveBlocks().ToList();
                _currentVersion = snapshot;
            }
        }
    }
}

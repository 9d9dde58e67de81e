/*
 * Holds edited PHP documents for deferred reparsing behind a 250 ms cooldown that every Add and
 * every parse restarts, so a burst of edits delays the work and each poll parses at most one
 * document.
 */
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.Syntax;
using System;
using System.Collections.Concurrent;

namespace Renvilia.PHP.LanguageServer.Text;

/// <summary>
/// Collection of dirty <see cref="PhpTextDocument"/>.
/// </summary>
internal sealed class DirtyDocumentsSet : ConcurrentDictionary<PhpTextDocument, bool>
{
    DateTime _dirty_timeout = DateTime.UtcNow.Add(CooldownInterval);

    static TimeSpan CooldownInterval => TimeSpan.FromMilliseconds(250);

    public void Add(PhpTextDocument doc)
    {
        _dirty_timeout = DateTime.UtcNow.Add(CooldownInterval);
        this[doc] = true;
    }

    public bool TryRemove(TextDocument doc)
    {
        return doc is PhpTextDocument phpdoc && TryRemove(phpdoc, out _);
    }

    /// <summary>
    /// Example: Add at 0 ms sets the deadline to 250; a poll at 100 returns false, and one at 260
    /// removes and parses a single document and moves the deadline to 510.
    /// </summary>
    public bool TryParseLazily()
    {
        if (Count != 0 && _dirty_timeout <= DateTime.UtcNow)
        {
            _dirty_timeout = DateTime.UtcNow.Add(CooldownInterval);

            foreach (var doc in this)
            {
                TryRemove(doc.Key);
                doc.Key?.GetOrParse(AstVersionContract.LatestValid, "parsing dirty lazily");
                return true; // only one per iteraion
            }
        }

        return false;
    }
}

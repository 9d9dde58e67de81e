/*
 * Lists the code snippets Visual Studio knows for one language and looks them up by shortcut. One
 * instance per language GUID is kept in a static dictionary; its constructor obtains the expansion
 * manager and registers the instance for that manager's expansion events. Snippets are enumerated
 * lazily on the UI thread and cached both as a list and as a dictionary by shortcut. When the
 * shell reports that snippets were updated, both caches are dropped and rebuilt on the next
 * access. Dispose ends the event registration.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Renvilia.PHP.Syntax;
#nullable enable

namespace PHP.VisualStudio.Language.CodeSnippets
{
    internal sealed class SnippetsEnumerator : IEnumerable<VsExpansion>, IVsExpansionEvents, IDisposable
    {
        /// <summary>
        /// Read only when the list is built; a change has no effect until a snippets update clears
        /// the caches.
        /// </summary>
        public bool ShortcutOnly { get; set; }

        public static SnippetsEnumerator GetPhpSnippets()
        {
            var languageGuid = typeof(PhpLanguage).GUID;
            return GetSnippets(languageGuid);
        }

        /// <summary>
        /// GetOrAdd keys the cache by language, so later calls reuse the existing instance and its
        /// event registration.
        /// </summary>
        public static SnippetsEnumerator GetSnippets(Guid languageGuid)
            => s_enumerators.GetOrAdd(languageGuid, lguid => new SnippetsEnumerator(lguid));

        readonly IVsExpansionManager _expansionManager;
        readonly Guid _languageGuid;
        ConnectionPointCookie _cookie;

        List<VsExpansion> _expansions;
        Dictionary<string, VsExpansion> _expansionsByName;

        static readonly ConcurrentDictionary<Guid, SnippetsEnumerator> s_enumerators = new();

        SnippetsEnumerator(Guid languageGuid)
        {
            _languageGuid = languageGuid;

            // get the snippet expansion manager first
            _expansionManager = Services.GetService<IVsExpansionManager>();
            // Falls back to asking the text manager when the expansion manager is not available
            // directly as a service; a failing HRESULT from that call throws.
            if (_expansionManager == null)
            {
                var init = Services.GetService<IVsTextManager2, SVsTextManager>();
                ExceptionUtils.ThrowIfNull(init);

                IVsExpansionManager expansionManager;
                ErrorHandler.ThrowOnFailure(init.GetExpansionManager(out expansionManager));

                _expansionManager = expansionManager;
            }

            // register the expansion events
            _cookie = new ConnectionPointCookie(_expansionManager, this, typeof(IVsExpansionEvents));
        }

        /// <summary>
        /// Enumeration runs through the UI thread and its result is cached; the cache is null again
        /// after a snippets update, which triggers a fresh enumeration.
        /// </summary>
        List<VsExpansion> GetExpansions() =>
            _expansions ?? (_expansions = ShellUtils.GetUIThread().Invoke(() => GetExpansionsInternal()));

        /// <summary>
        /// Ensures the snippets are listed and return lookup by their shortcuts.
        /// </summary>
        private Dictionary<string, VsExpansion> EnsureExpansionsByName()
        {
            var result = _expansionsByName;

            if (result == null)
            {
                var all = GetExpansions();
                if (all == null)
                {
                    // This empty fallback is not cached, so the next call tries again.
                    return new Dictionary<string, VsExpansion>();
                }

                // filter by `shortcut`
                result = new Dictionary<string, VsExpansion>(all.Count);
                foreach (var t in all)
                {
                    // If two snippets share a shortcut, the later one in the list wins.
                    result[t.shortcut] = t;
                }

                // cache
                _expansionsByName = result;
            }

            return result;
        }

        /// <summary>
        /// Gets snippets expansion by its shortcut.
        /// </summary>
        /// <param name="shortcut">Expansion shortcut.</param>
        /// <param name="expansion">Resulting expansion.</param>
        /// <returns>True if expansion with such shortcut exists.</returns>
        public bool TryGetExpansion(string shortcut, out VsExpansion expansion) =>
            EnsureExpansionsByName().TryGetValue(shortcut, out expansion!);

        public IEnumerator<VsExpansion> GetEnumerator()
        {
            var expansions = GetExpansions();

            return expansions.GetEnumerator();
        }

        List<VsExpansion> GetExpansionsInternal()
        {
            var expansions = new List<VsExpansion>();

            IVsExpansionEnumeration? expansionEnumerator;
            int shortcutOnly = (this.ShortcutOnly) ? 1 : 0;

            ErrorHandler.ThrowOnFailure(_expansionManager.EnumerateExpansions(
                _languageGuid, shortcutOnly, (string[])null!, 0, 0, 0, out expansionEnumerator));

            if (expansionEnumerator != null)
            {
                VsExpansion exp = default;
                // One unmanaged buffer the size of a VsExpansion is reused for every Next call.
                // Each entry is copied out with PtrToStructure before the next call overwrites it,
                // and the buffer is freed in finally even if marshaling throws.
                var expPtr = new[] { Marshal.AllocCoTaskMem(Marshal.SizeOf(exp)) };

                try
                {
                    uint count;
                    // Fetches one entry at a time until the enumerator returns something other
                    // than S_OK or reports no entry.
                    while ((expansionEnumerator.Next(1, expPtr, out count) == VSConstants.S_OK) && (count > 0))
                    {
                        exp = (VsExpansion)Marshal.PtrToStructure(expPtr[0], typeof(VsExpansion));
                        // Entries without a shortcut are skipped, so every cached expansion can be
                        // keyed by its shortcut.
                        if (!string.IsNullOrEmpty(exp.shortcut))
                        {
                            expansions.Add(exp);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(expPtr[0]);
                }
            }

            return expansions;
        }

        IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable<VsExpansion>)this).GetEnumerator();

        #region IVsExpansionEvents

        int IVsExpansionEvents.OnAfterSnippetsKeyBindingChange(uint dwCmdGuid, uint dwCmdId, int fBound)
        {
            return VSConstants.S_OK;
        }

        int IVsExpansionEvents.OnAfterSnippetsUpdate()
        {
            // Only the references are cleared; an enumeration already in progress keeps walking
            // the old list.
            _expansions = null;
            _expansionsByName = null;
            return VSConstants.S_OK;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Setting the cookie to null makes repeated Dispose calls do nothing.
            if (_cookie != null)
            {
                _cookie.Dispose();
                _cookie = null;
            }
        }

        #endregion
    }
}

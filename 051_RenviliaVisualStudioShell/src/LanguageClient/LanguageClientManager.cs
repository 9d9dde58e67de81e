using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.LanguageServer;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.VisualStudio.Shell.LanguageClient
{
    /// <summary>
    /// Manages multiple LanguageServerProcesses.
    /// </summary>
    public class LanguageClientManager : ILanguageClientManager
    {
        /// <summary>
        /// Returns the backing list itself, not a copy. It changes as servers are added and on
        /// Dispose.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<LanguageServerProcess> Servers => _servers;
        readonly List<LanguageServerProcess> _servers = new List<LanguageServerProcess>();

        /// <summary>
        /// Looked up again on every access.
        /// </summary>
        internal OutputWindow.IOutputPane Output => OutputWindow.StandardOutputPane.General();

        private TextDocumentManager _documents;
        internal async System.Threading.Tasks.Task<TextDocumentManager> GetDocumentsAsync()
        {
            if (_documents == null)
            {
                // Created on the UI thread. The inner ?? keeps a single instance when two callers
                // pass the outer null check before either creates it.
                await ShellUtils.GetUIThread().InvokeAsync(() => _documents ?? (_documents = new TextDocumentManager(Services.VsRunningDocumentTable)));
            }

            return _documents;
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        public LanguageClientManager()
        {
        }

        /// <summary>
        /// Starts a new <see cref="LanguageClientManager"/> with given set of <see cref="ILanguageServerResolver"/> providers.
        /// </summary>
        /// <param name="projectOrNull">Optional. The project.</param>
        /// <param name="providers">Set of registered providers. Cannot be a <c>null</c> reference.</param>
        /// <returns>New valid instance.</returns>
        public static LanguageClientManager StartLanguageClient(IProject projectOrNull, IEnumerable<ILanguageServerResolver> providers)
        {
            var client = new LanguageClientManager();

            // Find available language servers
            if (providers != null)
            {
                // A null result from a provider counts as no definitions. Servers are added in
                // provider order, which is the order InvokeAsync tries them.
                foreach (var def in providers
                    .SelectMany(p => GuardedOperations.Call<IEnumerable<ILanguageServerDefinition>>(client, () => p.Resolve(projectOrNull)) ?? System.Linq.Enumerable.Empty<ILanguageServerDefinition>()))
                {
                    if (def == null)
                    {
                        // Skipped because AddServer throws on null.
                        continue;
                    }

                    // Add new instance
                    client.AddServer(def);
                }
            }

            return client;
        }

        /// <summary>
        /// Creates a new instance from given <see cref="ILanguageServerDefinition"/>.
        /// </summary>
        public void AddServer(ILanguageServerDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            _servers.Add(new LanguageServerProcess(this, definition));
        }

        /// <summary>
        /// Disronnects and disposes hosted language servers.
        /// </summary>
        public void Dispose()
        {
            // Exchange detaches the document manager before disposing it, so a second Dispose does
            // not dispose it again.
            System.Threading.Interlocked.Exchange(ref _documents, null)?.Dispose();

            // Disposed in reverse order of addition. Each failure is swallowed so the remaining
            // servers are still disposed.
            for (int i = _servers.Count - 1; i >= 0; i--)
            {
                try
                {
                    _servers[i].Dispose();
                }
                catch
                {
                    // catches exceptions
                }
            }

            // Emptying the list means a repeated Dispose disposes no server twice.
            _servers.Clear();
        }
    }
}

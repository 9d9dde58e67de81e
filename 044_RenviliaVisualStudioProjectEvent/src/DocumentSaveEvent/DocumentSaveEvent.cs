/*
 * Runs the actions bound to the file-saved event when documents of this project are saved.
 * DocumentSaveEventProvider raises batches of saved paths. OnDocumentsSaved keeps those under the
 * project directory, filters them per binding by its semicolon-separated file mask, and invokes
 * each binding in turn with the matching paths joined into the files parameter. Dispose detaches
 * the handler from the provider.
 */
using Renvilia.PHP.ProjectEvents;
using Renvilia.PHP.ProjectEvents.External;
using Renvilia.VisualStudio.ProjectEvents.UI;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Windows.Media;
using Renvilia.VisualStudio.Resources;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Linq;

namespace Renvilia.VisualStudio.ProjectEvents.DocumentSaveEvent
{
    internal class DocumentSaveEvent : IProjectEvent, IDisposable, IProjectEventUI
    {
        private ImageSource _icon;

        public string Identifier => ProjectEventsConstants.OnSaveEventId;

        public string DisplayName => EventsTexts.EventFileSaved;

        public static string FileMaskParameter => ProjectEventsConstants.FileMaskParameter;

        /// <summary>
        /// Parameter key under which each invocation receives the matching saved paths, separated
        /// by semicolons.
        /// </summary>
        public static string FilesParameterName = ProjectEventsConstants.FilesParameter;

        IProjectEventsController Controller { get; }

        DocumentSaveEventProvider DocumentSaveEventProvider { get; }

        public DocumentSaveEvent(IProjectEventsController controller, DocumentSaveEventProvider documentSaveEventProvider)
        {
            Controller = controller ?? throw new ArgumentNullException(nameof(controller));
            DocumentSaveEventProvider = documentSaveEventProvider ?? throw new ArgumentNullException(nameof(documentSaveEventProvider));

            // The subscription to the provider's batches lasts until Dispose removes it.
            DocumentSaveEventProvider.OnDocumentsSaved += OnDocumentsSaved;
        }

        /// <summary>
        /// This is an async void handler; Task.Yield returns control to whoever raised the batch
        /// before any filtering or invocation happens.
        /// </summary>
        async void OnDocumentsSaved(object sender, DocumentsSavedEventArgs args)
        {
            // yield to not block the UI
            await Task.Yield();

            // scan changed documents to match our project documents
            var projdir = Controller.Project.ProjectDir;
            // The project-file list is built for the first binding and reused for the rest; with
            // no bindings nothing is filtered.
            List<string> files = null;

            foreach (var binding in Controller.GetBindings(Identifier))
            {
                // filter files per binding
                if (files == null)
                {
                    files = new List<string>();
                    foreach (var doc in args.Documents)
                    {
                        // keep project files only
                        if (doc.StartsWith(projdir, StringComparison.InvariantCultureIgnoreCase))
                        {
                            files.Add(doc);
                        }
                    }

                    // no project files changed
                    if (files.Count == 0)
                    {
                        // Returning here skips every binding, since none could match an empty
                        // list.
                        return;
                    }
                }

                // filter files by binding parameters
                var concatfiles = string.Empty;

                // filter by wildcard
                if (binding.TryGetParameter(FileMaskParameter, out var filter) && !string.IsNullOrEmpty(filter) && filter != "*.*")
                {
                    // For example, '*.php; *.inc' splits into '*.php' and ' *.inc'. Blank entries
                    // are skipped, and each entry is trimmed before matching.
                    var filters = filter.Split(new[] { ';' });

                    foreach (var doc in files)
                    {
                        if (filters.Any(wildcard => !string.IsNullOrWhiteSpace(wildcard) && doc.IsWildcardMatch(wildcard.Trim())))
                        {
                            if (concatfiles.Length != 0) concatfiles += ";";
                            concatfiles += doc;
                        }
                    }
                }
                else
                {
                    // no filter, all project files
                    concatfiles = string.Join(";", files);
                }

                // A binding with no matching files is not invoked.
                if (concatfiles.Length != 0)
                {
                    try
                    {
                        // Task.Run unwraps the Task returned by InvokeAsync, so each binding's
                        // action finishes before the next binding is considered.
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            return Controller.InvokeAsync(
                                binding: binding,
                                additionalParameters: new[] { new KeyValuePair<string, string>(FilesParameterName, concatfiles) }
                            );
                        });
                    }
                    catch (Exception)
                    {
                        // A failing binding must not stop the remaining bindings or escape the async void handler.
                    }
                }
            }
        }

        public void Dispose()
        {
            DocumentSaveEventProvider.OnDocumentsSaved -= OnDocumentsSaved;
        }

        #region IProjectEventUI

        ImageSource IProjectEventUI.Icon
        {
            get
            {
                if (_icon == null)
                {
                    _icon = ImageUtils.ToImageSource(KnownMonikers.SaveAs);
                }

                return _icon;
            }
        }

        /// <summary>
        /// Save events reuse the file watcher's mask editor, since both read the same
        /// FileMaskParameter key.
        /// </summary>
        System.Windows.Controls.UserControl IProjectEventUI.CreateControl(ProjectActionBinding binding) => new Renvilia.VisualStudio.ProjectEvents.FileWatcherEvent.FileWatcherEventControl(Controller.Project, binding);

        /// <summary>
        /// An empty or missing mask is shown as '*.*', which OnDocumentsSaved also treats as no
        /// filter.
        /// </summary>
        string IProjectEventUI.GetDisplayText(ProjectActionBinding binding)
        {
            binding.TryGetParameter(FileMaskParameter, out string filter);
            if (string.IsNullOrEmpty(filter)) filter = "*.*";
            return DisplayName + " (" + filter + ")";
        }

        #endregion
    }
}

/*
 * Keeps a per-project index of parsed Twig templates so that templates can be resolved by file
 * name. Templates read from disk are kept in one dictionary and templates of documents open in the
 * editor in another; ResolveTemplate consults both. Folder events and a single background scan,
 * run when the container is created, keep the disk set current, while editor document events and
 * AST changes keep the open set current. Parsing runs off the calling thread, through the thread
 * pool or an action queue, and the dictionaries are concurrent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Twig.Parser;
using Renvilia.Twig.Parser.FilterInterface;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Errors;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    internal class TwigFilesContainer
    {
        /// <summary>
        /// Templates parsed from files found on disk, added and replaced by folder events and the
        /// startup scan.
        /// </summary>
        private readonly TemplateDictionary _fileTemplates = new TemplateDictionary();
        /// <summary>
        /// Templates of documents open in the editor; the same path can also appear in the disk
        /// set.
        /// </summary>
        private readonly TemplateDictionary _openTemplates = new TemplateDictionary();
        //Contains filters, functions, tests and operators.
        private readonly TwigFilteredCollection _tables = new TwigFilteredCollection();
        private readonly BasicNodesFactory _factory = new TwigNodesFactory();
        /// <summary>
        /// Built in the constructor over _tables and the project, and passed to every template this
        /// class parses.
        /// </summary>
        private readonly TwigFilterInterface _filters;

        private static string TwigExtension => ".twig";

        //Project can be null
        public static TwigFilesContainer GetOrCreate(Renvilia.PHP.Nodes.Project.IProject project)
        {
            // One container per project, stored in the project's property bag; a project without a
            // property bag gets null.
            if (project is IPropertyCollection pc)
            {
                if (!pc.TryGetProperty<TwigFilesContainer>(out var obj))
                {
                    pc.SetProperty(obj = new TwigFilesContainer(project, ComponentModel.GetService<ITextDocumentFactoryService>()));
                }
                return obj;
            }
            return null;
        }

        public TwigFilesContainer(Renvilia.PHP.Nodes.Project.IProject project, ITextDocumentFactoryService documentFactory)
        {
            // The cast assumes the project also implements ICommonProjectContainer, otherwise it
            // throws here.
            _filters = new TwigFilterInterface(_tables.Tables) { Tables = (ICommonProjectContainer)project };

            if (documentFactory != null)
            {
                documentFactory.TextDocumentCreated += service_TextDocumentCreated;
                documentFactory.TextDocumentDisposed += service_TextDocumentDisposed;
            }

            var fcontent = ProjectFolderContentServiceProvider.GetService(project);
            if (fcontent != null)
            {
                // The handler is attached before the scan starts, so files found both by events
                // and by the scan are parsed twice, and the later parse replaces the earlier one.
                fcontent.FileEvent += (s, e) =>
                {
                    switch (e.Type)
                    {
                        case FolderContentChangedEventArgs.EventType.Added: FileAdded(e.FullPath); break;
                        case FolderContentChangedEventArgs.EventType.Removed: FileRemoved(e.FullPath); break;
                        case FolderContentChangedEventArgs.EventType.Modified: FileModified(e.FullPath); break;
                    }
                };

                //Task that analyzes existing folders and files only once
                Task.Run(() =>
                {
                    try
                    {
                        // Any exception stops the rest of the scan and is only tracked, so later
                        // files are not indexed.
                        foreach (var file in fcontent.EnumerateFiles(TwigExtension))
                        {
                            FileAdded(file);
                        }
                    } catch (Exception e)
                    {
                        e.TrackException();
                    }
                });
            }
        }

        private void service_TextDocumentCreated(object sender, TextDocumentEventArgs e)
        {
            // Only documents whose buffer has the Twigx content type are tracked.
            if (e.TextDocument.FilePath.EndsWith(TwigExtension, StringComparison.Ordinal) &&
                e.TextDocument.TextBuffer.ContentType.IsOfType("Twigx")) //twigx and created text buffer's content type
            {
                // First fills the open set from the file on disk; the AstChanged handler below
                // then replaces that entry with the editor's own template after each reparse.
                ThreadPool.QueueUserWorkItem((_e) => ParseTemplate(_openTemplates, ((TextDocumentEventArgs)_e).TextDocument.FilePath), e);

                TwigAstProvider.GetProvider(e.TextDocument.TextBuffer).AstChanged += TwigFilesObserver_AstChanged;
            }
        }

        private void TwigFilesObserver_AstChanged(object sender, EventArgs e)
        {
            var observer = sender as TwigAstProvider;
            if (observer != null)
            {
                FileOpened(_openTemplates, observer.Template.FilePath, observer.Template);
            }
        }

        private void service_TextDocumentDisposed(object sender, TextDocumentEventArgs e)
        {
            if (e.TextDocument.FilePath.EndsWith(TwigExtension))
            {
                FileClosed(e.TextDocument.FilePath);
            }
        }

        public TwigTemplate ResolveTemplate(string fname)
        {
            // A null result from a dictionary becomes a default pair, so the Key checks below show
            // whether that set had a match.
            var open = _openTemplates.GetMatchingTemplate(fname) ?? default;
            var file = _fileTemplates.GetMatchingTemplate(fname) ?? default;

            // file templates will be specified before open templates if their filename matches better
            if (file.Key != null)
            {
                if (open.Key == null)
                {
                    return file.Value;
                }

                // The disk template wins only when its path ends with the requested name (ignoring
                // case) and the open one's does not; in every other case, the open template,
                // possibly null, is returned.
                if (file.Key.EndsWith(fname, StringComparison.InvariantCultureIgnoreCase) &&
                    !open.Key.EndsWith(fname, StringComparison.InvariantCultureIgnoreCase))
                {
                    return file.Value;
                }
            }

            return open.Value;
        }

        private void ParseTemplate(TemplateDictionary templates, string filename)
        {
            Exception exception = null;
            string code = null;

            // Hopefully this is the only place where you can get collisions...
            // In case the file is opened by someone else/by the watchers at the same time.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Up to three reads, with a 10 ms pause after each failure; a success breaks out
                // of the loop at once.
                try
                {
                    code = File.ReadAllText(filename);
                    exception = null;
                    break;
                }
                catch (DirectoryNotFoundException)
                {
                    // Invalid folder, ignore it
                    return;
                }
                catch (FileNotFoundException)
                {
                    return;
                }
                catch (Exception e)
                {
                    exception = e;
                }

                Thread.Sleep(10);
            }
            // All three attempts failed: code is still null, so the failure is reported and
            // nothing is parsed.
            if (exception != null)
            {
                //failed to access a file
                GuardedOperations.Singleton.HandleException(this, exception);
            }

            if (code != null)
            {
                // Lexing or parsing errors are handled by GuardedOperations, so the dictionary
                // keeps its previous template for this path.
                GuardedOperations.Call(this, () =>
                {
                    var template = new TwigTemplate("index", null, filename, new CompliantTwigLexer(new TwigLexer(new StringReader(code))), Renvilia.PHP.Text.LineBreaks.Create(code), _filters);
                    template.Parse(_factory, new TwigErrorSink());
                    FileOpened(templates, filename, template);
                });
            }
        }

        private void FileOpened(TemplateDictionary templates, string fname, TwigTemplate template)
        {
            // AddTemplate assigns by path, so a later parse of the same file replaces the earlier
            // template.
            templates.AddTemplate(fname, template);
        }

        private void FileClosed(TemplateDictionary templates, string fname)
        {
            templates.RemoveTemplate(fname);
        }

        public void FileOpened(string fname, TwigTemplate template)
        {
            FileOpened(_openTemplates, fname, template);
        }

        public void FileClosed(string fname)
        {
            FileClosed(_openTemplates, fname);
        }

        private void FileAdded(string fname)
        {
            if (fname.EndsWith(TwigExtension, StringComparison.Ordinal))
            {
                // Non-Twig files are ignored; the parse is queued instead of run on the event
                // thread.
                ActionQueueHelpers.Run(() => ParseTemplate(_fileTemplates, fname));
            }
        }

        /// <summary>
        /// A modified file is simply queued for parsing again, which replaces its entry.
        /// </summary>
        private void FileModified(string fname) { FileAdded(fname); /*Parse again*/}

        private void FileRemoved(string fname) { FileClosed(_fileTemplates, fname); }

        /// <summary>
        /// Two levels: the outer key is the bare file name, compared ignoring case; the inner key
        /// is the full path with forward slashes. A lookup uses the file name to select a bucket,
        /// then looks for a path ending with the requested name within it.
        /// </summary>
        private class TemplateDictionary
        {
            private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, TwigTemplate>> _data = new ConcurrentDictionary<string, ConcurrentDictionary<string, TwigTemplate>>(StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Adds template to dictionary by fname.
            /// </summary>
            /// <param name="fname"><see cref="TwigTemplate.FilePath"/></param>
            /// <param name="template"></param>
            public void AddTemplate(string fname, TwigTemplate template)
            {
                //unify all paths, so that i can use EndsWith
                fname = UnifySlashes(fname);

                //short name
                var name = Path.GetFileName(fname);

                // twig templates
                _data.GetOrAdd(name, _name => new ConcurrentDictionary<string, TwigTemplate>())[fname] = template;
            }

            /// <summary>
            /// Also drops the file name's bucket once its last path is removed, so empty buckets do
            /// not linger.
            /// </summary>
            public void RemoveTemplate(string fname)
            {
                //unify all paths, so that i can use EndsWith
                fname = UnifySlashes(fname);

                //short name
                var name = Path.GetFileName(fname);

                // twig templates
                if (_data.TryGetValue(name, out var templates) &&
                    templates.TryRemove(fname, out var _) &&
                    templates.Count == 0)
                {
                    _data.TryRemove(name, out _);
                }
            }

            /// <summary>
            /// Returns a stored path that ends with the requested one; if several paths match,
            /// the first one found is returned, and no match gives a default pair with a null Key.
            /// </summary>
            public KeyValuePair<string, TwigTemplate>? GetMatchingTemplate(string fname)
            {
                //unify all paths, so that i can use EndsWith
                fname = UnifySlashes(fname);

                //short name
                var name = Path.GetFileName(fname);

                if (_data.TryGetValue(name, out var templates))
                {
                    // For example, a stored "C:/proj/views/base.twig" matches a request of
                    // "views\base.twig": both become forward-slash paths, the bucket "base.twig"
                    // is found and the key ends with "views/base.twig".
                    return templates.Where(t => t.Key.EndsWith(fname)).FirstOrDefault();
                }

                return null;
            }

            /// <summary>
            /// Only backslashes are replaced; case and relative segments are left as they are.
            /// </summary>
            private static string UnifySlashes(string path)
            {
                return path.Replace('\\', '/');
            }
        }

    }
}

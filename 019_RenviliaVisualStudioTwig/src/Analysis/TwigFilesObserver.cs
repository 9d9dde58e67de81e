using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Threading;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Errors;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.IO;
using Renvilia.Twig.Parser;
using PHP.VisualStudio.Language;
using Renvilia.PHP.Text;

namespace Renvilia.VisualStudio.Twig.Analysis
{
    /// <summary>
    /// Process responsible for watching all files in given project and creating/removing templates assigned to the observed
    /// file.
    /// </summary>
    class TwigFilesObserver : IProjectFilesObserver
    {
        /// <summary>
        /// Returns <see cref="TwigFilesObserver"/> object associated with given project.
        /// </summary>
        /// <param name="project">Project object.</param>
        /// <returns>Twig observer.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="project"/> is null.</exception>
        public static TwigFilesObserver GetObserver(IProject project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(typeof(ITextBuffer).Name);
            }
            // A project that is not a property collection, or has no stored observer, yields null
            // rather than an exception.
            var props = project as IPropertyCollection;
            object value;
            if (props != null && props.TryGetProperty(typeof(TwigFilesObserver), out value))
            {
                return value as TwigFilesObserver;
            }

            return null;
        }

        /// <summary>
        /// Dictionary of parsed templates in the Project/Solution folder.
        /// </summary>
        private readonly TemplateDictionary _fileTemplates = new TemplateDictionary();

        /// <summary>
        /// Dictionary of parsed templates opened in the text editor, which have priority in name resolution.
        /// </summary>
        private readonly TemplateDictionary _openTemplates = new TemplateDictionary();

        /// <summary>
        /// Filter-generating tables holding all info about project's files.
        /// </summary>
        readonly TwigFilteredCollection _tables = new TwigFilteredCollection();

        /// <summary>
        /// Factory used in parsing of templates.
        /// </summary>
        readonly BasicNodesFactory _factory = new TwigNodesFactory();

        /// <summary>
        /// Filter interface used in validating templates.
        /// </summary>
        readonly TwigFilterInterface _filters;

        /// <summary>
        /// Constructs the observer.
        /// </summary>
        /// <param name="project">The project.</param>
        /// <param name="documentFactory">MEF service containig documents being created and destroyed.</param>
        public TwigFilesObserver(IProject project, ITextDocumentFactoryService documentFactory)
        {
            // The filter interface is built over the shared tables first; its Tables is then
            // reassigned to the project itself.
            _filters = new TwigFilterInterface(_tables.Tables);
            _filters.Tables = (ICommonProjectContainer)(object)project;
            // These handlers are attached for the observer's lifetime, so the document factory
            // keeps the observer reachable.
            documentFactory.TextDocumentCreated += service_TextDocumentCreated;
            documentFactory.TextDocumentDisposed += service_TextDocumentDisposed;
        }

        /// <summary>
        /// Called whenever the text editor is opened.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Folder containing partial information about the edited document.</param>
        void service_TextDocumentCreated(object sender, TextDocumentEventArgs e)
        {
            //read the template and save it to the opened templates
            if (e.TextDocument.FilePath.EndsWith(".twig", StringComparison.Ordinal) && e.TextDocument.TextBuffer.ContentType.IsOfType("Twigx"))
            {
                // The first parse reads the file from disk on a pool thread so the editor is not
                // blocked; later edits arrive through AstChanged.
                ThreadPool.QueueUserWorkItem(_e => ParseTemplate(_openTemplates, ((TextDocumentEventArgs)_e).TextDocument.FilePath), e);

                // Each AST change replaces the entry for that path, keeping the open copy in step
                // with unsaved edits.
                TwigAstProvider.GetProvider(e.TextDocument.TextBuffer).AstChanged += TwigFilesObserver_AstChanged;
            }
        }

        /// <summary>
        /// Called when twig file is loaded or changed in the editor, to update all observed templates.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        void TwigFilesObserver_AstChanged(object sender, EventArgs e)
        {
            var astProvider = sender as TwigAstProvider;
            if (astProvider != null)
            {
                // Keyed by the template's own file path, so it overwrites the entry made by the
                // initial background parse.
                FileOpened(_openTemplates, astProvider.Template.FilePath, astProvider.Template);
            }
        }

        /// <summary>
        /// Called whenever the text editor is closed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Folder containing partial information about the edited document.</param>
        void service_TextDocumentDisposed(object sender, TextDocumentEventArgs e)
        {
            // Only the open-document entry is dropped; the project's file entry stays, so
            // resolution falls back to the disk version.
            if (e.TextDocument.FilePath.EndsWith(".twig"))
            {
                FileClosed(e.TextDocument.FilePath);
            }
        }

        /// <summary>
        /// Resolves templates matching the given template name.
        /// First takes priority over second in the case they match the same name.
        /// </summary>
        /// <param name="fname">Template name.</param>
        /// <returns>Twig template.</returns>
        public Renvilia.Twig.Parser.TwigTemplate ResolveTemplate(string fname)
        {
            // Both lookups return null when no path or more than one path ends with the name, so
            // an ambiguous name never resolves.
            KeyValuePair<string, Renvilia.Twig.Parser.TwigTemplate>? openTemplate, fileTemplate;
            lock (_openTemplates)
                openTemplate = _openTemplates.GetMatchingTemplate(fname);
            lock (_fileTemplates)
                fileTemplate = _fileTemplates.GetMatchingTemplate(fname);
            if (openTemplate != null)
            {
                // The open template is passed over only when the file match ends with the exact
                // requested text and the open match does not, e.g. a name with backslashes that
                // matched only after slashes were unified.
                if (!(fileTemplate != null && fileTemplate.Value.Key.EndsWith(fname) && !openTemplate.Value.Key.EndsWith(fname)))
                {
                    return openTemplate == null ? null : openTemplate.Value.Value;
                }
            }
            return fileTemplate == null ? null : fileTemplate.Value.Value;
        }

        /// <summary>
        /// Parses template and adds it to the given collection of templates. The data is read from file.
        /// </summary>
        /// <param name="templates">Collection of templates where the new template should be added.</param>
        /// <param name="filename">Filename of the template.</param>
        void ParseTemplate(TemplateDictionary templates, string filename)
        {
            Exception error = null;
            string code = null;
            // Up to three reads with a 10 ms pause in between, so a file briefly locked by another
            // writer can still be parsed.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    code = File.ReadAllText(filename);
                    // A later successful read clears an error left by an earlier attempt.
                    error = null;
                    break;
                }
                catch (DirectoryNotFoundException) { return; }
                catch (FileNotFoundException) { return; }
                catch (Exception e) { error = e; }

                Thread.Sleep(10);
            }

            // Only the last failure is reported, and only after all three attempts failed.
            if (error != null)
                GuardedOperations.Singleton.HandleException(this, error);

            if (code != null)
                GuardedOperations.Call(this, () =>
                    {
                        // The template is parsed from the text read above rather than from the
                        // editor buffer, so unsaved edits are not seen here.
                        var template = new TwigTemplate("index", null, filename, new CompliantTwigLexer(new TwigLexer(new StringReader(code))), LineBreaks.Create(code), _filters);
                        template.Parse(_factory, new TwigErrorSink());

                        // Runs on a worker thread, so the add goes through the locking helper.
                        FileOpened(templates, filename, template);
                    }
                );
        }

        /// <summary>
        /// Twig template has been opened. Adds the file to the collection of opened templates.
        /// </summary>
        /// <param name="templates">Collection to add the template into.</param>
        /// <param name="fname">Name of the file template is read from.</param>
        /// <param name="template">Template containing Twig syntax.</param>
        private void FileOpened(TemplateDictionary templates, string fname, TwigTemplate template)
        {
            // Parsing runs on pool threads and queued actions while the editor thread also
            // updates, so every change to a dictionary is made under its lock.
            lock (templates)
                templates.AddTemplate(fname, template);
        }

        /// <summary>
        /// Twig template has been closed. Removes the file from the given collection of templates.
        /// </summary>
        /// <param name="templates">Collection to remove the template from.</param>
        /// <param name="fname">Name of the file being removed.</param>
        private void FileClosed(TemplateDictionary templates, string fname)
        {
            lock (templates)
                templates.RemoveTemplate(fname);
        }

        #region IProjectFilesObserver Members

        /// <summary>
        /// Twig template has been opened.
        /// </summary>
        /// <param name="fname">Name of the file template is read from.</param>
        /// <param name="template">Template containing Twig syntax.</param>
        public void FileOpened(string fname, TwigTemplate template)
        {
            FileOpened(_openTemplates, fname, template);
        }

        /// <summary>Twig template has been closed.</summary>
        /// <param name="fname">Name of the file being closed.</param>
        public void FileClosed(string fname)
        {
            FileClosed(_openTemplates, fname);
        }

        /// <summary>A new file has been added to the project.</summary>
        /// <param name="fname">Name of the file being added.</param>
        public void FileAdded(string fname)
        {
            if (fname.EndsWith(".twig", StringComparison.Ordinal))
            {
                // Parsing is queued so that adding or changing many files does not block the
                // caller.
                ActionQueueHelpers.Run(delegate { ParseTemplate(_fileTemplates, fname); });
            }
        }

        /// <summary>A file has been modified.</summary>
        /// <param name="fname">Name of the file being modified.</param>
        public void FileModified(string fname)
        {
            // A modified file is simply re-parsed; AddTemplate replaces the existing entry for the
            // same path.
            FileAdded(fname);
        }

        /// <summary>A file has been removed from the project.</summary>
        /// <param name="fname">The file being removed.</param>
        public void FileRemoved(string fname)
        {
            FileClosed(_fileTemplates, fname);
        }

        #endregion

        /// <summary>
        /// Collection of templates used in both opened and non-opened templates. It takes templates appart per their names, then
        /// per their full paths.
        /// </summary>
        class TemplateDictionary
        {
            /// <summary>
            /// Adds a template to the collection. Replaces any value already existing with the given key.
            /// </summary>
            /// <param name="fname">Full path of the template file/name of the template.</param>
            /// <param name="template">Template to add with the given name/path.</param>
            public void AddTemplate(string fname, TwigTemplate template)
            {
                // Keys always use forward slashes, so the same file given with either separator
                // maps to one entry.
                fname = UnifySlashes(fname);
 
                // Templates are grouped by bare file name; e.g. "views/a/index.twig" and
                // "views/b/index.twig" both go under "index.twig".
                var name = Path.GetFileName(fname);
                Dictionary<string, TwigTemplate> paths;
                if (!_data.TryGetValue(name, out paths))
                    _data[name] = paths = new Dictionary<string, TwigTemplate>();
                
                // Within a group, paths compare ordinally and case-sensitively, while group names
                // ignore case.
                paths[fname] = template;
            }

            /// <summary>
            /// Removes a template identified by the name or path, if exists.
            /// </summary>
            /// <param name="fname">Full path of the template file/name of the template to be removed.</param>
            public void RemoveTemplate(string fname)
            {
                fname = UnifySlashes(fname);
                
                var name = Path.GetFileName(fname);
                Dictionary<string, TwigTemplate> paths;
                if (_data.TryGetValue(name, out paths))
                    if (paths.ContainsKey(fname))
                    {
                        paths.Remove(fname);

                        //remove empty packages
                        if (paths.Count == 0)
                            _data.Remove(name);
                    }
            }

            /// <summary>
            /// Obtains the template matching given name. A template is obtained only if exactly one path matches.
            /// </summary>
            /// <param name="fname">Full path of the template/name of the template.</param>
            /// <returns>A template matching the given parameter.</returns>
            public KeyValuePair<string, Renvilia.Twig.Parser.TwigTemplate>? GetMatchingTemplate(string fname)
            {
                fname = UnifySlashes(fname);
 
                var name = Path.GetFileName(fname);
                Dictionary<string, TwigTemplate> paths;
                if (_data.TryGetValue(name, out paths))
                {
                    // Matches by path suffix, so "b/index.twig" selects only "views/b/index.twig";
                    // EndsWith here uses culture-sensitive comparison.
                    var matchingTemplates = paths.Where(t => t.Key.EndsWith(fname));
                    // Zero or several matches both give null; the caller cannot tell the two cases
                    // apart.
                    return matchingTemplates.Count() == 1 ? matchingTemplates.Single() : (KeyValuePair<string, TwigTemplate>?)null;
                }
                return null;
            }

            /// <summary>
            /// Assures all directory separators are unified.
            /// </summary>
            /// <param name="path">Path.</param>
            /// <returns>Unified path.</returns>
            private static string UnifySlashes(string path)
            {
                return path.Replace('\\', '/');
            }

            /// <summary>
            /// File templates mapping names to templates, names are further mapped from full paths to templates.
            /// </summary>
            readonly Dictionary<string, Dictionary<string, TwigTemplate>> _data = new Dictionary<string, Dictionary<string, TwigTemplate>>(StringComparer.CurrentCultureIgnoreCase);
        }
    }
}

/*
 * Keeps parsed Twig templates in two stores: one for project files, fed by project add, modify and
 * remove events, and one for documents open in the editor, fed by text-document events. Parsing
 * runs on the thread pool: it reads the file from disk, parses it, and then stores the result
 * under a lock on the target store. ResolveTemplate looks a template up by path suffix in both
 * stores and prefers the open-document match. A shared error sink and nodes factory are used by
 * every parse, so parses are serialized on the sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using PHP.VisualStudio.Language.Nodes.Project;
using Microsoft.VisualStudio.Text;

namespace Renvilia.VisualStudio.Twig.Code
{
    internal class TwigFilesObserver : IProjectFilesObserver
    {
        TwigFilterInterface _filters;

        /// <summary>
        /// Returns the instance stored as a property on the project by the factory. Gives null when
        /// the project is not a property collection or holds no observer. Throws on a null project.
        /// </summary>
        public static TwigFilesObserver GetObserver(IProject project)
        {
            if (project == null)
                throw new ArgumentNullException(typeof(ITextBuffer).Name);

            object value;
            if (project is IPropertyCollection && ((IPropertyCollection)project).TryGetProperty(typeof(TwigFilesObserver), out value))
            {
                TwigFilesObserver observer;
                if ((observer = value as TwigFilesObserver) != null)
                    return observer;
            }

            return null;
        }

        /// <summary>
        /// Two-level index: bare file name (case-insensitive in the current culture), then full
        /// path with forward slashes, then template. The file name narrows the candidates before
        /// suffix matching.
        /// </summary>
        class TemplateDictionary
        {
            readonly Dictionary<string, Dictionary<string, TwigTemplate>> _data = new Dictionary<string, Dictionary<string, TwigTemplate>>(StringComparer.CurrentCultureIgnoreCase);

            public void AddTemplate(string fname, TwigTemplate template)
            {
                fname = UnifySlashes(fname);
                var bname = Path.GetFileName(fname);
                Dictionary<string, TwigTemplate> set;

                if (_data.TryGetValue(bname, out set))
                {
                    // Adding a path that is already present replaces its template.
                    if (set.ContainsKey(fname))
                        set[fname] = template;
                    else
                        set.Add(fname, template);
                }
                else
                {
                    _data.Add(bname, new Dictionary<string, TwigTemplate> { { fname, template } });
                }
            }

            public void RemoveTemplate(string fname)
            {
                fname = UnifySlashes(fname);
                var bname = Path.GetFileName(fname);
                Dictionary<string, TwigTemplate> set;

                if (_data.TryGetValue(bname, out set) && set.ContainsKey(fname))
                {
                    set.Remove(fname);

                    // Empty buckets are dropped, so a file name with no paths is not kept.
                    if (set.Count == 0)
                        _data.Remove(bname);
                }
            }

            public KeyValuePair<string, TwigTemplate>? GetMatchingTemplate(string fname)
            {
                fname = UnifySlashes(fname);
                var bname = Path.GetFileName(fname);
                Dictionary<string, TwigTemplate> set;

                if (_data.TryGetValue(bname, out set))
                {
                    // Candidates are paths ending with the requested path, compared
                    // case-sensitively. Only a unique match is returned. Example:
                    // "layout/base.twig" finds "/app/views/layout/base.twig", but if two folders
                    // both end that way the result is null.
                    var list = set.Where(t => t.Key.EndsWith(fname));

                    if (list.Count() == 1)
                        return list.Single();
                    else
                        return null;
                }

                return null;
            }

            static string UnifySlashes(string path)
            {
                return path.Replace('\\', '/');
            }
        }

        /// <summary>
        /// Templates of project files on disk.
        /// </summary>
        TemplateDictionary _fileTemplates = new TemplateDictionary();
        /// <summary>
        /// Templates of documents open in the editor.
        /// </summary>
        TemplateDictionary _openTemplates = new TemplateDictionary();
        TwigFilteredCollection _tables = new TwigFilteredCollection();
        TwigErrorSink _errors = new TwigErrorSink();
        BasicNodesFactory _factory = new TwigNodesFactory();

        public TwigFilesObserver(IProject project, ITextDocumentFactoryService documentFactory)
        {
            _filters = new TwigFilterInterface(_tables.Tables);
            // The project must implement ICommonProjectContainer, or this cast throws.
            _filters.Tables = (ICommonProjectContainer)project;
            documentFactory.TextDocumentCreated += service_TextDocumentCreated;
            documentFactory.TextDocumentDisposed += service_TextDocumentDisposed;
        }

        void service_TextDocumentCreated(object sender, TextDocumentEventArgs e)
        {
            if (e.TextDocument.FilePath.EndsWith(".twig"))
                Task.Run(() => { ParseTemplate(_openTemplates, e.TextDocument.FilePath); });
        }

        void service_TextDocumentDisposed(object sender, TextDocumentEventArgs e)
        {
            if (e.TextDocument.FilePath.EndsWith(".twig"))
                FileClosed(e.TextDocument.FilePath);
        }

        public TwigTemplate ResolveTemplate(string fname)
        {
            KeyValuePair<string, TwigTemplate>? file, proj;
            // Each store is locked on its own while it is read. An open-document match takes
            // precedence over a project-file match. Without either, the result is null.
            lock (_openTemplates)
                file = _openTemplates.GetMatchingTemplate(fname);
            lock (_fileTemplates)
                proj = _fileTemplates.GetMatchingTemplate(fname);

            if (file.HasValue)
            {
                if (!proj.HasValue || (!proj.Value.Key.EndsWith(fname) || file.Value.Key.EndsWith(fname)))
                    return file?.Value;
            }

            return proj?.Value;
        }

        void ParseTemplate(TemplateDictionary templates, string filename)
        {
            string text = File.ReadAllText(filename);
            TwigTemplate template;
            // The error sink is cleared and shared by every parse, so parses hold this lock for
            // their whole duration.
            lock (_errors)
            {
                _errors.Clear();

                // The template is always named "index", and its file path is given separately.
                template = new TwigTemplate("index", null, filename,
                                                        new CompliantTwigLexer(new TwigLexer(new StringReader(text), _errors)),
                                                        LineBreaks.Create(text),
                                                        _filters);

                template.Parse(_factory, _errors, null);
            }

            FileOpened(templates, filename, template);
        }

        void FileOpened(TemplateDictionary templates, string fname, TwigTemplate template)
        {
            // The lock guards the dictionary against concurrent background parses and editor
            // events. Readers in ResolveTemplate take it as well.
            lock (templates)
            {
                templates.AddTemplate(fname, template);
            }
        }

        void FileClosed(TemplateDictionary templates, string fname)
        {
            lock (templates)
            {
                templates.RemoveTemplate(fname);
            }
        }

        public void FileOpened(string fname, TwigTemplate template)
        {
            FileOpened(_openTemplates, fname, template);
        }

        public void FileClosed(string fname)
        {
            FileClosed(_openTemplates, fname);
        }

        /// <summary>
        /// Parses off the calling thread. A path already in the store has its template replaced
        /// when parsing finishes.
        /// </summary>
        public void FileAdded(string fname)
        {
            if (fname.EndsWith(".twig"))
                Task.Run(() => { ParseTemplate(_fileTemplates, fname); });
        }

        public void FileModified(string fname)
        {
            // A modification reparses the whole file, just as an add does.
            FileAdded(fname);
        }

        public void FileRemoved(string fname)
        {
            FileClosed(_fileTemplates, fname);
        }
    }
}

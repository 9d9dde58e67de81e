/*
 * Tracks, per project file, the classes that implement the Renvilia\PHP\Editor extension
 * interfaces, and owns the EditorExtensionProxy that serves them. On each file update the file's
 * types are scanned: matching classes replace the file's entry and raise ExtensionAdded, while a
 * file with none, or a removed file, drops its entry and raises ExtensionRemoved. Both events are
 * wired to close the PHP process, so the next request restarts it and reloads every registered
 * extension point. The manager also supplies the CLI environment and the message sink that
 * ApiProxy uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Editor.Extension;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Editor.Extension.PhpProxy
{
    /// <summary>
    /// Creates IPhpEditorExtensions proxy connected to the user's php and manages a list of extensions registered in the project.
    /// </summary>
    internal sealed class ApiProxyManager : IDisposable, IPhpExtensionManager
    {
        #region const Options

        /// <summary>
        /// A class counts as an extension only when its Implements list names one of these
        /// interfaces in the Renvilia\PHP\Editor namespace.
        /// </summary>
        private struct Names
        {
            /// <summary>
            /// Namespace parts compared with each implemented interface's namespace before the
            /// per-interface checks.
            /// </summary>
            public readonly static Name[]
                ExtensionNamespace = new[] { new Name("Renvilia"), new Name("PHP"), new Name("Editor") };

            public readonly static QualifiedName
                IEditorBlocks = new QualifiedName(new Name("IEditorBlocks"), ExtensionNamespace),
                IEditorClassifier = new QualifiedName(new Name("IEditorClassifier"), ExtensionNamespace),
                IPhpEditorCodeSense = new QualifiedName(new Name("IPhpEditorCodeSense"), ExtensionNamespace),
                IPhpEditorValidator = new QualifiedName(new Name("IPhpEditorValidator"), ExtensionNamespace),
                IPhpEditorSnippets = new QualifiedName(new Name("IPhpEditorSnippets"), ExtensionNamespace);
        }

        #endregion

        /// <summary>
        /// The project context.
        /// </summary>
        private readonly IProject _project;

        /// <summary>
        ///  Registered extensions, sorted by file names.
        /// </summary>
        private readonly Dictionary<string, IList<ExtensionPoint>> _extensions = new Dictionary<string, IList<ExtensionPoint>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An event providing newly registered extensions.
        /// </summary>
        public event EventHandler<ExtensionChangedEventArgs> ExtensionAdded;

        /// <summary>
        /// An event providing unregistered extensions.
        /// </summary>
        public event EventHandler<ExtensionChangedEventArgs> ExtensionRemoved;

        /// <summary>
        /// Flattens the lists of all files. It is enumerated lazily, so it reflects the dictionary
        /// at the moment it is read.
        /// </summary>
        internal IEnumerable<ExtensionPoint> ExtensionPoints => _extensions.Values.SelectMany(x => x);

        /// <summary>
        /// The proxy is created here but starts no process until its first request. The map is
        /// filled only by later FileUpdated notifications.
        /// </summary>
        public ApiProxyManager(IProject project, IPhpEnvironmentResolverService environmentResolverService, Action<string> outputMessage)
        {
            _project = project;
            _clienv = environmentResolverService.ResolveCliEnvironment(project);
            _outputMessage = outputMessage;
            _proxy = new EditorExtensionProxy(_project, this);

            // These handlers are attached first, so they run before any later subscriber.
            ExtensionAdded += OnExtensionsChanged;
            ExtensionRemoved += OnExtensionsChanged;

            project.FileUpdated += Project_FileUpdated;
            project.FileRemoved += Project_FileRemoved;
        }

        public string ProjectPath => _project.ProjectDir;

        private readonly IPhpEnvironment _clienv;
        
        public IPhpEnvironment CliEnv => _clienv;

        /// <summary>
        /// An update replaces the file's entry wholesale, and ExtensionAdded reports only the new
        /// list.
        /// </summary>
        private void Project_FileUpdated(object sender, FileUpdatedEventArgs e)
        {
            var types = e.FileInfo.Types;
            if (types != null && types.Length != 0)
            {
                var exts = GetExtensionPoints(e.FileInfo.FileName, types);
                if (exts != null && exts.Count != 0)
                {
                    // Keys ignore case, so "A.php" and "a.php" share one entry.
                    _extensions[e.FileInfo.FileName] = exts;
                    FireChangeEvent(ExtensionAdded, new ExtensionChangedEventArgs(exts));
                    return;
                }
            }

            // A file with no types, or with no matching class, falls through here. It loses any
            // entry and raises ExtensionRemoved only if an entry existed.
            OnFileRemoved(e.FileInfo.FileName);
        }

        private void Project_FileRemoved(object sender, FileRemovedEventArgs e)
        {
            OnFileRemoved(e.FileName);
        }

        private void OnFileRemoved(string fname)
        {
            IList<ExtensionPoint> exts;
            if (_extensions.TryGetValue(fname, out exts))
            {
                _extensions.Remove(fname);
                FireChangeEvent(ExtensionRemoved, new ExtensionChangedEventArgs(exts));
            }
        }

        /// <summary>
        /// Closing the process means the next request restarts it, and AfterRestart then loads the
        /// current extension points.
        /// </summary>
        private void OnExtensionsChanged(object sender, ExtensionChangedEventArgs args)
        {
            _proxy.Close();
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void FireChangeEvent(EventHandler<ExtensionChangedEventArgs> handler, ExtensionChangedEventArgs args)
        {
            if (handler != null && args != null) handler(this, args);
        }
        
        /// <summary>
        /// Lets the proxy skip scanning extension points when nothing is registered.
        /// </summary>
        public bool HasExtensions => _extensions.Count != 0;

        /// <summary>
        /// Collects classes from associated files that implement editor extension interfaces.
        /// </summary>
        /// <param name="fname">Origin document file name.</param>
        /// <param name="types">Types to cast to editor extensions.</param>
        private static List<ExtensionPoint> GetExtensionPoints(string fname, ITypeNode[] types)
        {
            // Returns null when no type matches, and the caller treats that like an empty list.
            List<ExtensionPoint> exts = null;

            foreach (var type in types)
            {
                // all the known extension interfaces
                var et = ExtensionType.None;

                // Each known interface in the namespace ORs in its flag, so a class implementing
                // IEditorBlocks and IEditorClassifier becomes one point with Type 3. Interfaces in
                // other namespaces, and unknown names, add nothing.
                foreach (var gqname in type.Implements)
                {
                    if (Names.ExtensionNamespace.NamesEquals(gqname.QualifiedName.Namespaces))
                    {
                        if (gqname.QualifiedName == Names.IPhpEditorCodeSense) et |= ExtensionType.IPhpEditorCodeSense;
                        else if (gqname.QualifiedName == Names.IPhpEditorValidator) et |= ExtensionType.IPhpEditorValidator;
                        else if (gqname.QualifiedName == Names.IEditorBlocks) et |= ExtensionType.IEditorBlocks;
                        else if (gqname.QualifiedName == Names.IEditorClassifier) et |= ExtensionType.IEditorClassifier;
                        else if (gqname.QualifiedName == Names.IPhpEditorSnippets) et |= ExtensionType.IPhpEditorSnippets;
                    }
                }

                if (et != ExtensionType.None)
                {
                    // add extension point
                    if (exts == null) exts = new List<ExtensionPoint>(1);
                    exts.Add(new ExtensionPoint()
                    {
                        FileName = fname,
                        ClassName = type.QualifiedName,
                        Type = et,
                    });
                }
            }

            return exts;
        }

        private readonly EditorExtensionProxy _proxy;

        internal IPhpEditorExtensions Proxy => _proxy;

        /// <summary>
        /// Invokes <see cref="_outputMessage"/> delegate if available.
        /// </summary>
        readonly Action<string> _outputMessage;

        /// <summary>
        /// Null or empty text is dropped, and so is every message when no sink was given.
        /// </summary>
        internal void OutputMessage(string text)
        {
            if (_outputMessage != null && !string.IsNullOrEmpty(text))
            {
                _outputMessage(text);
            }
        }

        /// <summary>
        /// Detaches the close handlers, forgets all extension points, and ends the PHP process
        /// through the proxy.
        /// </summary>
        public void Dispose()
        {
            ExtensionRemoved -= OnExtensionsChanged;
            ExtensionAdded -= OnExtensionsChanged;
            _extensions.Clear();
            _proxy.Dispose();
        }
    }
}

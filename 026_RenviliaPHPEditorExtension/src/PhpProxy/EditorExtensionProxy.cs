/*
 * Implements the editor's extension interfaces by forwarding each call as a JSON command to the
 * PHP process held by ApiProxy. Each extension call first checks that some registered extension
 * point declares the matching interface flag, so no process is started for a project without one.
 * After each process start, the AfterRestart handler sends a load command for every extension
 * point of the manager, before the pending request goes out. Exceptions and empty replies become
 * null or default values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Editor.Extension;
using Renvilia.PHP.Editor.Interfaces;
using Renvilia.PHP.Editor.Language;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Editor.Extension.PhpProxy
{
    /// <summary>
    /// Implements <see cref="IPhpEditorExtensions"/> using <see cref="ApiProxy"/>.
    /// </summary>
    internal sealed class EditorExtensionProxy : IPhpEditorExtensions, IDisposable, IPhpEditorCodeSense, IPhpEditorToolTipHandler, IPhpEditorHelpUrlHandler, IPhpEditorSnippets, IPhpEditorValidator, IEditorBlocks, IEditorClassifier
    {
        public bool IsAlive => _proxy.IsAlive;
        /// <summary>
        /// Ends the PHP process. The next call starts a new one and reloads the extensions.
        /// </summary>
        public void Close()
        {
            lock(this)
            {
                _proxy.Invalidate();
            }
        }

        private readonly ApiProxy _proxy;
        private readonly ApiProxyManager _manager;
        
        public EditorExtensionProxy(IProject project, ApiProxyManager manager)
        {
            _manager = manager;
            _proxy = new ApiProxy(manager);
            // Runs inside Restart, before the request that triggered the restart is written.
            _proxy.AfterRestart += (sender, _) =>
            {
                _manager.ExtensionPoints.ForEach(LoadExtension);
            };
        }

        public void Dispose()
        {
            _proxy.Dispose();
        }

        private void LoadExtension(ExtensionPoint extension)
        {
            LoadExtension(extension.FileName, extension.ClassName.ToString());
        }

        private void LoadExtension(string fileName, string className)
        {
            // Files missing on disk are skipped, so a stale entry sends no load command. The reply
            // is ignored.
            if (File.Exists(fileName)) // optimization
            {
                _proxy.Invoke<object>(new
                {
                    command = "load",
                    file = fileName,
                    name = className,
                });
            }
        }

        /// <summary>
        /// Returns the node's type names as strings, or an empty array when there are none, so the
        /// JSON carries [] rather than null.
        /// </summary>
        private string[] MemberOfValue(ICodeSenseNodeInfo node)
        {
            if (node.TypeNames != null)
            {
                return node.TypeNames.Select(t => t.ToString()).ToArray();
            }
            else
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The request carries the element name, the source text, the usage and the owning
        /// routine's name. Any exception, including one raised while reading these node properties,
        /// is swallowed and default(T) is returned.
        /// </summary>
        private T CodeSenseInvoke<T>(string method, ICodeSenseNodeInfo node)
        {
            if (HasExtensionPoints(ExtensionType.IPhpEditorCodeSense))
            {
                try
                {
                    return _proxy.Invoke<T>(new
                    {
                        command = method,

                        elementName = node.ElementName,
                        code = node.ToString(),
                        usage = node.Usage.ToString(),
                        memberOf = MemberOfValue(node),
                        context = node.Context.Routine.Name.ToString(),
                    });
                }
                catch
                {
                }
            }

            return default(T);
        }

        private bool HasExtensionPoints(ExtensionType filter)
        {
            // Flags are matched bitwise, so a point with Type IEditorBlocks|IEditorClassifier
            // passes both filters. None never matches.
            return filter != ExtensionType.None && _manager.HasExtensions && _manager.ExtensionPoints.Any(ext => (ext.Type & filter) != 0);
        }

        /// <summary>
        /// Non-blank entries are joined with blank lines, so ["a", " ", "b"] gives "a\n\nb". An
        /// all-blank reply gives null.
        /// </summary>
        string IPhpEditorToolTipHandler.GetToolTip(object node)
        {
            var result = CodeSenseInvoke<string[]>("tooltip", (ICodeSenseNodeInfo)node);
            if (result != null && result.Length != 0)
            {
                var tooltip = string.Join("\n\n", result.Where(str => !string.IsNullOrWhiteSpace(str)));
                if (tooltip.Length != 0)
                {
                    return tooltip;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first non-blank entry of the reply, or null.
        /// </summary>
        string IPhpEditorHelpUrlHandler.GetHelpUrl(object node)
        {
            var result = CodeSenseInvoke<string[]>("help", (ICodeSenseNodeInfo)node);
            if (result != null)
            {
                return result.FirstOrDefault(str => !string.IsNullOrWhiteSpace(str));
            }

            return null;
        }

        /// <summary>
        /// An empty array is turned into null, the same result as a failed call.
        /// </summary>
        IEnumerable<EditorBlock> IEditorBlocks.GetBlocks(string source)
        {
            if (HasExtensionPoints(ExtensionType.IEditorBlocks))
            {
                try
                {
                    var result = _proxy.Invoke<EditorBlock[]>(new
                    {
                        command = "blocks",
                        text = source,
                    });

                    if (result != null && result.Length != 0)
                    {
                        return result;
                    }
                }
                catch
                {

                }
            }

            return null;
        }

        /// <summary>
        /// Asks for the block trigger tags. An empty or failed reply gives null.
        /// </summary>
        string[] IEditorBlocks.GetTriggers()
        {
            if (HasExtensionPoints(ExtensionType.IEditorBlocks))
            {
                try
                {
                    var result = _proxy.Invoke<string[]>(new { command = "block_tags", });

                    if (result != null && result.Length != 0)
                    {
                        return result;
                    }
                }
                catch
                {

                }
            }

            return null;
        }

        /// <summary>
        /// The classifier name is sent as lexerName. An empty or failed reply gives null.
        /// </summary>
        EditorWordColor[] IEditorClassifier.GetColors(string classifier)
        {
            if (HasExtensionPoints(ExtensionType.IEditorClassifier))
            {
                try
                {
                    var result = _proxy.Invoke<EditorWordColor[]>(new
                    {
                        command = "colors",
                        lexerName = classifier,
                    });

                    if (result != null && result.Length != 0)
                    {
                        return result;
                    }
                }
                catch
                {

                }
            }

            return null;
        }
    }
}

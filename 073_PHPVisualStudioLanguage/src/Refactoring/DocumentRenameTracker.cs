/*
 * Watches Visual Studio project document events so that renaming a PHP file can also rename the
 * class named after it. Advise registers the instance for these events once. OnQueryRenameFiles
 * handles a single plain PHP file in a PHP project: it finds the file's node, parsing the file
 * from disk if the project lacks it, and through OnNodeBeforeRename remembers the type whose name
 * matches the file name. OnAfterRenameFiles then asks the user and, on yes, moves the project node
 * and renames that class to the new file name. _previousTypeNameToRefactor is the only state
 * linking the two calls; it is cleared at each query and after each rename.
 */
#nullable enable

using System;
using System.IO;
using System.Linq;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Resources;

namespace PHP.VisualStudio.Language.Refactoring
{
    internal sealed class DocumentRenameTracker : IVsTrackProjectDocumentsEvents2
    {
        readonly SolutionHierarchy _solution;
        IVsTrackProjectDocuments2? _vsTrackProjectDocuments;

        /// <summary>
        /// Zero means not yet registered. Advise checks it so repeated calls register only once.
        /// </summary>
        uint _trackProjectDocumentsCookie;

        /// <summary>
        /// Set during the rename query and consumed, then reset, by the after-rename handler.
        /// </summary>
        QualifiedName? _previousTypeNameToRefactor = null;

        public DocumentRenameTracker(SolutionHierarchy solution)
        {
            _solution = solution;
        }

        internal void Advise(IServiceProvider serviceProvider)
        {
            if (_trackProjectDocumentsCookie == 0)
            {
                // Throws when the shell does not provide the document-tracking service. A failing
                // HRESULT from the registration also throws.
                _vsTrackProjectDocuments = (serviceProvider.GetService(typeof(SVsTrackProjectDocuments)) as IVsTrackProjectDocuments2) ?? throw new Exception("Could not get IVsTrackProjectDocuments2!");

                ErrorHandler.ThrowOnFailure(
                    _vsTrackProjectDocuments.AdviseTrackProjectDocumentsEvents(
                        this,
                        out _trackProjectDocumentsCookie));
            }
        }

        /// <summary>
        /// Takes the first type whose simple name equals the file name without extension, so
        /// "Foo.php" matches a class Foo in any namespace. Nothing is recorded for a null node, a
        /// file without types, or no match.
        /// </summary>
        void OnNodeBeforeRename(IFileInfo? node)
        {
            if (node == null || node.Types.Length == 0)
            {
                return;
            }

            string fname = Path.GetFileNameWithoutExtension(node.FileName);
            var typedecl = node.Types.FirstOrDefault(t => t.QualifiedName.Name == new Name(fname));
            if (typedecl != null)
            {
                _previousTypeNameToRefactor = typedecl.QualifiedName;
            }
        }

        /// <summary>
        /// Add, remove, directory and source-control notifications need no action here. Each of
        /// these handlers only returns S_OK.
        /// </summary>
        int IVsTrackProjectDocumentsEvents2.OnQueryAddFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterAddFilesEx(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterAddDirectoriesEx(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRemoveDirectories(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRenameFiles(IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults)
        {
            // Cleared first so a name left by an earlier query that never led to a rename cannot
            // trigger a refactoring now.
            _previousTypeNameToRefactor = null;
            // Handle only single file for now
            if (cFiles == 1 && rgFlags[0] == VSQUERYRENAMEFILEFLAGS.VSQUERYRENAMEFILEFLAGS_NoFlags && _solution.IsPhpFile(rgszMkOldNames[0]))
            {
                // Reached only for exactly one file with no query flags whose old path is a PHP
                // file.
                var path = rgszMkOldNames[0];
                var proj = _solution.LookupProjectByHierarchy(pProject as IVsHierarchy, false);
                if (proj != null && proj.IsPhpProj)
                {
                    var node = proj.GetNode(path);
                    if (node == null)
                    {// "file was not added to project" => needs parsing to build class tree
                        try
                        {
                            // Read and parse errors are swallowed, leaving node null, which
                            // OnNodeBeforeRename ignores.
                            var unit = CodeParserHelper.ParseCode(proj, path, File.ReadAllText(path), out _);
                            if (unit.Ast != null)
                            {
                                node = GlobalCodeNode.GetNode(unit.Ast);
                            }
                        }
                        catch { /* ignore IO errors */ }
                    }

                    // Runs for both project nodes and freshly parsed files.
                    OnNodeBeforeRename(node);
                }
            }
            return VSConstants.S_OK;
        }

        // Called after a single file is renamed
        int IVsTrackProjectDocumentsEvents2.OnAfterRenameFiles(
                int cProjects,
                int cFiles,
                IVsProject[] rgpProjects,
                int[] rgFirstIndices,
                string[] rgszMkOldNames,
                string[] rgszMkNewNames,
                VSRENAMEFILEFLAGS[] rgFlags)
        {
            // Also requires one file, at least one project and one flag entry, and no directory,
            // special-file or nested-project flag. The old and new paths must differ.
            if (_previousTypeNameToRefactor.HasValue && // proceed only if QueryRename decided to trigger refactoring in 'onQueryRenameFiles' method
                cFiles == 1 &&
                rgpProjects.Length > 0 &&
                rgFlags.Length > 0 &&
                (rgFlags[0] & (VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_Directory | VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_IsSpecialFile | VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_IsNestedProjectFile)) == VSRENAMEFILEFLAGS.VSRENAMEFILEFLAGS_NoFlags
                && rgszMkOldNames[0] != rgszMkNewNames[0])
            {
                string oldPath = rgszMkOldNames[0];
                string newPath = rgszMkNewNames[0];
                // The new class name is the new file name without extension, so renaming to
                // "Bar.php" renames the class to "Bar".
                string newTypeName = Path.GetFileNameWithoutExtension(newPath);
                var proj = _solution.LookupProjectByHierarchy(rgpProjects[0] as IVsHierarchy, false);
                if (proj != null && proj.ProjectDir != null && !proj.IsDisposed)
                {
                    // The prompt shows the old qualified type name. Answering no leaves the code
                    // untouched apart from the reset below.
                    if (VsShellUtilities.PromptYesNo(string.Format(Resources.Resources.RefactorAfterFileRename, _previousTypeNameToRefactor), Resources.Resources.MessageBoxTitle, OLEMSGICON.OLEMSGICON_QUERY, Renvilia.VisualStudio.Shell.Services.IVsUIShell))
                    {
                        // The project's file node is moved to the new path before the class rename
                        // runs.
                        proj.RemoveNode(oldPath);
                        proj.AddFile(newPath);
                        var typename = _previousTypeNameToRefactor.Value;
                        try
                        {
                            // Only cancellation is swallowed; any other exception from the rename
                            // propagates to the caller.
                            IdeHelper.RenameClass(proj, typename, newTypeName, false);
                        }
                        catch (OperationCanceledException)
                        {
                            //just catch and discard exception
                        }
                    }
                }
            }
            // Cleared in every outcome, so a later rename without a fresh query does nothing.
            _previousTypeNameToRefactor = null;
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRenameDirectories(IVsProject pProject, int cDirs, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults)
        {
            // Directory renames never lead to a class rename.
            _previousTypeNameToRefactor = null;
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterRenameDirectories(int cProjects, int cDirs, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryAddDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnQueryRemoveDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults)
        {
            return VSConstants.S_OK;
        }

        int IVsTrackProjectDocumentsEvents2.OnAfterSccStatusChanged(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus)
        {
            return VSConstants.S_OK;
        }
    }
}

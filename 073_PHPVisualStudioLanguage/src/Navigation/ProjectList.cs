using PHP.VisualStudio.Language.Nodes.Project;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using PHP.VisualStudio.Language.Resources;
using Renvilia.PHP.Nodes.Project;
using System.Collections.Concurrent;
using System.Linq;

#nullable enable

namespace PHP.VisualStudio.Language.Navigation
{
    /// <summary>
    /// List of all the projects.
    /// </summary>
    /// <remarks>Implements IVsSimpleObjectList2.</remarks>
    internal sealed class ProjectList : BaseList, IProjectEvents
    {
        private readonly SolutionHierarchy solution;

        /// <summary>
        /// Project files in order they are shown.
        /// Only projects that have more then 0 PHP files.
        /// </summary>
        private ProjectHierarchy[]? _projects;

        /// <summary>
        /// Project nodes in solution explorer.
        /// </summary>
        private ProjectContentList[]? _projectNodes;

        /// <summary>
        /// Gets project instances.
        /// </summary>
        private ProjectHierarchy[] Projects
        {
            get
            {
                // The array is built lazily and rebuilt after UpdateList clears it; _projectNodes
                // is reset to the same length here so indices in both arrays always match.
                if (this._projects is null)
                {
                    ConcurrentDictionary<IVsHierarchy, ProjectHierarchy> projs = this.solution.Projects;
                    ProjectHierarchy[] arr;
                    // The copy happens under the dictionary's lock so the snapshot is taken in one
                    // step with respect to other code locking it.
                    lock (projs)
                    {
                        arr = projs.Values.ToArray();
                    }

                    // Projects without PHP files are left out unless they are PHP projects, so an
                    // empty PHP project is still listed.
                    this._projects = arr.Where(p => p.FilesCount > 0 || p.IsPhpProj).ToArray();
                    this._projectNodes = new ProjectContentList[this._projects.Length];
                }

                return this._projects;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectList"/> class.
        /// </summary>
        /// <param name="solution">The solution with projects.</param>
        public ProjectList(SolutionHierarchy solution)
            : base(_LIB_LISTTYPE.LLT_PHYSICALCONTAINERS)
        {
            this.solution = solution;
        }

        #region Public methods

        /// <summary>
        /// Determines whether the node on the <paramref name="index"/> can be expanded.
        /// <see cref="BaseList.IsExpandable"/>.
        /// </summary>
        protected override bool IsExpandable(int index)
        {
            // The length check guards indices past the end; a PHP project with no files is shown
            // but cannot be expanded.
            return this.Projects.Length > index && this.Projects[index].FilesCount > 0;
        }
        #endregion //Public methods

        #region implemented abstract methods in base class

        protected override int GetItemsCount()
        {
            return this.Projects.Length;
        }

        protected override string GetItemLabel(int index)
        {
            var project = this.Projects[index];

            var name = project.ProjectName;
            if (project.IsPhpProj)
            {
                return name;
            }

            // Trim removes the leading space when the project name is empty, e.g. "" gives
            // "(Miscellaneous PHP files)".
            return (name + " (Miscellaneous PHP files)").Trim();
        }

        protected override int GetItemGlyph(int index)
        {
            // Always image 0; GetDisplayData replaces it with the project's own icon when the
            // hierarchy provides one.
            return 0;
        }

        protected override uint GetItemCategoryField(int index, LIB_CATEGORY category)
        {
            switch (category)
            {
                case (LIB_CATEGORY)_LIB_CATEGORY2.LC_PHYSICALCONTAINERTYPE:
                    return (uint)_LIBCAT_PHYSICALCONTAINERTYPE.LCPT_PROJECT;

                case LIB_CATEGORY.LC_NODETYPE:
                    return (uint)_LIBCAT_NODETYPE.LCNT_PROJECT;

                case (LIB_CATEGORY)_LIB_CATEGORY2.LC_HIERARCHYTYPE:
                    return (uint)_LIBCAT_HIERARCHYTYPE.LCHT_UNKNOWN;

                case LIB_CATEGORY.LC_MEMBERACCESS:
                    return (uint)GlyphToMemberAccessCategoryField(this.GetItemGlyph(index));

                case LIB_CATEGORY.LC_VISIBILITY:
                    return (uint)_LIBCAT_VISIBILITY.LCV_VISIBLE;

                case LIB_CATEGORY.LC_LISTTYPE:
                    // Children of a project are namespace lists, which matches the only list type
                    // GetList builds.
                    return (uint)_LIB_LISTTYPE.LLT_NAMESPACES;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// The null-forgiving operator is safe here because reading Projects has just filled
        /// _projectNodes.
        /// </summary>
        protected override IVsSimpleObjectList2 GetList(int index, _LIB_LISTTYPE listType)
        {
            if (listType == _LIB_LISTTYPE.LLT_NAMESPACES)
            {
                var project = this.Projects[index];
                var projectNodes = this._projectNodes!;
                // Each project's content list is created once and cached at the same index, so
                // file events can reach it later.
                return projectNodes[index] ?? (projectNodes[index] = new ProjectContentList(project, listType, null));
            }

            // Any other list type returns null, which GetList2 reports as S_FALSE.
            return null!;
        }

        //Returns data for a single tree item
        public override int GetDisplayData(uint index, VSTREEDISPLAYDATA[] pData)
        {
            if (pData is null)
            {
                throw new System.ArgumentNullException(nameof(pData));
            }

            // Unlike the base, an index past the end gives S_FALSE rather than E_INVALIDARG.
            if (index >= this.Projects.Length)
            {
                return VSConstants.S_FALSE;
            }

            var glyph = this.GetItemGlyph((int)index);
            var imgList = System.IntPtr.Zero;

            var project = this.Projects[(int)index];
            object property;
            if (ErrorHandler.Succeeded(project.VsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT,
                (int)__VSHPROPID.VSHPROPID_IconImgList, out property)))
            {
                // The image list handle may come back boxed as int or long depending on bitness;
                // any other type leaves no image list.
                imgList = (property is int intVal) ? new System.IntPtr(intVal)
                    : (property is long longVal) ? new System.IntPtr(longVal)
                    : System.IntPtr.Zero;

                // The icon index is used only when an image list was found, so the glyph always
                // refers to the list it is paired with.
                if (ErrorHandler.Succeeded(project.VsHierarchy.GetProperty(VSConstants.VSITEMID_ROOT,
                    (int)__VSHPROPID.VSHPROPID_IconIndex, out property)))
                {
                    if (property is int i)
                        glyph = i;
                }
            }

            pData[0].hImageList = imgList;
            pData[0].Image = (ushort)glyph;
            pData[0].SelectedImage = (ushort)glyph;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Returns display text.
        /// This do the returning of the definition in the bottom of the approriate tree panel depending on comboBox selection.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="tto"></param>
        /// <param name="ppszText"></param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.IntPtr.op_Explicit(System.Int32)~System.IntPtr")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.IntPtr.op_Explicit(System.Int64)~System.IntPtr")]
        public override int GetTextWithOwnership(uint index,
            VSTREETEXTOPTIONS tto, out string? ppszText)
        {
            //The object browser will call this method again with different options. We do not
            //need to support it in a sophisticated libary manager. This option is useful 
            //if the object browser cannot determine the text above the classes or members 
            //combobox. In that case the GetTipText method described later will be called with
            //other options.
            if (tto == VSTREETEXTOPTIONS.TTO_DEFAULT)
            {
                ppszText = this.GetItemLabel((int)index);

                return VSConstants.S_OK;
            }
            ppszText = null;
            return VSConstants.S_FALSE;

        }

        /// <summary>
        /// Gets the tip text.
        /// </summary>
        /// <param name="index">tip text property</param>
        /// <param name="eTipType">The tip type.</param>
        /// <param name="ppszText">The psz text.</param>
        /// <returns></returns>
        public override int GetTipTextWithOwnership(
            uint index, VSTREETOOLTIPTYPE eTipType, out string ppszText)
        {
            // The tooltip is the project folder, whatever the tip type.
            ppszText = this.Projects[(int)index].ProjectDir;

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Fills the descriptions.
        /// </summary>
        public override int FillDescription2(uint index, uint grfOptions,
            IVsObjectBrowserDescription3 pobDesc)
        {
            var prj = this.Projects[(int)index];
            pobDesc.AddDescriptionText3(Resources.Resources.TypeProject + " ", VSOBDESCRIPTIONSECTION.OBDS_MISC, null);
            pobDesc.AddDescriptionText3(prj.ProjectName, VSOBDESCRIPTIONSECTION.OBDS_NAME, null);
            pobDesc.AddDescriptionText3($" ({(prj.IsPhpProj ? Nodes.Resources.Texts.PhpProject : Nodes.Resources.Texts.MiscProject)})", VSOBDESCRIPTIONSECTION.OBDS_MISC, null);

            return VSConstants.S_OK;
        }

        #endregion //implemented abstract methods in base class


        #region IProjectEvents

        private int IndexOfProjectIfInitialized(ProjectHierarchy project)
        {
            // Read once into a local so a concurrent UpdateList cannot null the array between the
            // check and the search.
            var projects = this._projects;

            return (project != null && projects != null) ? System.Array.IndexOf(projects, project) : -1;
        }

        void UpdateList()
        {
            // Only clears the caches; Projects rebuilds them on next access, and raising the
            // counter makes the browser ask again.
            lock (this)
            {
                this._projects = null;
                this._projectNodes = null;
                this._updateCounter++;
            }
        }

        public void OnProjectAdded(ProjectHierarchy project)
        {
            this.UpdateList();
        }

        public void OnProjectRemoved(ProjectHierarchy project)
        {
            // A removal only matters if the project is in the current snapshot; before first use
            // or for a filtered-out project nothing changes.
            if (IndexOfProjectIfInitialized(project) >= 0)
                UpdateList();
        }

        public void OnFileRemoved(ProjectHierarchy project, string fname)
        {
            int i = IndexOfProjectIfInitialized(project);
            var projectNodes = _projectNodes;

            // The length check covers a node array from a rebuild that no longer matches the
            // index, and a null entry means the project was never expanded, so there is nothing to
            // update.
            if (i >= 0 && projectNodes != null && i < projectNodes.Length && projectNodes[i] != null)
                projectNodes[i].OnFileRemoved(project, fname);
        }

        public void OnFileAdded(ProjectHierarchy project, IFileInfo ast)
        {
            int i = IndexOfProjectIfInitialized(project);
            var projectNodes = _projectNodes;

            // A project missing from an existing snapshot was filtered out for having no PHP files;
            // rebuild so it is listed now.
            if (i < 0 && this._projects != null && project != null)
                this.UpdateList();
            else if (i >= 0 && projectNodes != null && i < projectNodes.Length && projectNodes[i] != null)
                projectNodes[i].OnFileAdded(project, ast);
        }

        #endregion
    } // end class ProjectList
} // end

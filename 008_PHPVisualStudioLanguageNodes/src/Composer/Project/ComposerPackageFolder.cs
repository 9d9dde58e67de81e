/*
 * Represents one installed Composer package as a read-only project container whose references are
 * the fixed array given at construction. It reports having Composer packages but turns off its own
 * Composer nodes and content watching. Files enqueued outside reanalysis are analysed immediately
 * before base queueing, and disposal releases the nodes collection before the base.
 */
using System;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.PHP.Syntax;
using System.Diagnostics;
using Renvilia.PHP.Manual;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Tables;

namespace PHP.VisualStudio.Language.Nodes.Composer.Project
{
    [DebuggerDisplay("Package Folder: {ProjectName,nq}")]
    sealed class ComposerPackageFolder : ProjectContainer, IProjectContainer, IGlobalNodesCollection, IDynamicTables, ISummaryTables
    {
        internal ComposerNodesCollection ComposerNodesCollection { get; }

        bool IProjectContainer.HasComposerPackages => true;

        //
        protected override bool ContentServiceCanWatch => false;
        protected override bool EnableComposerNodes => false;
        public override Renvilia.PHP.Syntax.LanguageFeatures LanguageFeatures => base.LanguageFeatures;
        public override string ProjectName => _package.ProjectName;
        public override string ProjectDir => _package.ProjectDir;

        public override bool IsReadonly => true;

        readonly ComposerPackageProject _package;
        readonly PackageReferences _references;

        public ComposerPackageFolder(ComposerPackageProject package, IReference[] references)
        {
            // A null package throws, since the project name and directory are read from it.
            this._package = package ?? throw new ArgumentNullException(nameof(package));
            // A null references array becomes an empty one inside PackageReferences, so References
            // never yields null.
            this._references = new PackageReferences(references);
            this.ComposerNodesCollection = new ComposerNodesCollection(this);
        }

        #region NodesProvider

        protected override IEnumerable<Renvilia.PHP.Nodes.Providers.IProjectReferences> ResolveReferences()
        {
            // Always the single wrapper built in the constructor; nothing changes the set, so
            // ReferencesChanged is never raised.
            return new[] { _references };
        }

        #endregion

        class PackageReferences : Renvilia.PHP.Nodes.Providers.IProjectReferences
        {
            public PackageReferences(IReference[] references)
            {
                this.References = references ?? EmptyArray<IReference>.Instance;
            }

            public IEnumerable<IReference> References { get; }

#pragma warning disable 67 // The event 'ComposerPackageFolder.PackageReferences.ReferencesChanged' is never used
            public event EventHandler<Renvilia.PHP.Nodes.Providers.RefrencesChangedEventArgs> ReferencesChanged;
#pragma warning restore 67
        }

        #region IDynamicTables

        public override void EnqueueNode(IFileInfo file)
        {
            // Every enqueued file must be a GlobalCodeNode, or the cast throws.
            Analysis.AnalyseNode((GlobalCodeNode)file);
            base.EnqueueNode(file);
        }

        public override void EnqueueNodes(IEnumerable<IFileInfo> files, bool isreanalysis)
        {
            // On reanalysis the files go straight to the base queue without the immediate
            // analysis; otherwise each file passes through EnqueueNode.
            if (isreanalysis)
            {
                base.EnqueueNodes(files, isreanalysis);
            }
            else
            {
                foreach (var file in files)
                {
                    EnqueueNode(file);
                }
            }
        }

        /// <summary>
        /// Returns the default value with no flags set, so every unit in a package folder gets an
        /// empty warning set.
        /// </summary>
        public override ErrorAnalysisSettings.Flags WarningFlags(SourceUnit unit) => default(ErrorAnalysisSettings.Flags);

        #endregion

        public override void Dispose()
        {
            // Disposes the collection created in the constructor, then the base container.
            this.ComposerNodesCollection.Dispose();
            base.Dispose();
        }
    }
}

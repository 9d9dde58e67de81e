using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Library;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Provides fine control of standard PHP project. 
    /// Orchestrator of management of PHP project structure of files, code, namespaces including nodes storage management.
    /// </summary>
    public interface IProjectContainer : ICommonProjectContainer, IDynamicTables, ISummaryTables, IGlobalNodesCollection
    {
        /// <summary>
        /// Analysis-related structures and methods.
        /// </summary>
        IProjectAnalysis Analysis { get; }

        /// <summary>
        /// Gets language features to be used in the parsing process.
        /// </summary>
        LanguageFeatures LanguageFeatures { get; }
        /// <summary>
        /// Compares file paths in the project; use it instead of ordinal string comparison so
        /// lookups match the way paths are stored.
        /// </summary>
        IEqualityComparer<string> FilePathComparer { get; }
        /// <summary>
        /// True when the project contains Composer packages.
        /// </summary>
        bool HasComposerPackages { get; }

        /// <summary>
        /// Raised for each file that is added or updated, with its path and the flags describing
        /// the change.
        /// </summary>
        event Action<IFileInfo, string, ContainerUpdateFlags> NodeUpdated;
        /// <summary>
        /// Raised with the path of a file that was removed.
        /// </summary>
        event Action<string> NodeRemoved;
    }
}

/*
 * Table snapshot of one file's errors for the Error List, answering column queries for each row.
 * Raw errors are filtered lazily on first access: each error's severity can be overridden by
 * editor conventions for the file, and errors whose resulting severity is Suppressed are dropped.
 * Update builds a fresh snapshot over the same raw errors so the conventions are read again.
 * OnFileRemoved empties the visible list so that a sink still holding the snapshot shows no rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.TableManager;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    internal sealed class ErrorItemsSnapshot : TableEntriesSnapshotBase, IErrorItemsSnapshot
    {
        #region Fields & Properties

        CommonError[] RawErrors { get; set; }

        /// <summary>
        /// Null until Errors is first read; after that it holds the cached, filtered list.
        /// </summary>
        IList<CommonError> _lazyErrors;

        IList<CommonError> Errors
        {
            get
            {
                if (_lazyErrors == null)
                {
                    var raw = RawErrors;
                    // An empty raw array returns at once without asking for conventions.
                    if (raw.Length == 0)
                    {
                        return _lazyErrors = EmptyArray<CommonError>.Instance;
                    }

                    List<CommonError> modified = null;
                    // Conventions are looked up by the file's path. If the provider service or its
                    // context is missing, severities stay as reported.
                    var conventions = ProjectContainer.GetService<Renvilia.Utils.EditorConfig.IConventionProvider>()?.GetContext(SourceUnit.FilePath);
                    for (int i = 0; i < raw.Length; i++)
                    {
                        var error = raw[i];
                        var severity = error.Severity;

                        if (conventions != null)
                        {
                            // The error's own convention name is tried first, then the default
                            // convention. For example, when only the default is configured, its
                            // severity applies to every error.
                            if (conventions.TryGetConvention(error.ConventionName, out var severityString) ||
                                conventions.TryGetConvention(CodeConventionHelpers.DefaultConventionName, out severityString))
                            {
                                severity = CodeConventionHelpers.ParseSeverity(severityString, severity);
                            }
                        }

                        // No copy is made until the first suppressed error appears; then the i
                        // errors before it are copied from raw. For example, raw [A, B, S, C] with
                        // S suppressed gives modified = [A, B], and C is added later.
                        if (modified == null && severity == ErrorSeverity.Suppressed)
                        {
                            // first item we have to ignore, switch to LINQ

                            modified = new List<CommonError>(raw.Length);
                            modified.AddRange(raw.Take(i));
                        }

                        error = error.WithSeverity(severity);

                        if (modified != null && severity != ErrorSeverity.Suppressed)
                        {
                            modified.Add(error);
                        }
                    }

                    // When no error was suppressed, the raw array itself becomes the cached list.
                    _lazyErrors = (IList<CommonError>)modified ?? raw;
                }

                return _lazyErrors;
            }
        }

        SourceUnit SourceUnit { get; set; }

        ProjectContainer ProjectContainer { get; }

        /// <summary>
        /// Out-of-range indexes give null, which TryGetValue reports as no value.
        /// </summary>
        CommonError GetItem(int index) => (index >= 0 && index < Errors.Count) ? Errors[index] : null;

        #endregion

        public override int VersionNumber => base.VersionNumber;

        #region TableEntriesSnapshotBase

        public override int Count => Errors.Count;

        /// <summary>
        /// Maps a column key to the cell value for the row; an unknown row or column returns false.
        /// Enum and Guid cells are boxed through ValueTypeCache, so repeated queries reuse one
        /// object per value.
        /// </summary>
        public override bool TryGetValue(int index, string columnName, out object content)
        {
            var item = GetItem(index);
            if (item == null)
            {
                content = null;
                return false;
            }
            else if (columnName == "errorsource")
            {
                content = Microsoft.VisualStudio.Shell.TableManager.Boxes.ErrorSource.Other;
            }
            else if (columnName == "documentname")
            {
                content = SourceUnit?.FilePath;
            }
            else if (columnName == "errorseverity")
            {
                content = ValueTypeCache.GetOrCreate(GetErrorCategory(item));
            }
            else if (columnName == "errorcode")
            {
                content = AstUtils.ErrorCode(item);
            }
            else if (columnName == "helplink")
            {
                content = AstUtils.ErrorUrl(item);
                // A help link is reported only when the error has a URL.
                return content != null;
            }
            else if (columnName == "projectname")
            {
                content = ProjectContainer.ProjectName;
            }
            else if (columnName == "projectguid")
            {
                // Projects that are not a ProjectHierarchy report an empty GUID.
                content = ValueTypeCache.GetOrCreate((ProjectContainer as ProjectHierarchy)?.ProjectGuid ?? Guid.Empty);  // it can be __VSHPROPID2.VSHPROPID_ProjectIDGuid
            }
            else if (columnName == "text")
            {
                content = item.ToString();
            }
            else if (columnName == "line")
            {
                // Line and column are computed from the span through SourceUnitSpan each time they
                // are queried, not stored.
                content = new SourceUnitSpan(SourceUnit, item.Span).GetCurrentTopPosition().Line;
            }
            else if (columnName == "column")
            {
                content = new SourceUnitSpan(SourceUnit, item.Span).GetCurrentTopPosition().Column;
            }
            else if (columnName == "suppression")
            {
                content = ValueTypeCache.GetOrCreate(SuppressionState.NotApplicable);
            }
            else
            {
                content = null;
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Severities below Warning map to message, Warning maps to warning, and anything above
        /// maps to error.
        /// </summary>
        public static __VSERRORCATEGORY GetErrorCategory(CommonError error)
        {
            var severity = error.Severity;
            if (severity < ErrorSeverity.Warning)
            {
                return __VSERRORCATEGORY.EC_MESSAGE;
            }
            if (severity == ErrorSeverity.Warning)
            {
                return __VSERRORCATEGORY.EC_WARNING;
            }
            return __VSERRORCATEGORY.EC_ERROR;
        }

        /// <summary>
        /// Null errors become an empty array, so RawErrors is never null.
        /// </summary>
        public ErrorItemsSnapshot(ProjectContainer project, SourceUnit source, CommonError[] errors = null)
        {
            ProjectContainer = project;
            SourceUnit = source;
            RawErrors = errors ?? ArrayUtils<CommonError>.Empty;
        }

        public void OnFileRemoved()
        {
            // Count becomes 0, but RawErrors is kept, so Update still produces a snapshot with the
            // original errors.
            _lazyErrors = EmptyArray<CommonError>.Instance;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// The new instance starts with an empty cache, so conventions are applied again on first
        /// read. The project and source unit are shared.
        /// </summary>
        public ErrorItemsSnapshot Update()
        {
            return new ErrorItemsSnapshot(ProjectContainer, SourceUnit, RawErrors);
        }
    }
}

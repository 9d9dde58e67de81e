/*
 * Keeps a project's PHP files analysed. It reacts to file updates, removals and environment
 * changes from the project container, and decides whether to reanalyse one file or the whole
 * project before handing files to the driver. For a file, AnalyseNode first runs a pass over its
 * declared functions, its methods and property hooks with bodies, and its global code. A second
 * pass follows for routines that ask for one, then type and AST checks, then suppression
 * directives, and the error array goes to the driver. Routine analysis can recurse into called
 * routines and lambdas through AnalyseRoutine, bounded by the pending routines of the analysis
 * context. A routine's errors are kept as a property on its AST element, set through HandleErrors
 * and read back by GetErrors, while whole-project reanalysis waits on a timer until the driver
 * reports the user idle.
 */
#nullable enable

using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Validation;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Ast;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.ControlFlow.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Owns a timer and the declaration tables, both released by Dispose.
    /// </summary>
    public sealed class ProjectAnalysis : IProjectAnalysis, IErrorsHandler, IDisposable
    {
        /// <summary>
        /// Names of PHPDoc tags that suppress warnings.
        /// </summary>
        static readonly HashSet<string> s_suppressTagNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "suppresswarnings", "suppress", "suppresswarning", "noinspection" };

        /// <summary>
        /// Known named error codes mapped to error ids.
        /// </summary>
        static readonly Dictionary<string, int> s_knownErrorCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "PHPMD.UnusedFormalParameter", Err.UnusedVariable.Id },
            { "PHPMD.UnusedLocalVariable", Err.UnusedVariable.Id },
        };

        /// <summary>
        /// Container whose files, directory, path comparer and events drive this analysis; set once
        /// in the constructor.
        /// </summary>
        IProjectContainer Project { get; }

        /// <summary>
        /// Host callbacks for warning flags, idle state, queueing files and publishing errors.
        /// </summary>
        IProjectAnalysisDriver Driver { get; }

        /// <summary>
        /// Flag (0 or 1) set by ReanalyseAll and cleared by EnqueueDirty; it is swapped with
        /// Interlocked so that concurrent callers enqueue the project only once per dirty period.
        /// </summary>
        int _allFilesDirty;
        /// <summary>
        /// Flag (0 or 1) telling whether the next project-wide enqueue includes vendor files; each
        /// ReanalyseAll call overwrites it, so the latest call's choice applies.
        /// </summary>
        int _vendorDirty;

        /// <summary>
        /// Deferred reanalysis timer, non-null only while a project-wide reanalysis is waiting; it
        /// is swapped out with Interlocked so that only one caller disposes it.
        /// </summary>
        Timer? _lazyReanalysisTimer;
        /// <summary>
        /// Declaration footprint per file path, compared on each update to tell whether
        /// declarations changed; keyed with the project's own path comparer.
        /// </summary>
        readonly ConcurrentDictionary<string, NodeFootPrint> _footprints;
        /// <summary>
        /// Delegate to AnalyseLambdaFunction, created once in the constructor and reused for every
        /// routine analysis.
        /// </summary>
        readonly LambdaFunctionExprHandler _handleLambdaExpr;
        /// <summary>
        /// Declaration tables exposed through Tables; their Version decides whether an earlier
        /// routine analysis is still current.
        /// </summary>
        readonly ProjectTablesWithReferences _tables;

        /// <summary>
        /// True when the driver's warning flags for the unit include ReportUnknown; passed to the
        /// type analysis and the AST visitor.
        /// </summary>
        bool ReportUnknown(SourceUnit unit)
            => (Driver.WarningFlags(unit) & ErrorAnalysisSettings.Flags.ReportUnknown) != 0;

        /// <summary>
        /// Subscribes to the container's events only after every field is set, because the handlers
        /// use the footprints, the driver and the timer state.
        /// </summary>
        public ProjectAnalysis(IProjectContainer project)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
            // Without a driver from the project, an empty driver is used whose user is never idle,
            // so the reanalysis timer never enqueues anything.
            Driver = project as IProjectAnalysisDriver ?? new EmptyProjectAnalysisDriver();

            _tables = new ProjectTablesWithReferences(project);
            // The comparer makes lookups match file paths the same way the project does.
            _footprints = new ConcurrentDictionary<string, NodeFootPrint>(concurrencyLevel: 4, capacity: 4, comparer: project.FilePathComparer);
            _handleLambdaExpr = AnalyseLambdaFunction;

            project.NodeUpdated += project_NodeUpdated;
            project.NodeRemoved += project_NodeRemoved;
            project.EnvironmentChanged += project_EnvironmentChanged;
        }

        /// <summary>
        /// Determines whether a file belongs to a vendor folder of the project.
        /// </summary>
        bool IsVendorFile(string fname)
        {
            // A path counts as vendor when it lies under ProjectDir, compared ignoring case, and
            // its first folder below it is vendor, node_modules, wp-includes or wp-admin. With a
            // backslash separator, ProjectDir C:\p and C:\p\vendor\a.php give the relative part
            // vendor\a.php, whose first segment vendor returns true. An empty ProjectDir returns
            // false.
            var folder = Project.ProjectDir;
            if (!string.IsNullOrEmpty(folder) &&
                fname.StartsWith(folder!, StringComparison.InvariantCultureIgnoreCase))
            {
                // relative to folder:
                var rel = fname.AsSpan(folder!.Length);
                // Drops the separator left over when ProjectDir has no trailing one, so the first
                // segment is not empty.
                if (rel.Length != 0 && rel[0] == System.IO.Path.DirectorySeparatorChar) rel = rel.Slice(1);

                var seppos = rel.IndexOf(System.IO.Path.DirectorySeparatorChar);
                // A separator must follow the first segment, so a file lying directly in the
                // project directory, such as C:\p\vendor.php, is never a vendor file.
                if (seppos > 0)
                {
                    rel = rel.Slice(0, seppos); // just first part

                    return
                        rel.EqualsOrdinalIgnoreCase("vendor")
                        || rel.EqualsOrdinalIgnoreCase("node_modules")
                        || rel.EqualsOrdinalIgnoreCase("wp-includes")
                        || rel.EqualsOrdinalIgnoreCase("wp-admin");
                }
            }

            return false;
        }

        /// <summary>
        /// Timer callback, enqueues dirty files once the user is idle.
        /// </summary>
        static void EnqueueDirty(object state)
        {
            // Runs on the timer thread, first after 3 seconds and then every 5 seconds. While
            // nothing is dirty or the user is busy it returns and leaves the timer running, so the
            // check repeats on the next tick.
            var me = (ProjectAnalysis)state;
            if (me._allFilesDirty == 0) return;
            if (!me.Driver.IsUserIdle) return;

            // the timer did its work:

            var timer = Interlocked.Exchange(ref me._lazyReanalysisTimer, null);
            // The exchange lets only one thread take and dispose the timer; a later ReanalyseAll
            // can then create a fresh one.
            timer?.Dispose();

            // If another thread already cleared the dirty flag, this call enqueues nothing.
            me.EnqueueDirty();
        }

        /// <summary>
        /// Enqueues all files that were found to be dirty (<see cref="IsDirty"/>),
        /// returns <c>true</c> if some files were enqueued.
        /// </summary>
        public bool EnqueueDirty()
        {
            // The flag is cleared before enumerating, so a ReanalyseAll arriving during the
            // enqueue marks the project dirty again instead of being lost.
            if (Interlocked.Exchange(ref _allFilesDirty, 0) != 0)
            {
                IEnumerable<IFileInfo> files = Project.Files;

                // The vendor flag is consumed together with the dirty flag; when it was 0, files
                // whose first folder is a vendor folder are left out.
                if (Interlocked.Exchange(ref _vendorDirty, 0) == 0)
                {
                    // skip vendor files
                    files = files.Where(f => !IsVendorFile(f.FileName));
                }

                // Passing true marks these files as a reanalysis. The Where filter is deferred, so
                // IsVendorFile runs only when the files are enumerated.
                Driver.EnqueueNodes(files, true);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Whether we are dirty for files reanalysis.
        /// Ensures the reanalysis is performed after certain time of idle.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                // Reading the property has a side effect: it tries to enqueue the dirty files at
                // once, which happens only when the driver reports the user idle. It still returns
                // true in that case, because the flag was set when it was checked.
                if (_allFilesDirty != 0)
                {
                    EnqueueDirty(this);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Marks the whole project to be analysed on next possible moment.
        /// </summary>
        /// <param name="includevendor">Whether to reanalyse also vendor files.</param>
        public void ReanalyseAll(bool includevendor)
        {
            // Written before the dirty flag, so whichever caller sees the dirty flag also sees
            // this choice.
            Interlocked.Exchange(ref _vendorDirty, includevendor ? 1 : 0);

            // A timer is created only on the clean-to-dirty transition; when the flag was already
            // 1, the existing timer covers this request.
            if (Interlocked.Exchange(ref _allFilesDirty, 1) == 0 && _lazyReanalysisTimer == null)
            {
                // Created stopped, so it cannot fire before it is published in the field.
                var newtimer = new Timer(EnqueueDirty, this, Timeout.Infinite, Timeout.Infinite);
                // If another thread installed a timer first, this one is disposed.
                if (Interlocked.CompareExchange(ref _lazyReanalysisTimer, newtimer, null) == null)
                {
                    // First check after 3 seconds, then every 5 seconds until EnqueueDirty takes
                    // and disposes the timer.
                    newtimer.Change(dueTime: TimeSpan.FromSeconds(3), period: TimeSpan.FromSeconds(5));
                }
                else
                {
                    newtimer.Dispose();
                }
            }
        }

        /// <summary>
        /// Removing a file with no recorded footprint, or with a zero footprint, leaves the project
        /// alone; otherwise every file, vendor folders included, is marked for reanalysis.
        /// </summary>
        private void project_NodeRemoved(string fname)
        {
            // update the project
            if (_footprints.TryRemove(fname, out var footprint))
            {
                // GetHashCode returns the footprint hash. That hash is 0 for a file with no
                // functions or types, and also when the XORed hashes happen to cancel out.
                var hadClass = footprint.GetHashCode() != 0;

                // only reanalyze project when there are classes, functions or constants changed:
                if (hadClass)
                {
                    ReanalyseAll(includevendor: true);
                }
            }
        }

        /// <summary>
        /// Chooses between reanalysing only this file and the whole project. If an editor change
        /// leaves the declarations unchanged, the footprints are equal and only this file is
        /// enqueued. A newly added method changes the footprint, which is stored and marks the
        /// project dirty; this file is then enqueued directly only if the editor flag was also set.
        /// </summary>
        private void project_NodeUpdated(IFileInfo node, string code, ContainerUpdateFlags flags)
        {
            bool requiresAnalysis = false;

            // NoChange means the content is the same, yet the else branch below still enqueues the
            // file.
            if ((flags & ContainerUpdateFlags.NoChange) == 0)
            {
                if ((flags & ContainerUpdateFlags.ChangedInEditor) != 0)
                    requiresAnalysis = true;

                if ((flags & (ContainerUpdateFlags.Added | ContainerUpdateFlags.Updated)) != 0)
                {
                    // calculate footprint to detect declarations changes:
                    _footprints.TryGetValue(node.FileName, out var oldfootprint);
                    // A missing entry leaves oldfootprint at default (hash 0). A new file with
                    // declarations therefore counts as changed, while a new file with none
                    // compares equal.
                    var newfootprint = NodeFootPrint.GetFootPrint(node);

                    // Equal, nonzero footprints enqueue only this file, and equal zero footprints
                    // enqueue nothing unless the editor flag was set. A changed footprint in a
                    // vendor file also puts vendor files into the project-wide pass; a change
                    // anywhere else leaves them out.
                    if (oldfootprint.Equals(newfootprint))
                    {
                        if (!newfootprint.Equals(default))
                            requiresAnalysis = true;
                    }
                    else
                    {
                        // update new net footprint
                        _footprints[node.FileName] = newfootprint;

                        // flush all other files:
                        ReanalyseAll(includevendor: IsVendorFile(node.FileName));
                    }
                }
            }
            else
            {
                // Unchanged content still triggers analysis of this file alone.
                requiresAnalysis = true;
            }

            if (requiresAnalysis)
            {
                // we need to reanalyze the node:
                Driver.EnqueueNode(node);
            }
        }

        /// <summary>
        /// Any environment change marks every file, vendor folders included, for deferred
        /// reanalysis.
        /// </summary>
        private void project_EnvironmentChanged(object sender, EnvironmentChangedEventArgs e)
        {
            // php version might have changed or the ini file:
            ReanalyseAll(includevendor: true);
        }

        /// <summary>
        /// Gets settings determining warnings to be produced.
        /// </summary>
        ErrorAnalysisSettings GetErrorAnalysisSettings(SourceUnit unit)
        {
            // Starts from the driver's flags for the unit, then adjusts two of them based on the
            // file itself.
            var flags = Driver.WarningFlags(unit);

            // PHPStorm meta
            var fname = unit is not null ? PathUtils.GetFileName(unit.FilePath.AsSpan()) : ReadOnlySpan<char>.Empty;
            // A file named exactly .phpstorm.meta.php (name only, case-sensitive) never reports
            // undefined functions.
            if (fname.Equals(".phpstorm.meta.php".AsSpan(), StringComparison.Ordinal))
            {
                flags &= ~ErrorAnalysisSettings.Flags.ReportUndefinedFunction;
            }

            // detect declare(strict_types = 1) and turn on Err.TypeError
            if (unit.HasStrictTypes())
            {
                // Strict types declared in the unit turn type errors on even when the driver's
                // flags leave them off.
                flags |= ErrorAnalysisSettings.Flags.ReportTypeErrors;
            }

            return new ErrorAnalysisSettings(flags, this);
        }

        /// <summary>
        /// Analyse routine.
        /// </summary>
        /// <param name="routine">Routine to be analysed.</param>
        /// <param name="callState">Initial called state.</param>
        /// <param name="expectedLambdaType">The expected return type of an anonymous function.</param>
        /// <param name="context">Context for pending routines.</param>
        /// <returns>
        /// <c>True</c> if the routine has been analysed at all, <c>false</c> if analysis required 2nd phase.
        /// </returns>
        /// <remarks>
        /// Analyse routine and its dependancies (nested routines, called routines).
        /// </remarks>
        bool AnalyseRoutine(IRoutine routine, LocalsState? callState, TypeRefMask expectedLambdaType, ref AnalysisContext context)
        {
            // IsAnalysed checks against the current tables version, so analyses made before a
            // declaration change are not reused. Lambdas are never returned early, because each
            // call can bring a different locals state and expected type.
            var analysed = RoutineAnalysis.IsAnalysed(routine, Tables.Version, out var table, out var pending);
            if (analysed && !pending && !RoutineHelpers.IsLambda(routine))
                return true; // the method has been already analysed at all

            // When a table exists but analysis is not complete, a shallow context returns true at
            // once, and more than 4 pending routines returns false. With no table at all, the
            // limit is 32 pending routines; below these limits the analysis goes on.
            if (table != null)
            {
                // only produce errors available:
                if (context.Flags.HasFlag(AnalysisContext.ContextFlags.ShallowAnalysis))
                    return true;

                if (context.PendingRoutines != null && context.PendingRoutines.Count > 4)
                    return false; // we'll just issue errors (not very relevant or too much recusrion)
            }
            else if (context.PendingRoutines != null && context.PendingRoutines.Count > 32)
            {
                return false; // we'll just issue errors (not very relevant or too much recusrion)
            }

            // Pending includes a routine that is already being analysed further up the stack; the
            // caller is told to run another pass instead of recursing.
            if (pending) // currently being analysed or pending
            {
                context.Requires2ndPass = true;
                return false;
            }

            // Created here for callers that passed a context without one.
            context.PendingRoutines ??= new HashSet<LangElement>();
            // Pooled list, returned to the pool in finally on every path, including the early
            // return after a signature-only result.
            var pending2ndPass = ListPool<RoutineAnalysis>.Allocate();

            // analyse the routine (including its signature or jump to the 2nd pass/last pass of a routine):
            try
            {
                // analyse treenode and process errors:
                var analysis = State.CreateAnalysis(routine, Tables, GetErrorAnalysisSettings(routine.SourceUnit), _handleLambdaExpr, context, WellKnownLibraryTables.Instance);

                // The first argument asks for lambda handling, and callState and the expected type
                // feed the analysis; a false result means only the signature could be analysed.
                if (analysis.AnalyseRoutine(RoutineHelpers.IsLambda(routine), out var need2ndPass, callState, expectedLambdaType))
                {

                    if (need2ndPass)
                        pending2ndPass.Add(analysis); // phase2
                }
                else
                {
                    // required, but signature only, we will try again
                    context.Requires2ndPass = true;
                    return false;
                }

                // When a method or property hook needs a second pass, the other methods of its
                // type that have bodies get a first pass. Any of them that need a second pass join
                // the same list. Their errors and suppressions are not collected here; the errors
                // stay on their elements for GetErrors to read later.
                if (need2ndPass)
                {
                    if (routine.IsMethod() || routine.IsPropertyHook())
                    {
                        // analyse sibling methods, they could be unresolved except this analysis was signature-analysis only:
                        ValueList<SuppressWarning> suppressed = default;

                        var members = routine.TypeCtx.Members;
                        for (int k = 0; k < members.Count; k++)
                        {
                            if (members[k] is MethodDecl methodDecl && methodDecl.Body != null && methodDecl != routine.Element)
                            {
                                FirstPassAnalysis(RoutineFactory.CreateRoutine(methodDecl), null, ref suppressed, pending2ndPass, context);
                            }
                        }
                    }
                }

                // phase 2
                for (int i = 0; i < pending2ndPass.Count; i++)
                {
                    // Second passes run only after every first pass above, including those added
                    // for sibling methods.
                    pending2ndPass[i].Analyse2ndPass();
                }
            }
            finally
            {
                ListPool<RoutineAnalysis>.Free(ref pending2ndPass);
            }

            // Returns true even when second passes were needed, since they all finished within
            // this call.
            return true;
        }

        /// <summary>
        /// Called during an analysis for a lambda expression: analyses the lambda as a nested
        /// routine of routine, using the caller's locals state and the expected type, and returns
        /// the lambda's return type mask in ctx.
        /// </summary>
        TypeRefMask AnalyseLambdaFunction(TypeRefContext ctx, TypeRefMask expectedTypeMask, AnalysisContext analysisContext, IRoutine routine, LocalsState state, LambdaFunctionExpr lambda)
        {
            // A declared return type wins; without one the mask starts as any type and may be
            // narrowed below.
            var functionReturnTypeMask = lambda.ReturnType != null
                ? ctx.GetTypeMask(lambda.ReturnType, routine, null)
                : TypeRefMask.AnyType;

            var lambdaRoutine = RoutineFactory.CreateRoutine(lambda, routine);
            if (analysisContext.PendingRoutines == null)
                analysisContext.PendingRoutines = new HashSet<LangElement>();

            // analyse lambda:
            if (AnalyseRoutine(lambdaRoutine, state, expectedTypeMask, ref analysisContext) && functionReturnTypeMask.IsAnyType)
            {
                // Narrowing happens only when the analysis finished and no return type was
                // declared; a @return phpdoc type is preferred over the type inferred from the
                // body.
                var phpdoc = lambdaRoutine.GetPHPDoc()?.GetReturn();
                if (phpdoc?.TypeName != null)
                {
                    // written in phpdoc if required:
                    functionReturnTypeMask = PHPDoc.GetTypeMask(ctx, phpdoc.TypeName, lambdaRoutine.NamingCtx, lambdaRoutine, null);
                }
                else
                {
                    // resolve from lambda locals' table:
                    var lambdatable = lambdaRoutine.GetLocalsTable();
                    // The inferred result type belongs to the lambda table's own type context, so
                    // AddToContext translates it into ctx.
                    functionReturnTypeMask = ctx.AddToContext(lambdatable.TypeRefContext, lambdatable.GetResolvedResultType(lambdaRoutine));
                }
            }

            // When AnalyseRoutine returned false, the caller gets the declared type or any type.
            return functionReturnTypeMask;
        }

        public void AnalyseNode(GlobalCodeNode node)
        {
            // Locking on the node keeps two threads from analysing the same file at once.
            lock (node)
            {
                AnalyseNodeNoLock(node);
            }
        }

        void FirstPassAnalysis(IRoutine routine, List<CommonError>? errors, ref ValueList<SuppressWarning> suppressed, List<RoutineAnalysis> secondPass, AnalysisContext context)
        {
            // A first pass starts only for routines that are neither analysed at the current
            // tables version nor pending. A routine that then needs a second pass goes into
            // secondPass, and SecondPassAnalysis collects its errors later. For every other
            // routine the stored errors are appended now, including those kept from an earlier
            // analysis.
            var analysed = RoutineAnalysis.IsAnalysed(routine, Tables.Version, out var table, out var pending);
            if (!analysed && !pending)
            {
                var analysis = State.CreateAnalysis(routine, Tables, GetErrorAnalysisSettings(routine.SourceUnit), _handleLambdaExpr, context, WellKnownLibraryTables.Instance);

                // False and a null call state give the plain analysis that does not depend on any
                // caller.
                if (analysis.AnalyseRoutine(false, out var need2ndPass, null, default) && need2ndPass)
                {
                    secondPass.Add(analysis);
                    return;
                }
            }

            // Errors are available
            if (errors != null)
                errors.AddRange(GetErrors(routine));
        }

        void SecondPassAnalysis(RoutineAnalysis analysis, List<CommonError>? errors)
        {
            // Completes a routine queued by FirstPassAnalysis, then appends the errors it now has
            // stored.
            analysis.Analyse2ndPass();

            // Errors are available
            if (errors != null)
                errors.AddRange(GetErrors(analysis.Routine));
        }

        private void AnalyseNodeNoLock(GlobalCodeNode node)
        {
            // Each file gets a fresh context, so pending routines are not carried over from
            // another file's run.
            var context = new AnalysisContext()
            {
                PendingRoutines = new HashSet<LangElement>(),
            };

            var ast = node.Ast;

            var functions = ast.GetDeclaredFunctions();
            var types = ast.GetDeclaredTypes();

            // Pooled list of every error in the file, handed to the driver as an array by
            // GetArrayAndFree at the end.
            var errors = ListPool<CommonError>.Allocate();

            // Filled by AddSuppressedWarnings from the file's comments and applied by
            // RemoveSuppressed after every error source has added its errors.
            ValueList<SuppressWarning> suppressed = default;

            // 1. run the first pass
            var seconds = ListPool<RoutineAnalysis>.Allocate();

            // functions
            for (int i = 0; i < functions.Length; i++)
            {
                FirstPassAnalysis(RoutineFactory.CreateRoutine(functions[i]), errors, ref suppressed, seconds, context);
            }

            // types
            for (int i = 0; i < types.Length; i++)
            {
                var type = types[i];
                var members = type.Members;

                // __construct() and PHP4 constructor has special signature
                if ((type.MemberAttributes & (PhpMemberAttributes.Trait | PhpMemberAttributes.Ambiguous)) == 0)
                {
                    // For types that are neither traits nor ambiguous, the first PHP5 constructor
                    // gets its first pass ahead of the other methods, whether or not it has a
                    // body. The next loop skips constructors, so each one is started only once.
                    for (int j = 0; j < members.Count; j++)
                    {
                        if (members[j] is MethodDecl m && m.IsPhp5Constructor())
                        {
                            // signature only
                            FirstPassAnalysis(RoutineFactory.CreateRoutine(m), errors, ref suppressed, seconds, context);
                            break;
                        }
                    }
                }

                // Methods with no body are skipped; each property hook with a body is analysed as
                // a routine of its own.
                for (int j = 0; j < members.Count; j++)
                {
                    var m = members[j];
                    if (m is MethodDecl method)
                    {
                        if (method.Body != null && !method.IsPhp5Constructor())
                        {
                            FirstPassAnalysis(RoutineFactory.CreateRoutine(method), errors, ref suppressed, seconds, context);
                        }
                    }
                    else if (m is PropertyDecl property)
                    {
                        for (int k = 0; k < property.PropertyHooks.Count; k++)
                        {
                            var hook = property.PropertyHooks[k];
                            if (hook.Body != null)
                            {
                                FirstPassAnalysis(RoutineFactory.CreateRoutine(hook), errors, ref suppressed, seconds, context);
                            }
                        }
                    }
                }
            }

            // __main__
            FirstPassAnalysis(RoutineFactory.CreateRoutine(ast), errors, ref suppressed, seconds, context);

            // 2nd pass
            for (int i = 0; i < seconds.Count; i++) SecondPassAnalysis(seconds[i], errors);
            // By now every queued routine has finished its second pass and its errors are in the
            // list.
            ListPool<RoutineAnalysis>.Free(ref seconds);

            // lambdas
            foreach (var lambda in ast.GetLambdaExpressions())
            {
                // Lambdas get no pass of their own here; their stored errors, if any, are read
                // from each lambda expression.
                errors.AddRange(GetErrors(lambda));
            }

            // report @(phpcs:)disable suppressions by file and line comments:
            AddSuppressedWarnings(ref suppressed, ast.GetCodeComments(), ast.ContainingSourceUnit.LineBreaks);

            foreach (var type in node.Types)
            {
                // Type-level checks add their errors to the same list.
                new TypeAnalysis(Project, ReportUnknown(ast.ContainingSourceUnit), errors).Analyse(type);
            }

            // AST analysis:
            AnalyseAst(ast, errors);

            // *** errors are done, report:
            RemoveSuppressed(errors, ref suppressed);

            // Errors matched by suppressions are still in the array handed to the driver.
            Driver.UpdateAnalysisErrors(node, errors.GetArrayAndFree());
        }

        void AnalyseAst(GlobalCode ast, List<CommonError> errors)
        {
            // Walks the whole global code with the project's visitor, which writes its errors
            // straight into the shared list.
            var visitor = AnalysisDriverFactory.CreateAnalysisVisitor(Project, ReportUnknown(ast.ContainingSourceUnit));
            visitor.ErrorSink = errors;
            visitor.VisitGlobalCode(ast);
        }

        /// <summary>
        /// Suppressed warning information.
        /// </summary>
        struct SuppressWarning
        {
            /// <summary>
            /// Error code. Negative value applies to any code.
            /// </summary>
            public int Code;

            /// <summary>
            /// Text span to which following supression applies to.
            /// </summary>
            public Span Span;
        }

        /// <summary>
        /// Marks all errors that are suppressed via phpdoc and comment directives as suppressed.
        /// </summary>
        /// <param name="errors">Collection of errors to be filtered.</param>
        /// <param name="suppressed">Collection of suppressed codes and their span constraints.</param>
        /// <returns>Number of suppressed errors.</returns>
        static int RemoveSuppressed(List<CommonError> errors, ref ValueList<SuppressWarning> suppressed)
        {
            // Compares every error with every entry, and the first matching entry wins. An entry
            // matches when its code equals the error id or is negative, and its span is invalid
            // (meaning the whole file) or intersects the error's span. For example, {Code 413,
            // invalid span} matches every error with id 413, and {Code -1, one line's span}
            // matches any error on that line.
            int removed = 0;

            if (suppressed.Count != 0)
            {
                for (int e = 0; e < errors.Count; e++)
                {
                    var errid = errors[e].ErrorInfo.Id;

                    for (int i = 0; i < suppressed.Count; i++)
                    {
                        var s = suppressed[i];
                        if (s.Code == errid || s.Code < 0)
                        {
                            if (!s.Span.IsValid || s.Span.IntersectsWith(errors[e].Span))
                            {
                                // The error stays in the list; WithSeverity is called with
                                // Suppressed and the match is counted.
                                errors[e].WithSeverity(ErrorSeverity.Suppressed);
                                removed++;
                                break;
                            }
                        }
                    }
                }
            }

            return removed;
        }

        /// <summary>
        /// Enumerates suppressed errors and updates internal collection in a <see cref="ValueList{SuppressWarning}"/>.
        /// </summary>
        /// <param name="suppressed">Collection of suppressed warning to be next enqueued.</param>
        /// <param name="comments">Comments attached to parsed source unit.</param>
        static void AddSuppressedWarnings(ref ValueList<SuppressWarning> suppressed, ICodeComments? comments, ILineBreaks linebreaks)
        {
            // Turns comment directives and doc blocks into suppression entries. Directive entries
            // always use code -1, so each covers every error in its span; doc block entries use
            // specific codes unless all is given.
            if (comments == null)
            {
                return;
            }

            // @phpcs:ignore and @phpcs:enable directives
            var directives = comments.Directives;
            // Start of the open phpcs:disable region, or invalid when none is open. Only one
            // region is tracked, so a second disable before an enable replaces the first.
            var disableSpan = Span.Invalid;

            for (int i = 0; i < directives.Count; i++)
            {
                var directive = directives[i];

                if ((directive.Type & CodeCommentDirective.Flags.phpcs) != 0)
                {
                    var sd = directive.Text.AsSpan();

                    // ignoreFile is matched ignoring case, while the other phpcs keywords are
                    // matched case-sensitively; it suppresses everything from offset 0 to the end
                    // of the text.
                    if (sd.StartsWithWord("ignorefile".AsSpan(), StringComparison.OrdinalIgnoreCase)) // @phpcs:ignoreFile
                    {
                        suppressed.Add(new SuppressWarning()
                        {
                            Code = -1,
                            Span = new Span(0, linebreaks.TextLength),
                        });
                    }
                    else if (sd.StartsWithWord("ignore".AsSpan(), StringComparison.Ordinal)) // @phpcs:ignore
                    {
                        // ignore
                        var linerange = linebreaks.GetLineFromPosition(directive.Span.Start);
                        // The directive's offset within its line picks the target: past 8
                        // characters its own line is suppressed, and under 64 the next line is, so
                        // offsets 9 to 63 get both. For example, an offset of 4 suppresses only
                        // the next line, 20 both lines, and 70 only the directive's own line.
                        var linespan = linebreaks.GetLineSpan(linerange);

                        // the preceding text on the line is non-whitespace - ignore the same line
                        if (directive.Span.Start - linespan.Start > 8)
                        {
                            suppressed.Add(new SuppressWarning()
                            {
                                Code = -1,
                                Span = linespan,
                            });
                        }

                        // the preceding text on the line is whitespace - ignore the following line
                        if (linerange < linebreaks.Count && directive.Span.Start - linespan.Start < 64)
                        {
                            suppressed.Add(new SuppressWarning()
                            {
                                Code = -1,
                                Span = linebreaks.GetLineSpan(linerange + 1),
                            });
                        }
                    }
                    else if (sd.StartsWithWord("disable".AsSpan(), StringComparison.Ordinal)) // @phpcs:disable
                    {
                        // remember the span
                        disableSpan = directive.Span;
                    }
                    else if (sd.StartsWithWord("enable".AsSpan(), StringComparison.Ordinal)) // @phpcs:enable
                    {
                        // An enable closes the open region, from the start of the disable comment
                        // to the start of the enable comment; an enable with no earlier disable
                        // adds nothing.
                        if (disableSpan.IsValid && disableSpan.Start < directive.Span.Start)
                        {
                            suppressed.Add(new SuppressWarning()
                            {
                                Code = -1,
                                Span = Span.FromBounds(disableSpan.Start, directive.Span.Start),
                            });
                            disableSpan = Span.Invalid;
                        }
                    }
                }
                else if ((directive.Type & CodeCommentDirective.Flags.phpstan_ignore) != 0)
                {
                    var sd = directive.Text.AsSpan();
                    // The text after the phpstan ignore marker picks the line: -line suppresses
                    // the directive's own line and -next-line the line after it.
                    if (sd.StartsWithWord("-line".AsSpan(), StringComparison.Ordinal))
                    {
                        var linerange = linebreaks.GetLineFromPosition(directive.Span.Start);
                        var linespan = linebreaks.GetLineSpan(linerange);

                        suppressed.Add(new SuppressWarning()
                        {
                            Code = -1,
                            Span = linespan,
                        });
                    }
                    else if (sd.StartsWithWord("-next-line".AsSpan(), StringComparison.Ordinal))
                    {
                        var linerange = linebreaks.GetLineFromPosition(directive.Span.Start) + 1;

                        if (linerange <= linebreaks.Count) // if next-line was on last the last line, we just ignore the directive
                        {
                            var linespan = linebreaks.GetLineSpan(linerange);

                            suppressed.Add(new SuppressWarning()
                            {
                                Code = -1,
                                Span = linespan,
                            });
                        }
                    }
                }
            }

            // unclosed disable:
            if (disableSpan.IsValid && disableSpan.Start < linebreaks.TextLength)
            {
                // A disable never closed by an enable runs to the end of the text.
                suppressed.Add(new SuppressWarning()
                {
                    Code = -1,
                    Span = Span.FromBounds(disableSpan.Start, linebreaks.TextLength),
                });
            }

            var blocks = comments.PhpDocBlocks;
            for (int i = 0; i < blocks.Count; i++)
            {
                var doc = blocks[i];
                // A doc block placed before its element scopes its suppressions from the block's
                // start to the element's end. Any other doc block gets an invalid span, which
                // RemoveSuppressed applies to the whole file.
                var scope = (doc.ContainingElement != null && doc.ContainingElement.Span.Start > doc.Span.Start)
                    ? Span.FromBounds(doc.Span.Start, doc.ContainingElement.Span.End)
                    : Span.Invalid;

                // @suppressWarning
                AddSuppressedWarnings(ref suppressed, doc, scope);
            }
        }

        static void AddSuppressedWarnings(ref ValueList<SuppressWarning> suppressed, IDocBlock? phpdoc, Span span)
        {
            // Scans every entry of the block and adds the codes of each suppress tag with the
            // given scope; a null block adds nothing.
            if (phpdoc != null)
            {
                // @suppressWarning
                var entries = phpdoc.GetEnumerator();
                while (entries.MoveNext())
                {
                    var element = entries.Current;

                    if (IsSuppressWarningsElement(element, out var codes))
                    {
                        AddSuppressedWarnings(ref suppressed, span, codes.AsSpan());
                    }
                }
            }
        }

        static void AddSuppressedWarnings(ref ValueList<SuppressWarning> suppressed, Span span, ReadOnlySpan<char> codes)
        {
            // Accepted forms include PHP0413, 413, (PHP0413, PHP0416), all and PHPMD rule names,
            // separated by commas and optionally quoted.
            codes = codes.Trim(); if (codes.IsEmpty) return;

            // strip surrounding opening and closing parenthesis (e.g "(PHP0413)")
            if (codes[0] == '(')
            {
                var closing = codes.IndexOf(')');
                // Without a closing parenthesis, only the opening one is dropped.
                codes = (closing > 0 ? codes.Slice(1, closing - 1) : codes.Slice(1)).Trim();
            }

            // all yields a code -1 entry with an invalid span, so it covers the whole file even
            // when span was narrower.
            if (codes.EqualsOrdinalIgnoreCase("all"))
            {
                suppressed.Add(new SuppressWarning()
                {
                    Code = -1,
                    Span = Span.Invalid,
                });
                return;
            }

            // Each part has spaces and quotes trimmed, and parts that do not parse are skipped
            // silently.
            foreach (var str in codes.Split(","))
            {
                if (TryParseErrorCode(str.Trim(" \"'".AsSpan()), out var errid))
                {
                    suppressed.Add(new SuppressWarning()
                    {
                        Code = errid,
                        Span = span,
                    });
                }
            }
        }

        static bool TryParseErrorCode(ReadOnlySpan<char> value, out int errid)
        {
            // value0 keeps the full text for the named lookup. PHP0413 loses its prefix and parses
            // as 413, and 0413 parses directly. PHPMD.UnusedLocalVariable leaves
            // MD.UnusedLocalVariable after the prefix, which does not start with a digit, so it is
            // found by its full name in s_knownErrorCodes.
            var value0 = value;

            // PHP####
            if (value.StartsWith("PHP".AsSpan(), StringComparison.OrdinalIgnoreCase)) value = value.Slice(3);

            // ####
            if (!value.IsEmpty && char.IsNumber(value[0]) && int.TryParse(value.ToString(), out errid))
            {
                return true; // error id
            }

            if (s_knownErrorCodes.TryGetValue(value0.ToString(), out errid))
            {
                return true; // known error ids
            }

            errid = 0;
            return false;
        }

        static bool IsSuppressWarningsElement(IDocEntry element, out string codes)
        {
            // An unknown tag counts when its name is in s_suppressTagNames, ignoring case,
            // whatever its text; a SuppressWarningTag needs non-empty text.
            if (element is UnknownTag name)
            {
                if (s_suppressTagNames.Contains(name.Name))
                {
                    codes = name.Text;
                    return true;
                }
            }
            else if (element is SuppressWarningTag sw && !string.IsNullOrEmpty(sw.Text))
            {
                codes = sw.Text;
                return true;
            }

            // null! fills the out parameter; callers read codes only after a true result.
            codes = null!;
            return false;
        }

        /// <summary>
        /// For given routine ensure the routine's body is analysed.
        /// </summary>
        /// <remarks>
        /// Routine analysis cannot be done recursively (because of recursive calls), instead the analysis can be referecned.
        /// </remarks>
        public LocalsTable? EnsureRoutineAnalysed(IRoutine routine, ref AnalysisContext context)
        {
            // The result of AnalyseRoutine is ignored. When analysis was cut short, the returned
            // table may be incomplete or null, and IsPendingAnalysis lets callers check for that.
            AnalyseRoutine(routine, null, default, ref context);

            return routine.GetLocalsTable();
        }

        /// <summary>
        /// Check whether given routine is not completely analysed and should be analysed in
        /// another pass, after all other routines.
        /// </summary>
        public bool IsPendingAnalysis(IRoutine routine)
        {
            return RoutineAnalysis.IsAnalysisPending(routine);
        }

        /// <summary>
        /// The reference-tracking tables, exposed through the general collection interface.
        /// </summary>
        public INodesCollection Tables => _tables;

        #region IErrorsHandler

        void IErrorsHandler.HandleErrors(IRoutine routine, IList<CommonError> errors)
        {
            // A non-empty list is attached to the routine's AST element; a null or empty list
            // removes the property, so GetErrors then returns an empty array.
            if (errors != null && errors.Count != 0)
            {
                routine.Element.SetProperty(errors);
            }
            else
            {
                routine.Element.Properties.RemoveProperty<IList<CommonError>>();
            }
        }

        #endregion

        #region Errors

        private static IList<CommonError> GetErrors(IRoutine routine) => GetErrors(routine.Element);
        /// <summary>
        /// Reads back what HandleErrors attached and returns an empty array, not null, when there
        /// is none.
        /// </summary>
        private static IList<CommonError> GetErrors(AstNode element) => element.GetProperty<IList<CommonError>>() ?? EmptyArray<CommonError>.Instance;

        #endregion

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            // The exchange keeps Dispose and a timer callback from both disposing the same timer.
            var timer = Interlocked.Exchange(ref _lazyReanalysisTimer, null);
            timer?.Dispose();
            _tables?.Dispose();
        }

        /// <summary>
        /// Base implementation representing that no <see cref="IProjectAnalysisDriver"/> has been provided.
        /// </summary>
        private sealed class EmptyProjectAnalysisDriver : IProjectAnalysisDriver
        {
            /// <summary>
            /// No warning flags and a user who is never idle: the timer never enqueues, and queue
            /// requests and error updates are dropped.
            /// </summary>
            public ErrorAnalysisSettings.Flags WarningFlags(SourceUnit unit) => default;
            public bool IsUserIdle => false;
            public void EnqueueNode(IFileInfo file) { }
            public void EnqueueNodes(IEnumerable<IFileInfo> files, bool isreanalysis) { }
            public void UpdateAnalysisErrors(IFileInfo node, CommonError[] erritems) { }
        }

        /// <summary>
        /// Holds basic information about declarations in a file for detecting changes in source file.
        /// </summary>
        private struct NodeFootPrint : IEquatable<NodeFootPrint>
        {
            /// <summary>
            /// A single integer summarising the declarations; equality compares only this value.
            /// </summary>
            private int HashCode;

            /// <summary>
            /// XORs the name hashes of declared functions, of types and of their methods, and adds
            /// each base class hash and interface count. Parameters, properties and constants are
            /// not part of it, and because XOR ignores order, reordering declarations leaves it
            /// unchanged too. A file with no functions or types yields 0.
            /// </summary>
            public static NodeFootPrint GetFootPrint(IFileInfo node)
            {
                var hash = 0;
                var decls = node.Ast.GetDeclaredFunctions();

                // functions
                foreach (var f in decls)
                {
                    hash ^= f.Name.Name.GetHashCode();
                }

                foreach (var t in node.Ast.GetDeclaredTypes())
                {
                    hash ^= t.QualifiedName.GetHashCode();
                    if (t.BaseClass != null)
                    {
                        hash += t.BaseClass.ClassName.GetHashCode();
                    }

                    // Only the number of interfaces is added, so swapping one interface for
                    // another leaves the footprint unchanged.
                    hash += t.ImplementsList.Length;

                    // methods
                    var members = t.Members;
                    for (int i = 0; i < members.Count; i++)
                    {
                        if (members[i] is MethodDecl m)
                        {
                            hash ^= m.Name.Name.GetHashCode();
                        }
                    }
                }

                return new NodeFootPrint()
                {
                    HashCode = hash
                };
            }

            public override int GetHashCode() => this.HashCode;

            public bool Equals(NodeFootPrint other) => this.HashCode == other.HashCode;
        }
    }
}

/*
 * Counts how often each member of a PHP type is used across a project, using background workers.
 * The per-file cache class hands out one worker per type and member kind, starts it on a worker
 * factory the first time it is requested, and cancels all started workers when disposed. Each
 * generic worker walks the project files in time-limited slices, and a visitor reports matches
 * through IReferenceCollection.Add. A task completion signals the end of the walk, so
 * GetReferencesCountAsync can wait up to five seconds for the final counts.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.Visitors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using ProjectTypesHelper = PHP.VisualStudio.Language.Refactoring.RefactoringTypeProvider;

namespace Renvilia.PHP.LanguageServer.Workers;

internal class TypeMembersReferences(IProject project, IFileInfo fileInfo) : IDisposable
{
    private readonly IProject _project = project;
    private readonly IFileInfo _file = fileInfo;

    /// <summary>
    /// Keyed by type name and normalized member kind, with concurrency level 1 and an initial
    /// capacity of 3, the number of kinds.
    /// </summary>
    private ConcurrentDictionary<PendingReferencesKey, ITypeMembersReferences> _workers = new(1, 3);
    /// <summary>
    /// All started workers share this token, so Dispose stops them together.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Flags are tested in the order Method, FieldDecl, ClassConstDecl, so a kind carrying several
    /// of them maps to the first match; for example, Method combined with FieldDecl yields Method.
    /// Any other kind returns false with nodeKind left as default.
    /// </summary>
    public static bool IsValidNodeKind(NodeKind kind, out NodeKind nodeKind)
    {
        if ((kind & NodeKind.Method) == NodeKind.Method)
        {
            nodeKind = NodeKind.Method;
            return true;
        }

        if ((kind & NodeKind.FieldDecl) == NodeKind.FieldDecl)
        {
            nodeKind = NodeKind.FieldDecl;
            return true;
        }

        if ((kind & NodeKind.ClassConstDecl) == NodeKind.ClassConstDecl)
        {
            nodeKind = NodeKind.ClassConstDecl;
            return true;
        }

        nodeKind = default;
        return false;
    }

    /// <summary>
    /// Only looks up an existing worker and never creates or starts one. After Dispose, reading the
    /// token of the disposed source throws ObjectDisposedException.
    /// </summary>
    public bool TryGetTypeMembers(QualifiedName memberOf, NodeKind kind, [NotNullWhen(true)] out ITypeMembersReferences? references)
    {
        _cancellation.Token.ThrowIfCancellationRequested();

        if (IsValidNodeKind(kind, out var nodeKind))
        {
            var key = new PendingReferencesKey { MemberOf = memberOf, Kind = nodeKind, };
            return _workers.TryGetValue(key, out references);
        }

        references = null;
        return false;
    }

    public ITypeMembersReferences GetTypeMembers(TypeDecl typeDecl, NodeKind nodeKind, IWorkerFactory workerFactory)
    {
        var cancellation = _cancellation.Token;
        cancellation.ThrowIfCancellationRequested();

        if (!IsValidNodeKind(nodeKind, out var kind))
        {
            throw new ArgumentException();
        }

        var key = new PendingReferencesKey { MemberOf = typeDecl.QualifiedName, Kind = kind, };

        if (!_workers.TryGetValue(key, out var value))
        {
            ITypeMembersReferences references = kind switch
            {
                NodeKind.Method => new TypeMethodsReferences(_project, _file, typeDecl),
                NodeKind.FieldDecl => new TypeFieldsReferences(_project, _file, typeDecl),
                NodeKind.ClassConstDecl => new TypeConstsReferences(_project, _file, typeDecl),
                _ => throw new InvalidOperationException($"Invalid argument {kind}."),
            };

            // If another thread added the same key first, the instance built here is dropped
            // without being started, and the stored one is returned.
            if (_workers.TryAdd(key, references))
            {
                value = references;

                // invoke the worker
                workerFactory.StartBackgroundWorker(references, _cancellation.Token);
            }
            else
            {
                value = _workers[key];
            }
        }

        return value;
    }

    /// <summary>
    /// Cancels the shared token and disposes its source; the two exceptions are swallowed so that a
    /// repeated Dispose does not throw. The cached workers are not disposed here.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _cancellation.Cancel();
            _cancellation.Dispose();
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    struct PendingReferencesKey : IEquatable<PendingReferencesKey>
    {
        public QualifiedName MemberOf;

        public NodeKind Kind;

        public bool Equals(PendingReferencesKey other)
        {
            return other.MemberOf.Equals(this.MemberOf);
        }

        public override int GetHashCode()
        {
            return MemberOf.Name.GetHashCode() ^ (int)Kind;
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            if (obj is PendingReferencesKey tmp)
            {
                return Equals(tmp);
            }

            return false;
        }
    }
}

/// <summary>
/// Base worker that counts references to all members of one type; subclasses choose the key type,
/// the search context and the visitor.
/// </summary>
internal abstract class TypeMembersReferences<TMember>
    : ITypeMembersReferences, IWorker, Renvilia.PHP.Refactoring.Visitors.IReferenceCollection, IDisposable
    where TMember : IEquatable<TMember>
{
    private readonly TaskCompletionSource<int> _taskCompletion = new();
    private readonly IEnumerator<IFileInfo> _files;
    private readonly IFileInfo? _file;
    private readonly FindMemberSearchContext<TMember> _searchCtx;
    private IFindVisitor? _visitor;
    private int _count;
    private readonly ConcurrentDictionary<TMember, int> _counter;
    private readonly QualifiedName _typeDeclQName;

    /// <summary>
    /// CreateSearchContext and CreateVisitor are virtual calls made during base construction, so
    /// overrides must not depend on fields set by a subclass constructor.
    /// </summary>
    public TypeMembersReferences(IProject project, IFileInfo file, TypeDecl typeDecl)
    {
        var typeHelper = new ProjectTypesHelper(project.Tables, new Renvilia.PHP.ControlFlow.TypeRef.Helpers.ClassRefGraph(project.Tables));

        _typeDeclQName = typeDecl.QualifiedName;
        _file = file;
        _files = NodeHelpers.EnumerateFiles(project).GetEnumerator();
        _searchCtx = CreateSearchContext(typeDecl, typeHelper);
        _visitor = CreateVisitor(_searchCtx, typeHelper);
        _counter = new ConcurrentDictionary<TMember, int>(1, _searchCtx.MembersCount);

        // A type with no members to search completes at once with 0, and NextAsync stops on its
        // first call.
        if (_searchCtx.MembersCount == 0)
        {
            _taskCompletion.TrySetResult(0);
        }
    }

    private static TimeSpan MaxTimeSlice => TimeSpan.FromMilliseconds(100);

    int IReferenceCollection.Count => _count;

    void IReferenceCollection.Add(NodeReference node, string memberName)
    {
        // Only safe, non-declaration references count: a method declared once and called safely
        // twice ends with a count of 2 for its name.
        if (node.IsSafe && !node.IsDeclaration)
        {
            Interlocked.Increment(ref _count);
            _counter.AddOrUpdate(CreateKey(memberName), 1, (_, count) => count + 1);
        }
    }

    void IReferenceCollection.AddRange(IReferenceCollection collection)
    {
        // The total grows by the other collection's Count, but per-member counts merge only from
        // another TypeMembersReferences with the same member type. For example, foo=2 here plus
        // foo=3 and bar=1 there gives foo=5 and bar=1.
        Interlocked.Add(ref _count, collection.Count);
        if (collection is TypeMembersReferences<TMember> tmp)
        {
            foreach (var item in tmp._counter)
            {
                _counter.AddOrUpdate(item.Key, (_, value) => value, (_, count, k) => count + k, item.Value);
            }
        }
    }

    public async ValueTask<int> GetReferencesCountAsync(string memberName, CancellationToken cancellation)
    {
        var searchMember = CreateKey(memberName);

        // wait until we collect references for this type, this could take a while

        var timeout = TimeSpan.FromSeconds(5);

        var comp = _taskCompletion.Task.WaitAsync(cancellation);

        // WhenAny does not rethrow its tasks' failures, so a timeout, caller cancellation or a
        // cancelled completion all end the wait quietly. The counts collected so far, possibly
        // partial, are then read.
        var competition = Task.WhenAny(comp, Task.Delay((int)timeout.TotalMilliseconds, cancellation));

        await competition;

        return _counter.TryGetValue(searchMember, out var count) ? count : 0;
    }

    protected abstract TMember CreateKey(string value);

    protected abstract FindMemberSearchContext<TMember> CreateSearchContext(TypeDecl typeDecl, ProjectTypesHelper typeHelper);

    protected abstract IFindVisitor CreateVisitor(FindMemberSearchContext<TMember> context, ProjectTypesHelper typeHelper);

    ValueTask<bool> IWorker.NextAsync(CancellationToken cancellation)
    {
        var ctx = _searchCtx;
        if (ctx.MembersCount == 0)
        {
            return ValueTask.FromResult(false);
        }

        var timestamp = DateTime.UtcNow;
        // One call processes at most 99,999 files, and returning true afterwards means the walk is
        // not finished.
        for (var loopCounter = 1; loopCounter < 100000; loopCounter++)
        {
            if (cancellation.IsCancellationRequested)
            {
                _taskCompletion.TrySetCanceled();
                return ValueTask.FromResult(false);
            }

            // check time slice every n-th iteration
            if ((loopCounter & 0x3f) == 0 && DateTime.UtcNow - timestamp > MaxTimeSlice)
            {
                // The clock is read only when loopCounter is a multiple of 64, so a slice ends
                // after about 100 ms plus up to 63 more files.
                break;
            }

            // Finishing the enumeration publishes the total and releases anyone waiting in
            // GetReferencesCountAsync.
            if (_files.MoveNext() == false)
            {
                _taskCompletion.TrySetResult(_count);
                return ValueTask.FromResult(false);
            }

            // always use the given file instance, we do not want to compare different instances of the same file
            var file = _files.Current;
            if (file.FileName == _file?.FileName)
            {
                file = _file;
            }

            _visitor!.VisitFileInfo(file);
        }

        return ValueTask.FromResult(true);
    }

    /// <summary>
    /// Never pauses between slices; each slice is bounded only by the limits inside NextAsync.
    /// </summary>
    ValueTask<bool> IWorker.WaitForWorkAsync() => ValueTask.FromResult(true);

    /// <summary>
    /// Cancelling the completion releases any waiting count request, which then returns the current
    /// counts; the file enumerator is released too.
    /// </summary>
    public void Dispose()
    {
        _taskCompletion.TrySetCanceled();
        _files.Dispose();
    }
}

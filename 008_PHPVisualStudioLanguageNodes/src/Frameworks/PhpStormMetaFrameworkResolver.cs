/*
 * Applies return-type and expected-argument overrides from PhpStorm meta files to PHP type
 * inference and argument completion, along with a fixed set of overrides for common array
 * functions. Each project gets one framework object, which owns a cache. The cache turns each meta
 * file's override(), expectedArguments() and registerArgumentsSet() calls into resolver objects,
 * keyed by function, method or type. Control-flow analysis queries the framework through
 * TryAnalyseFunction and TryGetArrayItemType, and argument completion queries it through
 * GetExpectedArguments. Each of these builds a key, asks the resolver it finds using the
 * receiver's type name, and merges any answer into the current type mask or suggestion list. The
 * cache exists only for projects that are IProjectContainer, and every entry point returns nothing
 * without it.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// Has no state of its own. Each ResolveFrameworks call builds a new framework object with its
    /// own overrides cache.
    /// </summary>
    internal sealed class PhpStormMetaFrameworkResolver : IPhpFrameworkResolver
    {
        /// <summary>
        /// The returned object also implements IDisposable, because it holds the overrides cache.
        /// </summary>
        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            return new PhpStormMetaFramework(project);
        }

        /// <summary>
        /// Implements several provider interfaces over the single _overrides cache. When the
        /// project is not an IProjectContainer, the cache stays null, Frameworks is empty, and
        /// every lookup returns false or no suggestions.
        /// </summary>
        sealed class PhpStormMetaFramework : BasePhpFramework,
            IProjectFrameworks,
            ICfgAnalysisExtension, // function, type, array item
            IPhpStormMetaProvider, // overrides
            IExpectedArgumentsProvider, // argumentsSet
            IDisposable
        {
            readonly IProject _project;

            /// <summary>
            /// Maps a FunctionKey to one resolver, which is a MergedReturnTypeResolver when several
            /// share a key. It stays null for non-container projects, so every use is null-checked.
            /// </summary>
            readonly ProjectOverridesCache _overrides;

            /// <summary>
            /// Compared as a case-insensitive substring of a file name rather than as an exact
            /// name, so any file name containing it counts.
            /// </summary>
            static string PhpStormMetaPhp => ".phpstorm.meta.php";

            public PhpStormMetaFramework(IProject project)
            {
                // A null project is rejected at once, because FireFrameworksChanged and
                // GetExpectedArguments both use it later.
                _project = project ?? throw new ArgumentNullException(nameof(project));

                if (project is IProjectContainer container)
                {
                    _overrides = new ProjectOverridesCache(container);
                    // Built-in entries. ElementReturnType entries answer with the element type of
                    // argument 0, so array_pop on an int array gives int. TypeReturnType entries
                    // answer with argument 0's own type, so array_filter on Foo[] gives Foo[].
                    // They are stored under the same key space as resolvers read from meta files.
                    _overrides.Add(
                        new ElementReturnType(FunctionKey.Function("array_shift")),
                        new TypeReturnType(FunctionKey.Function("array_filter")),
                        new TypeReturnType(FunctionKey.Function("array_reverse")),
                        new ElementReturnType(FunctionKey.Function("array_pop")),
                        new ElementReturnType(FunctionKey.Function("array_find")),
                        new TypeReturnType(FunctionKey.Function("array_slice")),
                        new TypeReturnType(FunctionKey.Function("array_diff")),
                        new TypeReturnType(FunctionKey.Function("array_diff_assoc")),
                        new TypeReturnType(FunctionKey.Function("array_diff_uassoc")),
                        new TypeReturnType(FunctionKey.Function("array_diff_key")),
                        new TypeReturnType(FunctionKey.Function("array_diff_ukey")),
                        new TypeReturnType(FunctionKey.Function("array_udiff")),
                        new TypeReturnType(FunctionKey.Function("array_udiff_assoc")),
                        new TypeReturnType(FunctionKey.Function("array_udiff_uassoc")),
                        new TypeReturnType(FunctionKey.Function("array_merge")),
                        new ElementReturnType(FunctionKey.Function("current")),
                        new ElementReturnType(FunctionKey.Function("reset")),
                        new ElementReturnType(FunctionKey.Function("end")),
                        new ElementReturnType(FunctionKey.Function("prev")),
                        new ElementReturnType(FunctionKey.Function("next")));
                }
            }

            public void Dispose()
            {
                // Null-conditional because the cache is never created for non-container projects.
                _overrides?.Dispose();
            }

            #region IPhpFramework

            public IEnumerable<IPhpFramework> Frameworks
            {
                get
                {
                    // Reports itself as an active framework only when the cache exists, that is,
                    // only for container projects.
                    if (_overrides != null)
                    {
                        return new IPhpFramework[] { this };
                    }

                    return EmptyArray<IPhpFramework>.Instance;
                }
            }

            void FireFrameworksChanged()
            {
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
            }

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            #endregion

            #region Get Return Types

            /// <summary>
            /// Identifies what an override targets: a global function (its TypeName is the empty
            /// base name), a method of a class, or a type whose instantiation and array access are
            /// overridden. Equality and hashing use only Kind and FunctionName, not TypeName. As a
            /// result, Method keys of different classes that share a method name land on one cache
            /// entry, and each resolver rechecks TypeName itself.
            /// </summary>
            [DebuggerDisplay("{FunctionName,nq}")]
            struct FunctionKey : IEquatable<FunctionKey>
            {
                enum KeyKind
                {
                    Function,
                    Method,

                    /// <summary>
                    /// Override instantiation
                    /// </summary>
                    Type
                }

                KeyKind Kind { get; set; }

                public QualifiedName TypeName { get; private set; }

                public QualifiedName FunctionName { get; private set; }

                public static FunctionKey Method(QualifiedName tname, Name method) => new FunctionKey()
                {
                    Kind = KeyKind.Method,
                    TypeName = tname,
                    FunctionName = new QualifiedName(method)
                };

                /// <summary>
                /// Global functions carry the empty base name as TypeName. Callers pass the same
                /// name when asking, so the resolvers' TypeName comparison succeeds for functions.
                /// </summary>
                public static FunctionKey Function(QualifiedName fname) => new FunctionKey()
                {
                    Kind = KeyKind.Function,
                    TypeName = new QualifiedName(Name.EmptyBaseName),
                    FunctionName = fname
                };

                public static FunctionKey Function(string fname) => Function(new QualifiedName(new Name(fname)));

                /// <summary>
                /// Both names hold the type name. Unlike Method keys, Type keys therefore stay
                /// distinct per type even though equality ignores TypeName.
                /// </summary>
                public static FunctionKey Type(QualifiedName tname) => new FunctionKey()
                {
                    Kind = KeyKind.Type,
                    TypeName = tname,
                    FunctionName = tname,
                };

                /// <summary>
                /// Leaves TypeName out of the hash, matching Equals, so keys that compare equal
                /// also hash equally.
                /// </summary>
                public override int GetHashCode() => (int)Kind ^ FunctionName.GetHashCode();

                public override bool Equals(object obj)
                {
                    if (obj is FunctionKey key) return Equals(key);
                    return false;
                }

                public bool Equals(FunctionKey other)
                {
                    // Two Method keys for Foo::find and Bar::find compare equal here; the
                    // differing TypeName is resolved later by the resolvers.
                    return FunctionName == other.FunctionName && Kind == other.Kind;
                }
            }

            /// <summary>
            /// One override entry. GetReturnType returns null when it has no answer for the given
            /// receiver type name and call, which lets the caller keep its own inference or try the
            /// next resolver. GetExpectedArguments appends suggestions to result and adds nothing
            /// when it does not apply.
            /// </summary>
            interface IReturnTypeResolver
            {
                FunctionKey Key { get; }

                TypeRefMask? GetReturnType(QualifiedName typeName, TypeRefContext ctx, ITypeContext types, CallSignature call);

                /// <summary>
                /// p carries both the parameter index and the kind of place being completed.
                /// Implementations check both before adding anything.
                /// </summary>
                void GetExpectedArguments(IList<IExpression> result, QualifiedName typeName, ExpectedArgumentPlace p);
            }

            /// <summary>
            /// Multiple resolvers, to be resolved consecutively.
            /// </summary>
            sealed class MergedReturnTypeResolver : IReturnTypeResolver
            {
                readonly IReadOnlyList<IReturnTypeResolver> _nodes;

                public MergedReturnTypeResolver(IReadOnlyList<IReturnTypeResolver> nodes)
                {
                    // A null list is rejected. An empty list is allowed and simply never answers.
                    _nodes = nodes ?? throw new ArgumentNullException();
                }

                /// <summary>
                /// The first node's key stands for the whole group. default is used only when the
                /// list is empty.
                /// </summary>
                public FunctionKey Key => _nodes.Count > 0 ? _nodes[0].Key : default;

                public TypeRefMask? GetReturnType(QualifiedName typeName, TypeRefContext ctx, ITypeContext types, CallSignature call)
                {
                    // The first non-null answer wins, so the order of _nodes decides which
                    // override applies when several match the same receiver type name.
                    for (int i = 0; i < _nodes.Count; i++)
                    {
                        var tmask = _nodes[i].GetReturnType(typeName, ctx, types, call);
                        if (tmask.HasValue) return tmask;
                    }

                    return default;
                }

                public void GetExpectedArguments(IList<IExpression> result, QualifiedName typeName, ExpectedArgumentPlace p)
                {
                    // Unlike return types, suggestions from every node are accumulated into the
                    // same list; no node stops the loop.
                    for (int i = 0; i < _nodes.Count; i++)
                    {
                        _nodes[i].GetExpectedArguments(result, typeName, p);
                    }
                }
            }

            /// <summary>
            /// Answers with the type of one call argument: argument 0, unless ArgIndex is
            /// overridden by the subclass.
            /// </summary>
            [DebuggerDisplay("type({ArgIndex})")]
            class TypeReturnType : IReturnTypeResolver
            {
                public TypeReturnType(FunctionKey key)
                {
                    Key = key;
                }

                public FunctionKey Key { get; }

                public virtual int ArgIndex => 0;

                public TypeRefMask? GetReturnType(QualifiedName typeName, TypeRefContext ctx, ITypeContext types, CallSignature call)
                {
                    if (typeName == Key.TypeName)
                    {
                        var argument = call.GetParamExpr(ArgIndex);
                        if (argument != null)
                        {
                            // A Foo::class argument yields Foo directly, without looking at the
                            // argument's inferred type.
                            if (argument.IsClassConstUse(out var typeref))
                            {
                                return ctx.GetTypeMask(typeref, types);
                            }
                            else if (argument is StringLiteral str && str.Value is string typestr)
                            {
                                if (!string.IsNullOrEmpty(typestr) && typestr.AsSpan().IndexOfAny(' ', '.', '-') < 0)     // Do not resolve for tname "array of int" or FQN
                                {
                                    // A string such as 'App/Models/User' becomes App\Models\User
                                    // before parsing, so slash-separated class names in strings
                                    // resolve the same way as backslash ones.
                                    var qname = QualifiedName.Parse(typestr.Replace('/', '\\'), true);
                                    if (!SyntaxFacts.IsEmpty(qname))
                                    {
                                        return ctx.GetTypeMask(qname, types);
                                    }
                                }
                            }

                            // This is reached when the argument is neither a class-name constant
                            // nor a usable string, or when the string was rejected or parsed
                            // empty. The argument's own inferred type is returned, which is what
                            // the built-in array_filter and array_merge entries rely on. A void
                            // mask means nothing was inferred, so null is returned instead.
                            if (!((TypeRefMask)argument.TypeInfoValue).IsVoid)
                            {
                                return (TypeRefMask)argument.TypeInfoValue;
                            }
                        }
                    }

                    return default;
                }

                void IReturnTypeResolver.GetExpectedArguments(IList<IExpression> result, QualifiedName typeName, ExpectedArgumentPlace p) { }

                /// <summary>
                /// Two type() resolvers compare equal by key alone, regardless of ArgIndex;
                /// TypeReturnTypeWithSpecificArg inherits this.
                /// </summary>
                public override bool Equals(object obj)
                {
                    return obj is TypeReturnType pm && Key.Equals(pm.Key);
                }

                public override int GetHashCode() => 490126508 + Key.GetHashCode();
            }

            /// <summary>
            /// Produced for type(n) when n is not 0. Only the argument that is read changes.
            /// </summary>
            class TypeReturnTypeWithSpecificArg : TypeReturnType
            {
                public override int ArgIndex { get; }
                public TypeReturnTypeWithSpecificArg(FunctionKey key, int argindex)
                    : base(key)
                {
                    ArgIndex = argindex;
                }
            }

            /// <summary>
            /// Reads only argument 0 and answers with the element type of its inferred mask. For
            /// example, end($list) where $list is Foo[] yields Foo.
            /// </summary>
            [DebuggerDisplay("elementType(0)")]
            sealed class ElementReturnType : IReturnTypeResolver
            {
                public ElementReturnType(FunctionKey key)
                {
                    Key = key;
                }

                public FunctionKey Key { get; }

                public TypeRefMask? GetReturnType(QualifiedName typeName, TypeRefContext ctx, ITypeContext types, CallSignature call)
                {
                    // The argument is fetched before the type name check, but it is used only when
                    // both the type name matches and the argument exists.
                    var expr = call.GetParamExpr(0);
                    if (typeName == Key.TypeName && expr != null)
                    {
                        var tmask = ctx.GetElementType((TypeRefMask)expr.TypeInfoValue);
                        // A void or any element type means nothing useful is known, so null is
                        // returned and the analysis keeps its own result.
                        if (!tmask.IsVoidOrAnyType)
                            return tmask;
                    }

                    return default;
                }

                void IReturnTypeResolver.GetExpectedArguments(IList<IExpression> result, QualifiedName typeName, ExpectedArgumentPlace p) { }

                public override bool Equals(object obj)
                {
                    return obj is ElementReturnType pm && Key.Equals(pm.Key);
                }

                public override int GetHashCode() => 990326508 + Key.GetHashCode();
            }

            /// <summary>
            /// Implements map([...]). The value of argument 0 selects an item in ArrayMap, and that
            /// item's value gives the return type. The item keyed by '', or an item with no key, is
            /// the fallback.
            /// </summary>
            [DebuggerDisplay("map([ ... ])")]
            sealed class MapReturnType : IReturnTypeResolver
            {
                public FunctionKey Key { get; }

                readonly ArrayEx ArrayMap;

                public MapReturnType(FunctionKey key, ArrayEx arrMap)
                {
                    Key = key;
                    ArrayMap = arrMap ?? throw new ArgumentNullException();
                }

                Dictionary<string, IExpression> _ValueTypeMap;
                /// <summary>
                /// Built lazily and published with CompareExchange. The first thread to finish
                /// stores its dictionary and gets null back, so it rereads the field. A losing
                /// thread gets the stored dictionary back directly. Concurrent callers may each
                /// build a dictionary, but all of them end up using the stored one.
                /// </summary>
                Dictionary<string, IExpression> ValueTypeMap => _ValueTypeMap ?? Interlocked.CompareExchange(ref _ValueTypeMap, CreateValueTypeMap(), null) ?? _ValueTypeMap;

                Dictionary<string, IExpression> CreateValueTypeMap()
                {
                    // Keys compare case-insensitively, so 'User' and 'user' hit the same entry.
                    // Items without an index become the '' default entry. Items whose index has no
                    // constant string value are dropped. A later duplicate key overwrites an
                    // earlier one.
                    var dict = new Dictionary<string, IExpression>(ArrayMap.Items.Length, StringComparer.OrdinalIgnoreCase);
                    foreach (var item in ArrayMap.Items)
                    {
                        if (!item.IsDefault)
                        {
                            var key = item.Index != null ? AsStringOrNull(item.Index) : string.Empty;
                            if (key != null)
                            {
                                dict[key] = item.Value;
                            }
                        }
                    }

                    return dict;
                }

                /// <summary>
                /// Returns null for indexes whose constant value is not a string, or that have no
                /// constant value.
                /// </summary>
                static string AsStringOrNull(IExpression expr) => expr.GetValue() as string;

                /// <summary>
                /// The separators of union and intersection types. Each part is resolved on its own
                /// and the resulting masks are OR-ed together.
                /// </summary>
                static ReadOnlySpan<char> s_tname_separators => "|&".AsSpan();

                static TypeRefMask GetTypeMask(TypeRefContext ctx, NamingContext naming, ITypeContext types, string typepattern, string arg0)
                {
                    // An empty pattern means no constraint. It is reported as AnyType, which
                    // GetReturnType then discards.
                    if (string.IsNullOrEmpty(typepattern)) return TypeRefMask.AnyType;

                    // the expression can contain a symbol '@' which is to be replaced with the method-specific name
                    typepattern = typepattern.Length == 1 && typepattern[0] == '@'
                        ? arg0
                        : typepattern.Replace("@", arg0);

                    // Do not resolve :tname "array of int" or FQN
                    TypeRefMask result = 0;
                    // Example: the pattern '@Repository' with arg0 'User' becomes
                    // 'UserRepository'. The pattern '@|null' with arg0 'Foo' becomes 'Foo|null',
                    // which yields Foo or null. Parts containing '.', a space or a remaining '@'
                    // are skipped entirely.
                    foreach (var t in typepattern.AsSpan().Split(s_tname_separators))
                    {
                        if (t.IndexOfAny('.', ' ', '@') < 0)
                        {
                            // Each part is resolved like a PHPDoc type, using the naming context
                            // of the meta file the pattern came from, so short names follow that
                            // file's use statements.
                            var qname = PHPDoc.GetTypeMask(ctx, t.Trim(), naming, types);
                            result |= qname;
                        }
                    }

                    // TypeRefMask.AnyType == void
                    if (result.IsVoid)
                    {
                        result = TypeRefMask.AnyType;
                    }

                    return result;
                }

                /// <summary>
                /// Returns null when the receiver type name differs from the key's, when no entry
                /// matches and there is no default entry, or when the chosen entry gives no
                /// concrete type.
                /// </summary>
                public TypeRefMask? GetReturnType(QualifiedName typeName, TypeRefContext ctx, ITypeContext types, CallSignature call)
                {
                    if (typeName != Key.TypeName)
                        return default;

                    string argstr = null;
                    IExpression value = null;   // expression associated with that parameter value; in other words override return value

                    var expr = call.GetParamExpr(0);
                    // Argument 0 selects the entry. A global constant argument is matched to an
                    // item keyed by the same global constant, by name. A class constant other than
                    // ::class is matched by class name and constant name. Neither kind is
                    // evaluated to its value first.
                    if (expr != null)
                    {
                        // Switch expression
                        if (expr is GlobalConstUse gconstexpr)
                        {
                            // Take as there is
                            foreach (var kv in ArrayMap.Items)
                            {
                                if (kv.Index is GlobalConstUse gconstuse)
                                {
                                    if (gconstuse.FullName.Name.QualifiedName == gconstexpr.FullName.Name.QualifiedName)
                                    {
                                        value = kv.Value;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (expr is DirectClassConstUse cconstexpr)
                        {
                            // Take class name and constant name, treat the rest as string
                            if (cconstexpr.TargetType is INamedTypeRef cname && !cconstexpr.Name.Name.Value.Equals("class", StringComparison.OrdinalIgnoreCase))
                            {
                                // Reached only for non-::class constants. A Foo::class argument
                                // skips this loop and is looked up by its value below.
                                foreach (var kv in ArrayMap.Items)
                                {
                                    if (kv.Index is DirectClassConstUse kk && kk.Name.Name.Equals(cconstexpr.Name.Name))
                                    {
                                        if (kk.TargetType is INamedTypeRef cname_other && cname.ClassName == cname_other.ClassName)
                                        {
                                            value = kv.Value;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // If no constant-keyed item matched, the argument's compile-time value is
                        // used when it is a string, and argstr keeps that value for '@'
                        // substitution. For example, a call get('logger') looks up 'logger'
                        // case-insensitively.
                        if (value == null && expr.TryGetValue(out var argv))
                        {
                            if ((argstr = argv as string) != null)
                            {
                                ValueTypeMap.TryGetValue(argstr, out value);
                            }
                        }
                    }

                    // A missing argument, a non-constant argument or an unknown key falls back to
                    // the '' entry. Without such an entry the method returns null.
                    if (value == null) // default
                    {
                        ValueTypeMap.TryGetValue(string.Empty, out value);
                    }

                    if (value != null)
                    {
                        // A value that is neither a string pattern nor a class constant leaves
                        // AnyType, which the check below turns into null.
                        TypeRefMask tmask = TypeRefMask.AnyType;
                        if (value is StringLiteral strval)
                        {
                            // argstr stays null when the entry was chosen by constant identity or
                            // by the default entry. In that case '@' in the pattern is replaced
                            // with an empty string.
                            tmask = GetTypeMask(ctx, value.GetNamingContext(), types, strval.Value, argstr ?? string.Empty);
                        }
                        else if (value.IsClassConstUse(out var tref))
                        {
                            tmask = ctx.GetTypeMask(tref, types);
                        }

                        if (!tmask.IsVoidOrAnyType)
                            return tmask;
                    }

                    return default;
                }

                void IReturnTypeResolver.GetExpectedArguments(IList<IExpression> result, QualifiedName typeName, ExpectedArgumentPlace p) { }

                #region Equality, HashCode

                /// <summary>
                /// Two map resolvers are equal when they hold the same ArrayMap, compared with ==,
                /// whatever their keys are.
                /// </summary>
                public override bool Equals(object obj)
                {
                    return obj is MapReturnType m && ArrayMap == m.ArrayMap;
                }

                public override int GetHashCode()
                {
                    return 19032508 ^ ArrayMap.GetHashCode();
                }

                #endregion
            }

            /// <summary>
            /// <code>fn(new ExpectedArguments(DB::table('users'), 0, Something::class));</code>
            /// </summary>
            [DebuggerDisplay("expectedArguments( ... )")]
            sealed class ExpectedArguments : IReturnTypeResolver
            {
                public FunctionKey Key { get; }

                public int ArgumentIndex { get; }

                /// <summary>
                /// Collects the arguments from index `from` onward. argumentsSet('name') calls
                /// become set names, and other expressions become suggestions. '|' chains are split
                /// only when exactly one argument follows `from`. The method always returns true.
                /// </summary>
                public static bool GetExpectedArguments(ActualParam[] arguments, int from, out IExpression[] expressions, out string[] argumentSets)
                {
                    // Example: registerArgumentsSet('x', A|B) has exactly one value after index 1,
                    // so the '|' expression is split. Two or more separate values are kept as they
                    // are, even if they contain '|'.
                    var allowSets = arguments.Length == from + 1;

                    // collect all expected arguments:
                    using (StackPool<IExpression>.Scoped(out var stack))
                    using (ListPool<IExpression>.Scoped(out var result))
                    using (ListPool<string>.Scoped(out var sets))
                    {
                        for (int i = from; i < arguments.Length; i++)
                        {
                            Expression expr = arguments[i].Expression;
                            if (expr != null)
                            {
                                stack.Push(expr);
                            }
                        }

                        // The stack reverses the order. Separate arguments A, B, C are pushed in
                        // that order and popped as C, B, A. A single A|B|C, which PHP parses
                        // left-associatively as (A|B)|C, also comes out as C, B, A.
                        while (stack.Count != 0 && stack.Pop() is var expr)
                        {
                            // argumentsSet('name')
                            if (expr is DirectFcnCall fncall && fncall.FullName.OriginalName.Name.Equals("argumentsSet"))
                            {
                                // A set name must be a non-empty string literal. argumentsSet()
                                // with no arguments, or with a dynamic name, is skipped without a
                                // trace.
                                if (fncall.CallSignature.Parameters == null)              // argumentsSet()
                                    continue;
                                if (fncall.CallSignature.Parameters.Length < 1)                 // argumentsSet()
                                    continue;
                                if (fncall.CallSignature.Parameters[0].Expression is not StringLiteral asname)       // argumentsSet($someDynamicName)
                                    continue;
                                if (string.IsNullOrEmpty(asname.Value))
                                    continue;

                                sets.Add(asname.Value);
                                continue;
                            }

                            // The right operand is pushed last, so it is popped and collected
                            // before the left one.
                            if (allowSets && expr.Operation == Operations.BitOr)
                            {
                                if (expr is BinaryEx binex)
                                {
                                    stack.Push(binex.LeftExpr);
                                    stack.Push(binex.RightExpr);
                                    continue;
                                }
                            }

                            if (expr != null)
                            {
                                result.Add(expr);
                            }
                        }

                        // result:
                        expressions = result.ToArray();
                        // Both outputs are copied out of pooled lists before the pools are
                        // returned at the end of the using block.
                        argumentSets = sets.ToArray();
                    }

                    return true;
                }

                /// <summary>
                /// Starts at index 2, because arguments 0 and 1 of expectedArguments() are the
                /// target and the parameter index. It yields one ExpectedArguments for the literal
                /// suggestions, if there are any, plus one ExpectedArgumentsSet for each named set.
                /// All of them carry the same key and index.
                /// </summary>
                public static IEnumerable<IReturnTypeResolver> CreateFromExpectedArguments(FunctionKey key, int pIndex, ActualParam[] arguments, Dictionary<string, IExpression[]> argumentsSets)
                {
                    if (GetExpectedArguments(arguments, 2, out var expectedArgs, out var argumentSetNames))
                    {
                        if (expectedArgs.Length != 0)
                        {
                            yield return new ExpectedArguments(key, pIndex, expectedArgs);
                        }

                        for (int i = 0; i < argumentSetNames.Length; i++)
                        {
                            // The shared argumentsSets dictionary is passed by reference and read
                            // only at query time. A registerArgumentsSet() that appears later in
                            // the same meta file is therefore still found. Sets from other files
                            // are not found, because each file gets its own visitor and
                            // dictionary.
                            yield return new ExpectedArgumentsSet(key, pIndex, argumentSetNames[i], argumentsSets);
                        }
                    }
                }

                public ExpectedArguments(FunctionKey key, int pIndex, IExpression[] expressions)
                {
                    Key = key;
                    ArgumentIndex = pIndex;
                    // A null array becomes an empty one, so the loop in GetExpectedArguments needs
                    // no null check.
                    _expressions = expressions ?? EmptyArray<IExpression>.Instance;
                }

                /// <summary>
                /// Adds suggestions only for the collection place at the recorded parameter index,
                /// and only when the receiver type name equals the key's. This filters out other
                /// classes that share the method name.
                /// </summary>
                public void GetExpectedArguments(IList<IExpression> result, QualifiedName typeName, ExpectedArgumentPlace p)
                {
                    if (p.ArgumentIndex == ArgumentIndex && p.At == ExpectedArgumentPlace.ArgumentPlace.Collection)
                    {
                        if (typeName == Key.TypeName)
                        {
                            foreach (var expr in _expressions)
                            {
                                result.Add(expr);
                            }
                        }
                    }
                }

                /// <summary>
                /// Supplies suggestions only and never a return type, so a MergedReturnTypeResolver
                /// moves past it to the next node.
                /// </summary>
                TypeRefMask? IReturnTypeResolver.GetReturnType(QualifiedName typeName, TypeRefContext ctx, ITypeContext types, CallSignature call) => default;

                readonly IExpression[] _expressions;
            }

            /// <summary>
            /// <code>fn(new ExpectedArgumentsSet(RouteServiceProvider::class, 0, 'web'));</code>
            /// </summary>
            [DebuggerDisplay("expectedArguments( ... )")]
            sealed class ExpectedArgumentsSet : IReturnTypeResolver
            {
                public FunctionKey Key { get; }

                public int ArgumentIndex { get; }

                public string ArgumentsSetName { get; }

                /// <summary>
                /// Stores the set name, not its contents. The dictionary is consulted each time
                /// suggestions are requested.
                /// </summary>
                public ExpectedArgumentsSet(FunctionKey key, int pIndex, string argumentsSetName, Dictionary<string, IExpression[]> argumentsSets)
                {
                    Key = key;
                    ArgumentIndex = pIndex;
                    ArgumentsSetName = argumentsSetName;
                    _argumentsSets = argumentsSets;
                }

                public void GetExpectedArguments(IList<IExpression> result, QualifiedName typeName, ExpectedArgumentPlace p)
                {
                    if (p.ArgumentIndex == ArgumentIndex && p.At == ExpectedArgumentPlace.ArgumentPlace.Collection)
                    {
                        // A set name that was never registered, or was registered as null, adds
                        // nothing.
                        if (typeName == Key.TypeName && _argumentsSets.TryGetValue(ArgumentsSetName, out var args) && args != null)
                        {
                            for (int i = 0; i < args.Length; i++)
                            {
                                result.Add(args[i]);
                            }
                        }
                    }
                }

                TypeRefMask? IReturnTypeResolver.GetReturnType(QualifiedName typeName, TypeRefContext ctx, ITypeContext types, CallSignature call) => default;

                readonly Dictionary<string, IExpression[]> _argumentsSets;
            }
            #endregion

            #region ICfgAnalysisExtension

            /// <summary>
            /// Returns true only when a resolver answered, in which case the answer has been merged
            /// into tmask. A null type means a global function call keyed by fqn. Otherwise it is a
            /// method call on that type.
            /// </summary>
            bool ICfgAnalysisExtension.TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine routine, ClassRefNode type, QualifiedName fqn, CallSignature callsignature, ref TypeRefMask tmask)
            {
                var ctx = state.TypeRefContext;

                if (_overrides != null)
                {
                    if (type == null)
                    {
                        // Functions are asked with the empty base name, which matches the TypeName
                        // stored in Function keys.
                        var typeresolver = _overrides.GetNode(FunctionKey.Function(fqn));
                        var ttmask = typeresolver?.GetReturnType(new QualifiedName(Name.EmptyBaseName), ctx, routine, callsignature);
                        if (ttmask.HasValue)
                        {
                            tmask = MergeTypeRefMask(ctx, tmask, ttmask.Value);
                            return true;
                        }
                    }
                    else
                    {
                        // The key is built from the receiver type's name. Key equality ignores the
                        // type, so the same resolver also holds the entries declared for the base
                        // types that the walk below asks about.
                        var typeresolver = _overrides.GetNode(FunctionKey.Method(type.QualifiedName, fqn.Name));
                        if (typeresolver != null)
                        {
                            // The receiver is asked first, then each base type; the null appended
                            // to the walk lets the last base type be asked before the walk ends.
                            foreach (var t in graph.GetBaseTypes(type).Select(b => b).Append(null))
                            {
                                // Each pass asks with the current type's name, so an override
                                // declared on a base class applies to calls on a subclass. For
                                // example, with an override for Base::find and a call to
                                // Child::find, the pass for Child misses and a later pass for Base
                                // matches.
                                var ttmask = typeresolver.GetReturnType(type.QualifiedName, ctx, routine, callsignature);
                                if (ttmask.HasValue)
                                {
                                    tmask = MergeTypeRefMask(ctx, tmask, ttmask.Value);
                                    return true;
                                }

                                type = t;
                                if (type == null) break;
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Handles array access on an object, $obj[index], for types given an override(new
            /// Type, ...). The index expression is wrapped as argument 0 of a synthetic call, so
            /// map([...]) selects its entry by the index value and type(0) uses the index's type.
            /// For example, override(new Container, map(['log' =&gt; Logger::class])) makes
            /// $container['log'] resolve to Logger.
            /// </summary>
            bool ICfgAnalysisExtension.TryGetArrayItemType(TypeRefContext ctx, ClassRefGraph graph, ITypeContext types, ClassRefNode type, Expression index, ref TypeRefMask tmask)
            {
                if (type != null && index != null)
                {
                    if (_overrides != null)
                    {
                        // type( fn(): void  (params) )
                        var overrider = _overrides.GetNode(FunctionKey.Type(type.QualifiedName));
                        if (overrider != null)
                        {
                            foreach (var t in graph.GetBaseTypes(type).Select(b => b).Append(null))
                            {
                                // The synthetic signature has no source location, hence
                                // Span.Invalid. It is rebuilt on every pass.
                                var ttmask = overrider.GetReturnType(type.QualifiedName, ctx, types, new CallSignature(new[] { new ActualParam(Span.Invalid, index) }, Span.Invalid));
                                if (ttmask.HasValue)
                                {
                                    tmask = MergeTypeRefMask(ctx, tmask, ttmask.Value);
                                    return true;
                                }

                                type = t;
                                if (type == null) break;
                            }
                        }
                    }
                }

                return false;
            }

            // never resolved
            bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext call, int pindex, ref TypeRefMask tmask) => false;

            /// <summary>
            /// Combines an override with what the analysis already inferred. A void or any override
            /// keeps the previous mask, and a void or any previous mask is replaced outright.
            /// Otherwise the primitive types are dropped from the previous mask and the override is
            /// added. For example, a previous mask of int|Foo with an inferred Bar gives Foo|Bar.
            /// </summary>
            static TypeRefMask MergeTypeRefMask(TypeRefContext ctx, TypeRefMask previous, TypeRefMask inferred)
            {
                if (inferred.IsVoidOrAnyType) return previous; // nothing changed, ignore this

                if (previous.IsVoidOrAnyType) return inferred;

                // remove the primitives
                previous &= ~ctx.GetPrimitivesFromMask(previous);      // (mask ^ anyscalar) ^ mask

                return previous | inferred;
            }

            #endregion

            #region IExpectedArgumentsProvider

            /// <summary>
            /// Gives its base cache three hooks. GetNodes extracts resolvers from one file, GetKey
            /// gives the FunctionKey they are stored under, and MergeNodes combines resolvers that
            /// share a key into one.
            /// </summary>
            sealed class ProjectOverridesCache : ProjectTablesCache<IReturnTypeResolver, FunctionKey>
            {
                public ProjectOverridesCache(IProjectContainer project) : base(project)
                {
                }

                /// <summary>
                /// Adds resolvers that are not tied to any file; the constructor uses it for the
                /// built-in array function entries.
                /// </summary>
                public void Add(params IReturnTypeResolver[] nodes) => AddToDictionary(nodes);

                protected override FunctionKey GetKey(IReturnTypeResolver node) => node.Key;

                protected override IReturnTypeResolver[] GetNodes(IFileInfo node)
                {
                    // Files whose name does not contain the meta file name contribute nothing, so
                    // other PHP sources are not walked here.
                    if (node.FileName.IndexOf(PhpStormMetaPhp, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // A new visitor is created for each file, so registered argument sets are
                        // scoped to that one file.
                        return new OverrideVisitor().Collect(node.Ast).ToArraySafe();
                    }

                    return EmptyArray<IReturnTypeResolver>.Instance;
                }

                protected override IReturnTypeResolver MergeNodes(IReadOnlyList<IReturnTypeResolver> nodes)
                {
                    // Zero nodes give no entry (null), one node is used as it is, and several are
                    // wrapped so that their answers are tried in list order.
                    return nodes.Count switch
                    {
                        0 => null,
                        1 => nodes[0],
                        _ => new MergedReturnTypeResolver(nodes),
                    };
                }

                /// <summary>
                /// Walks a meta file's syntax tree. It turns override(), expectedArguments() and
                /// registerArgumentsSet() calls, matched by their written names, into resolvers
                /// collected in _result.
                /// </summary>
                sealed class OverrideVisitor : TreeVisitor
                {
                    static readonly QualifiedName s_override = new QualifiedName(new Name("override")); // function signature
                    static readonly QualifiedName s_elementType = new QualifiedName(new Name("elementType")); // function signature
                    static readonly QualifiedName s_type = new QualifiedName(new Name("type")); // function signature
                    static readonly QualifiedName s_map = new QualifiedName(new Name("map")); // function signature
                    static readonly QualifiedName s_expectedArguments = new QualifiedName(new Name("expectedArguments")); // function signature
                    static readonly QualifiedName s_registerArgumentsSet = new QualifiedName(new Name("registerArgumentsSet")); // function signature

                    /// <summary>
                    /// _result and _argumentsSets are never cleared, so a second Collect on the
                    /// same visitor would add to the results of the first.
                    /// </summary>
                    public List<IReturnTypeResolver> Collect(GlobalCode ast)
                    {
                        VisitGlobalCode(ast);
                        return _result;
                    }

                    #region Conversion to strongly typed expression

                    // function_name::class | foo() | new Name() | Name2::foo()
                    FunctionKey? ResolveFunctionKey(Expression p)
                    {
                        // Maps the first argument of override() or expectedArguments() to a key.
                        // new Foo() targets the type Foo, Foo::bar() the method bar of Foo, bar()
                        // the global function bar, and Foo::BAR the method named BAR of Foo.
                        // Anything else, such as new with a dynamic class name, gives null and the
                        // call is ignored.
                        if (p is NewEx call)
                        {
                            if (call.ClassNameRef is INamedTypeRef rtype)
                            {
                                return FunctionKey.Type(rtype.ClassName);
                            }
                        }
                        else if (p is DirectStMtdCall stmtd)
                        {
                            if (stmtd.TargetType is INamedTypeRef ntype)
                            {
                                return FunctionKey.Method(ntype.ClassName, stmtd.MethodName.Name);
                            }
                        }
                        else if (p is DirectFcnCall fnc)
                        {
                            // Keyed by the name exactly as written in the meta file.
                            return FunctionKey.Function(fnc.FullName.OriginalName);
                        }
                        else if (p is DirectClassConstUse cconst)
                        {
                            if (cconst.TargetType is INamedTypeRef nt)
                            {
                                return FunctionKey.Method(nt.ClassName, new Name(cconst.Name.Value));
                            }
                        }

                        return default;
                    }

                    /// <summary>
                    /// Reads the second argument of override(): map(...), type(n) or
                    /// elementType(...). Any other expression, including ones that are not calls,
                    /// gives null, and the override is dropped.
                    /// </summary>
                    IReturnTypeResolver ResolveReturnType(FunctionKey key, Expression p)
                    {
                        if (p is DirectFcnCall fnc)
                        {
                            var paramz = fnc.CallSignature.Parameters;

                            // map( [ ] )
                            if (fnc.FullName.OriginalName == s_map)
                            {
                                // The array form is checked first. A map() whose first argument is
                                // not an array falls through unless it has exactly one string
                                // argument, and then returns null.
                                if (paramz.Length > 0 && paramz[0].Expression is ArrayEx arr)
                                {
                                    return new MapReturnType(key, arr);
                                }

                                if (paramz.Length == 1 && paramz[0].Expression is StringLiteral defaultPhpType)
                                {
                                    // map('Foo') is rewritten as map(['' => 'Foo']), a single
                                    // entry keyed by the empty string, which MapReturnType uses as
                                    // the default for every argument.
                                    return new MapReturnType(key, ArrayEx.CreateArray(Span.Invalid, new[] { new ArrayItem(Span.Invalid, 
                                        StringLiteral.Create(Span.Invalid, string.Empty),                       // default value/case
                                        defaultPhpType
                                        ) }, true));
                                }
                            }

                            // type(0)
                            if (fnc.FullName.OriginalName == s_type)
                            {
                                // type() with no argument, or with an argument that is not an
                                // integer literal, uses argument 0.
                                int pindex = (paramz.Length > 0 && paramz[0].Expression is LongIntLiteral i) ? (int)i.Value : 0;
                                if (pindex != 0)
                                    return new TypeReturnTypeWithSpecificArg(key, pindex);
                                else
                                    return new TypeReturnType(key);
                            }

                            // elementType(0)
                            if (fnc.FullName.OriginalName == s_elementType)
                            {
                                // Any index given to elementType() is ignored; the element type
                                // always comes from argument 0.
                                return new ElementReturnType(key);
                            }
                        }

                        return null;
                    }

                    #endregion

                    // override
                    public override void VisitDirectFcnCall(DirectFcnCall x)
                    {
                        // override(target, resolver) needs at least two arguments. Any further
                        // arguments are ignored.
                        if (x.FullName.OriginalName == s_override)
                        {
                            var paramz = x.CallSignature.Parameters;
                            if (paramz != null)
                            {
                                if (paramz.Length >= 2)
                                {
                                    var fnkey = ResolveFunctionKey(paramz.GetParamExpr(0));       // ClassName::method, ClassName::class, new <type>(), use function <fullname>()
                                    if (fnkey.HasValue)
                                    {
                                        var typeResolver = ResolveReturnType(fnkey.Value, paramz.GetParamExpr(1));  // fn() {...}
                                        if (typeResolver != null)
                                        {
                                            _result.Add(typeResolver);
                                        }
                                    }
                                }
                            }
                        }
                        else if (x.FullName.OriginalName == s_expectedArguments)
                        {
                            // register(FunctionKey, pindex, expr)
                            var paramz = x.CallSignature.Parameters;
                            // expectedArguments(target, index, values...) needs at least three
                            // arguments and a non-negative integer literal as the index; otherwise
                            // nothing is recorded.
                            if (paramz != null && paramz.Length > 2)
                            {
                                if (paramz.GetParamExpr(1) is LongIntLiteral pindexLit && pindexLit.Value >= 0)
                                {
                                    var fnkey = ResolveFunctionKey(paramz.GetParamExpr(0));
                                    if (fnkey.HasValue)
                                    {
                                        // The visitor's own _argumentsSets is passed in, so every
                                        // set resolver from this file shares that one dictionary.
                                        _result.AddRange(ExpectedArguments.CreateFromExpectedArguments(fnkey.Value, (int)pindexLit.Value, paramz, _argumentsSets));
                                    }
                                }
                            }
                        }
                        else if (x.FullName.OriginalName == s_registerArgumentsSet)
                        {
                            // register(argName, expr|expr|...)
                            var paramz = x.CallSignature.Parameters;
                            // registerArgumentsSet('name', values...) collects values from
                            // argument 1 onward. A later registration of the same name replaces
                            // the earlier one. Any argumentsSet() references inside it are
                            // discarded.
                            if (paramz.Length > 1)
                            {
                                if (paramz[0].Expression is StringLiteral asname && asname.Value != null)
                                {
                                    if (ExpectedArguments.GetExpectedArguments(paramz, 1, out var expected, out var _))
                                    {
                                        _argumentsSets[asname.Value] = expected;
                                    }
                                }
                            }
                        }
                    }

                    readonly List<IReturnTypeResolver> _result = new List<IReturnTypeResolver>();
                    readonly Dictionary<string, IExpression[]> _argumentsSets = new Dictionary<string, IExpression[]>();
                }
            }

            /// <summary>
            /// For a method, the key uses the declaring type. The resolver is then asked once for
            /// every class that GetAssignableFrom returns for the calling types plus the declaring
            /// type, so suggestions declared on related classes that share the method name are
            /// gathered. For a function, it is asked once with the empty type name.
            /// </summary>
            IReadOnlyList<IExpression> IExpectedArgumentsProvider.GetExpectedArguments(
                IRoutine currentRoutine,
                ITableFunction function,
                ExpectedArgumentPlace arg,
                IExpression firstArgument,
                ICallSiteContext binding)
            {
                List<IExpression> result = null;

                if (_overrides != null)
                {
                    if (function is ITableTypeMember method) // type member
                    {
                        var overrider = _overrides.GetNode(FunctionKey.Method(method.MemberOf, method.MemberName));
                        if (overrider != null)
                        {
                            // The declaring type is added after the calling types, so an override
                            // declared on the declaring class is reached even when the call site
                            // names only a subclass.
                            var asnames = new List<QualifiedName>(binding.GetCallingTypeNames())
                            {
                                method.MemberOf
                            };

                            foreach (var mixin in _project.GetClassRefGraph().GetAssignableFrom(asnames, true))
                            {
                                // The list is created lazily, so a method with no matching classes
                                // still ends with an empty array.
                                if (result == null) result = new List<IExpression>();
                                overrider.GetExpectedArguments(result, mixin.ClassRefNode.QualifiedName, arg);
                            }
                        }
                    }
                    else if (function is INodeWithQualifiedName fnname) // function
                    {
                        var overrider = _overrides.GetNode(FunctionKey.Function(fnname.QualifiedName));
                        if (overrider != null)
                        {
                            if (result == null) result = new List<IExpression>();
                            overrider.GetExpectedArguments(result, new QualifiedName(Name.EmptyBaseName), arg);
                        }
                    }
                }

                // Returns an empty array rather than null when no override applies or the cache is
                // missing.
                return (IReadOnlyList<IExpression>)result ?? EmptyArray<IExpression>.Instance;
            }

            void IExpectedArgumentsProvider.CollectBasePaths(IFileInfo currentFile, ISet<string> result, string basePathType) { /* nop */ }

            #endregion
        }
    }
}

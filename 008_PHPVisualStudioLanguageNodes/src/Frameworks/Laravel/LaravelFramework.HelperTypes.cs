/*
 * Holds helper types for the Laravel support. Factory classes are scanned so that their
 * definition() return arrays yield model columns with guessed types. Returned arrays in language
 * files are flattened into dotted translation keys, each holding values per language code. Two
 * equatable keys, FunctionKey and ArgumentRule, identify a function, a method or array access.
 * There is also an artisan code generator task, a lazy resolver of Blade component attributes
 * across merged class declarations, and delegate shapes for return-type and argument callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Generators;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Generators;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Blade.Keywords;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Nodes;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    internal sealed partial class LaravelFramework : BasePhpFramework, ICfgAnalysisExtension, IProjectFrameworks, ILaravelFramework, IExpectedArgumentsProvider, IWellKnownSemanticProvider, IBladeComponentsProvider, IBladeDirectivesProvider, ISerializablePhpFramework, IPhpCodeGeneratorsProvider, IDisposable
    {
        #region TableHelpers

        sealed partial class ModelAttributesCache : ProjectTablesCache<ModelAttributesValue, QualifiedName>
        {
            /// <summary>
            /// Builds one ModelAttributesValue per non-empty array literal returned from a
            /// factory's definition() method, keyed by the factory's own qualified name, so a
            /// definition() with two such returns yields two entries for the same factory. For
            /// example, return ['created_at' =&gt; now(), 'title' =&gt; $t] gives the columns
            /// created_at typed as Carbon and title with a null type.
            /// </summary>
            static ModelAttributesValue[] CollectModelFromFactory(TypeDecl[] types)
            {
                // find class XxxFactory with method definition()
                // inside definition: return [ "col" => value, ... ];
                var list = new ValueList<ModelAttributesValue>();

                foreach (var t in types.AsSpan())
                {
                    // The mask test lets classes through, abstract ones included, and skips
                    // interfaces and traits.
                    if ((t.MemberAttributes & (Renvilia.PHP.Syntax.PhpMemberAttributes.Interface | Renvilia.PHP.Syntax.PhpMemberAttributes.Trait)) == 0)
                    {
                        // The suffix check is ordinal and case-sensitive, so "UserFactory" matches
                        // but "Userfactory" does not.
                        if (t.Name.Name.Value.AsSpan().EndsWith("Factory".AsSpan(), StringComparison.Ordinal))
                        {
                            var defmethod = t.LookupMethod(new Name("definition"));
                            if (defmethod != null && defmethod.Body != null)
                            {
                                foreach (var ret in defmethod.Body.ElementsInScope<JumpStmt>())
                                {
                                    if (ret.Type == JumpStmt.Types.Return)
                                    {
                                        if (ret.Expression is ArrayEx arr)
                                        {
                                            // An empty returned array adds nothing rather than a
                                            // model with zero columns.
                                            if (arr.Items.Length != 0)
                                            {
                                                list.Add(new ModelAttributesValue(t.QualifiedName, arr.Items
                                                    .SelectToArray(item =>
                                                    {
                                                        // Only string-literal keys with non-empty text
                                                        // become columns; integer keys or computed keys are
                                                        // dropped.
                                                        if (item.Index is StringLiteral l && !string.IsNullOrEmpty(l.Value))
                                                        {
                                                            return new ModelColumn { name = l.Value, type = GuessColumnTypeFromExpression(defmethod, item.Value) };
                                                        }
                                                        else
                                                        {
                                                            // The default ModelColumn has a null name, so the
                                                            // filter predicate below removes it from the
                                                            // resulting array.
                                                            return default;
                                                        }
                                                    }, value => !string.IsNullOrEmpty(value.name))));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                return list.ToArray();
            }

            /// <summary>
            /// Maps a column's value expression to a type name, but only for direct function calls:
            /// now() gives the Carbon class name, and calls named name or safeEmail give the PHPDoc
            /// string type. Any other expression returns null, leaving the column type unknown.
            /// </summary>
            static string GuessColumnTypeFromExpression(MethodDecl/*!*/routine, IExpression expression)
            {
                if (expression is DirectFcnCall fcall)
                {
                    if (fcall.IsFunctionCall(new QualifiedName(new Name("now")), out _))
                    {
                        return LaravelFrameworkExtensions.s_Illuminate_Support_Carbon.ToFQNString();
                    }

                    if (fcall.FullName.OriginalName.Name.Equals("name") || fcall.FullName.OriginalName.Name.Equals("safeEmail"))
                    {
                        return PHPDoc.String;
                    }
                }

                return null;
            }
        }
        #endregion

        #region LaravelLangString

        /// <summary>
        /// Gathers one translation key together with the text that each language's file gives it,
        /// so a lookup by key sees every language at once.
        /// </summary>
        struct LaravelLangString
        {
            /// <summary>
            /// A path to a translated item relative to the lang directory and without the language code.
            /// </summary>
            public string Key;

            /// <summary>
            /// Translated items per language.
            /// The key is the language code whereas the value is the translated item with span in source.
            /// </summary>
            public Dictionary<string, KeyValuePair<string, INodeSpan>> Values;

            /// <summary>
            /// Prefers the "en" entry. Otherwise it takes whichever entry the dictionary enumerates
            /// first, so with only de and fr present the choice follows dictionary order. It
            /// returns false and nulls when Values is null or empty.
            /// </summary>
            public bool GetDefaultValue(out string value, out INodeSpan span)
            {
                if (Values != null && Values.Count != 0)
                {
                    var found = (Values.TryGetValue("en", out var t) ? t : Values.First().Value);
                    value = found.Key;
                    span = found.Value;
                    return true;
                }

                value = null;
                span = null;
                return false;
            }

            /// <summary>
            /// Records one language's text for a key, creating the entry on first sight. A later
            /// call with the same key and language overwrites the earlier text.
            /// </summary>
            public static void Add(Dictionary<string, LaravelLangString> dict, string lang, string key, string value, INodeSpan span = null)
            {
                var found = new KeyValuePair<string, INodeSpan>(value, span);

                if (dict.TryGetValue(key, out var t))
                {
                    // Although t is a copy of the struct, Values is a reference to the same
                    // dictionary stored in dict, so this write updates the stored entry without
                    // reassigning it.
                    t.Values[lang] = found;
                }
                else
                {
                    dict[key] = new LaravelLangString
                    {
                        Key = key,
                        Values = new Dictionary<string, KeyValuePair<string, INodeSpan>>(1)
                        {
                            [lang] = found
                        }
                    };
                }
            }

            /// <summary>
            /// Reads the translations of one language file. A null unit or a unit without an AST
            /// contributes nothing.
            /// </summary>
            public static void Add(Dictionary<string, LaravelLangString> dict, SourceUnit unit, string lang, string prefix, string @namespace)
            {
                if (unit == null || unit.Ast == null)
                {
                    return;
                }

                // return [ "xxx" => "yyy" ];

                foreach (var elem in Enumerable.Reverse(unit.Ast.Statements))
                {
                    // Statements are walked from last to first and the loop breaks on the first
                    // return of an array literal. Only the last top-level return-array in the file
                    // is used.
                    if (elem is JumpStmt jmp)
                    {
                        if (jmp.Type == JumpStmt.Types.Return)
                        {
                            if (jmp.Expression is ArrayEx arr)
                            {
                                Add(dict, unit, arr, lang, prefix, @namespace);
                                break;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Flattens a translation array recursively, joining nested keys with dots and putting
            /// namespace:: in front of the result. For example, with namespace "pkg", ['auth' =&gt;
            /// ['failed' =&gt; 'Bad']] stores key "pkg::auth.failed" with value "Bad".
            /// </summary>
            static void Add(Dictionary<string, LaravelLangString> dict, SourceUnit unit, ArrayEx/*!*/ arr, string lang, string prefix, string @namespace)
            {
                if (arr == null)
                {
                    return;
                }

                foreach (var item in arr.Items.AsSpan())
                {
                    if (item.Index is StringLiteral index)
                    {
                        // With no prefix the key stands alone, which avoids a leading dot at the
                        // top level.
                        var fullname = string.IsNullOrEmpty(prefix) ? index.Value : (prefix + "." + index.Value);

                        if (item.Value is ArrayEx types)
                        {
                            // recursion
                            Add(dict, unit, types, lang, fullname, @namespace);
                        }
                        else
                        {
                            // A non-string value, such as a number or concatenation, still
                            // registers the key but with a null text. The span points at the key
                            // literal, not at the value.
                            Add(dict, lang, @namespace != null ? @namespace + "::" + fullname : fullname, (item.Value as StringLiteral)?.Value, NodeSpanFactory.CreateSpanRef(unit.Ast, index.Span));
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// A key that specifies a special function.
        /// </summary>
        [DebuggerDisplay("{FunctionName,nq}")]
        struct FunctionKey : IEquatable<FunctionKey>
        {
            /// <summary>
            /// For Function keys this holds the empty base name, and for ArrayAccess keys it equals
            /// FunctionName.
            /// </summary>
            public QualifiedName TypeName { get; private set; } // method's class
            public QualifiedName FunctionName { get; private set; }

            /// <summary>
            /// Private, so keys can only be built through the factory methods below, which always
            /// set the kind.
            /// </summary>
            private KeyKind Kind { get; set; }

            public static LaravelFramework.FunctionKey Method(QualifiedName tname, string method) => Method(tname, new Name(method));
            public static LaravelFramework.FunctionKey Method(QualifiedName tname, Name method)
            {
                return new FunctionKey()
                {
                    Kind = KeyKind.Method,
                    TypeName = tname,
                    FunctionName = new QualifiedName(method),
                };
            }

            /// <summary>
            /// Global functions get the empty base name as TypeName, the same placeholder
            /// ArgumentRule uses for MemberOf.
            /// </summary>
            public static LaravelFramework.FunctionKey Function(QualifiedName fname)
            {
                return new FunctionKey()
                {
                    Kind = KeyKind.Function,
                    TypeName = new QualifiedName(Name.EmptyBaseName),
                    FunctionName = fname,
                };
            }

            public static LaravelFramework.FunctionKey Function(string fname) => Function(new QualifiedName(new Name(fname)));

            /// <summary>
            /// Stores the class name in both slots so that hashing and equality, which look only at
            /// FunctionName and Kind, tell array-access keys for different classes apart.
            /// </summary>
            public static LaravelFramework.FunctionKey ArrayAccess(QualifiedName tname)
            {
                return new FunctionKey()
                {
                    Kind = KeyKind.ArrayAccess,
                    TypeName = tname,
                    FunctionName = tname,
                };
            }

            /// <summary>
            /// TypeName takes no part in the hash or in equality. Two Method keys for the same
            /// method name on different classes therefore compare equal and collide in a
            /// dictionary.
            /// </summary>
            public override int GetHashCode() => (int)Kind ^ FunctionName.GetHashCode();

            public override bool Equals(object obj) => obj is LaravelFramework.FunctionKey y && Equals(y);

            public bool Equals(FunctionKey other) => FunctionName == other.FunctionName && Kind == other.Kind;

            private enum KeyKind
            {
                /// <summary>
                /// Function is zero, so a default(FunctionKey) reports the Function kind with null
                /// names.
                /// </summary>
                Function = 0,
                Method,
                ArrayAccess,
            }
        }

        /// <summary>
        /// An artisan code generator command.
        /// Runs command "php artisan ..."
        /// </summary>
        class ArtisanTask : CodeGeneratorTask
        {
            /// <summary>
            /// Builds a generator task whose executable is the value of a required "php" string
            /// parameter, placed in front of the caller's parameters. The command line is "${php}
            /// artisan &lt;artisanCmd&gt;" followed by artisanArgs in the order given.
            /// </summary>
            public ArtisanTask(string artisanCmd, string description, CodeGeneratorParameter[] parameters, params string[] artisanArgs)
                : base(
                      artisanCmd,
                      description,
                      "artisan",
                      new[]
                      {
                          new CodeGeneratorParameter("php", null, "string", false, true)
                      }
                      .Concat(parameters).ToArray(),
                      "${php}",
                      new[]
                      {
                          "artisan", artisanCmd
                      }
                      .Concat(artisanArgs).ToArray())
            {

            }
        }

        /// <summary>
        /// Names one argument position of a global function or of a class method. Unlike
        /// FunctionKey, equality and hashing cover the class, the function and the argument place.
        /// </summary>
        readonly struct ArgumentRule : IEquatable<ArgumentRule>
        {
            /// <summary>
            /// The argument index defaults to 0 with the Before place, so Create("fn") refers to
            /// the first argument of fn.
            /// </summary>
            public static ArgumentRule Create(string fnName, int arg = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.Before)
            {
                return Create(QualifiedName.Parse(fnName, true), ExpectedArgumentPlace.Create(arg, place));
            }

            public static ArgumentRule Create(QualifiedName fnName, int arg = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.Before)
            {
                return Create(fnName, ExpectedArgumentPlace.Create(arg, place));
            }

            public static ArgumentRule Create(QualifiedName memberOf, Name methodName, int arg = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.Before)
            {
                return Create(memberOf, methodName, ExpectedArgumentPlace.Create(arg, place));
            }

            public static ArgumentRule Create(QualifiedName memberOf, string methodName, int arg = 0, ExpectedArgumentPlace.ArgumentPlace place = ExpectedArgumentPlace.ArgumentPlace.Before)
            {
                return Create(memberOf, new Name(methodName), ExpectedArgumentPlace.Create(arg, place));
            }


            /// <summary>
            /// A global function rule carries the empty base name as MemberOf, which keeps it
            /// unequal to a method rule whose class is set.
            /// </summary>
            public static ArgumentRule Create(QualifiedName fnName, ExpectedArgumentPlace arg)
            {
                return new ArgumentRule(arg, new QualifiedName(Name.EmptyBaseName), fnName);
            }

            public static ArgumentRule Create(QualifiedName memberOf, Name methodName, ExpectedArgumentPlace arg)
            {
                return new ArgumentRule(arg, memberOf, new QualifiedName(methodName));
            }

            private ArgumentRule(ExpectedArgumentPlace arg, QualifiedName memberOf, QualifiedName functionName)
            {
                Argument = arg;
                MemberOf = memberOf;
                FunctionName = functionName;
            }

            /// <summary>
            /// Keeps the same function or method target and replaces only the argument place, for
            /// example to derive rules for several argument indexes of one function.
            /// </summary>
            public ArgumentRule WithArgument(ExpectedArgumentPlace arg) => new ArgumentRule(arg, MemberOf, FunctionName);

            public bool Equals(ArgumentRule other) => other.Argument.Equals(Argument) && other.FunctionName.Equals(FunctionName) && other.MemberOf.Equals(MemberOf);

            /// <summary>
            /// XOR of the three hashes, which matches Equals because Equals compares all three
            /// fields.
            /// </summary>
            public override int GetHashCode() => MemberOf.GetHashCode() ^ FunctionName.GetHashCode() ^ Argument.GetHashCode();

            public override bool Equals(object obj) => obj is ArgumentRule x && Equals(x);

            readonly QualifiedName MemberOf; // method's class
            readonly QualifiedName FunctionName; // function name
            readonly ExpectedArgumentPlace Argument;
        }

        /// <summary>
        /// Resolves component attributes of the given class.
        /// </summary>
        /// <returns>Resolved list.</returns>
        static IEnumerable<ITableVar> GetViewVariables(IProject project, QualifiedName classQN)
        {
            // The method is an iterator, so this class lookup runs only when the caller starts
            // enumerating, not when GetViewVariables is called.
            var t = project.Tables.GetClass(classQN);

            // When the name resolves to several merged declarations, each one's component
            // attributes are yielded in turn, so the same attribute name can appear more than
            // once.
            if (MergedTableNode<MergedClass, ITableType>.IsMerged(t, out var merged))
            {
                for (int i = 0; i < merged.Count; i++)
                {
                    foreach (var v in BladeFrameworkProvider.ResolveComponentAttributes(merged[i] as ITypeNode, false))
                    {
                        yield return v;
                    }
                }
            }
            else
            {
                foreach (var v in BladeFrameworkProvider.ResolveComponentAttributes(t as ITypeNode, false))
                {
                    yield return v;
                }
            }
        }

        /// <summary>
        /// Pairs a configuration key with the expression that supplies its value.
        /// </summary>
        interface IConfigValue
        {
            string Key { get; }

            IExpression Value { get; }
        }

        interface IServiceInstance
        {
            string ServiceName { get; }
        }

        /// <summary>
        /// Computes a return type mask for a call from the flow-analysis state, the type context
        /// and the class graph, the calling routine and class, the called name and its call
        /// signature. The function's own return type mask is passed in, and the mask that comes
        /// back is used.
        /// </summary>
        delegate Renvilia.PHP.Nodes.TypeRef.TypeRefMask ReturnTypeCallback(LocalsState/*!*/state, TypeRefContext/*!*/ctx, ClassRefGraph/*!*/graph, IRoutine/*!*/routine, ClassRefNode/*!*/callingClass, QualifiedName function, CallSignature callsignature, TypeRefMask functionReturnType);

        /// <summary>
        /// Delegate to resolve routine's return type.
        /// </summary>
        /// <param name="currentRoutine">Calee routine context.</param>
        /// <param name="firstArgument">Function name to be checked.</param>
        /// <returns>Expression of expected argument or <c>null</c>.</returns>
        delegate IReadOnlyList<IExpression> RuleCallback(IRoutine currentRoutine, IExpression firstArgument, ICallSiteContext binding);
    }
}

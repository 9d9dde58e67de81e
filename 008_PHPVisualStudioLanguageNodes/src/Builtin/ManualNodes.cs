/*
 * Supplies the editor's built-in PHP items: the console-script variables and constants, the
 * include/require/clone pseudo-functions, the magic methods, the superglobals and the language
 * keywords, together with lookups for manual books. Each node takes a lambda that reads its text
 * from `PhpManual`, so a resource is read only when that lambda runs. Items that take a scope are
 * built again on every call. The scope-free sets are built on first use and cached in static
 * fields. Book and language queries pass straight through to the shared `LibraryNodesProvider`
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Text.Snippets;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Resources;
using PHPDoc = Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    /// <summary>
    /// Provides information about language constructs as they are described in PHP manual.
    /// </summary>
    /// <remarks>
    /// Extensions, function and variable definitions
    /// are generated automatically from phpdoc located in the Peachpie Library project.
    /// </remarks>
    public static class ManualNodes
    {
        /// <summary>
        /// Cache for `ConsoleAppGlobalVariables`, filled on first access through
        /// `Interlocked.CompareExchange` and never reset.
        /// </summary>
        private static BuiltinVariableNode[] _consoleAppGlobalVariables;
        /// <summary>
        /// Cache for `MagicMethods`, assigned with a plain null check rather than an interlocked
        /// exchange.
        /// </summary>
        private static LibraryFunctionNode[] _magicMethods;
        /// <summary>
        /// Cache for `Superglobals`, filled the same way as `_magicMethods`.
        /// </summary>
        private static BuiltinVariableNode[] _superGlobals;
        /// <summary>
        /// Case-insensitive keyword lookup used by `TryGetKeyword`, built from its own enumeration
        /// of the keywords.
        /// </summary>
        private static Dictionary<string, KeywordNode> s_globalKeywordsByName;
        /// <summary>
        /// Keyword array for `GlobalKeywords`, built from a separate enumeration, so its nodes are
        /// different instances from those in `s_globalKeywordsByName`.
        /// </summary>
        private static KeywordNode[] _globalKeywords;

        public static BuiltinVariableNode[] ConsoleAppGlobalVariables
        {
            get
            {
                if (_consoleAppGlobalVariables == null)
                {
                    // The exchange stores the new array only if the field is still null.
                    // Concurrent first readers may each build an array, but only the first one
                    // stored is kept, and the read below returns that one to every caller.
                    Interlocked.CompareExchange(ref _consoleAppGlobalVariables, GetConsoleAppGlobalVariables(), null);
                }
                return _consoleAppGlobalVariables;
            }
        }

        /// <summary>
        /// Builds `argv` typed as the string type name with "[]" appended, and `argc` typed as int.
        /// </summary>
        private static BuiltinVariableNode[] GetConsoleAppGlobalVariables()
        {
            // argv, argc

            return new[]
            {
                new BuiltinVariableNode("argv", QualifiedName.String.ToString() + "[]", () => PhpManual.reserved_variables_argv),
                new BuiltinVariableNode("argc", QualifiedName.Int.ToString(), () => PhpManual.reserved_variables_argc)
            };
        }

        /// <summary>
        /// Builds a new array on every call because each constant is bound to the caller's `scope`.
        /// The three stream constants are typed as resource, and the third constructor argument is
        /// null for each.
        /// </summary>
        public static IConstantNode[] GetConsoleAppConstants(BaseNode scope)
        {
            return new IConstantNode[]
            {
                new BuiltinConstantNode("STDIN", QualifiedName.Resource.ToString(), null, () => PhpManual.constant_STDIN, scope),
                new BuiltinConstantNode("STDOUT", QualifiedName.Resource.ToString(), null, () => PhpManual.constant_STDOUT, scope),
                new BuiltinConstantNode("STDERR", QualifiedName.Resource.ToString(), null, () => PhpManual.constant_STDERR, scope)
            };
        }

        /// <summary>
        /// Also uncached, because of `scope`. The four include/require forms each take one `path`
        /// string. `clone` takes an `object` and a `withProperties` array, both with no type hint
        /// and no initial value.
        /// </summary>
        internal static LibraryFunctionNode[] GetFunctions(BaseNode scope)
        {
            return new[]
            {
                new LibraryFunctionNode("include", () => PhpManual.function_include, parameters: new LibraryFunctionNode.ParameterNode[] { new LibraryFunctionNode.ParameterNode("path", PHPDoc.String) }, scope: scope),
                new LibraryFunctionNode("include_once", () => PhpManual.function_include_once, parameters: new LibraryFunctionNode.ParameterNode[] { new LibraryFunctionNode.ParameterNode("path", PHPDoc.String) },scope: scope),
                new LibraryFunctionNode("require", () => PhpManual.function_require, parameters:new LibraryFunctionNode.ParameterNode[]{ new LibraryFunctionNode.ParameterNode("path", PHPDoc.String) }, scope: scope),
                new LibraryFunctionNode("require_once", () => PhpManual.function_require_once, parameters: new LibraryFunctionNode.ParameterNode[] { new LibraryFunctionNode.ParameterNode("path", PHPDoc.String) }, scope: scope),
                new LibraryFunctionNode("clone", () => PhpManual.function_clone, scope: scope, parameters: new LibraryFunctionNode.ParameterNode[]
                {
                    new LibraryFunctionNode.ParameterNode("object", "object", originalTypeHint: null, reserved1: false, initvalue: null),
                    new LibraryFunctionNode.ParameterNode("withProperties", PHPDoc.ArrayTypeName, originalTypeHint: null, reserved1: false, initvalue: null)
                })
            };
        }

        public static LibraryFunctionNode[] MagicMethods
        {
            get
            {
                // There is no interlocked exchange here. Concurrent first calls may each build and
                // assign an array; the last assignment stays, and every caller still gets a
                // complete array.
                if (_magicMethods == null)
                {
                    // Entries built without a manual lambda (constructor, sleep, wakeup,
                    // callStatic, serialize, unserialize) carry no documentation text.
                    // `__toString` is named by a literal string, while the others come from
                    // `Name.SpecialMethodNames` or `AstExtension`.
                    _magicMethods = new[]
                    {
                        new LibraryFunctionNode(AstExtension.ConstructorName),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Destruct.Value, () => PhpManual.method_destruct),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Sleep.Value),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Wakeup.Value),
                        new LibraryFunctionNode("__toString", () => PhpManual.magic_method_tostring),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Invoke.Value, () => PhpManual.magic_method_invoke),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Call.Value, () => PhpManual.magic_method_call,
                            parameters: new LibraryFunctionNode.ParameterNode[]
                        {
                            new LibraryFunctionNode.ParameterNode("method", PHPDoc.String),
                            new LibraryFunctionNode.ParameterNode("args", null)
                        }),
                        new LibraryFunctionNode(Name.SpecialMethodNames.CallStatic.Value,
                            parameters: new LibraryFunctionNode.ParameterNode[]
                        {
                            new LibraryFunctionNode.ParameterNode("method", PHPDoc.String),
                            new LibraryFunctionNode.ParameterNode("args", null)
                        }),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Set.Value, () => PhpManual.magic_method_set,
                            parameters: new LibraryFunctionNode.ParameterNode[]
                        {
                            new LibraryFunctionNode.ParameterNode("name", PHPDoc.String),
                            new LibraryFunctionNode.ParameterNode("value", null)
                        }),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Get.Value, () => PhpManual.magic_method_get,
                            parameters:new LibraryFunctionNode.ParameterNode[]
                        {
                            new LibraryFunctionNode.ParameterNode("name", PHPDoc.String)
                        }),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Isset.Value, () => PhpManual.magic_method_isset,
                            parameters:new LibraryFunctionNode.ParameterNode[]
                        {
                            new LibraryFunctionNode.ParameterNode("name", PHPDoc.String)
                        }),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Unset.Value, () => PhpManual.magic_method_unset,
                            parameters:new LibraryFunctionNode.ParameterNode[]
                        {
                            new LibraryFunctionNode.ParameterNode("name", PHPDoc.String)
                        }),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Clone.Value, () => PhpManual.magic_method_clone),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Serialize.Value, returnType: "array", sinceVersion: "7.4-*"),
                        new LibraryFunctionNode(Name.SpecialMethodNames.Unserialize.Value, parameters: new LibraryFunctionNode.ParameterNode[]{
                            new LibraryFunctionNode.ParameterNode("data", "array")
                        }, sinceVersion: "7.4-*")
                    };
                }
                return _magicMethods;
            }
        }

        public static BuiltinVariableNode[] Superglobals
        {
            get
            {
                // Same unsynchronized lazy fill as `MagicMethods`. A race only repeats the build
                // of an identical array.
                if (_superGlobals == null)
                {
                    _superGlobals = GetSuperGlobals();
                }
                return _superGlobals;
            }
        }

        /// <summary>
        /// Every superglobal is typed with the array type name taken once from
        /// `QualifiedName.Array`. Version limits are attached only to `HTTP_RAW_POST_DATA` (which
        /// has both a since and an until value) and to `_POST`, `_SERVER` and `_SESSION`.
        /// </summary>
        private static BuiltinVariableNode[] GetSuperGlobals()
        {
            // names
            string array = QualifiedName.Array.ToString();

            return new[]
            {
                new BuiltinVariableNode("_COOKIE", array, () => PhpManual.reserved_variables_cookie),
                new BuiltinVariableNode("_ENV", array, () => PhpManual.reserved_variables_env),
                new BuiltinVariableNode("_FILES", array, () => PhpManual.reserved_variables_files),
                new BuiltinVariableNode("_GET", array, () => PhpManual.reserved_variables_get),
                new BuiltinVariableNode("GLOBALS", array, () => PhpManual.reserved_variables_globals),
                new BuiltinVariableNode("HTTP_RAW_POST_DATA", array, () => PhpManual.reserved_variables_httprawpostdata, sinceVersion:"4-5", untilVersion:"5.6"),
                new BuiltinVariableNode("_POST", array, () => PhpManual.reserved_variables_post,sinceVersion: "4.1-*"),
                new BuiltinVariableNode("_REQUEST", array, () => PhpManual.reserved_variables_request),
                new BuiltinVariableNode("_SERVER", array, () => PhpManual.reserved_variables_server,sinceVersion: "4.1-*"),
                new BuiltinVariableNode("_SESSION", array, () => PhpManual.reserved_variables_session,sinceVersion: "4.1-*"),
            };
        }

        /// <summary>
        /// Yields a fresh `CommonKeywordNode` for each keyword on every run. Each node pairs the
        /// keyword with a predicate over an AST node `r` and the enclosing `TypeDecl` `t`. The
        /// order of the yields becomes the order of `GlobalKeywords`.
        /// </summary>
        private static IEnumerable<KeywordNode> EnumerateLanguageKeywords()
        {
            // True only inside a type declaration whose `r` is `GlobalCode`. For example, `t` = a
            // class and `r` = `GlobalCode` gives true, so `readonly` and `var` match there.
            Func<IAstNode, TypeDecl, bool> typedecl = (r, t) => t != null && r is GlobalCode;
            // True outside any type, or when `r` is a named function or a lambda. For example, a
            // method body inside a class (`t` set, `r` a function declaration) gives true, while a
            // class body (`t` set, `r` = `GlobalCode`) gives false.
            Func<IAstNode, TypeDecl, bool> code = (r, t) => t == null || r is INamedFunctionDeclaration || r is ILambdaExpression;
            // True only when there is no enclosing type and `r` is `GlobalCode`. Only the four
            // type-declaring keywords below use it.
            Func<IAstNode, TypeDecl, bool> @global = (r, t) => t == null && r is GlobalCode;
            // Always false. It is given to the type names `void`, `array`, `resource` and `false`.
            Func<IAstNode, TypeDecl, bool> nowhere = (r, t) => false;
            // Passed as a null predicate rather than a function. What a null predicate means is
            // decided by `CommonKeywordNode`.
            Func<IAstNode, TypeDecl, bool> anywhere = null;

            yield return new CommonKeywordNode("public", anywhere);
            yield return new CommonKeywordNode("private", anywhere);
            yield return new CommonKeywordNode("protected", anywhere);
            yield return new CommonKeywordNode("abstract", anywhere);
            yield return new CommonKeywordNode("final", anywhere);
            // Matches inside any type declaration, and also in a function or lambda when there is
            // no type.
            yield return new CommonKeywordNode("static", (r, t) => t != null || r is INamedFunctionDeclaration || r is ILambdaExpression);
            yield return new CommonKeywordNode("readonly", typedecl);
            // `const` and `use` test only that `r` is `GlobalCode`, so `t` makes no difference.
            // For example, a class body and a file's top level both match.
            yield return new CommonKeywordNode("const", (r, t) => r is GlobalCode);
            yield return new CommonKeywordNode("var", typedecl);
            yield return new CommonKeywordNode("global", code);
            yield return new CommonKeywordNode("callable", anywhere);
            yield return new CommonKeywordNode("iterable", anywhere);
            yield return new CommonKeywordNode("yield", code);
            yield return new CommonKeywordNode("from", code);
            yield return new CommonKeywordNode("new", code);
            yield return new CommonKeywordNode("implements", anywhere);
            yield return new CommonKeywordNode("extends", anywhere);
            yield return new CommonKeywordNode("break", code);
            yield return new CommonKeywordNode("continue", code);
            yield return new CommonKeywordNode("default", code);
            yield return new CommonKeywordNode("case", anywhere);
            yield return new CommonKeywordNode("goto", code);
            yield return new CommonKeywordNode("namespace", anywhere);
            yield return new CommonKeywordNode("use", (r, t) => r is GlobalCode);
            // Matches whenever either argument is non-null. Only a call with both null gives
            // false.
            yield return new CommonKeywordNode("as", (r, t) => r != null || t != null);
            yield return new CommonKeywordNode("and", code);
            yield return new CommonKeywordNode("or", code);
            yield return new CommonKeywordNode("xor", code);
            yield return new CommonKeywordNode("for", code);
            yield return new CommonKeywordNode("endfor", code);
            yield return new CommonKeywordNode("if", code);
            yield return new CommonKeywordNode("else", code);
            yield return new CommonKeywordNode("elseif", code);
            yield return new CommonKeywordNode("endif", code);
            yield return new CommonKeywordNode("foreach", code);
            yield return new CommonKeywordNode("endforeach", code);
            yield return new CommonKeywordNode("switch", code);
            yield return new CommonKeywordNode("match", code);
            yield return new CommonKeywordNode("endswitch", code);
            yield return new CommonKeywordNode("while", code);
            yield return new CommonKeywordNode("endwhile", code);
            yield return new CommonKeywordNode("do", code);
            yield return new CommonKeywordNode("return", code);
            yield return new CommonKeywordNode("instanceof", code);
            // Needs an enclosing type, and `r` must be null or `GlobalCode`. For example, a class
            // body matches, but a method body inside that class does not.
            yield return new CommonKeywordNode("insteadof", (r, t) => t != null && (r == null || r is GlobalCode));
            yield return new CommonKeywordNode("clone", code);

            // types
            yield return new CommonKeywordNode("int", anywhere);
            yield return new CommonKeywordNode("bool", anywhere);
            yield return new CommonKeywordNode("float", anywhere);
            yield return new CommonKeywordNode("string", anywhere);
            yield return new CommonKeywordNode("object", anywhere);
            yield return new CommonKeywordNode("mixed", anywhere);
            yield return new CommonKeywordNode("void", nowhere);
            yield return new CommonKeywordNode("array", nowhere);
            yield return new CommonKeywordNode("resource", nowhere);
            yield return new CommonKeywordNode("false", nowhere);

            yield return new CommonKeywordNode("function", anywhere);
            // Besides its predicate, `fn` carries a TextMate-style snippet. `$1` is the first tab
            // stop, `${2:null}` is a second stop with the default text null, and
            // `$TM_SELECTED_TEXT` inserts the current selection.
            yield return new CommonKeywordNode("fn", code)
            {
                // known by phpactor
                Snippet = SnippetDefinition.FromTexMate("fn($1) => ${2:null}$TM_SELECTED_TEXT;")
            };

            yield return new CommonKeywordNode("class", @global);
            yield return new CommonKeywordNode("interface", @global);
            yield return new CommonKeywordNode("trait", @global);
            yield return new CommonKeywordNode("enum", @global);

            // remaining
            yield return new CommonKeywordNode("try", code);
            yield return new CommonKeywordNode("catch", code);
            yield return new CommonKeywordNode("throw", code);
            yield return new CommonKeywordNode("finally", code);
        }

        public static bool TryGetKeyword(string name, out KeywordNode node)
        {
            if (s_globalKeywordsByName == null)
            {
                // Keyword names must be unique ignoring case, or `ToDictionary` throws
                // `ArgumentException`. The lookup is case-insensitive, so for example "IF" finds
                // the `if` node. The lazy fill uses the same first-store-wins exchange as
                // `ConsoleAppGlobalVariables`.
                Interlocked.CompareExchange(ref s_globalKeywordsByName, EnumerateLanguageKeywords().ToDictionary(k => k.Name, StringComparer.OrdinalIgnoreCase), null);
            }

            // `Dictionary.TryGetValue` throws `ArgumentNullException` when `name` is null. An
            // unknown name returns false and sets `node` to null.
            return s_globalKeywordsByName.TryGetValue(name, out node);
        }

        public static KeywordNode[] GlobalKeywords
        {
            get
            {
                if (_globalKeywords == null)
                {
                    // Runs the keyword enumeration a second time instead of reusing the
                    // dictionary's values. Because of this, the array keeps the yield order.
                    Interlocked.CompareExchange(ref _globalKeywords, EnumerateLanguageKeywords().ToArray(), null);
                }

                return _globalKeywords;
            }
        }

        #region Library Nodes

        /// <summary>
        /// Singleton instance of library nodes provider.
        /// </summary>
        private static LibraryNodesProvider s_provider => LibraryNodesProvider.Instance;

        /// <summary>
        /// Gets default PHP manual language identifier.
        /// </summary>
        /// <remarks>
        /// - The identifier used in the online edition of the PHP manual.
        /// - E.g. "en", "cs", ...
        /// </remarks>
        public static string DefaultLanguageId => LibraryNodesProvider.DefaultLanguageId;

        /// <summary>
        /// Sets or gets currently used PHP manual language identifier.
        /// </summary>
        /// <remarks>
        /// - The identifier used in the online edition of the PHP manual.
        /// - E.g. "en", "cs", ...
        /// </remarks>
        public static string CurrentLanguageId
        {
            // Both accessors act directly on the provider singleton, so a language set here is the
            // one every other provider user sees.
            get { return s_provider.CurrentLanguageId; }
            set { s_provider.CurrentLanguageId = value; }
        }

        /// <summary>Gets <see cref="LibraryNode"/> representing the a function or class in one of the books (possibly not yet loaded).</summary>
        public static bool TryGetBook(string bookname, out LibraryNode node)
        {
            return s_provider.TryGetBook(bookname, out node);
        }

        /// <summary>
        /// Enumerates names of currently known PHP manual books names with available library nodes.
        /// </summary>
        public static IEnumerable<string> GetBookNames()
        {
            return s_provider.GetBookNames();
        }

        /// <summary>
        /// Enumerates <see cref="LibraryNode"/> corresponding to the given book names.
        /// </summary>
        /// <param name="bookNames">Book names to be enumerated.</param>
        public static IEnumerable<LibraryNode> GetBookNodes(IEnumerable<string> bookNames)
        {
            // This is a deferred iterator. `bookNames` is walked, and each book looked up, only
            // when the caller enumerates the result. Names the provider does not know are skipped
            // silently, so an unknown name produces no entry rather than a null.
            foreach (var name in bookNames)
            {
                LibraryNode node;
                // Calls `TryGetBook` one name at a time, so the result follows the order of
                // `bookNames` and repeats a node if a name is repeated.
                if (TryGetBook(name, out node))
                {
                    yield return node;
                }
            }
        }

        /// <summary>
        /// Read from the provider on every access; no copy is cached here.
        /// </summary>
        public static LibraryNode AllReferencedExtensionsNode => s_provider.AllReferencedExtensionsNode;

        #endregion
        

        /// <summary>
        /// Enumerates <see cref="LibraryNode"/> corresponding to the standard book names <see cref="StandardBookNames"/>.
        /// So these always include all built-in libraries.
        /// Universal nodes will be located under the global library root,
        /// others will be located under respectfull extension nodes (e.g. "standard", "ftp", "phar",...).
        /// </summary>
        /// <see cref="StandardBookNames"/>
        public static IEnumerable<LibraryNode> StandardBookNodes => GetBookNodes(StandardBookNames);

        /// <summary>
        /// Gets default book names (lower case) used so universal nodes would not be located under an extension node.
        /// </summary>
        public static IEnumerable<string> StandardBookNames => s_defaultBookNames;

        /// <summary>
        /// Lower-case book names, starting with the provider's `DefaultBookName`. The array is
        /// exposed as-is through `StandardBookNames`, and its order is the order in which
        /// `StandardBookNodes` yields the books it finds.
        /// </summary>
        static readonly string[] s_defaultBookNames =
{
            LibraryNodesProvider.DefaultBookName,
            "bc",
            "ctype",
            "mail",
            "fpm",
            "apache",
            "dba",
            "calendar",
            "curl",
            "dom",
            "exif",
            "ffi",
            "fileinfo",
            "filesystem",
            "filter",
            "ftp",
            "gettext",
            "hash",
            "hrtime",
            "iconv",
            "image",
            "imap",
            "info",
            "intl",
            "json",
            "ldap",
            "libxml",
            "mbstring",
            "mcrypt",
            "mysql",
            "mysqli",
            "network",
            "openssl",
            "password",
            "pcre",
            "pdo",
            "phar",
            "random",
            "readline",
            "reflection",
            "spl",
            "session",
            "simplexml",
            "soap",
            "sockets",
            "sodium",
            "sqlite3",
            "sqlsrv",
            "stream",
            "tokenizer",
            "url",
            "uri",
            "xlswriter",
            "xml",
            "xmlreader",
            "xmlwriter",
            "xsl",
            "zip",
            "zlib",
        };
    }
}

/*
 * Base for nodes that describe built-in library symbols read from manual data, such as constants
 * and fields. Strings and names are interned through the string table of the nearest enclosing
 * LibraryNode, which is found by walking the Scope chain, and each lookup that needs the library
 * repeats that walk. Summary, return, parameter, throws and see-also texts are chained into one
 * LibraryNodeText list: each store builds a new head around the current one, and resolution reads
 * back from that chain. Location, help URI and platform checks also go through the enclosing
 * LibraryNode or through Compatibility, which derived nodes override.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System;

using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.Text.Compression;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    public abstract class BaseLibraryNode : BaseNode, INodePlatform, INodeWithSeeAlso
    {
        /// <summary>
        /// Packed manual URI without its '#line' suffix; it stays default when StoreUri never
        /// packed one, and TryGetUri reads that as no URI.
        /// </summary>
        private CompressedStringToken _uri;
        /// <summary>
        /// Line number taken from the URI fragment; 0 when the fragment is absent or not numeric.
        /// </summary>
        private int _line;
        /// <summary>
        /// Head of the chain of stored texts; null until the first Store call adds one.
        /// </summary>
        private LibraryNodeText _texts;

        /// <summary>
        /// Appends PHP source lines for this node to lines; when at is this node, atLine is set to
        /// the index the declaration line will get.
        /// </summary>
        public abstract void GenerateCode(List<string> lines, INode at, ref int atLine);

        public BaseLibraryNode(BaseNode scope)
            : base(scope)
        {
        }

        /// <summary>
        /// Maps a raw name onto a Name and reuses the shared special-method instances, so those
        /// names are the same objects; null or empty gives EmptyBaseName.
        /// </summary>
        protected Name InternName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return Renvilia.PHP.Syntax.Name.EmptyBaseName;
            }

            // The special-name comparisons run only for names starting with '_', a cheap filter
            // before the string checks.
            if (name[0] == '_')
            {
                if (Renvilia.PHP.Syntax.Name.SpecialMethodNames.Construct.Equals(name))
                    return Renvilia.PHP.Syntax.Name.SpecialMethodNames.Construct;
                if (Renvilia.PHP.Syntax.Name.SpecialMethodNames.Tostring.Equals(name))
                    return Renvilia.PHP.Syntax.Name.SpecialMethodNames.Tostring;
                if (Renvilia.PHP.Syntax.Name.SpecialMethodNames.Get.Equals(name))
                    return Renvilia.PHP.Syntax.Name.SpecialMethodNames.Get;
                if (Renvilia.PHP.Syntax.Name.SpecialMethodNames.Set.Equals(name))
                    return Renvilia.PHP.Syntax.Name.SpecialMethodNames.Set;
                if (Renvilia.PHP.Syntax.Name.SpecialMethodNames.Call.Equals(name))
                    return Renvilia.PHP.Syntax.Name.SpecialMethodNames.Call;
            }

            // Any other name is wrapped around its interned string.
            return new Name(Intern(name));
        }

        protected string Intern(string value)
        {
            // Null and empty pass through unchanged, so interning null still gives null.
            if (string.IsNullOrEmpty(value)) return value;

            return Intern(value.AsSpan());
        }

        /// <summary>
        /// Interns the simple name and the namespace parts through the enclosing LibraryNode when
        /// there is one, otherwise through this node, and keeps the fully-qualified flag.
        /// </summary>
        internal QualifiedName Intern(QualifiedName qname) =>
            new QualifiedName((this.LibraryNode ?? this).Intern(qname.Name), (this.LibraryNode ?? this).Intern(qname.Namespaces), qname.IsFullyQualifiedName);

        internal QualifiedNameSpec Intern(QualifiedNameSpec qname)
        {
            // A spec without a value comes back as is; otherwise only the qualified name is
            // interned and the type spec is carried over.
            if (!qname.HasValue) return qname;

            return new QualifiedNameSpec(
                Intern(qname.QualifiedName),
                qname.TypeSpec.Value);
        }

        /// <summary>
        /// Replaces each element in place and returns the same array; null is returned as null.
        /// </summary>
        internal virtual Name[] Intern(Name[] names)
        {
            if (names != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = this.Intern(names[i]);
                }
            }
            return names;
        }

        protected Name Intern(Name name)
        {
            return InternName(name.Value);
        }

        protected string Intern(ReadOnlySpan<char> value)
        {
            // Without an enclosing LibraryNode the cast yields null, and a new string is made from
            // the span instead of a shared one.
            return ((IStringTable)LibraryNode)?.GetOrAdd(value) ?? value.ToString();
        }

        /// <summary>
        /// Widens manual type strings so these object types also accept resource, and turns a
        /// leading '?' into '|null'; for example '?GdImage' becomes 'GdImage|resource|null' and
        /// 'Socket|false' becomes 'Socket|resource|false'.
        /// </summary>
        protected static string NormalizeTypeName(string tname)
        {
            if (string.IsNullOrEmpty(tname))
            {
                // A missing type gives null rather than an empty string.
                return null;
            }

            tname = tname.Replace("CurlHandle", "CurlHandle|resource");
            tname = tname.Replace("GdImage", "GdImage|resource");

            // PHP 8.1
            tname = tname.Replace("LDAP\\Connection|array", "LDAP\\Connection|array|resource");
            // The lookahead keeps 'LDAP\ResultEntry' out of this match; without it that name would
            // turn into 'LDAP\Result|resourceEntry' before the next line could handle it.
            tname = Regex.Replace(tname, @"LDAP\\Result(?!Entry)", "LDAP\\Result|resource");
            tname = tname.Replace("LDAP\\ResultEntry", "LDAP\\ResultEntry|resource");

            // Socket is matched as a whole union member after splitting on '|', so only an exact
            // 'Socket' entry gets '|resource' and longer names containing the word stay as they
            // are.
            if (tname.IndexOf("Socket", StringComparison.Ordinal) >= 0)
            {
                tname = string.Join("|", tname.Split('|').Select(name =>
                {
                    if (name == "Socket")
                        return "Socket|resource";
                    return name;
                }));
            }

            // A bare '?' names no type and gives null; the next line would otherwise turn it into
            // '|null' alone.
            if (tname == "?") return null;

            // Nullable shorthand, for example '?int' becomes 'int|null'; the string is not empty
            // here because the replacements above only lengthen it.
            if (tname[0] == '?') tname = tname.Substring(1) + "|null";

            return tname;
        }

        /// <summary>
        /// Nearest LibraryNode going up from this node through Scope, counting this node itself;
        /// null when none encloses it.
        /// </summary>
        public LibraryNode LibraryNode
        {
            get
            {
                for (BaseNode scope = this; scope != null; scope = scope.Scope)
                    if (scope is LibraryNode ancestor) return ancestor;

                return null;
            }
        }

        /// <summary>
        /// Get collection of available type refrences within this node.
        /// </summary>
        internal bool TryGetTables(out INodesCollection tables)
        {
            tables = null;

            // Climbs the scope chain and stops at the first level that yields tables, either a
            // LibraryNode's own tables or the project tables of an AST node; a level that yields
            // null lets the walk go on.
            for (BaseNode scope = this; scope != null; scope = scope.Scope)
            {
                if (scope is LibraryNode libroot)
                {
                    tables = libroot.Tables;
                }
                else if (scope is BaseAstNode ast)
                {
                    tables = ((IProject)ast.Project)?.Tables;
                }

                if (tables != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reports NoProblem unless the node has its own compatibility data and the environment is
        /// PHP with a runtime version whose major is not 0. Checks run in the order minimum,
        /// maximum, deprecation and compare only major and minor; a minimum of 8.0 against runtime
        /// 7.4 returns VersionPlatformIsHigherThanMin with version 8.0.
        /// </summary>
        TargetPlatformResult INodePlatform.CheckTargetPlatform(ref PhpEnvironmentId env, out Version version, out string message)
        {
            message = null;

            var avail = Compatibility;
            if (avail != null && !ReferenceEquals(avail, LibraryNodeCompatibility.AnySingleton))
            {
                if (env.IsPhp && env.RuntimeVersion != null && env.RuntimeVersion.Major != 0)
                {
                    var version_current = env.RuntimeVersion;
                    var availability = avail.Availability;

                    if (availability.MinVersion.CompareTo(version_current.Major, version_current.Minor) > 0)
                    {
                        version = availability.MinVersion.ToVersion();
                        return TargetPlatformResult.VersionPlatformIsHigherThanMin;
                    }
                    else if (availability.MaxVersion.CompareTo(version_current.Major, version_current.Minor) < 0)
                    {
                        version = availability.MaxVersion.ToVersion();
                        return TargetPlatformResult.VersionPlatformIsLowerThanMax;
                    }
                    else if (avail.IsDeprecatedInVersion(version_current.Major, version_current.Minor))
                    {
                        version = avail.DeprecatedFrom.ToVersion();
                        return TargetPlatformResult.DeprecatedInVersion;
                    }
                }
            }

            version = null;
            return TargetPlatformResult.NoProblem;
        }

        /// <summary>
        /// The default means available everywhere, which makes CheckTargetPlatform skip every
        /// check.
        /// </summary>
        internal virtual LibraryNodeCompatibility Compatibility => LibraryNodeCompatibility.AnySingleton;

        /// <summary>
        /// Null when no texts are stored.
        /// </summary>
        string INodeWithSeeAlso.SeeAlso => _texts?.ResolveSeeAlso();

        #region INodeWithLocation

        /// <summary>
        /// The span is looked up by the enclosing LibraryNode; null when there is none.
        /// </summary>
        public override INodeSpan NodeSpan => ((ILibraryNodeLocation)LibraryNode)?.GetNodeSpan(this);

        #endregion

        #region INodeWithHelp

        /// <summary>
        /// A help URL is returned only when the enclosing LibraryNode implements
        /// ILibraryNodeLocation and finds a URI for this node.
        /// </summary>
        public override string F1HelpUrl => LibraryNode is ILibraryNodeLocation lc && lc.TryGetHelpUri(this, out string uri) ? uri : null;

        protected void StoreUri(string uri)
        {
            if (!string.IsNullOrEmpty(uri))
            {
                var lib = LibraryNode;
                if (lib != null)
                {
                    // extract line number from uri
                    int hashline = uri.IndexOf('#');
                    if (hashline >= 0)
                    {
                        // A suffix that is not a number leaves _line at 0, the value TryParse sets
                        // on failure.
                        int.TryParse(uri.Substring(hashline + 1), out _line);
                        uri = uri.Remove(hashline);
                    }

                    // A URI that held only '#' and a suffix is empty by now and is not packed.
                    if (!string.IsNullOrEmpty(uri))
                    {
                        _uri = LibraryNode.PackUri(uri);
                    }
                }
            }
        }

        /// <summary>
        /// The line is returned even when no URI was stored; the result is true only when a URI
        /// unpacks.
        /// </summary>
        internal bool TryGetUri(out string uri, out int line)
        {
            if (_uri.IsDefault) uri = null;
            else uri = LibraryNode?.UnpackUri(_uri);
            line = _line;

            return uri != null;
        }

        #endregion

        #region Texts + Summary, ReturnsSummary

        /// <summary>
        /// True when a summary can be resolved from the stored texts.
        /// </summary>
        public override bool TryGetSummary(out string summary) => (summary = ResolveSummary()) != null;

        #region Get: Store

        /// <summary>
        /// Picks the text for the library's language and puts it at the head of the chain through
        /// factory, which gets the interned text, whether interning returned a different instance,
        /// the current head and arg. Nothing is stored for null text, for a node with no
        /// LibraryNode, or when no language matches.
        /// </summary>
        void StoreText<TValue>(Renvilia.PHP.Manual.Model.LocalizedString text, Func<string, bool, LibraryNodeText, TValue, LibraryNodeText> factory, TValue arg = default)
        {
            if (text is null)
            {
                return;
            }

            var lib = LibraryNode;
            if (lib != null)
            {
                // we do not need thread synchronization, lazily add value:

                string langid = lib.LangId ?? ManualNodes.DefaultLanguageId;
                string summaryText = null;
                // An exact language match ends the search, and a default-language entry is kept
                // only as a fallback; with language 'de' and entries en and de the German text
                // wins, with en and fr the English text is used.
                foreach (var item in text)
                {
                    if (string.Equals(item.Key, langid, StringComparison.OrdinalIgnoreCase))
                    {
                        // exact match
                        summaryText = item.Value;
                        break;
                    }
                    else if (string.Equals(item.Key, ManualNodes.DefaultLanguageId, StringComparison.OrdinalIgnoreCase))
                    {
                        // fallback on the default language if no better language found
                        summaryText = item.Value;
                    }
                }

                // Empty texts are skipped.
                if (!string.IsNullOrEmpty(summaryText))
                {
                    string internedText = lib.Intern(summaryText);

                    _texts = factory(internedText, !ReferenceEquals(summaryText, internedText), _texts, arg);
                }
            }
        }

        /// <summary>
        /// Stores localized summary.
        /// </summary>
        protected void StoreSummary(Renvilia.PHP.Manual.Model.LocalizedString text)
        {
            // The flag passed to CreateSummary is true when interning returned the same instance
            // that was read from the localized text.
            StoreText<object>(text, (content, interned, next, _) => LibraryNodeText.CreateSummary(content, next, interned == false));
        }

        protected void StoreSummary(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                string internedText = Intern(text);
                // Same flag as in the localized overload: true when Intern returned the very
                // instance passed in.
                _texts = LibraryNodeText.CreateSummary(internedText, _texts, ReferenceEquals(text, internedText));
            }
        }

        protected void StoreSummary(Func<string> getter)
        {
            // Stores the getter itself, so the text is produced only when resolved; the getter is
            // not checked for null.
            _texts = LibraryNodeText.CreateSummary(getter, _texts);
        }

        /// <summary>
        /// Stores localized return summary.
        /// </summary>
        protected void StoreReturnSummary(Renvilia.PHP.Manual.Model.LocalizedString text)
        {
            StoreText<object>(text, (content, interned, next, _) => LibraryNodeText.CreateReturn(content, next, interned == false));
        }

        protected void StoreReturnSummary(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                string internedText = Intern(text);
                _texts = LibraryNodeText.CreateReturn(internedText, _texts, ReferenceEquals(text, internedText));
            }
        }

        protected void StoreSeeAlso(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                string internedText = Intern(text);
                _texts = LibraryNodeText.CreateSeeAlso(internedText, _texts, ReferenceEquals(text, internedText));
            }
        }

        protected void StoreReturnSummary(Func<string> getter)
        {
            _texts = LibraryNodeText.CreateReturn(getter, _texts);
        }

        /// <summary>
        /// Sets localized parameter <paramref name="pindex"/> summary.
        /// </summary>
        protected void StoreParamSummary(Renvilia.PHP.Manual.Model.LocalizedString text, int pindex)
        {
            if (text != null)
            {
                // The parameter index travels through the generic argument into CreateParam.
                StoreText(text, (content, interned, next, _pindex) => LibraryNodeText.CreateParam(content, _pindex, next, interned == false), pindex);
            }
        }

        /// <summary>
        /// Stores dictionary of thrown exceptions with their description.
        /// Formatting: <paramref name="throws"/>(full-exception, throws:localized).
        /// </summary>
        protected void StoreThrows(Dictionary<string/*!*/, Renvilia.PHP.Manual.Model.LocalizedString/*!*/> throws)
        {
            // Each exception adds its own throws entry: its name is interned through this node and
            // passed as the factory argument, and an entry with no text in a usable language adds
            // nothing.
            if (throws != null && throws.Count != 0)
            {
                foreach (var pair in throws)
                {
                    string internedText = this.Intern(pair.Key);
                    StoreText(pair.Value, (text, interned, next, exception) => LibraryNodeText.CreateThrows(exception, text, next, interned == false), internedText);
                }
            }
        }

        #endregion

        #region Resolve

        protected string ResolveSummary() => _texts?.ResolveSummary();

        protected string ResolveReturnSummary() => _texts?.ResolveReturnSummary();

        protected string ResolveParamSummary(int pindex) => _texts?.ResolveParamSummary(pindex);

        /// <summary>
        /// An empty sequence rather than null when nothing was stored.
        /// </summary>
        protected IEnumerable<KeyValuePair<string, string>> ResolveThrows()
            => _texts?.ResolveThrows() ?? EmptyArray<KeyValuePair<string, string>>.Instance;

        #endregion

        #endregion
    }
}

/*
 * Offers code actions that insert getter and setter methods for PHP class fields and promoted
 * constructor parameters. Create stores the project and the candidate fields on the shared
 * instance and yields commands whose arguments carry the get/set choice, a type id, and
 * comma-joined field names. Invoke must run after Create: it parses those arguments, filters the
 * stored fields, builds method text through ImplementGetter and ImplementSetter, sends one
 * workspace edit placing it inside the type's closing brace, and clears the stored fields. A later
 * Create replaces whatever an earlier one stored.
 */
#nullable enable

using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Text;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Renvilia.PHP.LanguageServer.Commands
{
    class ImplementGetterSetter : CommandHandler
    {
        /// <summary>
        /// The constructor is private, so this is the only instance, and _pending and _project are
        /// shared by every caller.
        /// </summary>
        public static readonly ImplementGetterSetter Instance = new ImplementGetterSetter();

        /// <summary>
        /// Fields offered by the latest Create. Invoke reads them, and a null or empty list makes
        /// it warn about an unexpected call order.
        /// </summary>
        IReadOnlyList<FieldDesc>? _pending;
        /// <summary>
        /// Project of the file last passed to Create. It stays null until Create runs and is read
        /// by IsPhp7.
        /// </summary>
        IProject _project = null!;
        #region FieldDesc

        /// <summary>
        /// Encapsulates an information about a class field.
        /// </summary>
        public struct FieldDesc
        {
            /// <summary>
            /// The type containig the field.
            /// </summary>
            public TypeDecl ContainingType;
            /// <summary>
            /// Field name.
            /// </summary>
            public VariableName Name;
            /// <summary>
            /// Type reference of the field, if specified.
            /// </summary>
            public TypeRef? Type;
            /// <summary>
            /// Field phpdoc, if specified.
            /// </summary>
            public IDocBlock? DocBlock;
            /// <summary>
            /// Whether the field is static.
            /// </summary>
            public bool IsStatic;

            /// <summary>
            /// Source unit containig the field.
            /// </summary>
            public PhpSourceUnit SourceUnit => (PhpSourceUnit)ContainingType.ContainingSourceUnit;

            /// <summary>
            /// Creates a field descriptor from a structure field.
            /// </summary>
            public static FieldDesc From(FieldDecl f)
            {
                // Modifiers, type and phpdoc belong to the declaring list, not to the single
                // field. Without a list the descriptor is non-static and has no type and no doc.
                var l = (FieldDeclList?)f.ContainingElement;

                return new FieldDesc()
                {
                    ContainingType = f.ContainingType,
                    Name = f.Name,
                    IsStatic = l != null && SyntaxFacts.IsStatic(l.Modifiers),
                    Type = l?.Type,
                    DocBlock = l?.PHPDoc,
                };
            }

            /// <summary>
            /// Creates a field descriptor from a promoted constructor parameter.
            /// </summary>
            public static FieldDesc From(FormalParam p)
            {
                // For a promoted parameter, staticness comes from its constructor property flags
                // and the type from its hint. The containing type is assumed non-null here.
                return new FieldDesc()
                {
                    ContainingType = p.ContainingType!,
                    Name = p.Name.Name,
                    IsStatic = SyntaxFacts.IsStatic(p.ConstructorPropertyFlags),
                    Type = p.TypeHint,
                    DocBlock = p.GetPHPDoc(),
                };
            }
        }

        #endregion
        #region Construction

        ImplementGetterSetter()
        {
        }

        /// <summary>
        /// The same helper names the generated methods and titles the commands, so the titles match
        /// the code that gets inserted.
        /// </summary>
        static string BuildName(StringExtension.NamingConvention convention, string ms, string s)
        {
            return ms.AdjustIdentifier(s, convention);
        }

        /// <summary>
        /// Joins the type name and its start offset, e.g. type Foo at offset 120 gives "Foo$120".
        /// The offset tells apart same-named types in one file.
        /// </summary>
        static string BuildId(TypeDecl type)
        {
            return $"{type.Name}${type.Span.Start}";
        }

        /// <summary>
        /// Splits at the first '$', e.g. "Foo$120" gives "Foo" and 120. A missing '$', or one at
        /// index 0, throws InvalidOperationException. A non-numeric tail makes int.Parse throw.
        /// </summary>
        static bool ParseId(string id, out string typename, out int pos)
        {
            var pe = id.IndexOf('$');
            if (pe > 0)
            {
                typename = id.Remove(pe);
                pos = int.Parse(id.AsSpan(pe + 1), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }

            // nope
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Only a result equal to false counts as below PHP 7. Any other result enables the ":
        /// self" return type.
        /// </summary>
        bool IsPhp7()
        {
            var phpVer = _project.IsPhpVersionOrHigher(7, 0);
            return phpVer != false;
        }

        /// <summary>
        /// Get field type explicitly specified in code or via phpdoc.
        /// </summary>
        /// <param name="f">Field descriptor.</param>
        /// <param name="specifiedTypeName">Type declared in code.</param>
        /// <param name="phpdocTypeName">Type specified in phpdoc.</param>
        private void ResolveFieldType(FieldDesc f, out string? specifiedTypeName, out string phpdocTypeName)
        {
            var ctype = f.ContainingType;
            var phpdoc = f.DocBlock;
            // Defaults: no type in the signature, and "mixed" in the phpdoc.
            specifiedTypeName = null;
            phpdocTypeName = "mixed";

            // A declared type wins. It is used verbatim in the signature and converted with the
            // type's naming context for the phpdoc.
            if (f.Type != null)
            {
                specifiedTypeName = f.Type.ToString();
                phpdocTypeName = f.Type.ToPHPDocTypeName(false, ctype.GetNamingContext(), false);
                return;
            }

            // Without a declared type, only the phpdoc gets a type, taken from a var-style tag.
            // The signature stays untyped.
            var typeNameProvider = phpdoc?.GetElementOfType<Renvilia.PHP.DocComments.Tags.TypeVarDescTag>();
            if (typeNameProvider != null)
            {
                phpdocTypeName = typeNameProvider.GetTypeNameString();
                return;
            }
        }

        /// <summary>
        /// Writes each summary line trimmed and prefixed with " * ", and returns the first one. For
        /// example, summary "Name.\n  More" adds " * Name." and " * More" and gives "Name.".
        /// firstLine stays null when there is no summary.
        /// </summary>
        static void SplitSummaryToPhpDoc(ref ValueList<string> bldr, IDocBlock? phpdoc, out string? firstLine)
        {
            firstLine = null;
            if (phpdoc != null && phpdoc.HasSummary(out var summary))
            {
                foreach (var line in summary.AsSpan().SplitEx("\n"))
                {
                    var lineStr = line.Trim().ToString();
                    bldr.Add(" * " + line.Trim().ToString());
                    firstLine ??= lineStr;
                }
            }
        }

        IReadOnlyList<string> ImplementGetter(FieldDesc p, ServerOptions serverOptions, IPHPDocSetting phpdocSetting, string snippet)
        {
            var bldr = new ValueList<string>();

            // With no configured snippet, the getter simply returns the property.
            if (string.IsNullOrWhiteSpace(snippet)) snippet = "return {PROPERTY};";

            var fieldname = p.Name.Value;
            var isstatic = p.IsStatic;
            var phpdoc = p.DocBlock;

            ResolveFieldType(p, out var specifiedTypeName, out var phpdocTypeName);

            if (phpdocSetting.GetterSetter.IsEnabled()) // Generate phpdoc
            {
                bldr.Add("/**");
                // A configured placeholder replaces the copied field summary. An empty placeholder
                // leaves no summary line at all.
                if (phpdocSetting.GetterSetter?.SummaryPlaceHolder is string spholder)
                {
                    if (spholder != string.Empty) bldr.Add(" * " + spholder);
                }
                else
                {
                    SplitSummaryToPhpDoc(ref bldr, phpdoc, out _);
                }
                bldr.Add(" * @return " + phpdocTypeName);
                bldr.Add(" */");
            }

            // A return type is added only when the field declares one, e.g. a string field gives
            // "(): string {", while an untyped field gives "() {".
            bldr.Add($"public {(isstatic ? "static " : "")}function {BuildName(serverOptions.NamingConvention, "get", fieldname)}(){(string.IsNullOrEmpty(specifiedTypeName) ? "" : ": ")}{specifiedTypeName} {{");
            // For a static field count, {PROPERTY} becomes "self::$count" and {THIS} becomes
            // empty.
            snippet = snippet
                .Replace("{PROPERTY}", (isstatic ? "self::$" : "$this->") + fieldname)
                .Replace("{THIS}", isstatic ? "" : "$this")
                .Replace("{NAME}", fieldname);
            // Tidies what a static "return {THIS};" turns into after substitution.
            snippet = snippet.Replace("return ;", "return;");
            
            // Each body line gets one tab here. Invoke later adds another tab to every line of the
            // method.
            foreach (var l in snippet.AsSpan().EnumerateLines())
            {
                bldr.Add($"\t{l.TrimEnd()}");
            }

            bldr.Add("}");

            return bldr.AsReadOnly();
        }

        IReadOnlyList<string> ImplementSetter(FieldDesc p, ServerOptions serverOptions, IPHPDocSetting phpdocSetting, string snippet)
        {
            var bldr = new ValueList<string>();

            // Default body, e.g. for field x: "$this->x = $x;" followed by "return $this;".
            if (string.IsNullOrWhiteSpace(snippet)) snippet = "{PROPERTY} = ${NAME};\nreturn {THIS};";

            var fieldname = p.Name.Value;
            var isstatic = p.IsStatic;
            var phpdoc = p.DocBlock;

            ResolveFieldType(p, out var specifiedTypeName, out var phpdocTypeName);
            // The setter counts as fluent only when it is non-static and the snippet returns
            // {THIS}, matched case-insensitively. This flag controls both "@return self" and the
            // ": self" return type.
            var issetter = !isstatic && snippet.IndexOf("return {THIS};", StringComparison.OrdinalIgnoreCase) >= 0;
            // Below PHP 7 a fluent setter gets no return type.
            var typeSetter = IsPhp7() ? ": self" : null;

            if (phpdocSetting.GetterSetter.IsEnabled()) // Generate phpdoc
            {
                bldr.Add("/**");
                // Stays empty when a placeholder is used, so the @param line carries no
                // description. Otherwise it receives the first summary line, or null when there is
                // none, which interpolates as empty.
                string? fl = string.Empty;
                if (phpdocSetting.GetterSetter?.SummaryPlaceHolder is string spholder)
                {
                    if (spholder != string.Empty) bldr.Add(" * " + spholder);
                }
                else
                {
                    SplitSummaryToPhpDoc(ref bldr, phpdoc, out fl);
                }
                bldr.Add($" * @param {phpdocTypeName} ${fieldname} {fl}");
                if (issetter)
                {
                    bldr.Add(" * @return self");
                }

                bldr.Add(" */");
            }

            // For example, a non-static int field x with the default snippet on PHP 7 gives
            // "public function …(int $x): self {".
            bldr.Add($"public {(isstatic ? "static " : "")}function {BuildName(serverOptions.NamingConvention, "set", fieldname)}({specifiedTypeName}{(string.IsNullOrEmpty(specifiedTypeName) ? "" : " ")}${fieldname}){(issetter ? typeSetter : "")} {{");
            snippet = snippet
                .Replace("{PROPERTY}", (isstatic ? "self::$" : "$this->") + fieldname)
                .Replace("{THIS}", isstatic ? "" : "$this")
                .Replace("{NAME}", fieldname)
                .Replace("return ;", "return;");

            foreach (var l in snippet.AsSpan().EnumerateLines())
            {
                bldr.Add($"\t{l.TrimEnd()}");
            }

            bldr.Add("}");

            return bldr.AsReadOnly();
        }

        #endregion

        public IEnumerable<Command> Create(ServerOptions options, IFileInfo node, IReadOnlyList<FieldDesc> fields)
        {
            // State is stored before the empty check, so even an empty call replaces earlier
            // pending fields.
            _project = node.Project;
            _pending = fields;

            if (fields == null || fields.Count == 0)
                yield break;

            // A single field gets three commands, titled with the actual method names and passing
            // the field name directly.
            if (fields.Count == 1)
            {
                var f = fields[0];
                var n = f.Name.Value;
                var id = BuildId(f.ContainingType);
                yield return new Command(
                    $"Add {BuildName(options.NamingConvention, "get", n)} and {BuildName(options.NamingConvention, "set", n)}",
                    Command, new object[] { GetSetEnum.GetSet.ToString(), id, n });
                yield return new Command(
                    $"Add {BuildName(options.NamingConvention, "get", n)}",
                    Command, new object[] { GetSetEnum.Get.ToString(), id, n });
                yield return new Command(
                    $"Add {BuildName(options.NamingConvention, "set", n)}",
                    Command, new object[] { GetSetEnum.Set.ToString(), id, n });
                yield break;
            }

            // group by type
            foreach (var g in fields.GroupBy(f => f.ContainingType))
            {
                // id: TypeName$typenamepos
                var id = BuildId(g.Key);
                var fn = string.Join(",", g.Select(f => f.Name.Value));
                // add [fn] methods
                yield return new Command(
                    $"Add getters and setters within {g.Key.QualifiedName.Name}",
                    Command, new object[] { GetSetEnum.GetSet.ToString(), id, fn });

                // commands: Add getters in ... Add setters in ...
                yield return new Command(
                    $"Add getters within {g.Key.QualifiedName.Name}",
                    Command, new object[] { GetSetEnum.Get.ToString(), id, fn });
                yield return new Command(
                    $"Add setters within {g.Key.QualifiedName.Name}",
                    Command, new object[] { GetSetEnum.Set.ToString(), id, fn });
            }
        }

        /// <summary>
        /// Commandname.
        /// </summary>
        public override string Command => "renvilia:implementgettersetter";

        /// <summary>
        /// These are bit flags with GetSet equal to Get | Set, so the tests in Invoke select both
        /// kinds for GetSet. They travel as names through ToString and Enum.Parse.
        /// </summary>
        enum GetSetEnum
        {
            Get = 1,
            Set = 2,
            GetSet = 3,
        }

        public override void Invoke(IWorkspaceHost host, JsonElement[] arguments)
        {
            if (_pending == null || _pending.Count == 0)
            {
                host.MessageWriter.WriteMessage($"Command '{Command}' failed. It has been called in an unexpected order.", MessageType.Warning);
                return;
            }

            // The edit targets the source unit of the first pending field, which is the file
            // handed to Create.
            var first = _pending[0];
            var sourceUnit = first.SourceUnit;

            // An edit is not applied while the syntax tree is incomplete.
            if (sourceUnit.HasIncompleteAst)
            {
                // Cannot apply edit to incomplete AST
                host.MessageWriter.SendShowMessage("Fix the syntax errors first.", MessageType.Info);
                return;
            }

            var options = host.Options;

            // arg0: GetSetEnum
            var getset = Enum.Parse<GetSetEnum>(arguments[0].ReadString());
            // arg1: [TypeId] full name
            ParseId(arguments[1].ReadString(), out var typename, out var pos);
            // arg2: [FieldName]* separated by coma
            var names = new HashSet<string>(arguments[2].ReadString().Split(',', StringSplitOptions.RemoveEmptyEntries));

            // A field must match by name, by type name, and by the type's start offset from the
            // id. The query is lazy and runs in the loop below.
            var selected = _pending
                .Where(f => names.Contains(f.Name.Value) && f.ContainingType.Span.Start == pos && f.ContainingType.Name.ToString() == typename);

            TypeDecl? type = null;
            var lines = new List<string>();

            // Per field, a getter comes first and then a setter. An empty string separates
            // consecutive methods.
            foreach (var fld in selected)
            {
                type = fld.ContainingType;

                if ((getset & GetSetEnum.Get) != 0)
                {
                    if (lines.Count != 0) lines.Add(string.Empty);
                    lines.AddRange(ImplementGetter(fld, host.Options, host.PHPDocSetting, options.GetterSnippet!));
                }

                if ((getset & GetSetEnum.Set) != 0)
                {
                    if (lines.Count != 0) lines.Add(string.Empty);
                    lines.AddRange(ImplementSetter(fld, host.Options, host.PHPDocSetting, options.SetterSnippet!));
                }
            }

            // type is still null when no stored field matched the arguments.
            if (type == null)
            {
                host.MessageWriter.WriteMessage($"Command '{Command}' failed. No matching field was found.", MessageType.Warning);
                return;
            }

            // Uses the configured line break, falling back to "\n".
            var newline = options.BaseFormatSettings.NewLineString() ?? "\n";
            // Every line gets a further tab and a line break. The blank separators therefore
            // become a lone tab.
            var delta = string.Join(default(string), lines.Select(l => "\t" + l + newline));

            // Inserts at the last character of the type span, i.e. before its final character,
            // with a zero-length range. The text starts with a line break.
            var loc = type!.Span.End - 1;
            var pos2 = loc.ToPosition(sourceUnit.LineBreaks);

            SendApplyEdit(host.MessageWriter, new ApplyWorkspaceEditParams()
            {
                label = "Implement getter/setter",
                edit = new WorkspaceEdit(
                    sourceUnit.FilePath.ToUri(),
                    new TextEdit[] { new TextEdit(new Renvilia.LanguageServer.Protocol.Range(pos2, 0), newline + delta) }
                ),
            });

            // Clearing the fields makes a repeated Invoke warn instead of inserting the methods
            // twice.
            _pending = null;
        }
    }
}

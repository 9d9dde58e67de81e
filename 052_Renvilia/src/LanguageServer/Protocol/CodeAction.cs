/*
 * Models a code action and the server-side logic that orders, deduplicates and merges lists of
 * them. CodeAction carries the serialized protocol fields plus the JSON-ignored SortKey, IsFree
 * and Info, which never reach the client. CodeActionComparer sorts by SortKey, then by title and
 * diagnostics, and treats titles that are equal after trimming as duplicates. TryMerge folds a
 * second action with the same Info.Id into the first by combining their commands, diagnostics and
 * edits. CodeActionKind maps the refactoring engine's action types to protocol kind strings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    // https://microsoft.github.io/language-server-protocol/specifications/specification-3-14/#codeAction 
    public sealed class CodeAction
    {
        [JsonPropertyName("title")]
        public string title { get; set; }

        [JsonPropertyName("detail")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Detail { get; set; }

        [JsonPropertyName("kind")]
        public string kind { get; set; }

        /// <summary>
        /// Always written, even when empty. It defaults to an empty array, and Compare reads its
        /// Length while TryMerge concatenates it.
        /// </summary>
        [JsonPropertyName("diagnostics")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public Diagnostic[] diagnostics { get; set; } = Array.Empty<Diagnostic>();

        [JsonPropertyName("isPreferred")]
        public bool IsPreferred { get; set; }

        [JsonPropertyName("disabled")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public CodeActionDisabled disabled { get; set; }

        [JsonPropertyName("edit")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WorkspaceEdit edit { get; set; }

        [JsonPropertyName("command")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Command command { get; set; }

        /// <summary>
        /// A default JsonElement is omitted, so actions created without data send no data field.
        /// </summary>
        [JsonPropertyName("data")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonElement data { get; set; }

        /// <summary>
        /// Primary ordering key for CodeActionComparer; lower values sort first.
        /// </summary>
        [JsonIgnore]
        public int SortKey { get; set; }

        [JsonIgnore]
        public bool IsFree { get; set; }

        /// <summary>
        /// TryMerge reads Info.Id, so actions passed to it need Info set.
        /// </summary>
        [JsonIgnore]
        public global::Renvilia.PHP.Refactoring.CodeActions.CodeActionInfo Info { get; set; }

        public CodeAction() { }

        /// <summary>
        /// Wraps the edits for one document URI into a WorkspaceEdit and passes it to the
        /// title-and-edit constructor.
        /// </summary>
        public CodeAction(string title, string uri, params TextEdit[] changes) : this(title, new WorkspaceEdit(uri, changes))
        {
            // Nothing to do.
        }

        public CodeAction(string title, WorkspaceEdit edit)
        {
            this.title = title;
            this.edit = edit;
        }

        /// <summary>
        /// The action's title is copied from the command.
        /// </summary>
        public CodeAction(Command command)
        {
            this.title = command.title;
            this.command = command;
        }

        public override string ToString()
        {
            // Produces debugging text such as "[quickfix] Import class" for an action with that
            // kind and title.
            return $"[{kind}] {title}";
        }
    }

    public sealed class CodeActionDisabled
    {
        [JsonPropertyName("reason")]
        public string Reason { get; set; }
    }

    internal sealed class CodeActionComparer : System.Collections.Generic.IEqualityComparer<CodeAction>, System.Collections.Generic.IComparer<CodeAction>
    {
        public static readonly CodeActionComparer Instance = new CodeActionComparer();

        public int Compare(CodeAction a, CodeAction b)
        {
            // A null action sorts after any action. Ties fall through SortKey, then the backslash
            // count in the title, then the ordinal title, then the diagnostic count. For equal
            // SortKeys, "Use Foo" (0 backslashes) comes before "Use \App\Foo" (2).
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            var result = a.SortKey - b.SortKey;
            if (result == 0)
            {
                // prefer shorter titles first - typically not qualified names
                result = global::Renvilia.PHP.Syntax.StringUtils.CharsCount(a.title, '\\') - global::Renvilia.PHP.Syntax.StringUtils.CharsCount(b.title, '\\');
                if (result == 0)
                {
                    result = string.Compare(a.title, b.title, StringComparison.Ordinal);

                    if (result == 0)
                    {
                        result = b.diagnostics.Length - a.diagnostics.Length; // descending order
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Titles are compared after trimming, and GetHashCode uses the trimmed title as well.
        /// </summary>
        public bool Equals([System.Diagnostics.CodeAnalysis.AllowNull] CodeAction a, [System.Diagnostics.CodeAnalysis.AllowNull] CodeAction b)
        {
            if (ReferenceEquals(a, b))
                return true;

            // Two distinct non-null actions match when their titles are ordinally equal after
            // trimming, so "Import Foo " and " Import Foo" are duplicates. A single null never
            // equals a non-null action.
            if (a != null && b != null)
            {
                // consider as the same CodeActions: UseClass and UseClassWithConflict
                return a.title.AsSpan().Trim().Equals(b.title.AsSpan().Trim(), StringComparison.Ordinal);
            }

            // different
            return false;
        }

        /// <summary>
        /// Hashes the trimmed title, so titles that Equals treats as the same also share a hash;
        /// null hashes to 0.
        /// </summary>
        public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] CodeAction a) => a == null ? 0 : string.GetHashCode(a.title.AsSpan().Trim());
    }

    internal static class CodeActionExtensions
    {
        /// <summary>
        /// An action qualifies for merging only if it exists and is not disabled.
        /// </summary>
        private static bool IsSimpleEdit(CodeAction a) => a != null && a.disabled == null;

        // NOTE: be more careful (command.arguments length) if you would like to use this for actions of different types (select flags etc..)
        public static bool TryMerge(this CodeAction a, CodeAction b)
        {
            Command command;
            // Merging needs both actions enabled, the same Info.Id, and commands that
            // CommandExtensions.TryCombine can join. On success only a changes: it gets the
            // combined command and a's diagnostics followed by b's. b's edit is then added to a's
            // edit, or becomes a's edit when a has none. On a false result a is left untouched.
            if (IsSimpleEdit(a) && IsSimpleEdit(b))
            {
                if (a.Info.Id == b.Info.Id) //used for UseFile single/multiple actions
                {
                    if (CommandExtensions.TryCombine(a.command, b.command, out command))
                    {
                        a.command = command;
                        a.diagnostics = global::Renvilia.PHP.Syntax.ArrayUtils.Concat(a.diagnostics, b.diagnostics);
                        if (a.edit != null)
                        {
                            a.edit.Add(b.edit);
                        }
                        else
                        {
                            a.edit = b.edit;
                        }

                        return true;
                    }
                }
            }
            return false;
        }
    }

    static class CodeActionKind
    {
        // code action kinds of the protocol
        public const string QuickFix = "quickfix";
        public const string Refactor = "refactor";
        public const string SourceFixAll = "source.fixAll";
        public const string OrganizeImports = "source.organizeImports";

        public static string From(global::Renvilia.PHP.Refactoring.CodeActions.CodeActionType a)
        {
            // Only the three refactor types get refactor kinds; every other CodeActionType value
            // maps to quickfix.
            switch (a)
            {
                case global::Renvilia.PHP.Refactoring.CodeActions.CodeActionType.Refactor: return "refactor";
                case global::Renvilia.PHP.Refactoring.CodeActions.CodeActionType.RefactorExtract: return "refactor.extract";
                case global::Renvilia.PHP.Refactoring.CodeActions.CodeActionType.RefactorInline: return "refactor.inline";
                default: return "quickfix";
            }
        }
    }
}

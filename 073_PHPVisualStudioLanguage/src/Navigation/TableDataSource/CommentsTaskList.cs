using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    internal sealed class CommentsTaskList
    {
        const string PhpDocTodo = "@todo";

        /// <summary>
        /// Analyses given source for the code and emits tasks which should appear in the Tasklist.
        /// TODO and Comment task tokens.
        /// </summary>
        public static IEnumerable<TaskItem> EnumerateCommentTasks(GlobalCode ast, string code, CommentsTaskTokens commentTaskTokens)
        {
            ExceptionUtils.ThrowIfNull(ast);
            ExceptionUtils.ThrowIfNull(code);

            ICodeComments codecomments = AstHelpers.GetCodeComments(ast);
            // Null comment info means there is nothing to report, and the sequence is empty.
            if (codecomments == null)
            {
                yield break;
            }

            var phplinecomments = codecomments.PhpLineComments;
            var phpdocComments = ((IDocBlocksContainer)codecomments).PhpDocBlocks;

            if (phplinecomments != null && phplinecomments.Count != 0 && commentTaskTokens != null)
            {
                // document comments
                var tokenspriorities = commentTaskTokens.Tokens;
                if (tokenspriorities != null && tokenspriorities.Count != 0)
                {
                    // analyse line comments - documentation says "TODO: ..." and "HACK: ..."

                    for (int i = 0; i < phplinecomments.Count; i++)
                    {
                        var comment = phplinecomments[i];
                        var tokstr = TextUtils.AsSpan(code, comment); // pure comment, without trimming
                        int p; // position within the token

                        // skip `///`, `//' or `#`
                        for (p = 0; p < tokstr.Length && (tokstr[p] == '/' || tokstr[p] == '#'); p++) { }

                        if (p < tokstr.Length)
                        {
                            // check token
                            for (int t = 0; t < tokenspriorities.Count; t++)
                            {
                                var tp = tokenspriorities[t];

                                if (tp != null && tp.Text != null)
                                {
                                    // A token matches when StartsWithWord returns true, or when it
                                    // returns false but sets end to something other than -1 and
                                    // the token is followed by the comment's end or by whitespace,
                                    // ':', ';', '?' or '!'.
                                    if (Utils.StartsWithWord(tokstr, tp.Text, p, out var end) ||
                                        end != -1/*ignore case*/ && (end == tokstr.Length || IsCommentTokenSeparator(tokstr[end])))
                                    {
                                        p = end - tp.Text.Length; // starting position within the token

                                        var text = tokstr.Slice(p).Trim().ToString();

                                        yield return new TaskItem(comment, text, ToVSTASKPRIORITY(tp.Priority));
                                        // Only the first matching token produces an item for each
                                        // comment, so token order decides which priority wins.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (phpdocComments != null && phpdocComments.Count != 0)
            {
                // phpdoc comments
                for (int i = 0; i < phpdocComments.Count; i++)
                {
                    var comment = phpdocComments[i];
                    if (comment != null && TextUtils.AsSpan(code, ((ITreeNode)comment).Span).IndexOf(PhpDocTodo.AsSpan(), StringComparison.Ordinal) >= 0)   // quick check
                    {
                        foreach (var todo in DocCommentExtensions.OfType<TodoTag>(comment))
                        {
                            // "TODO: ..."
                            yield return new TaskItem(todo.NameSpan, todo.ToString(), VSTASKPRIORITY.TP_NORMAL);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper method that converts priority of a comment token to Visual Studio priority.
        /// </summary>
        static VSTASKPRIORITY ToVSTASKPRIORITY(CommentTaskPriority priority) => (VSTASKPRIORITY)priority;

        /// <summary>
        /// After comment token there should be separator.
        /// </summary>
        static bool IsCommentTokenSeparator(char ch) => char.IsWhiteSpace(ch) || ch == ':' || ch == ';' || ch == '?' || ch == '!';
    }
}

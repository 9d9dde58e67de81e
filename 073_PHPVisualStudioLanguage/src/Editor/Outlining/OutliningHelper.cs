/*
 * Builds the collapsible outlining regions and structure-guide tags for a PHP editor buffer.
 * EnumerateRegions takes a parsed GlobalCode and, only when its source unit has a text snapshot,
 * adds regions from phpdoc blocks, block comments and open/close script tag pairs, then runs a
 * tree visitor that adds code-block regions. The visitor keeps a stack of namespace, class and
 * function tags, so each new tag records its innermost enclosing one as its parent.
 * RegionsFromFragmentsHelper is a separate path that works from a token buffer's fragment list; it
 * pairs region start and end markers with a stack and reports unmatched markers into an error
 * list. Every tag gets a hint text from HintText, which trims the block, strips the common
 * indentation and keeps at most 12 lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.Editor.Outlining;
using PHP.VisualStudio.Language.Editor.Structure;
using PHP.VisualStudio.Language.Editor;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes;
using Renvilia;
using Renvilia.PHP.CodeSense.Parser.Fragments;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using Span = Renvilia.PHP.Text.Span;

namespace PHP.VisualStudio.Language.Editor.Outlining
{
    /// <summary>
    /// Static helpers shared by both region-collection paths; the two extension methods filter
    /// finished tags by the user's options.
    /// </summary>
    internal static class OutliningHelper
    {
        /// <summary>
        /// Maps a tag's block type to the option that enables folding it; any block type not listed
        /// in the switch is foldable with no option check.
        /// </summary>
        public static bool IsOutliningRegionEnabled(this PhpBlockTag b, IAdvancedOptions options)
        {
            switch (b.BlockType)
            {
                default:
                    return true;
                case BlockTypes.ScriptBlock:  return options.OutlinePhpScriptTags;
                case BlockTypes.Region:       return options.OutlineRegions;
                case BlockTypes.Code:         return options.OutlineCodeBlocks;
                case BlockTypes.Comment:      return options.OutlineComments;
                case BlockTypes.DocComment:   return options.OutlinePhpDoc;
            }
        }
        /// <summary>
        /// Decides whether a vertical guideline is drawn for the tag. Class and function tags
        /// follow the declarations option, plain code blocks and trait adaptation blocks never get
        /// a guide, and every other type follows the general code-guides option.
        /// </summary>
        public static bool IsGuidelinesEnabled(this PhpBlockTag b, IAdvancedOptions options)
        {
            switch (b.BlockType)
            {
                default:
                    return options.CodeGuidesEnabled;
                case BlockTypes.Class:
                case BlockTypes.Function:
                    return options.DeclarationsGuidesEnabled;
                case BlockTypes.Code:
                case BlockTypes.TraitUse:
                    return false;     
            }
        }

        /// <summary>
        /// Gets the position at offset after skipping the whitespaces that precede it.
        /// </summary>
        static int WSStart(string code, int position)
        {
            // Walks left while the previous character is whitespace, including newlines. Example:
            // in "a  {" with position 3, indexes 2 and 1 are spaces and index 0 is 'a', so the
            // result is 1; text that is all whitespace before position returns 0.
            for (int prev; position > 0; position = prev) // skips whitespaces
                if (char.IsWhiteSpace(code, (prev = position - 1)) == false)
                    break;

            return position;
        }

        /// <summary>
        /// Gets hint text from given comment.
        /// Eats space at the begining of the lines so we show the more clear format.
        /// </summary>
        static object HintText(ITextSnapshot snapshot, Span span)
        {
            // Reads the span's text from the snapshot and hands it to the span-based overload.
            return HintText(snapshot.GetText(span.ToVsSpan()).AsSpan());
        }
        static object HintText(ReadOnlySpan<char> str)
        {
            // Trimming first keeps blank leading and trailing lines out of the 12-line limit and
            // removes the first line's indentation.
            str = str.Trim();

            var builder = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();

            const int MaxHintLines = 12;

            // skipws starts at int.MaxValue so that any real indentation is smaller; if no later
            // line has content it stays there, and the second pass then drops every line after the
            // first.
            int skipws = int.MaxValue, lines = 0;

            foreach (var line in str.SplitLines())
            {
                if (++lines > MaxHintLines)
                    break;

                if (lines > 1)
                {
                    // Lines that are only whitespace return a negative index and do not lower the
                    // minimum.
                    var indent = line.IndexOfNonWhiteSpace();
                    if (indent >= 0 && indent < skipws)
                        skipws = indent;
                }
            }

            lines = 0;

            foreach (var line in str.SplitLines())
            {
                // From the 13th line on, one extra line holding "..." is appended and the loop
                // stops.
                if (++lines > MaxHintLines)
                {
                    builder.AppendLine();
                    builder.Append(TripleDot);
                    break;
                }

                // Whitespace-only lines are skipped until something has been written. After that,
                // any line no longer than skipws, such as an empty line in the middle, is dropped
                // rather than emitted as a blank line.
                if (builder.Length != 0 || line.IsWhiteSpace() == false)
                    if (lines == 1)
                        builder.Append(line.TrimEnd().ToString());
                    else if (skipws < line.Length)
                    {
                        builder.AppendLine();
                        builder.Append(line.Slice(skipws).TrimEnd().ToString());
                    }
            }

            // Takes the built string and returns the builder to the shared pool, so the builder
            // must not be used after this call.
            return Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(builder);
        }

        /// <summary>
        /// Collapsed text for a phpdoc block. A one-line summary is returned trimmed, a multi-line
        /// summary becomes its first line plus " ..." (for example "Loads data.\nMore" gives "Loads
        /// data. ..."), and a block without a summary gives "...".
        /// </summary>
        static string SummaryText(Renvilia.PHP.Ast.DocBlock.IDocBlock phpdoc)
        {
            if (phpdoc.HasSummary(out var summaryText))
            {
                var firstNewline = summaryText.IndexOf('\n');
                if (firstNewline < 0)
                {
                    return summaryText.Trim();
                }
                else
                {
                    return summaryText.AsSpan(0, firstNewline).Trim().ToString() + " ...";
                }
            }

            return TripleDot;
        }

        /// <summary>
        /// Shared ellipsis, used both as the summary fallback and as the marker for a truncated
        /// hint.
        /// </summary>
        private const string TripleDot = "...";

        /// <summary>
        /// Collect regions from source code comments and code blocks.
        /// </summary>
        /// <returns>List of regions to be hidden.</returns>
        public static List<PhpBlockTag> EnumerateRegions(Renvilia.PHP.Syntax.Ast.GlobalCode ast, IAdvancedOptions options)
        {
            // 64 is only the starting capacity; the list grows as needed.
            var tags = new List<PhpBlockTag>(64);

            // Both helpers need a snapshot to map spans to lines. Without one, an empty list is
            // returned. Comment tags are added before code tags, and the list keeps that order.
            if (ast.ContainingSourceUnit.GetTextSnapshot() != null)
            {
                RegionsFromCommentsHelper.AddHiddenRegionsFromComments(tags, ast, options);
                RegionsFromCodeBlocks.AddHiddenRegions(tags, ast);
            }
            return tags;
        }

        /// <summary>
        /// Adds regions for multi-line comments and script blocks, using the comment data gathered
        /// on the AST rather than walking the tree.
        /// </summary>
        static class RegionsFromCommentsHelper
        {
            static bool IsWhitespace(string str, int from, int to)
            {
                for (int i = from; i < to; i++)
                    if (!char.IsWhiteSpace(str[i]))
                        return false;
                return true;
            }

            static int EndingWhitespaces(string str)
            {
                if (string.IsNullOrEmpty(str))
                    return 0;

                int last = str.Length - 1;
                for (; last >= 0; last--)
                    if (!char.IsWhiteSpace(str[last]))
                        break;

                // Counts trailing whitespace. Example: "abc  " stops at index 2 and returns 5 - 2
                // - 1 = 2; an all-whitespace string ends at -1 and returns its full length.
                return str.Length - last - 1;
            }

            public static void AddHiddenRegionsFromComments(List<PhpBlockTag> tags, Renvilia.PHP.Syntax.Ast.GlobalCode ast, IAdvancedOptions options)
            {
                // Either argument being null makes the method add nothing.
                if (tags == null || ast == null) return;

                var cmts = ast.GetCodeComments();
                var snapshot = ast.ContainingSourceUnit.GetTextSnapshot();
                if (snapshot == null)
                    return;

                // phpdoc blocks
                if (cmts.PhpDocBlocks != null)
                {
                    for (int i = 0; i < cmts.PhpDocBlocks.Count; i++)
                    {
                        var doc = cmts.PhpDocBlocks[i];
                        var phpcoment = doc.Span;
                        // A comment that sits on a single line cannot fold, so only multi-line
                        // ones get a tag.
                        if (SpanUtils.IsMultiline(phpcoment, snapshot))
                        {
                            tags.Add(new PhpBlockTag(snapshot, phpcoment.ToVsSpan(), phpcoment.ToVsSpan(), options.OutlineCommentsInitially, false
                                , "/** " + SummaryText(doc) + " */", HintText(snapshot, phpcoment), BlockTypes.DocComment));
                        }
                    }
                }
                if (cmts.PhpBlockComments != null)
                {
                    for (int i = 0; i < cmts.PhpBlockComments.Count; i++)
                    {
                        var phpcoment = cmts.PhpBlockComments[i];
                        if (SpanUtils.IsMultiline(phpcoment, snapshot))
                        {
                            var line = snapshot.GetLineFromPosition(phpcoment.Start).Extent;
                            var linestr = line.GetText();

                            tags.Add(new PhpBlockTag(snapshot, phpcoment.ToVsSpan(), phpcoment.ToVsSpan(), options.OutlineCommentsInitially, false
                                , linestr.Substring(phpcoment.Start - (int)line.Start).TrimEnd() + " ...", HintText(snapshot, phpcoment), BlockTypes.Comment));
                        }
                    }
                }

                // <?php ... ?>
                if (cmts.PhpOpenTags != null)
                    foreach (var opentag in cmts.PhpOpenTags)
                    {
                        // Each entry pairs an opening tag with its closing tag; the region runs
                        // from the start of the first to the end of the second.
                        var start = opentag.Item1;
                        var end = opentag.Item2;
                        var whole = Span.FromBounds(start.Start, end.End);

                        if (SpanUtils.IsMultiline(whole, snapshot))
                        {
                            // Script blocks never start collapsed and always show the fixed text
                            // "<?php ?>".
                            tags.Add(new PhpBlockTag(snapshot, whole.ToVsSpan(), whole.ToVsSpan(), defaultCollapsed: false, false, "<?php ?>", HintText(snapshot, whole), BlockTypes.ScriptBlock));
                        }
                    }
            }
        }
        /// <summary>
        /// Tree visitor that adds tags for code blocks. Only namespaces, classes, functions,
        /// methods and closures are pushed onto the stack. Other blocks are added with the current
        /// parent but never become parents themselves.
        /// </summary>
        sealed class RegionsFromCodeBlocks : Renvilia.PHP.Syntax.TreeVisitor
        {
            private readonly List<PhpBlockTag> _tags;
            private readonly ITextSnapshot _snapshot;
            private readonly string _code;

            /// <summary>
            /// Innermost open namespace, class or function tag, or null at the top level.
            /// </summary>
            private PhpBlockTag ParentOrNull
            {
                get
                {
                    if (_stack.Count == 0)
                    {
                        return null;
                    }

                    return _stack.Peek();
                }
            }

            /// <summary>
            /// Adds the tag to the output and makes it the parent of every tag added until the
            /// matching PopTag. Each push must be paired with a pop after the children are visited,
            /// or later siblings get the wrong parent.
            /// </summary>
            private void PushTag(PhpBlockTag tag)
            {
                _tags.Add(tag);
                _stack.Push(tag);
            }

            private void PopTag()
            {
                _stack.Pop();
            }

            private readonly System.Collections.Generic.Stack<PhpBlockTag> _stack = new System.Collections.Generic.Stack<PhpBlockTag>();

            private RegionsFromCodeBlocks(List<PhpBlockTag> tags, ITextSnapshot snapshot)
            {
                _tags = tags;
                _snapshot = snapshot;
                // Full buffer text; several visits scan it by character index using AST offsets,
                // so those offsets must index into this snapshot.
                _code = _snapshot.GetText();
            }

            /// <summary>
            /// Determines if given span spans multiple lines.
            /// </summary>
            private bool IsMultiline(Span span) => SpanUtils.IsMultiline(span, _snapshot);

            /// <summary>
            /// Walks back from pos to the start of its line and returns the leftmost non-whitespace
            /// position in that range. Example: for "    $f = function() {" with pos at "function"
            /// (9), the result is 4, the '$'. If only whitespace precedes pos, pos itself is
            /// returned.
            /// </summary>
            private int GetLineBeginning(int pos)
            {
                int b = pos;

                // walk back until the beginning of the line
                while (b >= 0 && NewLineUtils.IsNewLineCharacter(_code[b]) == false)
                {
                    if (!char.IsWhiteSpace(_code[b]))
                        pos = b;
                    b--;
                }

                return pos;
            }

            /// <summary>
            /// Adds regions of the code blocks.
            /// </summary>
            /// <param name="tags">List the regions are added to.</param>
            /// <param name="ast">Parsed global code.</param>
            public static void AddHiddenRegions(List<PhpBlockTag> tags, Renvilia.PHP.Syntax.Ast.GlobalCode ast)
            {
                var snapshot = ast.ContainingSourceUnit.GetTextSnapshot();
                var visitor = new RegionsFromCodeBlocks(tags, snapshot);
                // Visiting the root sends every node through the overrides below.
                visitor.VisitGlobalCode(ast);
            }

            /// <summary>
            /// Adds a plain Code tag when the span is non-empty and its collapsible part covers
            /// several lines. entirespan is the tag's full extent, block is the part that folds,
            /// and the hint comes from the span before any extension. The tag is not pushed, so it
            /// never becomes a parent.
            /// </summary>
            void VisitSpan(Span entirespan, Span span, string collapsedText = null, bool extendWsPrefix = true)
            {
                if (span.Length > 0)
                {
                    // WSStart also crosses newlines. For "if ($a)\n{" the fold starts right after
                    // ")", so the brace on its own line folds into the if line.
                    var block = extendWsPrefix
                        ? Span.FromBounds(WSStart(_code, span.Start), span.End)
                        : span;    // entire line(s)
                    if (IsMultiline(block))
                        _tags.Add(new PhpBlockTag(_snapshot, entirespan.ToVsSpan(), block.ToVsSpan(), false, false, collapsedText, HintText(_snapshot, span), BlockTypes.Code, ParentOrNull));
                }
            }

            public override void VisitNamespaceDecl(NamespaceDecl ns)
            {
                var nsspan = ns.Span;
                PhpBlockTag nstag = null;
                // block form namespace
                if (ns.IsSimpleSyntax == false && IsMultiline(nsspan))
                {
                    Span tagspan;
                    var line = _snapshot.GetLineFromPosition(nsspan.Start);  // namespace may be declared on the same line as previous code
                    var text = line.Extent.GetText();
                    // i starts at the namespace's column and moves to the first '{' or ';' on that
                    // line, so the fold starts at the brace and "namespace Foo" stays visible.
                    int i = nsspan.Start - (int)line.Start;
                    for (; i < text.Length; i++)
                    {
                        var ch = text[i];
                        if (ch == '{' || ch == ';')
                        {
                            break;
                        }
                    }

                    // If the brace is on a later line, i backs up over trailing whitespace so the
                    // fold begins right after the name.
                    if (i == text.Length)
                    {
                        while (i > 0 && char.IsWhiteSpace(text[i - 1])) i--;
                    }

                    tagspan = Span.FromBounds((int)line.Start + i, nsspan.End);

                    PushTag(nstag = new PhpBlockTag(_snapshot, nsspan.ToVsSpan(), tagspan.ToVsSpan(), false, false, null, HintText(_snapshot, nsspan), BlockTypes.Namespace));
                }
                // The body is visited whether or not a tag was pushed; with no tag, nested tags
                // keep the outer parent.
                base.VisitList(ns.Body?.Statements);

                if (nstag != null)
                {
                    PopTag();
                }
            }

            public override void VisitTypeDecl(TypeDecl type)
            {
                // The fold starts at the end of the heading, so the class header stays visible
                // when collapsed.
                var typetokensspan = Span.FromBounds(type.HeadingSpan.End, type.Span.End);
                if (IsMultiline(typetokensspan))
                {
                    // The full extent starts at the first non-whitespace character of the
                    // declaration's line, which covers anything written before the span start on
                    // that line.
                    int ln = GetLineBeginning(type.Span.Start);

                    PushTag(new PhpBlockTag(_snapshot, Span.FromBounds(ln, type.Span.End).ToVsSpan(), typetokensspan.ToVsSpan(), false, false,
                        null, HintText(_snapshot, typetokensspan), BlockTypes.Class, ParentOrNull));

                    // Methods are visited before trait uses, so all method tags precede trait-use
                    // tags in the list, and both get the class tag as parent.
                    foreach (var method in type.Members.OfType<MethodDecl>())
                    {
                        VisitMethodDecl(method);
                    }

                    foreach (var trait in type.Members.OfType<TraitsUse>())
                    {
                        VisitTraitsUse(trait);
                    }

                    PopTag();
                }
            }

            /// <summary>
            /// Only a multi-line adaptation block after "use" gets a tag, and it starts collapsed.
            /// The visitor does not descend into the block.
            /// </summary>
            public override void VisitTraitsUse(TraitsUse use)
            {
                if (use.TraitAdaptationBlock != null)
                {
                    var span = use.TraitAdaptationBlock.Span;
                    if (IsMultiline(span))
                        _tags.Add(new PhpBlockTag(_snapshot, span.ToVsSpan(), span.ToVsSpan(), true, false, null, HintText(_snapshot, span), BlockTypes.TraitUse, ParentOrNull));
                }

                // do not visit further
            }

            /// <summary>
            /// A function without a body adds nothing. Its statements are visited directly instead
            /// of through VisitBlockStmt, so the body braces do not add a second Code tag over the
            /// same text.
            /// </summary>
            public override void VisitFunctionDecl(FunctionDecl x)
            {
                if (x.Body == null)
                {
                    return;
                }

                var headingspan = Span.FromBounds(x.HeadingSpan.End, x.Span.End);
                if (IsMultiline(headingspan))
                {
                    PushTag(new PhpBlockTag(_snapshot, x.Span.ToVsSpan(), headingspan.ToVsSpan(), true, true, null, HintText(_snapshot, headingspan), BlockTypes.Function, ParentOrNull));

                    base.VisitList(x.Body.Statements);

                    PopTag();
                }
            }

            /// <summary>
            /// Same scheme as VisitFunctionDecl. Methods with no body, such as abstract or
            /// interface methods, get no tag.
            /// </summary>
            public override void VisitMethodDecl(MethodDecl x)
            {
                if (x.Body == null)
                {
                    return;
                }

                var headingspan = Span.FromBounds(x.HeadingSpan.End, x.Span.End);
                if (IsMultiline(headingspan))
                {
                    PushTag(new PhpBlockTag(_snapshot, x.Span.ToVsSpan(), headingspan.ToVsSpan(), true, true, null, HintText(_snapshot, headingspan), BlockTypes.Function, ParentOrNull));

                    base.VisitList(x.Body.Statements);

                    PopTag();
                }
            }

            /// <summary>
            /// A tag is added only when the closure spans lines and its body is a block statement.
            /// The extent starts at the line's first non-whitespace character, for example at "$f"
            /// in "$f = function () {".
            /// </summary>
            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                var headingspan = Span.FromBounds(x.HeadingSpan.End, x.Span.End);

                if (IsMultiline(headingspan) && x.Body is BlockStmt body)
                {
                    int ln = GetLineBeginning(x.Span.Start);
                    PushTag(new PhpBlockTag(_snapshot, Span.FromBounds(ln, x.Span.End).ToVsSpan(), headingspan.ToVsSpan(), true, true,
                        null, HintText(_snapshot, headingspan), BlockTypes.Function, ParentOrNull));

                    // Calling the base visit walks the body's children without this class's
                    // VisitBlockStmt, so the function tag is not doubled by a Code tag.
                    base.VisitBlockStmt(body);

                    PopTag();
                }
            }

            public override void VisitBlockStmt(BlockStmt x)
            {
                // A free-standing block gets its own Code tag, and then its children are visited.
                VisitSpan(x.Span, x.Span, null, true);
                base.VisitBlockStmt(x);
            }

            public override void VisitSwitchStmt(SwitchStmt x)
            {
                // Scans from the end of the switch value to the first ':' or '{', which finds
                // where the body starts in both "switch ($x):" and brace form. If neither appears
                // before the end, no tag is added.
                int pos = x.SwitchValue.Span.End;
                int end = x.Span.End;
                string code = _code;
                while (pos < end)
                {
                    char c = code[pos];
                    if (c == ':' || c == '{')
                        break;

                    pos++;
                }
                if (pos < end)
                    VisitSpan(x.Span, Span.FromBounds(pos, end));

                base.VisitSwitchStmt(x);
            }

            public override void VisitCaseItem(CaseItem x)
            {
                if (x.Statements.Length > 0)
                {
                    var endspan = x.Statements.Last().Span;
                    // The fold covers the first through last statement, and the extent starts at
                    // the case label. Extending back over whitespace makes the fold begin right
                    // after "case 1:".
                    VisitSpan(Span.FromBounds(x.Span.Start, endspan.End), Span.FromBounds(x.Statements[0].Span.Start, endspan.End));
                }

                // continue visiting
                base.VisitCaseItem(x);
            }

            /// <summary>
            /// A BlockStmt with an invalid span marks an alternative-syntax body or missing braces.
            /// Any other statement returns false.
            /// </summary>
            static bool IsInvalidBlockStmt(Statement stmt)
            {
                if (stmt is BlockStmt b)
                {
                    // : ... endif / endwhile / ... / endfor
                    // missing braces (syntax error)
                    return b.Span.IsValid == false;
                }

                return false; ;
            }

            public override void VisitIfStmt(IfStmt x)
            {
                // lastEndukzlBrace holds the ':' position of a colon-syntax branch that is still
                // open, or -1. That branch's region is closed when the next branch is reached or
                // when the loop ends.
                int lastEndukzlBrace = -1;

                int startukzl = x.Span.Start;
                foreach (var b in x.Conditions)
                {
                    if (lastEndukzlBrace >= 0)
                    {
                        {
                            int i;
                            // Steps back from the next branch keyword over spaces, tabs and then
                            // newlines. Example: for "if ($a):\n    foo();\nelse:", i ends on the
                            // ';' of foo(), so the region runs from ':' through "foo();".
                            for (i = b.Span.Start - 1; i >= 0 && (_code[i] == ' ' || _code[i] == '\t'); i--)
                                ;  // eat indentation of same strength
                            for (; i >= 0 && NewLineUtils.IsNewLineCharacter(_code[i]); i--) ;  // eat newline characters from the end

                            // If nothing lies between the ':' and the next branch, no region is
                            // added.
                            if (lastEndukzlBrace < i)
                            {
                                VisitSpan(
                                    Span.FromBounds(startukzl, i + 1),
                                    Span.FromBounds(lastEndukzlBrace, i + 1));
                            }
                        }

                        lastEndukzlBrace = -1;
                    }

                    // The extent starts at the first non-whitespace character of the branch's
                    // line, so for "} else {" it starts at the '}'.
                    startukzl = GetLineBeginning(b.Span.Start); // we take the entire first line covered by the if statement

                    // inner block
                    if (b.Statement is BlockStmt ukzlBuk)
                    {
                        // A braced branch folds its block; its statements are visited directly so
                        // the block is not tagged a second time.
                        VisitSpan(Span.FromBounds(startukzl, ukzlBuk.Span.End), ukzlBuk.Span);
                        base.VisitList(ukzlBuk.Statements);
                    }
                    else
                    {
                        // syntax error
                        VisitElement(b.Statement);
                    }

                    // SyntaxTree: the parser does recover the invalid block, but we still need to highlight the source (see case BlockStmt:)
                    if (IsInvalidBlockStmt(b.Statement))
                    {
                        // ':' may not be part of the parsed BlockStmt
                        lastEndukzlBrace = b.Condition == null ? (b.Span.End - 1) : b.Condition.Span.End;
                        // Searches forward from the end of the condition, or from the last
                        // character of a branch with no condition, for ':' on the same line.
                        // Reaching a newline first leaves -1, and that branch gets no region.
                        for (; lastEndukzlBrace < _code.Length && _code[lastEndukzlBrace] != ':'; lastEndukzlBrace++)
                        {
                            if (NewLineUtils.IsNewLineCharacter(_code[lastEndukzlBrace]))
                            {
                                // : missing?
                                lastEndukzlBrace = -1;
                                break;
                            }
                        }
                    }
                }
                // The last open colon branch runs to the end of the whole statement, so the
                // closing keyword is included.
                if (lastEndukzlBrace >= 0)
                {
                    VisitSpan(Span.FromBounds(startukzl, x.Span.End), Span.FromBounds(lastEndukzlBrace, x.Span.End));
                }
            }


            public override void VisitForStmt(ForStmt x)
            {
                if (x.Body == null)
                {
                    return;
                }

                if (IsInvalidBlockStmt(x.Body))
                {
                    // syntax error, try to recover create folding scope manually
                    int from = x.Span.Start;
                    // The search for ':' starts after the last header expression: action first,
                    // then condition, then initializer. With all three empty it starts at the
                    // beginning of the statement.
                    if (x.ActionExList != null && x.ActionExList.Count != 0)
                        from = x.ActionExList.Last().Span.End;
                    else if (x.CondExList != null && x.CondExList.Count != 0)
                        from = x.CondExList.Last().Span.End;
                    else if (x.InitExList != null && x.InitExList.Count != 0)
                        from = x.InitExList.Last().Span.End;

                    VisitColonBlock(x.Span, from, x.Body);
                }
                else
                {
                    // A braced body folds as its block, so the "for ( ; ; )" header stays visible.
                    VisitSpan(x.Span, x.Body.Span);   // highlight "for ( ; ; )" part
                }

                // Block bodies have their statements visited directly, which avoids a duplicate
                // Code tag; any other body is visited as a single element.
                if (x.Body is BlockStmt bbuk)
                    base.VisitList(bbuk.Statements);
                else
                    VisitElement(x.Body);
            }

            /// <summary>
            /// Folds a colon-syntax loop from its ':' to the end of the whole statement. The ':' is
            /// searched for between start and where the body begins. Example: "foreach ($a as
            /// $v):\n  x();\nendforeach;" finds the ':' after $v and folds through "endforeach;".
            /// </summary>
            void VisitColonBlock(Span entireSpan, int start, Statement body)
            {
                // : ... endxxx / while, where the ':' was not accepted by the parser (syntax error), although the block is highlighted
                BlockStmt bb = body as BlockStmt;

                // The body start is the body's span start if valid, otherwise its first statement,
                // otherwise the end of the statement. This bounds the search when the parser left
                // ':' outside the block.
                int bodystart = entireSpan.End;
                if (body != null && body.Span.IsValid)
                    bodystart = body.Span.Start;    // ':' may not be part of the parsed BlockStmt
                else if (bb != null && bb.Statements.Length > 0)
                    bodystart = bb.Statements[0].Span.Start;


                // {start} ... {bodystart}, search for ':'
                string code = _code;
                while (start < bodystart && code[start] != ':')
                    start++;

                // If no ':' was found, start stops at the body start, and a region is still added
                // from there when it lies before the end.
                if (start < entireSpan.End)
                    VisitSpan(entireSpan, Span.FromBounds(start, entireSpan.End));
            }

            public override void VisitWhileStmt(WhileStmt x)
            {
                if (x.Body == null)
                {
                    return;
                }

                // Colon recovery is used only for a plain while loop; do-while loops take the else
                // branch and fold their body span.
                if (IsInvalidBlockStmt(x.Body) && x.LoopType == WhileStmt.Type.While)
                {
                    // Without a condition, the search starts five characters into the statement,
                    // just past the keyword "while".
                    VisitColonBlock(x.Span, x.CondExpr != null ? x.CondExpr.Span.End : (x.Span.Start + 5/*while*/), x.Body);
                }
                else
                {
                    VisitSpan(x.Span, x.Body.Span);
                }

                if (x.Body is BlockStmt bbuk)
                    base.VisitList(bbuk.Statements);
                else
                    VisitElement(x.Body);
            }

            public override void VisitForeachStmt(ForeachStmt x)
            {
                if (x.Body == null)
                {
                    return;
                }

                if (IsInvalidBlockStmt(x.Body))
                {
                    // The search start is the end of the value variable, or of a list
                    // destructuring. If neither exists, an invalid body gets no tag.
                    var valueElement = x.ValueVariable?.Variable ?? (LangElement)x.ValueVariable?.List;
                    if (valueElement != null)
                    {
                        VisitColonBlock(x.Span, valueElement.Span.End, x.Body);
                    }
                }
                else
                {
                    VisitSpan(x.Span, x.Body.Span);
                }

                if (x.Body is BlockStmt bbuk)
                    base.VisitList(bbuk.Statements);
                else
                    VisitElement(x.Body);
            }

            public override void VisitArrayEx(ArrayEx x)
            {
                // Long syntax skips the 5-character "array" keyword so the fold starts at '('.
                // Example: "array(\n 1,\n 2)" collapses to "array(...)".
                var span = x.IsShortSyntax ? x.Span : Span.FromBounds(x.Span.Start + "array".Length, x.Span.End);
                int start = GetLineBeginning(x.Span.Start);
                // Whitespace extension is turned off so the fold starts exactly at '[' or '(', and
                // the collapsed text replaces the contents.
                VisitSpan(Span.FromBounds(start, x.Span.End), span, x.IsShortSyntax ? "[...]" : "(...)", false);  // shows [...], (...) instead of first statement
                base.VisitArrayEx(x);
            }

            public override void VisitBinaryEx(BinaryEx x)
            {
                // do not highlight chained binary expressions (string concatenation, '+' operation, ...)
                if (x.ContainingElement is BinaryEx)
                    return;

                // Only the outermost binary expression reaches the base visit. An inner BinaryEx
                // returns before visiting its operands, so nothing below it is visited.
                base.VisitBinaryEx(x);
            }

            public override void VisitPropertyDecl(PropertyDecl x)
            {
                // Folds from the end of the property name to the end of the declaration, for
                // example a default value that spans several lines.
                VisitSpan(x.Span, Span.FromBounds(x.Name.Span.End, x.Span.End), null, true);
                base.VisitPropertyDecl(x);
            }
        }

        /// <summary>
        /// Builds tags from the parser's code fragments and token buffer instead of from the syntax
        /// tree.
        /// </summary>
        public static class RegionsFromFragmentsHelper
        {
            static object CommentGroupHintForm(CommentGroupFragment comment, Renvilia.PHP.CodeSense.Parser.TokensBuffer tokens)
            {
                return HintText(tokens.GetText(comment.Span).AsSpan());
            }

            /// <summary>
            /// Walks the fragments in order. Comment groups are added when comments may be folded,
            /// heredocs are always added, and region markers are handled only when regions are
            /// enabled. Unmatched markers are reported into errorList.
            /// </summary>
            public static void CollectRegions(ITextSnapshot snapshot, List<PhpBlockTag> tags, Renvilia.PHP.CodeSense.Parser.TokensBuffer tokens, Renvilia.PHP.CodeSense.Parser.Fragments.CodeFragment[] fragments, IAdvancedOptions options, List<Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError> errorList)
            {
                var regionStack = new Stack<RegionFragment>();

                foreach (var fragment in fragments)
                {
                    if (fragment is CommentGroupFragment cmt)
                    {
                        if (options.OutlineComments)
                            tags.Add(new PhpBlockTag(snapshot, cmt.Span.ToVsSpan(), cmt.Span.ToVsSpan(), options.OutlineCommentsInitially, false, cmt.FirstLine + " ...", CommentGroupHintForm(cmt, tokens), BlockTypes.Comment));
                    }
                    else if (fragment is HereDocFragment hdoc)
                    {
                        // A heredoc never starts collapsed and shows "<<<" plus its name; its hint
                        // is the raw text, not passed through HintText, and no multi-line check is
                        // made.
                        tags.Add(new PhpBlockTag(snapshot, hdoc.Span.ToVsSpan(), hdoc.Span.ToVsSpan(), defaultCollapsed: false, false, $"<<<{hdoc.Name}", tokens.GetText(hdoc.TextSpan), BlockTypes.Code));
                    }
                    else if (fragment is RegionFragment region && options.OutlineRegions)
                    {
                        if (region.IsRegionStart)
                        {
                            // Start markers are stacked, so each end marker pairs with the most
                            // recent unmatched start and nested regions work.
                            regionStack.Push(region);
                        }
                        else if (regionStack.Count > 0)
                        {
                            // creare tag for region
                            var start = regionStack.Pop();
                            // The region runs from the start marker through the end marker. It
                            // shows the region name, or "#region" when the name is blank, and its
                            // initial state follows the comments option.
                            var regionSpan = Span.Combine(start.Span, region.Span);
                            tags.Add(new PhpBlockTag(snapshot, regionSpan.ToVsSpan(), regionSpan.ToVsSpan(), options.OutlineCommentsInitially, false,
                                string.IsNullOrWhiteSpace(start.RegionName) ? "#region" : start.RegionName, HintText(tokens.GetText(regionSpan).AsSpan()), BlockTypes.Region));
                        }
                        else
                        {
                            // An end marker with no open start is reported at the end marker's
                            // span and adds no tag.
                            errorList.Add(Err.Outlining_StartRegionMissing.At(region.Span));
                        }
                    }
                }

                // error
                while (regionStack.Count > 0)
                {
                    // Each start left on the stack after all fragments is reported as missing its
                    // end, at the start marker's span.
                    var missingRegionEnd = regionStack.Pop();
                    errorList.Add(Err.Outlining_EndRegionMissing.At(missingRegionEnd.Span));
                }
            }
        }
    }
}

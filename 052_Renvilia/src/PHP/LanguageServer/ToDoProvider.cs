using System;
using System.Text;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// Scans open files for todo tags.
    /// </summary>
    class ToDoProvider
    {
        /// <summary>
        /// Adds nothing when the file has no source unit or no code.
        /// </summary>
        public void CollectToDoLocations(System.Collections.Generic.List<global::Renvilia.LanguageServer.Protocol.Renvilia.TodoLocation> list, IFileInfo file)
        {
            var sourceUnit = file.GetSourceUnit();
            if (sourceUnit == null)
            {
                return;
            }

            var code = sourceUnit.Code;
            if (code == null)
            {
                return;
            }

            var snapshot = code.CurrentSnapshot;

            // A cheap case-insensitive scan avoids lexing files that cannot hold a tag.
            if (!snapshot.GetTextAsSpan().Contains("todo".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return; // optimization
            }

            var textMapping = code.TextMapping;

            using (var lexer = new Lexer(snapshot.GetText().AsMemory(), Encoding.UTF8, null, code.LanguageFeatures, DocBlockFactory.Instance, 0, default, null))
            {
                for (Tokens t; (t = lexer.GetNextToken()) != Tokens.EOF;)
                {
                    if (t == Tokens.T_COMMENT)
                    {
                        var span = lexer.TokenSpan;
                        var text = lexer.TokenTextSpan;

                        if (span.Length >= 5)
                        {
                            // // todo: ...description
                            if (text[0] == '#' || text.StartsWith("//".AsSpan(), StringComparison.Ordinal))
                            {
                                int tagStart = 0;

                                // Skip leading slashes, hashes and whitespace. Then take an
                                // optional '@' followed by letters as the candidate tag.
                                while (tagStart < text.Length && (text[tagStart] == '/' || text[tagStart] == '#' || char.IsWhiteSpace(text[tagStart])))
                                    tagStart++;

                                int tagEnd = tagStart;

                                // @
                                if (tagEnd < text.Length && text[tagEnd] == '@')
                                    tagEnd++;

                                // identifier
                                while (tagEnd < text.Length && char.IsLetter(text[tagEnd]))
                                    tagEnd++;

                                var tagspan = text.Slice(tagStart, tagEnd - tagStart);
                                if (tagspan.Equals("todo".AsSpan(), StringComparison.OrdinalIgnoreCase)
                                    || tagspan.Equals("@todo".AsSpan(), StringComparison.OrdinalIgnoreCase)
                                    )
                                {
                                    // skip ':' after tag
                                    if (tagEnd < text.Length && text[tagEnd] == ':')
                                        tagEnd++;

                                    var taglen = tagEnd - tagStart;
                                    var contentStart = tagEnd;

                                    // within the comment text
                                    list.Add(new global::Renvilia.LanguageServer.Protocol.Renvilia.TodoLocation()
                                    {
                                        location = NodeUtils.ToLocation(sourceUnit, span, textMapping),
                                        tag = text.Slice(tagStart, taglen).ToString(),
                                        tagRange = textMapping.MapToSourceRange(new Span(span.Start + tagStart, taglen), false),
                                        content = text.Slice(contentStart).Trim().ToString(),
                                    });
                                    // Skip the block-comment check for this token.
                                    continue;
                                }
                            }
                        }

                        // multi-line /* todo */
                        if (span.Length >= 6 && text.StartsWith("/*".AsSpan()) && text.IndexOf("todo".AsSpan(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Start at the comment's own line and column. Each line advances one
                            // line and resets the column to 0, so tag ranges on later lines are
                            // measured from the line start.
                            var position = textMapping.MapToSourceRange(new Span(span.Start, 0), false).Start;

                            // per line
                            foreach (var linetext in text.EnumerateLines())
                            {
                                var linetrimmed = linetext.TrimStart(" \t/*".AsSpan());
                                int taglen = -1;
                                if (linetrimmed.StartsWith("todo".AsSpan(), StringComparison.OrdinalIgnoreCase))
                                {
                                    taglen = "todo".Length;
                                }
                                else if (linetrimmed.StartsWith("@todo".AsSpan(), StringComparison.OrdinalIgnoreCase))
                                {
                                    taglen = "@todo".Length;
                                }

                                if (taglen >= 0 && (taglen >= linetrimmed.Length || !char.IsLetterOrDigit(linetrimmed[taglen])))
                                {
                                    // Every hit in a block reports the whole comment as its
                                    // location, while tagRange points at the specific line.
                                    var location = NodeUtils.ToLocation(sourceUnit, span, textMapping);
                                    list.Add(new global::Renvilia.LanguageServer.Protocol.Renvilia.TodoLocation()
                                    {
                                        location = location,
                                        tag = linetrimmed.Slice(0, taglen).ToString(),
                                        tagRange = position.Move(0, linetext.Length - linetrimmed.Length).ToRange(taglen),
                                        content = linetrimmed.Slice(taglen).Trim().ToString(),
                                    });
                                }

                                position.Line++;
                                position.Character = 0;
                            }
                        }
                    }
                    else if (t == Tokens.T_DOC_COMMENT)
                    {
                        foreach (var tag in lexer.DocComment.OfType<DocComments.Tags.TodoTag>())
                        {
                            // Note: basic @todo tag
                            list.Add(new global::Renvilia.LanguageServer.Protocol.Renvilia.TodoLocation()
                            {
                                location = NodeUtils.ToLocation(sourceUnit, tag.NameSpan, textMapping),
                                tag = "@" + tag.Name,
                                tagRange = textMapping.MapToSourceRange(tag.NameSpan, false),
                                content = tag.Text,
                            });
                        }
                    }
                }
            }
        }
    }
}

/*
 * Resolves which PHP source element sits at a text position, for code-sense features such as
 * navigation and completion. FindNodeAt takes the token under the position and, in caret mode, may
 * step back one token. It then tries special cases in order: file paths after include/require or
 * __DIR__/__FILE__ concatenations, single-quoted namespaced names, a '$' inside a double-quoted
 * string, PHPDoc blocks and '#' comments. If none of these answers, it runs the Parser with the
 * Language rules, then falls back to an empty completion node or to a constant string's content.
 * PHPDoc lookups walk the parsed tags and use the nested TypeNameVisitor for type expressions;
 * otherwise they scan the raw comment text for an @keyword or an @see target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense.Parser.Implementation;
using Renvilia.PHP.CodeSense.Parser.Visitors;

namespace Renvilia.PHP.CodeSense.Parser
{
    /// <summary>
    /// Provides method to access semical analyser and completitor.
    /// </summary>
    public static class ParserFactory
    {
        /// <summary>
        /// Finds node at specific text position.
        /// </summary>
        /// <param name="file">Source file.</param>
        /// <param name="scopePosition">Position for checking file scope context (namespace, function, class, ...).</param>
        /// <param name="tokens">Source text tokens.</param>
        /// <param name="position">Position to evaluate semical information at.</param>
        /// <param name="mode">Match mode, what kind of elements are interested at.</param>
        /// <returns>Finded node information or null if nothing found.</returns>
        public static ICodeSenseNodeInfo FindNodeAt(IFileInfo file, int scopePosition, TokensBuffer tokens, int position, MatchMode mode)
        {
            // The file is required because its Ast drives the scope lookup and file-path
            // resolution further down.
            if (file == null)
                throw new ArgumentNullException();

            // A negative index means no token covers the position, so there is nothing to
            // describe.
            int tindex = tokens.FindTokenAt(position);
            if (tindex < 0)
                return null;

            TokenInfo token = tokens[tindex];

            // A caret sitting exactly at the start of a token usually refers to the token that
            // ends there. For "$a;" with the caret between 'a' and ';', the token found is ';',
            // the previous token is T_VARIABLE, and the match moves back to $a. The tindex > 0
            // guard keeps tokens[tindex - 1] in range.
            if ((mode & MatchMode.CaretMode) != 0)
            {// caret position, navigate to the last (ordinary token)
                if (token.Span.Start == position && tindex > 0)
                {
                    // Whitespace steps back only when the previous token is not a comment. A
                    // closing double quote that follows T_ENCAPSED_AND_WHITESPACE steps back onto
                    // the string content, so a caret just before the quote still refers to that
                    // text.
                    if (token.IsComment ||
                        (token.IsWhitespace && !tokens[tindex - 1].IsComment) ||
                        token.Category == TokenCategory.Delimiter ||
                        token.Category == TokenCategory.Text ||
                        token.Category == TokenCategory.StringCode ||
                        (token.Token == Tokens.T_DOUBLE_QUOTES && tokens[tindex - 1].Token == Tokens.T_ENCAPSED_AND_WHITESPACE) ||
                        IsIdentifier(tokens[tindex - 1].Token) ||
                        tokens[tindex - 1].Token == Tokens.T_VARIABLE ||
                        tokens[tindex - 1].Token == Tokens.T_DOLLAR)
                    {
                        // tindex is decremented together with token, so IsFilePath and the parser
                        // below start from the adjusted token as well.
                        token = tokens[--tindex];
                    }
                }
            }

            // This check uses IsWhitespaceToken, which only tests T_WHITESPACE, not the broader
            // token.IsWhitespace flag used in the caret step.
            if ((mode & MatchMode.IgnoreWhitespace) != 0)
            {
                if (IsWhitespaceToken(token.Token))
                    return null;
            }

            //compatibility backdoor for doublequoted strings
            Renvilia.PHP.Text.Span? dollarSymbolSpan = null;

            // File paths are tried before any other case. A string constant in an include or
            // __DIR__ context therefore becomes a File node even when later checks would reject
            // the token.
            if (IsFilePath(file, tokens, tindex, position, mode, out ICodeSenseNodeInfo filenode))
                return filenode;

            // The empty branch is intentional flow: a recognized quoted type name bypasses the
            // CanMatch filter, and qname_ref is handled after the context is built. On failure
            // qname_ref is left as QualifiedNameRef.Invalid, so the HasValue test below is false.
            if (IsSingleQuotedTypeName(tokens, token, position, out QualifiedNameRef qname_ref) && qname_ref.HasValue)
            {
            }
            else
            {
                // Tokens CanMatch rejects are dropped, with two exceptions. A '$' just before the
                // caret in a non-single-quoted string gets a one-character span at position - 1.
                // T_CONSTANT_ENCAPSED_STRING tokens continue so they can still yield a String node
                // at the end.
                if (!CanMatch(tokens, token, mode))
                {
                    if (IsDollarInDoubleQuotedString(tokens, position, token))
                        dollarSymbolSpan = new Text.Span(position - 1, 1);
                    else if (token.Token != Tokens.T_CONSTANT_ENCAPSED_STRING)
                        return null;
                }
            }

            // create context
            var visitor = FindScopeVisitor.FindScope(file.Ast, scopePosition);
            // The scope (routine, type, naming, property) comes from scopePosition, while
            // TokensPosition records the position actually being matched. The two may differ.
            var ctx = new CodeSenseContext
            {
                File = file,
                Position = scopePosition,
                Routine = visitor.Routine,
                TypeDecl = visitor.TypeDecl,
                Naming = visitor.Naming,
                Property = visitor.Property,
                Tokens = tokens,
                TokensPosition = position,
            };

            if (qname_ref.HasValue)
            {
                ctx.TypeDecl = null;//this needs to be set by language
                // NameSpan, set next, covers only the last segment. For the text 'A\B\C\Widget'
                // with the caret in Widget, the span starts after the quote with length 12, and
                // NameSpan is its final 6 characters, "Widget".
                var info = new NodeInfo(ctx, qname_ref.QualifiedName.ToString(), qname_ref.Span, NodeKind.Type)
                {
                    Usage = NodeUsage.Use,
                };

                // DeclName
                info.NameSpan = new Span(qname_ref.Span.End - qname_ref.QualifiedName.Name.Value.Length, qname_ref.QualifiedName.Name.Value.Length);
                return info;
            }
            else if (dollarSymbolSpan != null)
            {
                // The node has an empty name and spans only the '$' character, so completion can
                // offer variable names at that point.
                return new NodeInfo(ctx, string.Empty, dollarSymbolSpan.Value, NodeKind.LocalVariable)
                {
                    Usage = NodeUsage.LocalVariable,
                };
            }
            else
            {
                // The whole doc comment text and a DocBlock built over the token's span are passed
                // on. Offsets inside the block are therefore relative to token.Span.Start.
                if (token.Token == Tokens.T_DOC_COMMENT)
                {
                    string text = tokens.GetText(token.Span);
                    return FindNodeAtPhpDoc(ctx, text, DocBlockFactory.Instance.CreateDocBlock(token.Span, text), position, mode);
                }
                else if (token.Category == TokenCategory.Comment)
                {
                    // Other comments go to FindNodeAtComment, which only produces a result for
                    // comments starting with '#'.
                    string text = tokens.GetText(token.Span);
                    return FindNodeAtComment(ctx, text, token, position, mode);
                }
            }

            // The Language rules depend on ctx, position and mode. The Parser tries the "NodeInfo"
            // rule starting at tindex, which it takes by ref, and its result object is the node
            // info itself.
            var language = new Language(ctx, position, mode);
            var parser = new Parser(ctx, tokens, language.Rules);
            if (parser.TryParse("NodeInfo", ref tindex, out object expNode, out var span))
            {
                return (ICodeSenseNodeInfo)expNode;
            }

            // When parsing fails in completion mode outside string content, an empty node at the
            // caret still lets completion run. Its usage includes Type inside a type declaration
            // and Path elsewhere.
            if ((mode & MatchMode.CompletionMode) != 0 &&
                token.Token != Tokens.T_ENCAPSED_AND_WHITESPACE && token.Token != Tokens.T_CONSTANT_ENCAPSED_STRING)
            {
                // emit empty node info so we can do auto-completion
                return new NodeInfo(ctx, string.Empty, new Span(position, 0), NodeKind.None)
                {
                    Usage = ctx.IsInTypeDeclaration
                        ? (NodeUsage.Local | NodeUsage.Type)
                        : (NodeUsage.Local | NodeUsage.Path)
                };
            }

            // constant strings
            if (token.Token == Tokens.T_CONSTANT_ENCAPSED_STRING && token.Span.Length >= 2)
            {
                // The outer quotes are sliced off: 'abc' has length 5, Slice(1, 3) gives abc. The
                // length >= 2 check keeps the slice length from going negative on a lone quote.
                return new NodeInfo(ctx, tokens.GetText(token.Span.Slice(1, token.Span.Length - 2)),
                    token.Span, NodeKind.None) { Usage = NodeUsage.String };
            }

            // Reached for string content that matched nothing and, outside completion mode, for
            // any token the parser could not use.
            return null;
        }

        static ICodeSenseNodeInfo FindNodeAtPhpDoc(CodeSenseContext ctx, string phpdocText, IDocBlock phpdoc, int position, MatchMode mode)
        {
            if (phpdocText == null)
                throw new ArgumentNullException();

            // at is the offset into phpdocText. Equality with the length is allowed so a caret at
            // the very end of the comment is accepted.
            int at = position - phpdoc.Span.Start;
            if (at < 0 || at > phpdocText.Length)
                throw new ArgumentOutOfRangeException();

            // analyse tags
            foreach (var entry in phpdoc)
            {
                // The end is inclusive here, so a caret right after a tag's last character still
                // examines that tag.
                if (position < entry.Span.Start || position > entry.Span.End) continue;

                // The type expression is parsed by TypeNameParser with a relative position. Offset
                // lets the visitor convert the spans it reports back to absolute positions.
                if (entry is TypeVarDescTag tvarTag)
                {
                    if (tvarTag.TypeName != null && IsAt(position, tvarTag.TypeNameSpan, mode))
                    {
                        var visitor = new TypeNameVisitor { Context = ctx, Offset = tvarTag.TypeNameSpan.Start, Mode = mode };
                        TypeNameParser.Parse(tvarTag.TypeName.AsSpan(), visitor, position - tvarTag.TypeNameSpan.Start, out _);
                        if (visitor.Result != null)
                            return visitor.Result;
                    }

                    // A position on the variable name ends the search with null rather than
                    // falling through to the keyword scan.
                    if (IsAt(position, tvarTag.VariableNameSpan, mode))
                    {
                        return null;
                    }

                    // The identifier of a TemplateTag is reported as a declaration, not a use.
                    if (tvarTag is TemplateTag alias)
                    {
                        if (alias.Identifier.HasValue)
                        {
                            if (IsAt(position, alias.Identifier.Span, mode))
                            {
                                return new NodeInfo(ctx, alias.Identifier.Name.Value, alias.Identifier.Span, NodeKind.Type)
                                {
                                    Usage = NodeUsage.IsDeclaration | NodeUsage.PHPDoc,
                                    NameSpan = alias.Identifier.Span,
                                };
                            }
                        }
                    }

                    // The ImportedFrom text is parsed as a type name in the same way as the tag's
                    // own type.
                    if (tvarTag is TypeImportTag importTag && IsAt(position, importTag.ImportedFromSpan, mode))
                    {
                        var visitor = new TypeNameVisitor { Context = ctx, Offset = importTag.ImportedFromSpan.Start, Mode = mode };
                        TypeNameParser.Parse(importTag.ImportedFrom.AsSpan(), visitor, position - importTag.ImportedFromSpan.Start, out _);
                        if (visitor.Result != null)
                            return visitor.Result;
                    }
                }
                else if (entry is MethodRefTag mrefTag)
                {
                    // method ref   Class::method |  method
                    NameRef fname = mrefTag.FunctionName;
                    // The name could refer to a method or a field. TypeName is the enclosing type,
                    // or default outside a type declaration.
                    if (IsAt(position, fname.Span, mode))
                    {
                        return new NodeInfo(ctx, fname.Name.Value, fname.Span, NodeKind.Method | NodeKind.Field)
                        {
                            Usage = NodeUsage.PHPDoc,
                            NameSpan = fname.Span,
                            TypeName = ctx.TypeDecl?.QualifiedName ?? default,
                        };
                    }
                }
                else if (entry is MethodTag methodTag)
                {
                    // return type
                    if (methodTag.TypeName != null && IsAt(position, methodTag.TypeNameSpan, mode))
                    {
                        // The return type is handled like other PHPDoc type expressions.
                        // Parameters are only examined when the position is not on it.
                        var visitor = new TypeNameVisitor { Context = ctx, Offset = methodTag.TypeNameSpan.Start, Mode = mode };
                        TypeNameParser.Parse(methodTag.TypeName.AsSpan(), visitor, position - methodTag.TypeNameSpan.Start, out _);
                        if (visitor.Result != null)
                            return visitor.Result;
                    }
                    else
                    {
                        // formal parameters
                        foreach (var param in methodTag.Parameters)
                        {
                            // Null parameters and parameters without a type hint are skipped. A
                            // hit returns the hint's text as a Type without resolving it further.
                            if (param != null && param.TypeHint != null && IsAt(position, param.TypeHint.Span, mode))
                            {
                                return new NodeInfo(ctx, param.TypeHint.ToString(), param.TypeHint.Span, NodeKind.Type)
                                {
                                    Usage = NodeUsage.PHPDoc,
                                };
                            }
                        }
                    }
                }
                else if (entry is SeeTag seeTag && IsAt(position, seeTag.TextSpan, mode))
                {
                    // ParseSee splits the @see text into url, class name, member signature,
                    // function name and constant parts. Because TextSpan.Start is passed, every
                    // returned span is absolute.
                    if (SeeTag.ParseSee(seeTag.Text, seeTag.TextSpan.Start, out string _, out Span url,
                        out QualifiedNameRef fqn, out NameRef signatureName, out QualifiedNameRef fname, out QualifiedNameRef constantFqn))
                    {
                        // visibleUrl is the url span made relative to seeTag.Text, so it can index
                        // into the text itself.
                        var visibleUrl = url.IsValid ? new Span(url.Start - seeTag.TextSpan.Start, url.Length) : Span.Invalid;

                        // The parts are tested in order (class, url, function, member, constant),
                        // and the first span containing the position wins.
                        if (IsAt(position, fqn.Span, mode)) // See if the match is in the class part
                        {
                            return new NodeInfo(ctx, Language.QualifiedNameString(fqn.QualifiedName), fqn.Span, NodeKind.Type)
                            {
                                Usage = NodeUsage.PHPDoc,
                                NameSpan = FqnNameSpan(fqn),
                            };
                        }
                        // See if the match is in the "url" part.
                        else if (IsAt(position, url, mode) && TextUtils.AsSpan(seeTag.Text, visibleUrl).IndexOf("://".AsSpan(), StringComparison.Ordinal) < 0)
                        {
                            // The url part is treated as a local file only when it contains no
                            // "://", so web links are not resolved as files.
                            var visibleUrlSpan = TextUtils.AsSpan(seeTag.Text, visibleUrl);
                            int lastIndex = visibleUrlSpan.LastIndexOfAny(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

                            // The node's name is the relative url text, but its span is the
                            // absolute url span.
                            return new NodeInfo(ctx, visibleUrlSpan.ToString(), url, NodeKind.File)
                            {
                                Usage = NodeUsage.Path,
                            };
                        }
                        // See if the match is in the function part
                        else if (IsAt(position, fname.Span, mode))
                        {
                            // A function reference defaults to a global function with no owning
                            // type.
                            NodeKind kind = NodeKind.Function;
                            QualifiedName typeName = default;

                            // A simple name inside a type declaration is looked up among that
                            // type's methods by name. If one is found, the node becomes a method
                            // of the enclosing type instead of a function.
                            if (fname.QualifiedName.IsSimpleName && ctx.TypeDecl != null)
                            {
                                var method = ctx.TypeDecl.Members.OfType<MethodDecl>().FirstOrDefault(x => x.Name.Name.Equals(fname.QualifiedName.Name));
                                if (method != null)
                                {
                                    typeName = ctx.TypeDecl.QualifiedName;
                                    kind = NodeKind.Method | NodeKind.Field;
                                }
                            }

                            return new NodeInfo(ctx, Language.QualifiedNameString(fname.QualifiedName), fname.Span, kind)
                            {
                                Usage = NodeUsage.PHPDoc,
                                NameSpan = FqnNameSpan(fname),
                                TypeName = typeName,
                            };
                        }
                        // See if the match is in the property/method/ part
                        else if (IsAt(position, signatureName.Span, mode))
                        {
                            // Without further hints the member could be a property, field, method
                            // or class constant. A leading '$' narrows it: "$count" becomes
                            // "count" with kind Property | Field.
                            NodeKind kind = NodeKind.Property | NodeKind.Field | NodeKind.Method | NodeKind.ClassConstant;

                            // $Node
                            string nodeName = signatureName.Name.Value;
                            if (!string.IsNullOrEmpty(nodeName) && nodeName[0] == '$')
                            {
                                nodeName = nodeName.Substring(1);
                                kind = NodeKind.Property | NodeKind.Field;
                            }

                            return new NodeInfo(ctx, nodeName, signatureName.Span, kind)
                            {
                                Usage = NodeUsage.PHPDoc,
                                TypeName = fqn.QualifiedName,
                            };
                        }
                        // See if the match is in the constant part
                        else if (IsAt(position, constantFqn.Span, mode))
                        {
                            // A bare constant part is ambiguous, so the kind allows function, type
                            // or global constant.
                            return new NodeInfo(ctx, Language.QualifiedNameString(constantFqn.QualifiedName), constantFqn.Span, NodeKind.Function | NodeKind.Type | NodeKind.GlobalConstant)
                            {
                                Usage = NodeUsage.PHPDoc,
                                NameSpan = FqnNameSpan(constantFqn)
                            };
                        }
                    }
                }
                else if (entry is UnknownTag unkTag)
                {
                    // dependencies the function uses, e.g. @uses Db
                    if (!string.IsNullOrEmpty(unkTag.Name) &&
                        IsAt(position, unkTag.NameSpan, mode))
                    {
                        // skip PHPUnit @dataProvider annotations
                        if (!unkTag.Name.Equals("dataProvider", StringComparison.OrdinalIgnoreCase) && unkTag.Name.IndexOf('\\') >= 0)
                        {
                            // Unknown tags whose names contain a backslash are treated as type
                            // references, except dataProvider. For "@Foo\Bar" at 100, the name is
                            // "Foo\Bar" (length 7) with its last backslash at 3. The span is (101,
                            // 7), skipping '@', and NameSpan is (105, 3), "Bar".
                            int revNsIndex = unkTag.Name.LastIndexOf('\\');
                            var fqn = QualifiedName.Parse(unkTag.Name, false);
                            var span = new Span(unkTag.Span.Start + 1, unkTag.Name.Length);
                            return new NodeInfo(ctx, Language.QualifiedNameString(fqn), span, NodeKind.Type)
                            {
                                Usage = NodeUsage.PHPDoc,
                                NameSpan = revNsIndex < 0 ? span : new Span(unkTag.Span.Start + 1 + revNsIndex + 1, unkTag.Name.Length - revNsIndex - 1),
                            };
                        }
                    }
                }
            }

            // keyword - find what we are at
            int startIndex = at - ((mode & MatchMode.CaretMode) != 0 ? 1 : 0);
            // In caret mode startIndex steps back one character, so a caret right after the
            // keyword's last letter still lands on it. The returned span is relative and is
            // shifted by phpdoc.Span.Start below.
            var kwspan = FindPhpDocKeyword(phpdocText, startIndex);
            if (kwspan.IsValid)
            {
                return new NodeInfo(ctx,
                    phpdocText.Substring(kwspan.Start, kwspan.Length),
                    new Span(kwspan.Start + phpdoc.Span.Start, kwspan.Length),
                    NodeKind.Keyword) { Usage = NodeUsage.PHPDoc };
            }

            // Reached only when no keyword is under the position; it tries to read the target of
            // an @see written in plain text.
            var seeInfo = FindSymbolAfterPhpDocSee(ctx, phpdocText, phpdoc.Span.Start, startIndex);
            if (seeInfo != null)
                return seeInfo;

            return null;
        }

        static ICodeSenseNodeInfo FindSymbolAfterPhpDocSee(CodeSenseContext ctx, string phpdocText, int phpdocOffset, int at)
        {
            // Parentheses and colons count as name characters, so "Foo::bar()" is read as one
            // element that ResolveSymbolByName then splits.
            static bool IsNameChar(char c) => char.IsLetter(c) || c == '_' || char.IsDigit(c)
                || c == '(' || c == ')' || c == ':';

            // An out-of-range at, including at == Length for a caret at the end, gives null
            // instead of throwing.
            if (phpdocText == null || at < 0 || at >= phpdocText.Length)
                return null;

            int start = at;
            int end = at;

            // When the caret is on a space, start equals end and the element is empty. This yields
            // a completion node at the caret.
            if (phpdocText[at] != ' ')
            {
                while (start > 0 && IsNameChar(phpdocText[start - 1]))
                    start--;

                while (end < phpdocText.Length && IsNameChar(phpdocText[end]))
                    end++;
            }

            var element = start < end ? phpdocText.AsSpan(start, end - start) : ReadOnlySpan<char>.Empty;

            // backtrack to go to the relevant context
            int tagStart = start - 1;
            // The window of 7 characters allows "@see" followed by at most three separator
            // characters before the element.
            while (tagStart >= 0 && (tagStart >= start - 7) && phpdocText[tagStart] != '@')
                tagStart--;

            // Also reached when the window would start before the text. If no '@' lies inside the
            // window, the sliced tag text fails the "@see" comparison instead.
            if (tagStart < 0)
                return null; // could not find match

            // Spaces, single quotes and tabs are trimmed, so "@see " and "@see\t" both match.
            var tag = phpdocText.AsSpan(tagStart, start - tagStart).Trim(" '\t".AsSpan());
            if (tag.Equals("@see".AsSpan(), StringComparison.InvariantCultureIgnoreCase))
            {
                // offset + start is the absolute start of the element, and at - start is the
                // caret's offset inside it.
                return ResolveSymbolByName(ctx, element, phpdocOffset + start, at - start);
            }

            return null;
        }

        static ICodeSenseNodeInfo ResolveSymbolByName(CodeSenseContext ctx, ReadOnlySpan<char> element, int offset, int at)
        {
            if (element.IsEmpty)
            {
                // emit empty node info so we can do auto-completion
                return new NodeInfo(ctx, string.Empty, new Span(at + offset, 0), NodeKind.Function | NodeKind.Type | NodeKind.GlobalConstant) { Usage = NodeUsage.PHPDoc };
            }

            bool isMethod = false;
            var funIndex = element.IndexOf('(');
            if (funIndex >= 0)
            {
                // A caret on or after the '(' is inside the argument list, where nothing is
                // resolved.
                if (at >= funIndex)
                    return null; // inside parenthesis - relax, but no intellisense no nothing

                isMethod = true;
                element = element.Slice(0, funIndex);
            }

            // With "::" present and the caret on the type part, only Type is offered. Without a
            // separator the name may be a function, type or global constant.
            bool isMember = false;
            var accessIndex = element.IndexOf("::".AsSpan(), StringComparison.Ordinal);
            if (accessIndex >= 0)
            {
                // A caret on either ':' of the separator gives null. Only the parts before and
                // after it resolve.
                if (at >= accessIndex)
                {
                    if (at >= accessIndex + "::".Length)
                    {
                        // resolve $typeName::$member
                        var tname = element.Slice(0, accessIndex);
                        element = element.Slice(accessIndex + "::".Length);
                        return new NodeInfo(ctx, element.ToString(),
                            new Span(offset + accessIndex + "::".Length, element.Length),
                            isMethod ? (NodeKind.Method | NodeKind.Field) : (NodeKind.Property | NodeKind.Field | NodeKind.Method | NodeKind.ClassConstant))
                        { Usage = NodeUsage.PHPDoc, TypeName = QualifiedName.Parse(tname.ToString(), false) };
                    }
                    else
                    {
                        return null;
                    }
                }

                // The caret is on the type before "::", so the method flag no longer applies and
                // the element is cut down to the type name.
                isMethod = false;
                isMember = true;
                element = element.Slice(0, accessIndex); // resolve whole element as type
            }

            // resolve typeName
            return new NodeInfo(ctx, element.ToString(), new Span(offset, element.Length), isMember ? NodeKind.Type : (NodeKind.Function | NodeKind.Type | NodeKind.GlobalConstant))
            { Usage = NodeUsage.PHPDoc };
        }

        /// <summary>
        /// Only '#' comments are recognized. The word runs from '#' to the first whitespace or
        /// punctuation after it. For "#region Foo" at 50 with the caret at 53, i stops at 7 and at
        /// is 3, giving the keyword "#region" at (50, 7). text must be non-empty, since text[0] is
        /// read unconditionally.
        /// </summary>
        static ICodeSenseNodeInfo FindNodeAtComment(CodeSenseContext ctx, string text, TokenInfo token, int position, MatchMode mode)
        {
            if (text[0] == '#')
            {
                int i = 1;
                for(; i < text.Length; ++ i)
                {
                    if (char.IsWhiteSpace(text, i) || char.IsPunctuation(text, i))
                        break;
                }

                int at = position - token.Span.Start;
                // i >= at accepts a caret inside the word or right after it, but not one further
                // along the comment.
                if (i >= at)
                {
                    return new NodeInfo(ctx, text.Substring(0, i),
                        new Span(token.Span.Start, i),
                        NodeKind.Keyword)
                    { Usage = NodeUsage.Local | NodeUsage.Keyword };
                }
            }
            return null;
        }

        static Span FindPhpDocKeyword(string phpdocText, int at)
        {
            if (at < 0 || at >= phpdocText.Length)
                return Span.Invalid;

            // backtrack
            int kwStart = -1;
            // Index 0 is never examined, so kwStart is at least 1 when set. This keeps kwStart - 1
            // in range below.
            for (int i = at; i > 0; i--)
            {
                char ch = phpdocText[i];
                if (ch == '@')
                {
                    kwStart = i; // include @
                    break;
                }
                else if (ch == '_' || ch == '-' || char.IsLetter(ch))
                {
                    // valid keyword chars, continue
                }
                else
                {
                    // invalid char, the string is not a keyword
                    break;
                }
            }

            if (kwStart < 0)
                return Span.Invalid; // no start diretive, exit

            // '\r', '\n' and the Unicode line and paragraph separators end the backward scan,
            // which confines the check to the keyword's own line.
            char[] phpDocCommentWhitespace = new char[] { '\r', '\n', '\u2028', '\u2029' };

            // check the char before the keyword, we whould have a *, whitespace or EOL.
            if (phpdocText[kwStart - 1] != '{')
            {
                // we ignore {@expr}
                for (int i = kwStart - 1; i >= 0; i--)
                {
                    // "text @foo" fails because 't' is neither '*', '/' nor whitespace. " *
                    // @return" passes on reaching the newline. Inline forms such as "{@link}" skip
                    // this check.
                    char ch = phpdocText[i];
                    if (ch == '*')
                        continue;
                    if (ch == '/')
                        continue;

                    if (phpDocCommentWhitespace.Contains(ch))
                        break;

                    if (char.IsWhiteSpace(ch) == false)
                    {
                        // unexpected character, the keyword is not a directive, exit
                        return Span.Invalid;
                    }
                }
            }

            // forward match    
            int kwEnd = at;
            // The '@' is skipped only when it sits exactly at at. The forward scan accepts only
            // letters and '_', while the backward scan also accepts '-'.
            for (; kwEnd < phpdocText.Length; kwEnd++)
            {
                char ch = phpdocText[kwEnd];
                if (ch == '@' && kwEnd == at)
                    continue;

                if (ch == '_' || char.IsLetter(ch)) // keyword chars
                    continue;
                else
                    break;
            }

            return Span.FromBounds(kwStart, kwEnd);
        }

        /// <summary>
        /// Tests whether given token is an identifier or can be used as an identifier.
        /// </summary>
        /// <param name="token">Token to examine.</param>
        /// <returns>True when an identifier.</returns>
        public static bool IsIdentifier(Tokens token) => Parser.IsIdentifier(token);

        /// <summary>
        /// Only T_WHITESPACE counts here; other whitespace-like tokens do not.
        /// </summary>
        static bool IsWhitespaceToken(Tokens token) => token == Tokens.T_WHITESPACE;

        /// <summary>
        /// True when the character just before position is '$', lies inside the given string token,
        /// and the token does not start with a single quote. For "Hi $" with the caret after '$',
        /// position - 1 is the '$' and the method returns true.
        /// </summary>
        static bool IsDollarInDoubleQuotedString(TokensBuffer tokens, int position, TokenInfo token)
        {
            if (token.Token == Tokens.T_CONSTANT_ENCAPSED_STRING || token.Token == Tokens.T_ENCAPSED_AND_WHITESPACE)
            {
                var snap = tokens.Source;

                // nmchrto is checked against both the source length and the token's span, so the
                // one-character read below stays in range.
                var nmchrto = position - 1;
                if (nmchrto >= 0 && nmchrto < snap.TextLength)
                {
                    if (nmchrto >= token.Span.Start && nmchrto < token.Span.End && token.Span.IsValid && !token.Span.IsEmpty)
                    {
                        ReadOnlySpan<char> chrfto = snap.GetTextAsSpan(new Span(nmchrto, 1));

                        if (chrfto[0] == '$')
                        {
                            // skip single-quoted strings
                            if (snap.GetTextAsSpan(new Span(token.Span.Start, 1))[0] == '\'')
                                return false;

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads backwards from the string token, skipping whitespace, to find what builds the
        /// path. __DIR__ . 'x' gives ".", __FILE__ . 'x' gives "./" plus the file name,
        /// dirname(__FILE__) . 'x' gives ".", and dirname(__DIR__) . 'x' gives "..". A plain
        /// include or require gives "~include". Any other context leaves rel_path null, which
        /// TryMatchFilePath rejects.
        /// </summary>
        static bool IsFilePath(IFileInfo file, TokensBuffer tokens, int tindex, int position, MatchMode mode, out ICodeSenseNodeInfo node)
        {
            node = null;
            int index = tindex;
            string rel_path = null;

            // check for include/require prefixes
            if (tokens[index--].Token != Tokens.T_CONSTANT_ENCAPSED_STRING)
                return false;   //invalid context for the string - the file path is expected to be a string constant

            // The '.' here is the concatenation operator to the left of the string.
            if (consume(Tokens.T_DOT, ref index))
            {
                if (consume(Tokens.T_DIR, ref index))
                {
                    rel_path = ".";
                }
                else if (consume(Tokens.T_FILE, ref index))
                {
                    rel_path = "./" + PathUtils.GetFileName(file.FileName.AsSpan()).ToString();
                }
                else
                {
                    // idx2 keeps the position after the '.' so each dirname pattern is tried from
                    // the same place. The pattern tokens are checked in reverse: ')', the
                    // argument, '(', "dirname".
                    var idx2 = index;
                    index = idx2;
                    if (consume(Tokens.T_RPAREN, ref index) &&
                        consume(Tokens.T_FILE, ref index) &&
                        consume(Tokens.T_LPAREN, ref index) &&
                        consume(Tokens.T_STRING, ref index, "dirname"))
                    {
                        rel_path = ".";
                    }

                    // The index is reset before the second pattern, because the first attempt may
                    // have consumed tokens even if it failed.
                    index = idx2;
                    if (consume(Tokens.T_RPAREN, ref index) &&
                        consume(Tokens.T_DIR, ref index) &&
                        consume(Tokens.T_LPAREN, ref index) &&
                        consume(Tokens.T_STRING, ref index, "dirname"))
                    {
                        rel_path = "..";
                    }
                }
            }
            else
            {
                // An optional '(' is consumed first, so both include 'x' and include('x') reach
                // the keyword check.
                var arg_open = consume(Tokens.T_LPAREN, ref index);
                if (consume(Tokens.T_REQUIRE, ref index) || consume(Tokens.T_REQUIRE_ONCE, ref index) || consume(Tokens.T_INCLUDE, ref index) || consume(Tokens.T_INCLUDE_ONCE, ref index))
                {
                    // A '::', '->' or '?->' before the keyword means a member named include or
                    // require is being called, not the language construct. rel_path then stays
                    // null.
                    if (!consume(Tokens.T_DOUBLE_COLON, ref index) && !consume(Tokens.T_OBJECT_OPERATOR, ref index) && !consume(Tokens.T_NULLSAFE_OBJECT_OPERATOR, ref index))
                    {
                        rel_path = "~include";
                    }
                }
            }

            return TryMatchFilePath(file, tokens, position, tindex, rel_path, mode, out node);

            // moves back index, skipping whitepsaces, returns true if token has been matched
            bool consume(Tokens t, ref int idx, string identifier = null)
            {
                while (tokens[idx].IsWhitespace)
                {
                    idx--;
                }

                if (tokens[idx].Token == t)
                {
                    if (identifier != null && tokens.GetText(tokens[idx].Span) != identifier)
                    {
                        return false;
                    }
                    idx--;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Tries to match the position for a file path
        /// Attempt to resolve the cone span of the file path fragment the position is at.
        /// Navigate in both directions to find the types of fragmens to get the correct context.
        /// </summary>
        public static bool TryMatchFilePath(this IFileInfo file, TokensBuffer tokens, int position, int tindex, string relative_path, MatchMode mode, out ICodeSenseNodeInfo node)
        {
            // Splits the string content into segments at '/' and at doubled backslashes, and
            // appends each segment to relative_path. For "~include" with 'lib/a.php', the
            // boundaries are [3, 9]. Completion with the caret in "lib" gives "~include/lib"
            // spanning "lib". Otherwise the last segment gives "~include/lib/a.php" spanning the
            // whole content.
            if (relative_path != null && tokens != null && tokens[tindex].Token == Tokens.T_CONSTANT_ENCAPSED_STRING)
            {
                TokenInfo token = tokens[tindex];

                // do not count outer quotes, start after first quote
                var dirstext = tokens.GetText(token.Span.Slice(1, token.Span.Length - 2));
                var start = token.Span.Start + 1;

                // tokenize the file path //
                var portionindexes = new List<int>();
                for (int i = 0; i < dirstext.Length; i++)
                {
                    if (dirstext[i] == '/')
                    {
                        portionindexes.Add(i);
                    }
                    else if (dirstext[i] == '\\' && i < dirstext.Length - 1 && dirstext[i + 1] == '\\')
                    {
                        // A doubled backslash is an escaped backslash in the string source. The
                        // boundary is put on its second character, and the extra backslash is
                        // trimmed from the segment.
                        portionindexes.Add(++i);
                    }
                }

                // ensure a terminating element is added
                portionindexes.Add(dirstext.Length);

                // match elements
                bool completionMode = (mode & MatchMode.CompletionMode) != 0;
                var previndex = -1;
                for (int i = 0; i < portionindexes.Count; i++)
                {
                    var index = portionindexes[i];
                    // The segment runs from just after the previous boundary up to the current
                    // one. previndex starts at -1, so the first segment starts at 0.
                    var portion_span = dirstext.AsSpan(previndex + 1, index - previndex - 1);
                    var path_portion_trimmed = portion_span.Trim("/\\".AsSpan());

                    // include the slash
                    relative_path = relative_path.Length > 0
                        ? relative_path + "/" + path_portion_trimmed.ToString()
                        : path_portion_trimmed.ToString();

                    // Completion picks the first segment whose end is at or after the caret. A
                    // hyperlink probe always takes the last segment, so the path is complete.
                    if ((completionMode && index + start >= position) // match for completion
                        || (!completionMode && i == portionindexes.Count - 1)) //last match for the hyperlink probe
                    {
                        var span = completionMode ?
                            // start portion after the last element, because we do 3 cases in CompletionMode, (var_part portion, slash add on, and portion start after slash)
                            new Span(start + previndex + 1, path_portion_trimmed.Length) :
                            // whole text
                            new Span(start, dirstext.Length);

                        // The node gets a fresh context with a routine built from the whole file's
                        // AST, not the scope-based context FindNodeAt builds.
                        node = new NodeInfo(
                            new CodeSenseContext()
                            {
                                File = file,
                                Position = position,
                                Tokens = tokens,
                                TokensPosition = position,
                                Routine = RoutineFactory.CreateRoutine(file.Ast),
                            },
                            relative_path,
                            span,
                            NodeKind.File)
                        {
                            Usage = NodeUsage.Path,
                        };

                        return true;
                    }

                    previndex = index;
                }
            }

            node = null;
            return false;
        }

        /// <summary>
        /// Accepts a single-quoted string of more than 8 characters whose text, from the opening
        /// quote to the end of the word under the position, is a backslash-separated name with more
        /// than two namespace segments. For 'A\B\C\Widget' with the caret in Widget, the segments
        /// are A, B and C and the name is Widget. With the caret in B, only A precedes it and the
        /// match fails.
        /// </summary>
        static bool IsSingleQuotedTypeName(TokensBuffer tokens, TokenInfo token, int position, out QualifiedNameRef qname)
        {
            qname = QualifiedNameRef.Invalid;

            if (token.Category == TokenCategory.String)
            {
                if (token.Token == Tokens.T_CONSTANT_ENCAPSED_STRING || token.Token == Tokens.T_ENCAPSED_AND_WHITESPACE)
                {
                    string text = tokens.GetText(token.Span);
                    if (text.Length > 8 && text[0] == '\'')
                    {
                        int len = 1;
                        // min starts at the caret offset (at least 1, past the quote) and then
                        // moves over letters. The parsed text therefore ends at the end of the
                        // word under the caret, not at the end of the string.
                        int min = Math.Max(len, position - token.Span.Start);

                        while (min < text.Length && char.IsLetter(text[min]))
                            ++min;

                        // parse in-place

                        //  \s* \'
                        //  (?:   \s*   ([a-zA-Z]|_|\\)   [\w|\\|_]* )    #   NAMESPACE
                        //  \'

                        using (var scope = ListPool<string>.Scoped(out var namespaces))
                        {
                            var inner = text.AsSpan(len, min - len);

                            int prev_index = 0;
                            // Each character must be a letter, '_', a backslash, or a digit that
                            // does not start a segment. Anything else, such as a space or '-',
                            // rejects the string.
                            for (int i = 0; i < inner.Length; i++)
                            {
                                char ch = inner[i];
                                if (ch == '\\')
                                {
                                    if (prev_index < i)
                                    {
                                        namespaces.Add(inner.Slice(prev_index, i - prev_index).ToString());
                                    }

                                    prev_index = i + 1;
                                }
                                else if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') ||
                                         ((prev_index < i) && (ch >= '0' && ch <= '9')) || ch == '_')
                                {
                                    // ok
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            var name = string.Empty;
                            if (prev_index < inner.Length)
                                name = inner.Slice(prev_index).ToString();

                            // Fewer than three namespace segments is not treated as a type name,
                            // and the method returns false.
                            if (namespaces.Count > 2)
                            {
                                var nsnames = new Name[namespaces.Count];
                                for (int i = 0; i < nsnames.Length; i++)
                                    nsnames[i] = new Name(namespaces[i]);

                                qname = new QualifiedNameRef(new Span(token.Span.Start + 1, inner.Length), new QualifiedName(new Name(name), nsnames, true));

                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Filters tokens by category before scope lookup and parsing. In the String category, only
        /// variables, '$', namespace separators and the empty or lone single-quote literal pass.
        /// Comment tokens pass, Unknown tokens pass only as doc comments, and line comments, script
        /// tags and HTML are rejected. Other tokens pass except ';' outside completion mode, inline
        /// HTML and the close tag.
        /// </summary>
        static bool CanMatch(TokensBuffer tokens, TokenInfo tinfo, MatchMode mode)
        {
            var token = tinfo.Token;

            switch (tinfo.Category)
            {
                case TokenCategory.String:
                    if (token == Tokens.T_VARIABLE || token == Tokens.T_DOLLAR || token == Tokens.T_NS_SEPARATOR)
                        return true;

                    //   ''
                    if (tinfo.Span.Length <= 2)
                    {
                        string s = tokens.GetText(tinfo.Span);
                        if (s == "''" || s == "'")
                            return true;
                    }

                    return false;
                case TokenCategory.Comment:
                    return true;
                case TokenCategory.Unknown:
                    return token == Tokens.T_DOC_COMMENT;
                case TokenCategory.LineComment:
                case TokenCategory.ScriptTags:
                case TokenCategory.Html:
                    return false;
                default:
                    // we are not interested on semicolon, inline html and close-tag
                    bool semiclose = ((mode & MatchMode.CompletionMode) != 0 || token != Tokens.T_SEMI) && token != Tokens.T_INLINE_HTML;
                    return semiclose && token != Tokens.T_CLOSE_TAG;
            }
        }

        /// <summary>
        /// Gets <see cref="PseudoConstUse.Types"/> of given qualified name in case the name is simple (one name) and contains a pseudoconstant value.
        /// </summary>
        public static PseudoConstUse.Types? IsPseudoConstant(QualifiedName qname)
        {
            // Qualified names such as Foo\__LINE__ are never pseudoconstants; only a
            // single-segment name is checked.
            return qname.IsSimpleName
                ? IsPseudoConstant(qname.Name.Value)
                : null;
        }

        /// <summary>
        /// Gets <see cref="PseudoConstUse.Types"/> of given string (pseudoconstant name) if it is a pseudoconstant name.
        /// </summary>
        public static PseudoConstUse.Types? IsPseudoConstant(string name)
        {
            // The length and "__" prefix test is a cheap filter before the switch. The switch
            // itself is case-sensitive, so "__line__" returns null.
            if (name != null && name.Length > 4 && name[0] == '_' && name[1] == '_')  // quick check
            {
                switch (name)
                {
                    case "__LINE__":
                        return PseudoConstUse.Types.Line;
                    case "__FILE__":
                        return PseudoConstUse.Types.File;
                    case "__DIR__":
                        return PseudoConstUse.Types.Dir;
                    case "__CLASS__":
                        return PseudoConstUse.Types.Class;
                    case "__TRAIT__":
                        return PseudoConstUse.Types.Trait;
                    case "__FUNCTION__":
                        return PseudoConstUse.Types.Function;
                    case "__METHOD__":
                        return PseudoConstUse.Types.Method;
                    case "__NAMESPACE__":
                        return PseudoConstUse.Types.Namespace;
                    case "__PROPERTY__":
                        return PseudoConstUse.Types.Property;
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether a name is "class" pseudoconstant used in me "$object::class" use.
        /// </summary>
        public static bool IsClassPseudoConstant(string name)
        {
            // The comparison ignores case, so "CLASS" and "Class" also match.
            return string.Equals(name, "class", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Besides containment, caret mode also accepts a position equal to span.End, so a caret
        /// just after the last character still matches.
        /// </summary>
        static bool IsAt(int position, Span span, MatchMode mode)
        {
            return span.Contains(position) ||
                // match caret mode
                (span.End == position && (mode & MatchMode.CaretMode) != 0);
        }

        /// <summary>
        /// Gets qualified name span after FQN PHPDoc entry content.
        /// </summary>
        private static Span FqnNameSpan(QualifiedNameRef fqn) => new Span(fqn.Span.End - fqn.QualifiedName.Name.Value.Length, fqn.QualifiedName.Name.Value.Length);

        /// <summary>
        /// Alias name getter.
        /// </summary>
        public class ExtraNamingAlias
        {
            /// <summary>
            /// The fully qualified name of the alias.
            /// </summary>
            public QualifiedName QualifiedName { get; }

            /// <summary>
            /// the alias name. The Last part of the fully qualified name or the identifier after <c>as</c> keyword in the use declaration.
            /// </summary>
            public Name Alias { get; }

            /// <summary>
            /// the qualified name kind.
            /// </summary>
            public AliasKind Kind { get; }

            /// <summary>
            /// Initializes a new instance of the <see cref="ExtraNamingAlias"/> class.
            /// </summary>
            public ExtraNamingAlias(QualifiedName qname, AliasKind kind)
            {
                QualifiedName = qname;
                // Alias is always the last segment of the qualified name, regardless of any alias
                // the caller may have in mind.
                Alias = qname.Name;
                Kind = kind;
            }
        }

        /// <summary>
        /// Implementation of <see cref="ITypeNameFactory{int, int}"/> that simplifies type name resolving.
        /// </summary>
        private class TypeNameVisitor : DefaultTypeNameFactory<int, int>
        {
            /// <summary>
            /// Used to build result nodes, and its Naming is used to translate type names in the
            /// Type::member case.
            /// </summary>
            public CodeSenseContext Context { get; set; }

            /// <summary>
            /// Absolute start of the parsed text. The parser reports spans and positions relative
            /// to it.
            /// </summary>
            public int Offset { get; set; }

            public MatchMode Mode { get; set; }

            /// <summary>
            /// Stays null unless a callback matched the position. Callers check it after
            /// TypeNameParser.Parse returns.
            /// </summary>
            public NodeInfo Result { get; private set; }

            /// <summary>
            /// position and span are relative to Offset. It returns 1 when it set Result and 0
            /// otherwise. For "\Foo\Bar" at relative (2, 8) with Offset 300, nspan is (302, 8), the
            /// last backslash is at 4, and NameSpan is [307, 310), "Bar".
            /// </summary>
            public override int Type(int position, Span span, ReadOnlySpan<char> identifier, int[] arguments)
            {
                if (IsAt(position, span, Mode))
                {
                    var nspan = new Span(this.Offset + span.Start, span.Length);

                    int slash = identifier.LastIndexOf('\\');
                    var name = QualifiedNameExtension.MakeQualifiedName(identifier.ToString(), false);

                    Result = new NodeInfo(Context, Language.QualifiedNameString(name), nspan, NodeKind.Type)
                    {
                        Usage = NodeUsage.PHPDoc,
                        NameSpan = Span.FromBounds(slash + 1 + nspan.Start, nspan.End),
                    };

                    return 1;
                }

                return 0;
            }

            /// <summary>
            /// Empty, quoted and numeric literals are ignored. For "Type::NAME", a position in the
            /// member part gives a class constant whose TypeName is resolved through the context's
            /// naming. For "Foo::BAR" at relative 0 with Offset 50, the member span is (55, 3).
            /// </summary>
            public override int Literal(int position, Span span, ReadOnlySpan<char> value)
            {
                if (value.IsEmpty ||
                    value[0] == '"' || value[0] == '\'' || char.IsNumber(value[0]))
                    return 0;

                var staticMemberSeparatorIndex = value.IndexOf("::".AsSpan(), StringComparison.Ordinal);
                if (staticMemberSeparatorIndex > 0)
                {
                    // handle case such as:     XYZ::keot
                    var typename = value.Slice(0, staticMemberSeparatorIndex);
                    var qname = QualifiedNameExtension.TranslateTypeName(QualifiedNameExtension.MakeQualifiedName(typename.ToString(), false), Context.Naming);

                    var innerspan = new Span(this.Offset + span.Start + staticMemberSeparatorIndex + 2, value.Length - staticMemberSeparatorIndex - 2);
                    // innerspan is absolute, so the relative position is shifted by Offset before
                    // the test. Type, by contrast, compares two relative values.
                    if (IsAt(Offset + position, innerspan, Mode))
                    {
                        var kw = value.Slice(staticMemberSeparatorIndex + 2).ToString();

                        Result = new NodeInfo(Context, kw, innerspan, NodeKind.ClassConstant)
                        {
                            Usage = NodeUsage.PHPDoc,
                            TypeName = qname,
                            NameSpan = innerspan,
                        };

                        return 1;
                    }
                    else
                    {
                        // A position on the type part is delegated to Type with the type's
                        // relative span. Type sets Result on a match, even though Literal itself
                        // returns 0.
                        Type(position, new Span(span.Start, staticMemberSeparatorIndex), typename, null);
                    }
                }

                return 0;
            }

            /// <summary>
            /// Reports an identifier from a condition. A leading '$' becomes a local variable
            /// without the '$'. A name containing ':' is skipped as a name-value pair. Anything
            /// else may be a type or a global constant.
            /// </summary>
            void Identifier(int position, ReadOnlySpan<char> identifier, Span span)
            {
                var _span = new Span(this.Offset + span.Start, identifier.Length);
                if (IsAt(Offset + position, _span, Mode))
                {
                    if (identifier[0] == '$')
                    {
                        // variable
                        Result = new NodeInfo(Context, identifier.Slice(1).ToString(), _span, NodeKind.LocalVariable) { Usage = NodeUsage.PHPDoc };
                    }
                    else if (identifier.IndexOf(':') < 0) // colon indicates the namevalue pair
                        Result = new NodeInfo(Context, Language.QualifiedNameString(QualifiedName.Parse(identifier, false)), _span, NodeKind.Type | NodeKind.GlobalConstant)
                        {
                            Usage = NodeUsage.PHPDoc,
                        };
                }
            }

            /// <summary>
            /// Returns null, so the condition is left undecided while the identifier is still
            /// checked against the position.
            /// </summary>
            public override bool? EvaluateCondition(int position, ConditionOperation<int> operation)
            {
                Identifier(position, operation.identifier, operation.identifierSpan);
                return default;
            }
        }
    }
}

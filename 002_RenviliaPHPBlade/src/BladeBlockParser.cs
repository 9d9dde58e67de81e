/*
 * Turns a Blade template's token stream into a flat sequence of BladeBlock values, each tying a
 * source span to the text that stands in for it, either as PHP or as a plain string. ResolveBlocks
 * walks the tokens once and sends each one by kind: text and comment delimiters go through
 * ConsumeBlock and TryCloseBlock, which share an instance stack of pending open tokens, while
 * directives go through TranslateTag and its static lookup table. PHP open and close tags are
 * tracked by a single span, so a delimited block found inside PHP code splits that code into
 * separate PHP blocks. Blocks come out lazily, in token order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvilia.PHP.Blade.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Blade
{
    /// <summary>
    /// Results are produced lazily, so enumerating ResolveBlocks runs the walk; the open-token
    /// stack persists on the instance between walks.
    /// </summary>
    public class BladeBlockParser
    {
        /// <summary>
        /// Placeholder function names that the translation table splices into generated PHP, for
        /// example around the translated arguments of "extends" and "use".
        /// </summary>
        public static class FakeFunctions
        {
            public static readonly Name __use = new Name("__blade_use");

            public static readonly Name __props = new Name("__blade_props");

            public static readonly Name __aware = new Name("__blade_aware");

            public static readonly Name __render = new Name("__blade_render");

            public static readonly Name __error = new Name("__blade_error");

            public static readonly Name __extends = new Name("__blade_extends");
        }

        /// <summary>
        /// Enumerated once per ResolveBlocks call; when no tokens are passed in, these come from
        /// BladeLexer.Tokenize over Source.
        /// </summary>
        IEnumerable<BladeToken> Tokens { get; }
        string Source { get; }

        /// <summary>
        /// Holds open delimiter tokens that have not yet met their close token; ConsumeBlock pushes
        /// onto it and TryCloseBlock pops from it.
        /// </summary>
        readonly Stack<BladeToken> _stack = new();

        /// <summary>
        /// A null source throws at once, while a null token sequence falls back to lexing the
        /// source, so passing only the source is enough.
        /// </summary>
        public BladeBlockParser(string source, IEnumerable<BladeToken> tokens = null)
        {
            this.Source = source ?? throw new ArgumentNullException(nameof(source));
            this.Tokens = tokens ?? BladeLexer.Tokenize(source);
        }

        /// <summary>
        /// Exposes the translation table's keys, so this set matches exactly the directives
        /// TranslateTag can turn into PHP; lookups against it are case-insensitive.
        /// </summary>
        public static IReadOnlyCollection<string> KnownBladeTags => s_translateTagTable.Keys;

        /// <summary>
        /// This method tries to pair up tokens together as a full text block.
        /// 
        /// Basically it keeps track of a stack as we walk all tokens until we find a close token,
        /// at which point we consume up until the last open token on the stack that maps to that close token.
        /// </summary>
        bool ConsumeBlock(BladeToken tok, out BladeBlock block)
        {
            block = default;

            switch (tok.Token)
            {
                // Open delimiters yield nothing on their own; they wait on the stack until a
                // matching close token arrives.
                case BladeTokenType.TextOpen:
                case BladeTokenType.EscapedTextOpen:
                case BladeTokenType.RawTextOpen:
                case BladeTokenType.ContentTextOpen:
                case BladeTokenType.CommentOpen:
                    _stack.Push(tok);
                    return false;

                case BladeTokenType.CommentClose:
                    if (TryCloseBlock(BladeTokenType.CommentOpen, BladeBlockType.Comment, tok, out block, "{{--", "--}}"))
                    {
                        return true;
                    }
                    break;

                // The plain text-open pairing is tried first and kept as a string block with its
                // "@{{ }}" wrapper; only if the top of the stack is not that kind is a
                // content-open pairing tried and turned into an echo.
                case BladeTokenType.TextClose:
                    // check if it's escaped text
                    if (TryCloseBlock(BladeTokenType.TextOpen, BladeBlockType.String, tok, out block, "@{{", "}}") ||
                        TryCloseBlock(BladeTokenType.ContentTextOpen, BladeBlockType.PHP, tok, out block, "echo (", ")"))
                    {
                        return true;
                    }
                    break;

                case BladeTokenType.EscapedTextClose:
                    if (TryCloseBlock(BladeTokenType.EscapedTextOpen, BladeBlockType.PHP, tok, out block, "echo htmlspecialchars(", ")"))
                    {
                        return true;
                    }
                    break;

                case BladeTokenType.RawTextClose:
                    if (TryCloseBlock(BladeTokenType.RawTextOpen, BladeBlockType.PHP, tok, out block, "echo (", ")"))
                    {
                        return true;
                    }
                    break;
            }

            // not a closed block
            return false;
        }

        /// <summary>
        /// Pairs the current close token with the open token on top of the stack, producing a block
        /// whose outer span covers both delimiters and whose inner span is just the text between
        /// them.
        /// </summary>
        bool TryCloseBlock(BladeTokenType expected_open, BladeBlockType type, BladeToken current, out BladeBlock block, string prefix, string suffix)
        {
            block = default;

            // Only the top of the stack is checked; if it is missing or of another kind, the close
            // token is dropped, the stack stays as it was, and false is returned.
            if (_stack.TryPeek(out var last) && last.Token == expected_open)
            {
                _stack.Pop();
                // For example, an open token at 10..13 and a close at 20..23 give an outer span of
                // 10..23 and an inner span of 13..20.
                block = new BladeBlock(type, Span.FromBounds(last.Span.Start, current.Span.End), Span.FromBounds(last.Span.End, current.Span.Start), prefix: prefix, suffix: suffix);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reduces matching pair of tokens (e.g. open-close tag, open - argument - close tag) into a single block.
        /// </summary>
        public IEnumerable<BladeBlock> ResolveBlocks()
        {
            // Span of the PHP open tag currently in effect, or a zero-length marker after a nested
            // block; null means the walk is not inside PHP code.
            Span? lastSpan = default;

            foreach (var tok in Tokens)
            {
                // A completed delimited block takes priority over every other token kind checked
                // below.
                if (ConsumeBlock(tok, out var block))
                {
                    // Inside PHP code, the PHP text before the block is emitted first, and
                    // tracking restarts right after the block, so the PHP before the block, the
                    // block itself and the PHP after it come out as three separate blocks in
                    // source order.
                    if (lastSpan != null)
                    {
                        yield return PhpBlock(lastSpan.Value, new Span(block.OuterSpan.Start, 0));

                        // This marker has length zero, so IsOpenEchoTag is false for it and the
                        // rest of the PHP gets the plain "\n" prefix, not " echo ".
                        lastSpan = new Span(block.OuterSpan.End, 0);
                    }

                    yield return block;
                }
                else if (tok.Token == BladeTokenType.Tag || tok.Token == BladeTokenType.At)
                {
                    // The first character of the token text is dropped to get the directive name
                    // used for lookups.
                    var name = Source.AsSpan(tok.Span)[1..].ToString();
                    // A "media" directive (any letter case) yields no block at all, neither a
                    // directive block nor a translation.
                    if (name.EqualsOrdinalIgnoreCase("media"))
                    {
                        continue;
                    }

                    // Every other directive first yields a Directive block over its own token,
                    // whether or not the table knows the name.
                    yield return new BladeBlock(BladeBlockType.Directive, tok.Span, tok.Span.Slice(1), "", "");

                    // try to translate the tag into its PHP version
                    if (TranslateTag(name, tok, out block))
                    {
                        // Known directives then yield a second block with the same outer span,
                        // holding the PHP translation.
                        yield return block;
                    }

                    // not a translated tag 
                }
                else if (tok.Token == BladeTokenType.Attribute)
                {
                    // Attributes without arguments produce no block.
                    if (tok.HasArgs)
                    {
                        // The inner span drops the first and last character of the argument span,
                        // and the attribute name, minus its first character, becomes an array key,
                        // so a token named "Xkey" with arguments "(v)" becomes "['key' => v]".
                        yield return new BladeBlock(BladeBlockType.PHP,
                            Span.FromBounds(tok.Span.Start, tok.ArgsSpan.End),
                            Span.FromBounds(tok.ArgsSpan.Start + 1, tok.ArgsSpan.End - 1),
                            prefix: "['" + Source.AsSpan(tok.Span)[1..].ToString() + "' => ",
                            suffix: "]");
                    }
                }
                else if (tok.Token == BladeTokenType.PhpOpen)
                {
                    // A new PHP open tag replaces any earlier unclosed one, so only the latest
                    // open tag counts.
                    lastSpan = tok.Span;
                }
                else if (tok.Token == BladeTokenType.PhpClose && lastSpan != null)
                {
                    // A close tag ends the PHP block, and resetting lastSpan means a close tag
                    // with no open tag before it is ignored.
                    yield return PhpBlock(lastSpan.Value, tok.Span);
                    lastSpan = default;
                }
            }

            // PHP code left open at the end of the tokens runs to the end of the source, using a
            // zero-length close span at Source.Length.
            if (lastSpan != null)
            {
                yield return PhpBlock(lastSpan.Value, new Span(Source.Length, 0));
            }
        }

        /// <summary>
        /// Compares ordinally against the exact text "&lt;?=" and needs a matching length, so
        /// zero-length markers and "&lt;?php" both return false.
        /// </summary>
        bool IsOpenEchoTag(Span open)
        {
            return open.Length == "<?=".Length && Source.AsSpan(open).Equals("<?=".AsSpan(), StringComparison.Ordinal);
        }

        /// <summary>
        /// The inner span runs from the end of the open span to the start of the close span,
        /// leaving both tags out of the emitted text.
        /// </summary>
        BladeBlock PhpBlock(Span open, Span close, string prefix = null, string suffix = null)
        {
            // whole `<?php....?>` - no constructed code, `<?=...?>` - " echo ", else "\n"
            return new BladeBlock(BladeBlockType.PHP, Span.FromBounds(open.Start, close.End), Span.FromBounds(open.End, close.Start),
                prefix: prefix ?? (IsOpenEchoTag(open) ? " echo " : "\n"),
                suffix: suffix ?? "\n");
        }

        /// <summary>
        /// Maps directive names, case-insensitively, to functions that build a PHP or string block
        /// from the directive token; the parser argument is passed in but none of these entries
        /// read it. The translated text is the prefix, then the argument text, then the suffix, so
        /// the arguments must bring their own parentheses where the prefix opens none: "unless"
        /// with arguments "($x)" gives "if (!($x)):", and "auth" with "('admin')" gives "if (
        /// auth()-&gt;guard(('admin'))-&gt;check() ):". Span.Invalid marks directives whose
        /// arguments are not used, and "foreach" adds a PHPDoc declaring the shape of $loop after
        /// the loop header.
        /// </summary>
        static readonly Dictionary<string, Func<BladeBlockParser, BladeToken, BladeBlock?>> s_translateTagTable = new(StringComparer.OrdinalIgnoreCase)
            {
                // Conditionals
                { "if", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if", ":") },
                { "elseif", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "elseif", ":") },
                { "else", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "else:", "") },
                { "endif", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },
                { "unless", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if (!", "):") },
                { "endunless", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },

                { "isset", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if (isset(", ")):") },
                { "endisset", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },

                { "auth", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, tok.ArgsSpan.IsValid ? "if ( auth()->guard(" : "if ( auth(", ")->check() ):") },
                { "endauth", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },
                { "guest", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, tok.ArgsSpan.IsValid ? "if ( !auth()->guard(" : "if ( !auth(", ")->check() ):") },
                { "endguest", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },

                { "can", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if ( auth()->user()->can", " ):") },
                { "endcan", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif", ";") },
                { "canany", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if ( auth()->user()->canAny", " ):") },
                { "endcanany", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif", ";") },

                // Loops
                { "for", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "for", ":") },
                { "endfor", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "endfor;", "") },

                { "foreach", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "foreach", ":\n/** @var object{first:mixed,last:mixed,index:int,iteration:int,count:int,depth:int,parent:mixed,even:bool,odd:bool} $loop */\n") },
                { "endforeach", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endforeach;", "") },

                { "forelse", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "foreach", ":") },
                { "endforelse", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endforeach;", "") },
                { "empty", (a, tok) => tok.ArgsSpan.IsValid ? new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if", ":") : new BladeBlock(BladeBlockType.String, tok.Span, tok.ArgsSpan, "", "") },
                { "endempty", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },
                { "while", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "while", ":") },
                { "endwhile", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endwhile;", "")},

                // Environment
                { "production", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "if (App::environment(['production']))", ":") },
                { "endproduction", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },
                { "env", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if (App::environment", "):") },
                { "endenv", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },

                // Switch statements
                { "switch", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "switch ", ":") },
                { "case", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "case ", ":") },
                { "default", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "default", ":") },
                { "endswitch", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endswitch", ";")},

                // Loop Statements
                { "continue", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "continue", ";") },
                { "break", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "break", ";") },

                // Includes
                { "hasSection", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if (\\Illuminate\\View\\Factory::hasSection", "):") },
                { "sectionMissing", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if (\\Illuminate\\View\\Factory::sectionMissing", "):") },
                { "session", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if ($value = (session", ")):") },
                { "endsession", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "endif;", "") },
                { "error", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "unset($message);", "") },
                { "enderror", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "unset($message);", "") },
                { "section", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "\\Illuminate\\View\\Factory::startSection", ";") },
                { "endsection", (a, tok) => new BladeBlock(BladeBlockType.String, tok.Span, Span.Invalid, "\\Illuminate\\View\\Factory::stopSection(", ");") },
                { "yield", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "\\Illuminate\\View\\Factory::yieldContent", ";") },
                { "show", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, Span.Invalid, "\\Illuminate\\View\\Factory::yieldContent(", ");") },
                
                // Subviews
                { "include", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "view", ";") },
                { "includeIf", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "view", ";") },
                { "includeWhen", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "\\Illuminate\\View\\Factory::renderWhen", ";") },
                { "includeUnless", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "\\Illuminate\\View\\Factory::renderUnless", ";") },
                { "includeFirst", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "\\Illuminate\\View\\Factory::first", ";") },
                { "each", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo \\Illuminate\\View\\Factory::renderEach", ";") },

                // Miscellaneous
                { "lang", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo \\Illuminate\\Translation\\Translator::get", ";") },

                { "checked", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if", " { echo 'checked'; }") },
                { "selected", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if", " { echo 'select'; }") },
                { "disabled", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if", " { echo 'disabled'; }") },
                { "readonly", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if", " { echo 'readonly'; }") },
                { "required", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "if", " { echo 'required'; }") },

                { "class", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo Arr::toCssClasses", ";") },
                { "style", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo Arr::toCssStyles", ";") },
                { "json", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo json_encode", ";") },

                { "js", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo \\Illuminate\\Support\\Js::from", "->toHtml();") },
                { "vite", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo \\Illuminate\\Foundation\\Vite::__invoke", ";") },
                { "filamentScripts", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo \\Filament\\Support\\Facades\\FilamentAsset::renderScripts", ";" ) },
                { "filamentStyles", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "echo \\Filament\\Support\\Facades\\FilamentAsset::renderStyles", ";") },

                { "verbatim", (a, tok) => new BladeBlock(BladeBlockType.String, tok.Span, Span.Invalid, "", "") },
                { "endverbatim", (a, tok) => new BladeBlock(BladeBlockType.String, tok.Span, Span.Invalid, "", "") },


                { "once", (a, tok) => new BladeBlock(BladeBlockType.String, tok.Span, Span.Invalid, "", "") },
                { "endonce", (a, tok) => new BladeBlock(BladeBlockType.String, tok.Span, Span.Invalid, "", "") },

                { "extends", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, $"{FakeFunctions.__extends}(\\Illuminate\\View\\Factory::make", "->render())") },

                { "use", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, $"{FakeFunctions.__use}(", ")->render()") },
                { "props", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, $"{FakeFunctions.__use}(", ")->render()") },
                { "aware", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, $"{FakeFunctions.__use}(", ")->render()") },
                { "livewire", (a, tok) => new BladeBlock(BladeBlockType.PHP, tok.Span, tok.ArgsSpan, "\\Livewire\\Livewire::mount", ";") },
            };

        /// <summary>
        /// Given "{tag-name}" return a code block that translates this tag.
        /// </summary>
        bool TranslateTag(string name, BladeToken tok, out BladeBlock block)
        {
            // The out value is left at default whenever false is returned.
            block = default;

            // An unknown name returns false, so the caller yields only the plain directive block.
            if (s_translateTagTable.TryGetValue(name, out var fnTranslate))
            {
                // The table functions return a nullable block; a null result is treated the same
                // as an unknown name.
                var translatedBlock = fnTranslate(this, tok);
                if (translatedBlock != null)
                {
                    block = translatedBlock.Value;
                    return true;
                }
            }

            return false;
        }
    }
}

/*
 * Turns Blade `@use` blocks into PHP class and alias references, and projects a whole template
 * into plain PHP text. TransformBladeTemplate resolves blocks with BladeBlockParser and walks them
 * in order. Code blocks become PHP sections, and use blocks go through TryProjectUseBlock, whose
 * name spans are absolute offsets into the source string. Blocks of any other type add nothing to
 * the output.
 */
using Renvilia.PHP.Text;
using System;
using System.Text;
using QualifiedName = Renvilia.PHP.Syntax.QualifiedName;
using QualifiedNameRef = Renvilia.PHP.Syntax.QualifiedNameRef;
using NameRef = Renvilia.PHP.Syntax.Ast.NameRef;
using Name = Renvilia.PHP.Syntax.Name;

namespace Renvilia.PHP.Blade
{
    public static class BladeBlockProjectionHelper
    {
        public static bool TryProjectUseBlock(string source, BladeBlock useBlock, out QualifiedNameRef className, out NameRef aliasName)
        {
            // The outputs are set to Invalid first, so every false return leaves them defined.
            // aliasName stays Invalid when the block has no second argument.
            className = QualifiedNameRef.Invalid;
            aliasName = NameRef.Invalid;

            if (source == null) throw new System.ArgumentNullException(nameof(source));

            if (useBlock.Classification != BladeBlockType.Use || !useBlock.InnerSpan.IsValid)
                return false;

            // The scan positions below are relative to the inner span. Adding sourceOffset maps
            // them back to source positions for the returned spans.
            int sourceOffset = useBlock.InnerSpan.Start;
            ReadOnlySpan<char> span = source.AsSpan(useBlock.InnerSpan);

            int i = 0;
            // Skip leading whitespace, parenthesis, and quotes
            while (i < span.Length && (char.IsWhiteSpace(span[i]) || span[i] == '(' || span[i] == '\'' || span[i] == '"'))
                i++;

            if (i >= span.Length)
                return false;

            // Parse class name
            int classStart = i;
            // The class name runs up to the first quote, comma or closing parenthesis. For inner
            // text `'App\Models\User', 'U'` the quote at index 0 is skipped, so classStart is 1.
            // The scan stops at the quote at index 16, giving classLength 15.
            while (i < span.Length && span[i] != '\'' && span[i] != '"' && span[i] != ',' && span[i] != ')')
                i++;

            int classLength = i - classStart;
            ReadOnlySpan<char> classSpan = span.Slice(classStart, classLength);

            QualifiedName qn = QualifiedName.Parse(classSpan, true);
            className = new QualifiedNameRef(new Span(sourceOffset + classStart, classLength), qn);

            // Skip trailing quotes/whitespace/commas
            while (i < span.Length && (span[i] == '"' || span[i] == '\'' || char.IsWhiteSpace(span[i])))
                i++;

            // Continuing the example, the closing quote is skipped and the comma consumed, then
            // the space and quote. aliasStart lands on `U`, and the alias scan stops at the next
            // quote with length 1.
            if (i < span.Length && span[i] == ',')
            {
                i++; // consume comma
                             // skip whitespace and quotes
                while (i < span.Length && (char.IsWhiteSpace(span[i]) || span[i] == '\'' || span[i] == '"'))
                    i++;

                // An empty argument after the comma, such as `'A', )`, records no alias.
                if (i < span.Length && span[i] != ')')
                {
                    int aliasStart = i;
                    while (i < span.Length && span[i] != '\'' && span[i] != '"' && span[i] != ')')
                        i++;

                    int aliasLength = i - aliasStart;
                    ReadOnlySpan<char> aliasSpan = span.Slice(aliasStart, aliasLength);
                    aliasName = new NameRef(new Span(sourceOffset + aliasStart, aliasLength), new Name(aliasSpan.ToString()));
                }
            }

            return true;
        }

        public static string TransformBladeTemplate(string source)
        {
            var parser = new BladeBlockParser(source, null);
            var blocks = parser.ResolveBlocks();

            var sb = new System.Text.StringBuilder();
            foreach (var block in blocks)
            {
                // A code block is emitted as its prefix, inner source text and suffix inside a PHP
                // open tag, followed by a semicolon and the closing tag.
                if (block.Classification == BladeBlockType.Code)
                {
                    sb.Append("<?php\n");
                    sb.Append(block.Prefix);
                    if (block.InnerSpan.IsValid)
                        sb.Append(source, block.InnerSpan.Start, block.InnerSpan.Length);
                    sb.Append(block.Suffix);
                    sb.Append(";\n?>\n");

                }
                else if (block.Classification == BladeBlockType.Use)
                {
                    // A use block that cannot be projected produces no output at all.
                    if (block.InnerSpan.IsValid && TryProjectUseBlock(source, block, out var className, out var alias))
                    {
                        sb.Append("<?php use ");
                        // The parsed name is written after a leading backslash, and the alias,
                        // when present, follows `as`.
                        sb.Append('\\');
                        sb.Append(className.QualifiedName.ToString());
                        if (alias.HasValue)
                        {
                            sb.Append(" as ");
                            sb.Append(alias.Name.Value);
                        }
                        sb.Append("; ?>\n");
                    }
                }
            }

            return sb.ToString();
        }
    }
}

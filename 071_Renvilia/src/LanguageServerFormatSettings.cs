/*
 * FormatSettings stores the tab size and the insert-spaces flag and builds indentation strings
 * from them. The subclasses only fix the style switches. PHPToolsFormatSettings aligns multiline
 * expressions inside, puts blocks on new lines and offsets PHP blocks. PsrFormatSettings indents
 * multiline expressions, keeps blocks on the same line and adds no offset.
 */
using Renvilia.PHP.Formatter;

abstract class FormatSettings : IFormatSettings
{
    private bool _insertSpaces;
    private int _tabSize;

    public abstract MultilineExpression MultilineExprsIndent { get; }

    public abstract bool BlocksOnNewLine { get; }

    public abstract bool OffsetPhpBlocks { get; }

    public FormatSettings(int tabSize, bool insertSpaces)
    {
        _tabSize = tabSize;
        _insertSpaces = insertSpaces;
    }

    public string IndentationLevel(int level)
    {
        // level counts indent steps. With spaces, level 2 and tab size 4 give 8 spaces. With tabs,
        // the result is one tab per level and the tab size is ignored.
        return new string(_insertSpaces ? ' ' : '\t', _insertSpaces ? level * _tabSize : level);
    }

    public string IndentationSpaces(int size)
    {
        if (_insertSpaces) return new string(' ', size);

        // size is a width in columns. Whole tab widths become tabs and the remainder becomes
        // spaces, so size 10 with tab size 4 gives two tabs and two spaces. A tab size of zero
        // throws DivideByZeroException here.
        return new string('\t', size / _tabSize) + new string(' ', size % _tabSize);
    }
}

class PHPToolsFormatSettings : FormatSettings
{
    public override MultilineExpression MultilineExprsIndent
    {
        get
        {
            return MultilineExpression.AlignInside;
        }
    }

    public override bool BlocksOnNewLine
    {
        get
        {
            return true;
        }
    }

    public override bool OffsetPhpBlocks
    {
        get
        {
            return true;
        }
    }

    public PHPToolsFormatSettings(int tabSize, bool insertSpaces) : base(tabSize, insertSpaces)
    {
    }
}

class PsrFormatSettings : FormatSettings
{
    public override MultilineExpression MultilineExprsIndent
    {
        get
        {
            return MultilineExpression.Indent;
        }
    }

    public override bool BlocksOnNewLine
    {
        get
        {
            return false;
        }
    }

    public override bool OffsetPhpBlocks
    {
        get
        {
            return false;
        }
    }

    public PsrFormatSettings(int tabSize, bool insertSpaces) : base(tabSize, insertSpaces)
    {
    }
}

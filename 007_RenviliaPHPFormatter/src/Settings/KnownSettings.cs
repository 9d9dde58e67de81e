using System;
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Formatter.Settings
{
    /// <summary>
    /// Available settings.
    /// </summary>
    public static class KnownSettings
    {
        /// <summary>
        /// Indentation of expressions spanning multiple lines.
        /// </summary>
        [Description("Indentation of expressions spanning multiple lines.")]
        [Browseable(false)]
        #pragma warning disable CS0618 // For formatter only
        public static readonly FormatSettingDefinition<MultilineExpression> MultilineExprsIndent = new FormatSettingDefinition<MultilineExpression>(nameof(MultilineExprsIndent), FormatSettingGroup.General, MultilineExpression.Indent);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Single tab character size in spaces.
        /// </summary>
        [Description("Number of spaces within the <c>tab</c> character.")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<int> TabSize = new FormatSettingDefinition<int>(nameof(TabSize), FormatSettingGroup.General, 4);

        /// <summary>
        /// Single indentation size in spaces.
        /// </summary>
        [Description("Indentation size in spaces.")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<int> IndentSize = new FormatSettingDefinition<int>(nameof(IndentSize), FormatSettingGroup.General, 4);

        /// <summary>
        /// Whether to use spaces to indent lines.
        /// </summary>
        [Description("Whether to use spaces to indent lines.")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<bool> InsertSpaces = new FormatSettingDefinition<bool>(nameof(InsertSpaces), FormatSettingGroup.General, true);

        /// <summary>
        /// Gets a byte sequence used as the line break separator.
        /// </summary>
        [Description("Specifies line break byte sequence.")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<NewLineType> NewLine = new FormatSettingDefinition<NewLineType>(nameof(NewLine), FormatSettingGroup.NewLines, NewLineType.Inherit);

        /// <summary>
        /// Specifies the most characters allowed on a single line.
        /// </summary>
        [Description("Maximum allowed characters per line.")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<int> MaxLineLength = new FormatSettingDefinition<int>(nameof(MaxLineLength), FormatSettingGroup.Wrapping, 80);

        #region Imports

        /// <summary>
        /// Gets value indicating the sorting <c>use</c> statements.
        /// </summary>
        [Description("Sort 'use' statements order. This setting affects how 'Organize imports' code action will sort 'use' statements.")]
        public static readonly FormatSettingDefinition<UseSorting> ImportSorting = new FormatSettingDefinition<UseSorting>(nameof(ImportSorting), FormatSettingGroup.Conversions, UseSorting.Off);

        /// <summary>
        /// Gets value indicating whether to sort <c>use</c> statements with case sensitive comparison.
        /// </summary>
        [Description("Case-sensitive alphabetic sort of 'use' statements. Case sensitive sorting puts upper case letters on top.")]
        [CodePreview(false, "\r\nuse Aad;\r\nuse ACME;")]
        [CodePreview(true, "\r\nuse ACME;\r\nuse Aad;\r\n")]
        public static readonly FormatSettingDefinition<bool> ImportSortingCaseSensitive = new FormatSettingDefinition<bool>(nameof(ImportSortingCaseSensitive), FormatSettingGroup.Conversions, false);

        #endregion

        #region Indentation

        /// <summary>
        /// Gets whether to indent brackets.
        /// </summary>
        [Description("Gets value indicating whether to indent braces")]
        [CodePreview(true, "function foo()\r\n    {\r\n    echo \"Hello\";\r\n    }")]
        [CodePreview(false, "function foo()\r\n{\r\n    echo \"Hello\";\r\n}")]
        public static readonly FormatSettingDefinition<bool> IndentBraces = new FormatSettingDefinition<bool>(nameof(IndentBraces), FormatSettingGroup.Indentation, false);

        #endregion

        #region New line options for braces

        /// <summary>
        /// Place opening brace on a new line for function declarations, methods and constructors.
        /// </summary>
        [DisplayName("Open brace on a new line for functions")]
        [Description("Place open brace `{` on a new line for methods, functions and constructors.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for braces")]
        [CodePreview(true, "function foo()\r\n{\r\n}")]
        [CodePreview(false, "function foo() {\r\n}")]
        public static readonly FormatSettingDefinition<bool> OpenBraceOnNewLineForFunctions = new FormatSettingDefinition<bool>(nameof(OpenBraceOnNewLineForFunctions), FormatSettingGroup.NewLines, true);
        #pragma warning restore CS0618 // Type or member is obsolete
        
        /// <summary>
        /// Place opening brace on a new line for lambda functions.
        /// </summary>
        [DisplayName("Open brace on a new line for lambda functions")]
        [Description("Place open brace `{` on a new line for lambda functions.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for braces")]
        [CodePreview(true, "$lambda = function ()\r\n{\r\n}")]
        [CodePreview(false, "$lambda = function () {\r\n}")]
        public static readonly FormatSettingDefinition<bool> OpenBraceOnNewLineForLambdas = new FormatSettingDefinition<bool>(nameof(OpenBraceOnNewLineForLambdas), FormatSettingGroup.NewLines, false);
        #pragma warning restore CS0618 // Type or member is obsolete
        
        /// <summary>
        /// Place opening brace on a new line for anonymous classes.
        /// </summary>
        [DisplayName("Open brace on a new line for anonymous classes")]
        [Description("Place open brace `{` on a new line for anonymous classes.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for braces")]
        [CodePreview(true, "$c = new class extends \\Foo implements\r\n    \\ArrayAccess\r\n{\r\n};")]
        [CodePreview(false, "$c = new class extends \\Foo implements\r\n    \\ArrayAccess {\r\n};")]
        public static readonly FormatSettingDefinition<bool> OpenBraceOnNewLineForAnonymousClasses = new FormatSettingDefinition<bool>(nameof(OpenBraceOnNewLineForAnonymousClasses), FormatSettingGroup.NewLines, false);
        #pragma warning restore CS0618 // Type or member is obsolete
        
        /// <summary>
        /// Place opening brace on a new line for <c>class</c>, <c>interface</c>, <c>trait</c> and <c>enum</c>.
        /// </summary>
        [DisplayName("Open brace on a new line for types")]
        [Description("Place open brace `{` on a new line for types.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for braces")]
        [CodePreview(true, "class X extends \\Foo implements\r\n    \\ArrayAccess \r\n{\r\n}")]
        [CodePreview(false, "class X extends \\Foo implements\r\n    \\ArrayAccess {\r\n}")]
        public static readonly FormatSettingDefinition<bool> OpenBraceOnNewLineForTypes = new FormatSettingDefinition<bool>(nameof(OpenBraceOnNewLineForTypes), FormatSettingGroup.NewLines, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Place opening brace on a new line for namespace declarations.
        /// </summary>
        [DisplayName("Open brace on a new line for namespaces")]
        [Description("Place open brace `{` on a new line for namespace declarations.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for braces")]
        [CodePreview(true, "namespace A\r\n{\r\n}")]
        [CodePreview(false, "namespace A {\r\n}")]
        public static readonly FormatSettingDefinition<bool> OpenBraceOnNewLineForNamespaces = new FormatSettingDefinition<bool>(nameof(OpenBraceOnNewLineForNamespaces), FormatSettingGroup.NewLines, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Place opening brace on a new line for all others blocks.
        /// </summary>
        [DisplayName("Open brace on a new line for blocks")]
        [Description("Place open brace `{` on a new line for all types of code blocks, except for those controlled by other formatting rules.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for braces")]
        [CodePreview(true, "if (true)\r\n{\r\n}")]
        [CodePreview(false, "if (true) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> OpenBraceOnNewLineForBlocks = new FormatSettingDefinition<bool>(nameof(OpenBraceOnNewLineForBlocks), FormatSettingGroup.NewLines, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region New line options for statements
        
        /// <summary>
        /// Place else keyword on a new line.
        /// </summary>
        [DisplayName("`else` on a new line")]
        [Description("Place `else` on a new line.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for keywords")]
        [CodePreview(true, "if (true)\r\n{\r\n}\r\nelse\r\n{\r\n}")]
        [CodePreview(false, "if (true)\r\n{\r\n} else\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> ElseOnNewLine = new FormatSettingDefinition<bool>(nameof(ElseOnNewLine), FormatSettingGroup.NewLines, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Place catch keyword on a new line.
        /// </summary>
        [DisplayName("`catch` on a new line")]
        [Description("Place `catch` on a new line.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for keywords")]
        [CodePreview(true, "try\r\n{\r\n}\r\ncatch\r\n{\r\n}\r\nfinally\r\n{\r\n}")]
        [CodePreview(false, "try\r\n{\r\n} catch\r\n{\r\n}\r\nfinally\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> CatchOnNewLine = new FormatSettingDefinition<bool>(nameof(CatchOnNewLine), FormatSettingGroup.NewLines, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Place finally keyword on a new line.
        /// </summary>
        [DisplayName("`finally` on a new line")]
        [Description("Place `finally` on a new line.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("New line options for keywords")]
        [CodePreview(true, "try\r\n{\r\n}\r\ncatch\r\n{\r\n}\r\nfinally\r\n{\r\n}")]
        [CodePreview(false, "try\r\n{\r\n} \r\ncatch\r\n{\r\n} finally\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> FinallyOnNewLine = new FormatSettingDefinition<bool>(nameof(FinallyOnNewLine), FormatSettingGroup.NewLines, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        /// <summary>
        /// Whether to add a new line character at the end of the file.
        /// </summary>
        [DisplayName("Insert final newline")]
        [Description("Inserts final newline at the end of a file.")]
        public static readonly FormatSettingDefinition<bool> EndWithNewLine = new FormatSettingDefinition<bool>(nameof(EndWithNewLine), FormatSettingGroup.NewLines, false);

        /// <summary>
        /// Whether to offset code by PHP open tags.
        /// </summary>
        [Description("Offset PHP code based on the open tag.")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<bool> OffsetPhpBlocks = new FormatSettingDefinition<bool>(nameof(OffsetPhpBlocks), FormatSettingGroup.General, true);

        /// <summary>
        /// Whether to indent text by PHP open and close tags.
        /// </summary>
        [Description("Indent HTML code by the PHP indentation.")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<bool> IndentHtmlByPhpBlocks = new FormatSettingDefinition<bool>(nameof(IndentHtmlByPhpBlocks), FormatSettingGroup.General, true);

        #region Spacing settings

        /// <summary>
        /// Gets value indicating whether to insert a space after a <c>cast</c> operator.
        /// </summary>
        [DisplayName("Space after cast")]
        [Description("Insert a space after a cast operator.")]
        [CodePreview(true, "$x = (int) $obj;")]
        [CodePreview(false, "$x = (int)$obj;")]
        public static readonly FormatSettingDefinition<bool> SpaceAfterCast = new FormatSettingDefinition<bool>(nameof(SpaceAfterCast), FormatSettingGroup.Spacing, true);

        /// <summary>
        /// Gets value indicating whether to insert a space inside method, function and constructor call parentheses.
        /// </summary>
        [DisplayName("Space within call parentheses")]
        [Description("Insert a space within method, function and constructor call parentheses.")]
        [CodePreview(true, "foo( 1, 2 );")]
        [CodePreview(false, "foo(1, 2);")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinCallParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinCallParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside method, function and constructor declaration parentheses.
        /// </summary>
        [DisplayName("Space within declaration parentheses")]
        [Description("Insert a space within method, function and constructor declaration parentheses.")]
        [CodePreview(true, "function foo( $x, $y ) { }")]
        [CodePreview(false, "function foo($x, $y) { }")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinDeclParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinDeclParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside an array initializer parentheses.
        /// </summary>
        [DisplayName("Space within array initializer parentheses")]
        [Description("Insert a space within array initializer parentheses.")]
        [CodePreview(true, "$x = array( 1 => \"first\", 2 => \"second\" );")]
        [CodePreview(false, "$x = array(1 => \"first\", 2 => \"second\");")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinArrayInitilizersParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinArrayInitilizersParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside an <c>if</c> parentheses.
        /// </summary>
        [DisplayName("Space within `if` parentheses")]
        [Description("Insert a space within `if` statement header parentheses.")]
        [CodePreview(true, "if ( true ) { }")]
        [CodePreview(false, "if (true) { }")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinIfParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinIfParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside an <c>while</c> parentheses.
        /// </summary>
        [DisplayName("Space within `while` parentheses")]
        [Description("Insert a space within `while` statement header parentheses.")]
        [CodePreview(true, "while ( $a != $b ) { }")]
        [CodePreview(false, "while ($a != $b) { }")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinWhileParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinWhileParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside an <c>for</c> parentheses.
        /// </summary>
        [DisplayName("Space within `for` parentheses")]
        [Description("Insert a space within `for` statement header parentheses.")]
        [CodePreview(true, "for ( $i = 0; $i < 100; $i++ ) { }")]
        [CodePreview(false, "for ($i = 0; $i < 100; $i++) { }")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinForParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinForParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside an <c>foreach</c> parentheses.
        /// </summary>
        [DisplayName("Space within `foreach` parentheses")]
        [Description("Insert a space within `foreach` statement header parentheses.")]
        [CodePreview(true, "foreach ( $expr as $key => $value ) { }")]
        [CodePreview(false, "foreach ($expr as $key => $value) { }")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinForeachParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinForeachParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside an <c>switch</c> parentheses.
        /// </summary>
        [DisplayName("Space within `switch` parentheses")]
        [Description("Insert a space within `switch` statement header parentheses.")]
        [CodePreview(true, "switch ( $x ) { }")]
        [CodePreview(false, "switch ($x) { }")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinSwitchParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinSwitchParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside a <c>catch</c> parentheses.
        /// </summary>
        [DisplayName("Space within `catch` parentheses")]
        [Description("Insert a space within `catch` statement header parentheses.")]
        [CodePreview(true, "try { } catch ( Exception ) { }")]
        [CodePreview(false, "try { } catch (Exception) { }")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinCatchParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinCatchParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside array like initializers and items accesses.
        /// </summary>
        [DisplayName("Space within brackets `[]`")]
        [Description("Insert a space within brackets.")]
        [CodePreview(true, "$y = $x[ 1 ];")]
        [CodePreview(false, "$y = $x[1];")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinBrackets = new FormatSettingDefinition<bool>(nameof(SpaceWithinBrackets), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space around expression inside array like initializers and items accesses.
        /// </summary>
        [DisplayName("Space within brackets `[]` around expression")]
        [Description("Insert a space within brackets around expression.")]
        [CodePreview(true, "$y = $x[ $i + 1 ];")]
        [CodePreview(false, "$y = $x[$i + 1];")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinBracketsAroundExpression = new FormatSettingDefinition<bool>(nameof(SpaceWithinBracketsAroundExpression), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space inside parentheses around an expression.
        /// </summary>
        [DisplayName("Space within parentheses around expression")]
        [Description("Insert a space within parentheses around expression.")]
        [CodePreview(true, "$x = ( 1 + 2 );")]
        [CodePreview(false, "$x = (1 + 2);")]
        public static readonly FormatSettingDefinition<bool> SpaceWithinExpressionParens = new FormatSettingDefinition<bool>(nameof(SpaceWithinExpressionParens), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space before a <c>unary not</c> operator.
        /// </summary>
        [DisplayName("Space before unary not `!`")]
        [Description("Insert a space before a unary not operator.")]
        [CodePreview(true, "if ( !x) {}")]
        [CodePreview(false, "if (!x) {}")]
        public static readonly FormatSettingDefinition<bool> SpaceBeforeUnaryNot = new FormatSettingDefinition<bool>(nameof(SpaceBeforeUnaryNot), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space after a <c>unary not</c> operator.
        /// </summary>
        [DisplayName("Space after unary not `!`")]
        [Description("Insert a space after a unary not operator.")]
        [CodePreview(true, "$x = ! $obj;")]
        [CodePreview(false, "$x = !$obj;")]
        public static readonly FormatSettingDefinition<bool> SpaceAfterUnaryNot = new FormatSettingDefinition<bool>(nameof(SpaceAfterUnaryNot), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space around a concatenation operator.
        /// </summary>
        [DisplayName("Space around concatenation `.`")]
        [Description("Insert a space around concatenation operator.")]
        [CodePreview(true, "$x = $str1 . $str2;")]
        [CodePreview(false, "$x = $str1.$str2;")]
        public static readonly FormatSettingDefinition<bool> SpaceAroundConcatenation = new FormatSettingDefinition<bool>(nameof(SpaceAroundConcatenation), FormatSettingGroup.Spacing, true);

        /// <summary>
        /// Gets value indicating whether to insert a space before parentheses in arrow function header.
        /// </summary>
        [DisplayName("Space before parentheses in arrow functions")]
        [Description("Insert a space before arrow function parentheses.")]
        [CodePreview(true, "$x = fn () => 1;")]
        [CodePreview(false, "$x = fn() => 1;")]
        public static readonly FormatSettingDefinition<bool> SpaceBeforeParenthesesInArrowFunctions = new FormatSettingDefinition<bool>(nameof(SpaceBeforeParenthesesInArrowFunctions), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space before parentheses in control statements.
        /// </summary>
        [DisplayName("Space before parentheses in control statements")]
        [Description("Insert a space before parentheses in control statements.")]
        [CodePreview(true, "if (true)\r\n{\r\n}")]
        [CodePreview(false, "if(true)\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> SpaceBeforeParenthesesInControlStatements = new FormatSettingDefinition<bool>(nameof(SpaceBeforeParenthesesInControlStatements), FormatSettingGroup.Spacing, true);

        /// <summary>
        /// Gets value indicating whether to insert a space before parentheses in function calls.
        /// </summary>
        [DisplayName("Space before parentheses in function calls")]
        [Description("Insert a space before parentheses in method, function and constructor call parentheses.")]
        [CodePreview(true, "foo ();")]
        [CodePreview(false, "foo();")]
        public static readonly FormatSettingDefinition<bool> SpaceBeforeParenthesesInCalls = new FormatSettingDefinition<bool>(nameof(SpaceBeforeParenthesesInCalls), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space before parentheses in function, method and constructor header.
        /// </summary>
        [DisplayName("Space before parentheses in declarations")]
        [Description("Insert a space before parentheses in method, function and constructor declaration parentheses.")]
        [CodePreview(true, "function foo ()\r\n{\r\n}")]
        [CodePreview(false, "function foo()\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> SpaceBeforeParenthesesInDeclarations = new FormatSettingDefinition<bool>(nameof(SpaceBeforeParenthesesInDeclarations), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space before a colon in a control flow statements.
        /// </summary>
        [DisplayName("Space before colon `:` in control flow statements")]
        [Description("Insert a space before colon in control flow blocks.")]
        [CodePreview(true, "if (true) :\r\nendif;")]
        [CodePreview(false, "if (true):\r\nendif;")]
        public static readonly FormatSettingDefinition<bool> SpaceBeforeColonInControlStatements = new FormatSettingDefinition<bool>(nameof(SpaceBeforeColonInControlStatements), FormatSettingGroup.Spacing, false);

        /// <summary>
        /// Gets value indicating whether to insert a space before a colon in a return type.
        /// </summary>
        [DisplayName("Space before colon `:` in return type")]
        [Description("Insert a space before colon in a return type")]
        #pragma warning disable CS0618 // Legacy option
        [CodePreview(true, "function foo() : int {\r\n}")]
        [CodePreview(false, "function foo(): int {\r\n}")]
        public static readonly FormatSettingDefinition<bool> SpaceBeforeColonInReturnType = new FormatSettingDefinition<bool>(nameof(SpaceBeforeColonInReturnType), FormatSettingGroup.Spacing, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region Array Initializer

        /// <summary>
        /// Gets value indicating how to wrap array initializers.
        /// </summary>
        [DisplayName("Wrap")]
        [Description(@"Defines wrapping behavior for array initializers.
* `Off` - No wrapping is applied
* `On every item` - When this option is selected each item is placed on a new line and properly indented if the array initializer is split across multiple lines.
        ")]
        [Category("Array Initilizers")]
        public static readonly FormatSettingDefinition<Wrap> ArrayInitializersWrap = new FormatSettingDefinition<Wrap>(nameof(ArrayInitializersWrap), FormatSettingGroup.Wrapping, Wrap.Off);

        /// <summary>
        /// Gets value indicating whether to insert a new line before the first element.
        /// </summary>
        [DisplayName("New line before first element")]
        [Description("Place a new line before the first array element when wrapping.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Array Initilizers")]
        [CodePreview(true, "$x = [\r\n    1,\r\n    2\r\n];")]
        [CodePreview(false, "$x = [1, \r\n    2\r\n];")]
        public static readonly FormatSettingDefinition<bool> ArrayInitializersNewLineBeforeFirstElement = new FormatSettingDefinition<bool>(nameof(ArrayInitializersNewLineBeforeFirstElement), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a new line after the last <c>array</c> or <c>item</c> element.
        /// </summary>
        [DisplayName("New line after last element")]
        [Description("Place a new line after the last element when wrapping.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Array Initilizers")]
        [CodePreview(true, "$x = [\r\n    1,\r\n    2\r\n];")]
        [CodePreview(false, "$x = [\r\n    1, \r\n    2];")]
        public static readonly FormatSettingDefinition<bool> ArrayInitializersNewLineAfterLastElement = new FormatSettingDefinition<bool>(nameof(ArrayInitializersNewLineAfterLastElement), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to align <c>=></c> operator in array initializers.
        /// </summary>
        [DisplayName("Align key-value pairs")]
        [Description("Automatically align `=>` operators.")]
        [Category("Array Initilizers")]
        [CodePreview(true, "$x = [\r\n    1    => 'foo',\r\n    1234 => 'bar'\r\n];")]
        [CodePreview(false, "$x = [\r\n    1 => 'foo',\r\n    1234 => 'bar'\r\n];")]
        public static readonly FormatSettingDefinition<bool> ArrayInitializersAlignKeyValuePairs = new FormatSettingDefinition<bool>(nameof(ArrayInitializersAlignKeyValuePairs), FormatSettingGroup.Wrapping, false);

        #endregion

        #region Assignment statement

        /// <summary>
        /// Whether to align consecutive = assignments.
        /// </summary>
        [DisplayName("Align consecutive = assignments.")]
        [Description("Automatically align consecutive `=` assignments.")]
        [Category("Assignment statement")]
        [CodePreview(true, "$a     = 1;\r\n$bbb   = 2;\r\n$ccccc = 3;")]
        [CodePreview(false, "$a = 1;\r\n$bbb = 2;\r\n$ccccc = 3;")]
        public static readonly FormatSettingDefinition<bool> AlignConsecutiveAssignments = new FormatSettingDefinition<bool>(nameof(AlignConsecutiveAssignments), FormatSettingGroup.Wrapping, false);

        #endregion

        #region Class properties

        /// <summary>
        /// Whether document formatter should align property declarations.
        /// </summary>
        [DisplayName("Align properties")]
        [Description("Automatically align properties declarations")]
        [Category("Class properties")]
        [CodePreview(true, "class X {\r\n    var       $a   = 1;\r\n    public    $bb  = 2;\r\n    protected $ccc = 3;\r\n}")]
        [CodePreview(false, "class X {\r\n    var $a = 1;\r\n    public $bb = 2;\r\n    protected $ccc = 3;\r\n}")]
        public static readonly FormatSettingDefinition<bool> AlignProperties = new FormatSettingDefinition<bool>(nameof(AlignProperties), FormatSettingGroup.Wrapping, false);

        #endregion

        #region Constants

        /// <summary>
        /// Whether document formatter should align class constants declarations.
        /// </summary>
        [DisplayName("Align constants")]
        [Description("Automatically align constant declarations")]
        [Category("Constants")]
        [CodePreview(true, "class X {\r\n    const a   = 1;\r\n    const bb  = 2;\r\n    const ccc = 3;\r\n}")]
        [CodePreview(false, "class X {\r\n    const a = 1;\r\n    const bb = 2;\r\n    const ccc = 3;\r\n}")]
        public static readonly FormatSettingDefinition<bool> AlignConstants = new FormatSettingDefinition<bool>(nameof(AlignConstants), FormatSettingGroup.Wrapping, false);

        /// <summary>
        /// Whether document formatter should align enumeration cases.
        /// </summary>
        [DisplayName("Align enum cases")]
        [Description("Automatically align assigned values in backed enumerations")]
        [Category("Enums")]
        [CodePreview(true, "enum X {\r\n    case a   = 1;\r\n    case bb  = 2;\r\n    case ccc = 3;\r\n}")]
        [CodePreview(false, "enum X {\r\n    case a = 1;\r\n    case bb = 2;\r\n    case ccc = 3;\r\n}")]
        public static readonly FormatSettingDefinition<bool> AlignEnumCases = new FormatSettingDefinition<bool>(nameof(AlignEnumCases), FormatSettingGroup.Wrapping, false);

        #endregion

        #region Match expression

        /// <summary>
        /// Whether document formatter should align match expression result (body) declarations.
        /// </summary>
        [DisplayName("Align `match` arm bodies")]
        [Description("Automatically align the bodies (results) within `match` expression arms")]
        [Category("Match expression")]
        [CodePreview(true, "match ($day) {\r\n    'Monday'    => 'Work',\r\n    'Tuesday'   => 'Tacos',\r\n    'Wednesday' => 'Waffles'\r\n};")]
        [CodePreview(false, "match ($day) {\r\n    'Monday' => 'Work',\r\n    'Tuesday' => 'Tacos',\r\n    'Wednesday' => 'Waffles'\r\n};")]
        public static readonly FormatSettingDefinition<bool> AlignMatchArmBodies = new FormatSettingDefinition<bool>(nameof(AlignMatchArmBodies), FormatSettingGroup.Wrapping, false);

        #endregion

        #region Call parameters

        /// <summary>
        /// Gets value indicating how to wrap call parameters.
        /// </summary>
        [DisplayName("Wrap")]
        [Description(@"Defines wrapping behavior for method, function and constructor call parameters.
* `Off` - No wrapping is applied
* `On every item` - When this option is selected each item is placed on a new line and properly indented if the call arguments are split across multiple lines.
        ")]
        [Category("Call parameters")]
        public static readonly FormatSettingDefinition<Wrap> CallParametersWrap = new FormatSettingDefinition<Wrap>(nameof(CallParametersWrap), FormatSettingGroup.Wrapping, Wrap.Off);

        /// <summary>
        /// Gets value indicating whether to insert a new line after left paren of a call when parameters are split to multiple lines.
        /// </summary>
        [DisplayName("New line after `(`")]
        [Description("Place a new line after the left opening parenthesis `(` when wrapping.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Call parameters")]
        [CodePreview(true, "foo(\r\n    1,\r\n    2\r\n);")]
        [CodePreview(false, "foo(1,\r\n    2\r\n);")]
        public static readonly FormatSettingDefinition<bool> CallParametersNewLineAfterLeftParen = new FormatSettingDefinition<bool>(nameof(CallParametersNewLineAfterLeftParen), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a new line before right paren of a call when parameters are split to multiple lines.
        /// </summary>
        [DisplayName("New line before `)`")]
        [Description("Place a new line before the right closing parenthesis `)` when wrapping.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Call parameters")]
        [CodePreview(true, "foo(\r\n    1,\r\n    2\r\n);")]
        [CodePreview(false, "foo(\r\n    1,\r\n    2);")]
        public static readonly FormatSettingDefinition<bool> CallParametersNewLineBeforeRightParen = new FormatSettingDefinition<bool>(nameof(CallParametersNewLineBeforeRightParen), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region Declaration parameters

        /// <summary>
        /// Gets value indicating how to wrap function or method declaration parameters.
        /// </summary>
        [DisplayName("Wrap")]
        [Description(@"Defines wrapping behavior for method or function declaration parameters.
* `Off` - No wrapping is applied
* `On every item` - When this option is selected each declaration parameter is placed on a new line and properly indented if the arguments are split across multiple lines.
        ")]
        [Category("Declaration parameters")]
        public static readonly FormatSettingDefinition<Wrap> DeclParametersWrap = new FormatSettingDefinition<Wrap>(nameof(DeclParametersWrap), FormatSettingGroup.Wrapping, Wrap.Off);

        /// <summary>
        /// Gets value indicating whether to insert a new line after left paren of a function or method declaration when parameters are split to multiple lines.
        /// </summary>
        [DisplayName("New line after `(`")]
        [Description("Place a new line after the left opening parenthesis `(` of function or method declaration header when wrapping.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Declaration parameters")]
        [CodePreview(true, "function foo(\r\n    $x,\r\n    $y\r\n) {\r\n}")]
        [CodePreview(false, "function foo($x,\r\n    $y\r\n) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> DeclParametersNewLineAfterLeftParen = new FormatSettingDefinition<bool>(nameof(DeclParametersNewLineAfterLeftParen), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a new line before right paren of a function or method declaration when parameters are split to multiple lines.
        /// </summary>
        [DisplayName("New line before `)`")]
        [Description("Place a new line before the right closing parenthesis `)` of a function or method declaration header when wrapping.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Declaration parameters")]
        [CodePreview(true, "function foo(\r\n    $x,\r\n    $y\r\n) {\r\n}")]
        [CodePreview(false, "function foo(\r\n    $x,\r\n    $y) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> DeclParametersNewLineBeforeRightParen = new FormatSettingDefinition<bool>(nameof(DeclParametersNewLineBeforeRightParen), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to keep the right paren and opening brace on the same, last line.
        /// </summary>
        [DisplayName("Keep `)` and `{` on one line")]
        [Description("Keep the right closing parenthesis `)` of a function or method declaration header on the one line as opening brace of the body `{`.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Declaration parameters")]
        [CodePreview(true, "function foo(\r\n    $x,\r\n    $y\r\n) {\r\n}")]
        [CodePreview(false, "function foo(\r\n    $x,\r\n    $y\r\n)\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> DeclKeepRightParenAndOpenBraceOnOneLine = new FormatSettingDefinition<bool>(nameof(DeclKeepRightParenAndOpenBraceOnOneLine), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to transform an empty functions body into <c>{}</c> and keep them on one line.
        /// </summary>
        [DisplayName("Compact empty body into `{}`")]
        [Description("Transform empty body into `{}` and keep it at the same line as a previous symbol, separated by single space.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Declaration parameters")]
        [CodePreview(true, "function foo(\r\n    $x,\r\n    $y\r\n) {}")]
        [CodePreview(false, "function foo(\r\n    $x,\r\n    $y\r\n)\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> DeclCompactEmptyBody = new FormatSettingDefinition<bool>(nameof(DeclCompactEmptyBody), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region While statment

        /// <summary>
        /// Gets value indicating whether to insert a new line after left paren of a while statetement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line after `(`")]
        [Description("Place a new line after the left opening parenthesis `(` in a `while` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`While` statement")]
        [CodePreview(true, "while(\r\n    $x == 2\r\n) {\r\n}")]
        [CodePreview(false, "while($x == 2\r\n) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> WhileStatementNewLineAfterLeftParen = new FormatSettingDefinition<bool>(nameof(WhileStatementNewLineAfterLeftParen), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a new line before right paren of a while statetement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line before `)`")]
        [Description("Place a new line after the right closing parenthesis `)` in a `while` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`While` statement")]
        [CodePreview(true, "while(\r\n    $x == 2\r\n) {\r\n}")]
        [CodePreview(false, "while(\r\n    $x == 2) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> WhileStatementNewLineBeforeRightParen = new FormatSettingDefinition<bool>(nameof(WhileStatementNewLineBeforeRightParen), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region For statement

        /// <summary>
        /// Gets value indicating how to wrap for statement.
        /// </summary>
        [DisplayName("Wrap")]
        [Description(@"Defines wrapping behavior for `for` statement.
* `Off` - No wrapping is applied
* `On every item` - When this option is selected each item in `for` statement is placed on a new line and properly indented if they are split across multiple lines.
        ")]
        [Category("`for` statement")]
        public static readonly FormatSettingDefinition<Wrap> ForStatementWrap = new FormatSettingDefinition<Wrap>(nameof(ForStatementWrap), FormatSettingGroup.Wrapping, Wrap.Off);

        /// <summary>
        /// Gets value indicating whether to insert a new line after left paren of a for satement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line after `(`")]
        [Description("Place a new line after the left opening parenthesis `(` in a `for` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`for` statement")]
        [CodePreview(true, "for(\r\n    $i = 0; \r\n    $i < 100;\r\n    $i++\r\n) {\r\n}")]
        [CodePreview(false, "for($i = 0; \r\n    $i < 100;\r\n    $i++\r\n) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> ForStatementNewLineAfterLeftParen = new FormatSettingDefinition<bool>(nameof(ForStatementNewLineAfterLeftParen), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a new line before right paren of a for statetement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line before `)`")]
        [Description("Place a new line after the right closing parenthesis `)` in a `for` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`for` statement")]
        [CodePreview(true, "for(\r\n    $i = 0; \r\n    $i < 100;\r\n    $i++\r\n) {\r\n}")]
        [CodePreview(false, "for($i = 0; \r\n    $i < 100;\r\n    $i++\r\n) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> ForStatementNewLineBeforeRightParen = new FormatSettingDefinition<bool>(nameof(ForStatementNewLineBeforeRightParen), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region If statement

        /// <summary>
        /// Gets value indicating whether to insert a new line after left paren of an if statatement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line after `(`")]
        [Description("Place a new line after the left opening parenthesis `(` in a `if` or `elseif` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`if` statement")]
        [CodePreview(true, "if(\r\n    true\r\n) {\r\n}")]
        [CodePreview(false, "if(true\r\n) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> IfStatementNewLineAfterLeftParen = new FormatSettingDefinition<bool>(nameof(IfStatementNewLineAfterLeftParen), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a new line before right paren of an if statatement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line before `)`")]
        [Description("Place a new line after the right closing parenthesis `)` in a `if` or `elseif` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`if` statement")]
        [CodePreview(true, "if(\r\n    true\r\n) {\r\n}")]
        [CodePreview(false, "if(\r\n    true) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> IfStatementNewLineBeforeRightParen = new FormatSettingDefinition<bool>(nameof(IfStatementNewLineBeforeRightParen), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region Implements list

        /// <summary>
        /// Gets value indicating how to wrap <c>implements</c> list of interfaces.
        /// </summary>
        [DisplayName("Wrap")]
        [Description(@"Defines wrapping behavior for `implements` list in type declarations.
* `Off` - No wrapping is applied
* `On every item` - When this option is selected each interface in `implements` list is placed on a new line and properly indented if they are split across multiple lines.
        ")]
        [Category("`Implements` list")]
        public static readonly FormatSettingDefinition<Wrap> ImplementsListWrap = new FormatSettingDefinition<Wrap>(nameof(ImplementsListWrap), FormatSettingGroup.Wrapping, Wrap.Off);

        /// <summary>
        /// Gets value indicating whether to insert a new line after <c>implements</c> when the list of interfaces is split to multiple lines.
        /// </summary>
        [DisplayName("New line after `implements`")]
        [Description("Place a new line after `implements` in type declaration if the list of interfaces is split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`Implements` list")]
        [CodePreview(true, "class X implements\r\n    A,\r\n    B,\r\n    C\r\n{\r\n}")]
        [CodePreview(false, "class X implements A, \r\n    B, \r\n    C\r\n{\r\n}")]
        public static readonly FormatSettingDefinition<bool> NewLineAfterImplements = new FormatSettingDefinition<bool>(nameof(NewLineAfterImplements), FormatSettingGroup.Wrapping, true);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region Switch statement

        /// <summary>
        /// Gets value indicating whether to insert a new line after left paren of a switch statatement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line after `(`")]
        [Description("Place a new line after the left opening parenthesis `(` in a `switch` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`switch` statement")]
        [CodePreview(true, "switch(\r\n    $x\r\n) {\r\n}")]
        [CodePreview(false, "switch($x\r\n) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> SwitchStatementNewLineAfterLeftParen = new FormatSettingDefinition<bool>(nameof(SwitchStatementNewLineAfterLeftParen), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a new line before right paren of a switch statetement when header is split to multiple lines.
        /// </summary>
        [DisplayName("New line before `)`")]
        [Description("Place a new line after the right closing parenthesis `)` in a `switch` statement header if it's split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("`switch` statement")]
        [CodePreview(true, "switch(\r\n    $x\r\n) {\r\n}")]
        [CodePreview(false, "switch(\r\n    $x) {\r\n}")]
        public static readonly FormatSettingDefinition<bool> SwitchStatementNewLineBeforeRightParen = new FormatSettingDefinition<bool>(nameof(SwitchStatementNewLineBeforeRightParen), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region Group use declaration list

        /// <summary>
        /// How to wrap the list of <c>use</c> declarations in a group <c>use</c> statatement.
        /// </summary>
        [DisplayName("Wrap")]
        [Description(@"Defines wrapping behavior for group `use` list in type declarations.
* `Off` - No wrapping is applied
* `On every item` - When this option is selected each declaration in group `use` list is placed on a new line and properly indented if they are split across multiple lines.
        ")]
        [Category("Group `use` list")]
        public static readonly FormatSettingDefinition<Wrap> GroupUseWrap = new FormatSettingDefinition<Wrap>(nameof(GroupUseWrap), FormatSettingGroup.Wrapping, Wrap.Off);

        /// <summary>
        /// Gets value indicating whether to insert a new line before the first declaration of a group <c>use</c> statatement when it is split to multiple lines.
        /// </summary>
        [DisplayName("New line before first group `use` declaration")]
        [Description("Place a new line before first group `use` declaration if the list of declarations is split across multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [Category("Group `use` list")]
        [CodePreview(true, "use Vendor\\pkg\\ns\\{\r\n    ns1\\A,\r\n    ns2\\B,\r\n};")]
        [CodePreview(false, "use Vendor\\pkg\\ns\\{ns1\\A,\r\n    ns2\\B,\r\n};")]
        public static readonly FormatSettingDefinition<bool> GroupUseNewLineBeforeFirstDeclaration = new FormatSettingDefinition<bool>(nameof(GroupUseNewLineBeforeFirstDeclaration), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        #endregion

        #region Keep on one line

        /// <summary>
        /// Gets value indicating whether to keep control statements on one line.
        /// </summary>
        [DisplayName("Keep control statements on one line")]
        [Description("Control statements are kept on one line.")]
        #pragma warning disable CS0618 // For formatter only
        [CodePreview(true, "if ($x) return;")]
        [CodePreview(false, "if ($x)\r\n\treturn;")]
        public static readonly FormatSettingDefinition<bool> KeepControlStatementsOnOneLine = new FormatSettingDefinition<bool>(nameof(KeepControlStatementsOnOneLine), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to keep functions on one line.
        /// </summary>
        [DisplayName("Keep functions on one line")]
        [Description("Functions and methods are kept on one line.")]
        #pragma warning disable CS0618 // For formatter only
        [CodePreview(true, "function foo() { return 1; }")]
        [CodePreview(false, "function foo() {\r\n    return 1;\r\n}")]
        public static readonly FormatSettingDefinition<bool> KeepFunctionsOnOneLine = new FormatSettingDefinition<bool>(nameof(KeepFunctionsOnOneLine), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to keep classes on one line.
        /// </summary>
        [DisplayName("Keep classes on one line")]
        [Description("Clasess are kept on one line.")]
        #pragma warning disable CS0618 // For formatter only
        [CodePreview(true, "class x { }")]
        [CodePreview(false, "class x {\r\n}")]
        public static readonly FormatSettingDefinition<bool> KeepClassesOnOneLine = new FormatSettingDefinition<bool>(nameof(KeepClassesOnOneLine), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to keep the already existing single line statements.
        /// </summary>
        [Description("Leave single line blocks as they are")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<bool> LeaveSingleLineBlock = new FormatSettingDefinition<bool>(nameof(LeaveSingleLineBlock), FormatSettingGroup.Wrapping, true);

        #endregion

        /// <summary>
        /// Gets value indicating whether to keep inline initial declarations of <c>heredoc</c> or <c>nowdoc</c> on the same line.
        /// </summary>
        #pragma warning disable CS0618 // For formatter only
        [DisplayName("Inline Heredoc/Nowdoc Declaration")]
        [Description("Place heredoc and nowdoc on the same line as declaring variable")]
        [CodePreview(true, "$var = <<<HEREDOC\n    This is a heredoc.\nHEREDOC;")]
        [CodePreview(false, "$var =\n<<<HEREDOC\n    This is a heredoc.\nHEREDOC;")]
        public static readonly FormatSettingDefinition<bool> InlineHeredoc = new FormatSettingDefinition<bool>(nameof(InlineHeredoc), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to place closure expression arrow (`=>`) on a new line or not.
        /// </summary>
        [DisplayName("Place '=>' on a New Line for Multiline Closures")]
        [Description("Ensures that the arrow function '=>' is placed on a new line when the closure spans multiple lines.")]
        #pragma warning disable CS0618 // For formatter only
        [CodePreview(true, "\r\nfn(): int\r\n    => $x\r\n    + $y;")]
        [CodePreview(false, "\r\nfn(): int => $x \r\n    + $y;")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<bool> MultilineClosureArrowOnNewLine = new FormatSettingDefinition<bool>(nameof(MultilineClosureArrowOnNewLine), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to indent heredoc and nowdoc content one level past scope.
        /// </summary>
        [DisplayName("Heredoc/Nowdoc Content Indentation")]
        [Description("Ensures heredoc and nowdoc content lines are indented one level past the declaration's scope.")]
        [CodePreview(true, "\r\nfunction example() {\r\n    $var = <<<HEREDOC\r\n        content\r\n    HEREDOC;\r\n}")]
        [CodePreview(false, "\r\nfunction example() {\r\n    $var = <<<HEREDOC\r\ncontent\r\nHEREDOC;\r\n}")]
        public static readonly FormatSettingDefinition<bool> IndentHeredoc = new FormatSettingDefinition<bool>(nameof(IndentHeredoc), FormatSettingGroup.Wrapping, false);

        /// <summary>
        /// Gets value indicating how to wrap method calls chain.
        /// </summary>
        [DisplayName("Wrap")]
        [Description(@"Defines wrapping behavior for chained method calls.
* `Off` - No wrapping is applied
* `Always` - When this option is selected each method call is placed on a new line and properly indented.
        ")]
        [Category("Chained method calls")]
        public static readonly FormatSettingDefinition<Wrap> ChainedMethodCallsWrap = new FormatSettingDefinition<Wrap>(nameof(ChainedMethodCallsWrap), FormatSettingGroup.Wrapping, Wrap.Off);

        /// <summary>
        /// Gets value indicating whether to insert a new line before `;` of a chained method calls expression when header is split to multiple lines.
        /// </summary>
        [DisplayName("`;` on a new line")]
        [Description("Place `;` on a new line after the last element in the chained method call when wrapping.")]
        #pragma warning disable CS0618 // For formatter only
        [CodePreview(true, "$x->aaa()\r\n    ->bbb()\r\n;")]
        [CodePreview(false, "$x->aaa()\r\n    ->bbb();")]
        [Category("Chained method calls")]
        public static readonly FormatSettingDefinition<bool> ChainedMethodCallsSemicolonOnNewLine = new FormatSettingDefinition<bool>(nameof(ChainedMethodCallsSemicolonOnNewLine), FormatSettingGroup.Wrapping, false);
        #pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// Gets value indicating whether to insert a comma after the last <c>array</c> or <c>item</c> element.
        /// </summary>
        [DisplayName("Add a comma after the last array element")]
        [Description("Automatically adds a comma after the last array element if it's not on a single line.")]
        [Category("Array Initializers")]
        public static readonly FormatSettingDefinition<bool> AddCommaAfterLastArrayElement = new FormatSettingDefinition<bool>(nameof(AddCommaAfterLastArrayElement), FormatSettingGroup.Conversions, false);

        /// <summary>
        /// Gets value indicating whether to insert a comma after the last variable in a closure <c>use</c> clause.
        /// </summary>
        [Description("Indicates whether a comma should be inserted after the last parameter in a closure use clause")]
        [Browseable(false)]
        public static readonly FormatSettingDefinition<bool> AddCommaAfterLastClosureUse = new FormatSettingDefinition<bool>(nameof(AddCommaAfterLastClosureUse), FormatSettingGroup.Conversions, false)
        {
            Features = LanguageFeatures.Php80Set
        };

        /// <summary>
        /// Gets value indicating whether to insert a comma after the last <c>parameter</c> element in function or method calls.
        /// </summary>
        [DisplayName("Add a comma after the last function call parameters")]
        [Description("Automatically adds a comma after the last function call parameter if it's not on a single line.")]
        [Category("Parameters")]
        public static readonly FormatSettingDefinition<bool> AddCommaAfterLastCallParameter = new FormatSettingDefinition<bool>(nameof(AddCommaAfterLastCallParameter), FormatSettingGroup.Conversions, false)
        {
            Features = LanguageFeatures.Php73Set
        };

        /// <summary>
        /// Gets value indicating whether to insert a comma after the last <c>parameter</c> element in function or method declaration.
        /// </summary>
        [DisplayName("Add a comma after the last function declaration parameters")]
        [Description("Automatically adds a comma after the last function or method declaration parameter if it's not on a single line.")]
        [Category("Parameters")]
        public static readonly FormatSettingDefinition<bool> AddCommaAfterLastDeclParameter = new FormatSettingDefinition<bool>(nameof(AddCommaAfterLastDeclParameter), FormatSettingGroup.Conversions, false)
        {
            Features = LanguageFeatures.Php80Set
        };

        /// <summary>
        /// Gets value indicating how to format the casing of the booleans that are constant (<c>true</c> and <c>false</c>).
        /// </summary>
        [DisplayName("Boolean constant casing")]
        [Description(@"Defines casing for `true` and `false` constants.
* `uppercase` - Changes the casing to upper case
* `lowercase` - Changes the casing to lower case
* `keep` - Keeps the original casing
")]
        [Category("Constants")]
        [CodePreview(Casing.Lowercase, "true, false")]
        [CodePreview(Casing.Uppercase, "TRUE, FALSE")]
        public static readonly FormatSettingDefinition<Casing> BooleanConstantCasing = new FormatSettingDefinition<Casing>(nameof(BooleanConstantCasing), FormatSettingGroup.Conversions, Casing.Keep);

        /// <summary>
        /// Gets value indicating how to format the casing of null constants.
        /// </summary>
        [DisplayName("Null constant casing")]
        [Description(@"Defines casing for `null` constant.
* `uppercase` - Changes the casing to upper case
* `lowercase` - Changes the casing to lower case
* `keep` - Keeps the original casing
")]
        [Category("Constants")]
        [CodePreview(Casing.Lowercase, "null")]
        [CodePreview(Casing.Uppercase, "NULL")]
        public static readonly FormatSettingDefinition<Casing> NullConstantCasing = new FormatSettingDefinition<Casing>(nameof(NullConstantCasing), FormatSettingGroup.Conversions, Casing.Keep);

        #region Blank lines

        /// <summary>
        /// Gets the maximum number of blank lines allowed in the code.
        /// </summary>
        [DisplayName("Maximum blank lines in code")]
        [Description("Defines the maximum number of consecutive blank lines allowed in the code.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> MaxBlankLines = new FormatSettingDefinition<int?>(nameof(MaxBlankLines), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before a namespace declaration.
        /// </summary>
        [DisplayName("Blank lines before namespace")]
        [Description("Defines the number of blank lines before a namespace declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeNamespace = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeNamespace), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines after a namespace declaration.
        /// </summary>
        [DisplayName("Blank lines after namespace")]
        [Description("Defines the number of blank lines after a namespace declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAfterNamespace = new FormatSettingDefinition<int?>(nameof(BlankLinesAfterNamespace), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before use statements.
        /// </summary>
        [DisplayName("Blank lines before use statements")]
        [Description("Defines the number of blank lines before 'use' statements.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeUseStatements = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeUseStatements), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines after use statements.
        /// </summary>
        [DisplayName("Blank lines after use statements")]
        [Description("Defines the number of blank lines after 'use' statements.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAfterUseStatements = new FormatSettingDefinition<int?>(nameof(BlankLinesAfterUseStatements), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before function.
        /// </summary>
        [DisplayName("Blank lines before function")]
        [Description("Defines the number of blank lines before a function declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeFunction = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeFunction), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before function body.
        /// </summary>
        [DisplayName("Blank lines before function body")]
        [Description("Defines the number of blank lines before a function body.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeFunctionBody = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeFunctionBody), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines after function after the function has been defined.
        /// </summary>
        [DisplayName("Blank lines after function")]
        [Description("Defines the number of blank lines after a function declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAfterFunction = new FormatSettingDefinition<int?>(nameof(BlankLinesAfterFunction), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before method.
        /// </summary>
        [DisplayName("Blank lines before method")]
        [Description("Defines the number of blank lines before a method declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeMethod = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeMethod), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before method body.
        /// </summary>
        [DisplayName("Blank lines before method body")]
        [Description("Defines the number of blank lines before a method body.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeMethodBody = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeMethodBody), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines after method after the method has been defined.
        /// </summary>
        [DisplayName("Blank lines after method")]
        [Description("Defines the number of blank lines after a method declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAfterMethod = new FormatSettingDefinition<int?>(nameof(BlankLinesAfterMethod), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before class.
        /// </summary>
        [DisplayName("Blank lines before class")]
        [Description("Defines the number of blank lines before a class declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeClass = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeClass), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before class body.
        /// </summary>
        [DisplayName("Blank lines before class body")]
        [Description("Defines the number of blank lines before a class body.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeClassBody = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeClassBody), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines after class body.
        /// </summary>
        [DisplayName("Blank lines after class body")]
        [Description("Defines the number of blank lines after a class body.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAfterClassBody = new FormatSettingDefinition<int?>(nameof(BlankLinesAfterClassBody), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines after class after the class has been defined.
        /// </summary>
        [DisplayName("Blank lines after class")]
        [Description("Defines the number of blank lines after a class declaration.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAfterClass = new FormatSettingDefinition<int?>(nameof(BlankLinesAfterClass), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines after open tag.
        /// </summary>
        [DisplayName("Blank lines after open tag")]
        [Description("Defines the number of blank lines after a open tag, except when the close tag is on the same line.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAfterOpenTag = new FormatSettingDefinition<int?>(nameof(BlankLinesAfterOpenTag), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines between different use types.
        /// </summary>
        [DisplayName("Blank lines between different use types")]
        [Description("Defines the number of blank lines between different types of use statements (e.g., classes, functions, constants), but not between the same type.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBetweenUseTypes = new FormatSettingDefinition<int?>(nameof(BlankLinesBetweenUseTypes), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines before a return statement.
        /// </summary>
        [DisplayName("Blank lines before return statement")]
        [Description("Defines the number of blank lines before a return statement.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesBeforeReturnStatement = new FormatSettingDefinition<int?>(nameof(BlankLinesBeforeReturnStatement), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines around a property.
        /// </summary>
        [DisplayName("Blank lines around property")]
        [Description("Defines the number of blank lines around a property.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAroundProperty = new FormatSettingDefinition<int?>(nameof(BlankLinesAroundProperty), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines around a class constant.
        /// </summary>
        [DisplayName("Blank lines around class constant")]
        [Description("Defines the number of blank lines around a class constant.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAroundClassConstant = new FormatSettingDefinition<int?>(nameof(BlankLinesAroundClassConstant), FormatSettingGroup.BlankLines, null);

        /// <summary>
        /// Gets the number of blank lines around an enum case.
        /// </summary>
        [DisplayName("Blank lines around enum case")]
        [Description("Defines the number of blank lines around an enum case.")]
        [Category("Blank lines")]
        public static readonly FormatSettingDefinition<int?> BlankLinesAroundEnumCase = new FormatSettingDefinition<int?>(nameof(BlankLinesAroundEnumCase), FormatSettingGroup.BlankLines, null);

        #endregion
    }
}

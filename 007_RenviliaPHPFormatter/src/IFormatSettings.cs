namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// List wrap mode.
    /// </summary>
    public enum Wrap
    {
        /// <summary>
        /// Keep things on one line (do not wrap).
        /// </summary>
        Off,
        /// <summary>
        /// Wrap only the long lines.
        /// </summary>
        Normal,
        /// <summary>
        /// Put each list element on its new line.
        /// </summary>
        OnEveryItem,
        /// <summary>
        /// Always wrap the list. Even if the code has all elements on one line it will be wrapped on multiple lines.
        /// </summary>
        Always,
    }

    /// <summary>
    /// Indent and other formatting settings.
    /// </summary>
    public interface IFormatSettings
    {
        /// <summary>
        /// Expression continuation line indent mode.
        /// </summary>
        MultilineExpression MultilineExprsIndent { get; }

        /// <summary>
        /// Tab size.
        /// </summary>
        int TabSize { get; }

        /// <summary>
        /// Tab indents using spaces.
        /// </summary>
        bool InsertSpaces { get; }

        /// <summary>
        /// Whether the formatted output must end with a line break. The Drupal preset turns this
        /// on; it is off by default.
        /// </summary>
        bool EndWithNewLine { get; }

        /// <summary>
        /// Indent braces.
        /// </summary>
        bool IndentBraces { get; }

        /// <summary>
        /// Open Brace on New Line (Functions/Closures) [OpenBrace/Functions={true}].
        /// </summary>
        bool? OpenBraceOnNewLineForFunctions { get; }

        /// <summary>
        /// Open Brace on New Line (Lambdas/Arrow Functions) [OpenBrace/Lambdas={false, inherit}].
        /// </summary>
        bool? OpenBraceOnNewLineForLambdas { get; }

        /// <summary>
        /// Open Brace on New Line (Anonymous Classes) [OpenBrace/AnonymousClasses={false, inherit}].
        /// </summary>
        bool? OpenBraceOnNewLineForAnonymousClasses { get; }

        /// <summary>
        /// Open Brace on New Line (Classes/Interfaces/Traits) [OpenBrace/Types={true, Allman, inherit}].
        /// </summary>
        bool? OpenBraceOnNewLineForTypes { get; }

        /// <summary>
        /// Open Brace on New Line (Namespace) [OpenBrace/Namespace={true, Allman, inherit}].
        /// </summary>
        bool? OpenBraceOnNewLineForNamespaces { get; }

        /// <summary>
        /// Open Brace on New Line (Blocks/Control statements) [OpenBrace/Blocks={false, inherit}].
        /// </summary>
        bool? OpenBraceOnNewLineForBlocks { get; }

        /// <summary>
        /// Else on New Line (if statement) [Else/placement={Allman, Kr/K&amp;R, inherit}]
        /// </summary>
        bool? ElseOnNewLine { get; }

        /// <summary>
        /// Catch on New Line (try statement) [Catch/placement={Allman, Kr/K&amp;R, inherit}]
        /// </summary>
        bool? CatchOnNewLine { get; }

        /// <summary>
        /// Finally on New Line (try statement) [Finally/placement={Allman, Kr/K&amp;R, inherit}]
        /// </summary>
        bool? FinallyOnNewLine { get; }

        /// <summary>
        /// Indent also PHP blocks in HTML markup.
        /// </summary>
        bool OffsetPhpBlocks { get; }

        /// <summary>
        /// Indent HTML block inside PHP blocks dependent on PHP block indentation.
        /// </summary>
        bool IndentHtmlByPhpBlocks { get; }

        /// <summary>
        /// Insert space after cast.
        /// </summary>
        bool SpaceAfterCast { get; }

        /// <summary>
        /// Insert space after ( and before ) in function call.
        /// </summary>
        /// <example>
        /// if SpaceWithinCallParens is true:
        /// <code>echo( 0 )</code>
        /// otherwise:
        /// <code>echo(0)</code>
        /// </example>
        bool SpaceWithinCallParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in declaration.
        /// </summary>
        /// <example>
        /// if SpaceWithinDeclParens is true:
        /// <code>function f( )</code>
        /// otherwise:
        /// <code>function f()</code>
        /// </example>
        bool SpaceWithinDeclParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in array initializer.
        /// </summary>
        /// <example>
        /// if SpaceWithinArrayInitilizersParens is true:
        /// <code>array( )</code>
        /// otherwise:
        /// <code>array()</code>
        /// </example>
        bool SpaceWithinArrayInitilizersParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in "if" statement.
        /// </summary>
        /// <example>
        /// if SpaceWithinIfParens is true:
        /// <code>if ( )</code>
        /// otherwise:
        /// <code>if ()</code>
        /// </example>
        bool SpaceWithinIfParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in "while" statement.
        /// </summary>
        /// <example>
        /// if SpaceWithinWhileParens is true:
        /// <code>while ( )</code>
        /// otherwise:
        /// <code>while ()</code>
        /// </example>
        bool SpaceWithinWhileParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in "for" statement.
        /// </summary>
        /// <example>
        /// if SpaceWithinForParens is true:
        /// <code>for ( )</code>
        /// otherwise:
        /// <code>for ()</code>
        /// </example>
        bool SpaceWithinForParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in "foreach" statement.
        /// </summary>
        /// <example>
        /// if SpaceWithinForeachParens is true:
        /// <code>foreach ( )</code>
        /// otherwise:
        /// <code>foreach ()</code>
        /// </example>
        bool SpaceWithinForeachParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in "switch" statement.
        /// </summary>
        /// <example>
        /// if SpaceWithinSwitchParens is true:
        /// <code>switch ( )</code>
        /// otherwise:
        /// <code>switch ()</code>
        /// </example>
        bool SpaceWithinSwitchParens { get; }

        /// <summary>
        /// Insert space after ( and before ) in "try" statement.
        /// </summary>
        /// <example>
        /// if SpaceWithinCatchParens is true:
        /// <code>catch ( )</code>
        /// otherwise:
        /// <code>catch ()</code>
        /// </example>
        bool SpaceWithinCatchParens { get; }

        /// <summary>
        /// Insert space after [ and before ] in array access expression.
        /// </summary>
        /// <example>
        /// if SpaceWithinBrackets is true:
        /// <code>$a[ 0 ]</code>
        /// otherwise:
        /// <code>$a[0]</code>
        /// </example>
        bool SpaceWithinBrackets { get; }

        /// <summary>
        /// Insert space between () in expression [e.g. a*(b+c)].
        /// </summary>
        /// <example>
        /// if SpaceWithinExpressionParens is true:
        /// <code>( a + b )</code>
        /// otherwise:
        /// <code>(a + b)</code>
        /// </example>
        bool SpaceWithinExpressionParens { get; }

        /// <summary>
        /// Insert space after [ and before ] in array access expression when the expression is not empty.
        /// </summary>
        /// <example>
        /// if SpaceWithinBracketsAroundExpression is true:
        /// <code>$a[ 0 ]</code>
        /// otherwise:
        /// <code>$a[0]</code>
        /// </example>
        bool SpaceWithinBracketsAroundExpression { get; }

        /// <summary>
        /// Insert space after unary not.
        /// </summary>
        bool SpaceAfterUnaryNot { get; }

        /// <summary>
        /// Insert space around the concatenation operator.
        /// </summary>
        bool SpaceAroundConcatenation { get; }

        /// <summary>
        /// Insert space before the opening parenthesis in arrow functions.
        /// </summary>
        bool SpaceBeforeParenthesesInArrowFunctions { get; }

        /// <summary>
        /// Insert space between keyword and open parenthesis in
        /// if, while, for, foreach, switch, and, try statements.
        /// </summary>
        bool SpaceBeforeParenthesesInControlStatements { get; }

        /// <summary>
        /// Insert space between function call name and open parenthesis.
        /// </summary>
        /// <example>
        /// <code>echo (0)</code>
        /// </example>
        bool SpaceBeforeParenthesesInCalls { get; }

        /// <summary>
        /// Insert space between function interface name and open parenthesis.
        /// </summary>
        /// <example>
        /// <code>function name (...)</code>
        /// </example>
        bool SpaceBeforeParenthesesInDeclarations { get; }

        /// <summary>
        /// Insert space before the expression colon in control statements (if:, for:, foreach:, and else:).
        /// </summary>
        /// <example>
        /// if SpaceBeforeColonInControlStatements is true:
        /// <code>if ($x) :</code>
        /// otherwise:
        /// <code>if ($x):</code>
        /// </example>
        bool SpaceBeforeColonInControlStatements { get; }

        /// <summary>
        /// Insert space before the return type colon.
        /// </summary>
        /// <example>
        /// if SpaceBeforeColonInReturnType is true:
        /// <code>function name() :type</code>
        /// otherwise:
        /// <code>function name(): type</code>
        /// </example>
        bool SpaceBeforeColonInReturnType { get; }

        /// <summary>
        /// How to wrap array initializer elements.
        /// </summary>
        Wrap ArrayInitializersWrap { get; }

        /// <summary>
        /// Array Initializer: If wrap onto multiple lines, place each element on a new line [ArrayInitializer/NewLineBeforeFirstElement={true}].
        /// </summary>
        bool ArrayInitializersNewLineBeforeFirstElement { get; }

        /// <summary>
        /// Array Initializers: Place last element on a new line when wrapped.
        /// </summary>
        bool ArrayInitializersNewLineAfterLastElement { get; }

        /// <summary>
        /// Array Initializer: Align names and values / assignments used in array initializers [ArrayInitializer/AlignKeyValuePairs={false}].
        /// </summary>
        bool ArrayInitializersAlignKeyValuePairs { get; }

        /// <summary>
        /// Align the = operator in consecutive variable declarations.
        /// </summary>
        bool AlignConsecutiveAssignments { get; }

        /// <summary>
        /// Align the value expressions in constant declarations.
        /// </summary>
        bool AlignConstants { get; }

        /// <summary>
        /// Align the value expressions in enum case.
        /// </summary>
        bool AlignEnumCases { get; }

        /// <summary>
        /// Align the body expressions in match arms.
        /// </summary>
        bool AlignMatchArmBodies { get; }

        /// <summary>
        /// How to wrap argument list of a function call.
        /// </summary>
        Wrap CallParametersWrap { get; }

        /// <summary>
        /// If wrap function call arguments place each argument on a new line.
        /// </summary>
        bool CallParametersNewLineAfterLeftParen { get; }

        /// <summary>
        /// If wrap function call arguments place right parenthesis on a new line.
        /// </summary>
        bool CallParametersNewLineBeforeRightParen { get; }

        /// <summary>
        /// How to wrap formal parameters list of a function declaration [DeclParameters/Wrap={none}].
        /// </summary>
        Wrap DeclParametersWrap { get; }

        /// <summary>
        /// If wrap parameters place each parameter on a new line.
        /// </summary>
        bool DeclParametersNewLineAfterLeftParen { get; }

        /// <summary>
        /// If wrap parameters place right parenthesis on a new line.
        /// </summary>
        bool DeclParametersNewLineBeforeRightParen { get; }

        /// <summary>
        /// Keep a right parenthesis and an open brace on one line (when declaration parameters are wrapped).
        /// </summary>
        bool DeclKeepRightParenAndOpenBraceOnOneLine { get; }

        /// <summary>
        /// When a while condition is wrapped, put a line break right after the left parenthesis.
        /// </summary>
        bool WhileStatementNewLineAfterLeftParen { get; }

        /// <summary>
        /// When a while condition is wrapped, put the right parenthesis on its own line.
        /// </summary>
        bool WhileStatementNewLineBeforeRightParen { get; }

        /// <summary>
        /// How to wrap the expressions of a "for" statement [ForStatement/Wrap={none}].
        /// </summary>
        Wrap ForStatementWrap { get; }

        /// <summary>
        /// When for expressions are wrapped, put a line break right after the left parenthesis. On
        /// by default and in PSR12.
        /// </summary>
        bool ForStatementNewLineAfterLeftParen { get; }

        /// <summary>
        /// When for expressions are wrapped, put the right parenthesis on its own line. On by
        /// default and in PSR12.
        /// </summary>
        bool ForStatementNewLineBeforeRightParen { get; }

        /// <summary>
        /// When an if condition is wrapped, put a line break right after the left parenthesis.
        /// </summary>
        bool IfStatementNewLineAfterLeftParen { get; }

        /// <summary>
        /// When an if condition is wrapped, put the right parenthesis on its own line.
        /// </summary>
        bool IfStatementNewLineBeforeRightParen { get; }

        /// <summary>
        /// How to wrap 'implements' interfaces list in class or interface declaration.
        /// </summary>
        Wrap ImplementsListWrap { get; }

        /// <summary>
        /// If wrapping the class declaration implemented interfaces list, place implements keyword on a new line after class name [NewLineAfterImplements={true}].
        /// </summary>
        bool NewLineAfterImplements { get; }

        /// <summary>
        /// When a switch subject is wrapped, put a line break right after the left parenthesis.
        /// </summary>
        bool SwitchStatementNewLineAfterLeftParen { get; }

        /// <summary>
        /// When a switch subject is wrapped, put the right parenthesis on its own line.
        /// </summary>
        bool SwitchStatementNewLineBeforeRightParen { get; }

        /// <summary>
        /// How to wrap the imported declarations list in a group-use statement.
        /// </summary>
        Wrap GroupUseWrap { get; }

        /// <summary>
        /// If wrapping a group-use declaration place each declaration on a new line.
        /// </summary>
        bool GroupUseNewLineBeforeFirstDeclaration { get; }

        /// <summary>
        /// Keep control statements on one line (e.g. for statement, array initializer, ...)
        /// </summary>
        bool KeepControlStatementsOnOneLine { get; }

        /// <summary>
        /// Add trailing comma after last call parameter when wrapped.
        /// </summary>
        bool AddCommaAfterLastCallParameter { get; }

        /// <summary>
        /// Add trailing comma after last array element when wrapped.
        /// </summary>
        bool AddCommaAfterLastArrayElement { get; }

        /// <summary>
        /// Add trailing comma after last use (closure) variable when wrapped.
        /// </summary>
        bool AddCommaAfterLastClosureUse { get; }

        /// <summary>
        /// Add trailing comma after the last declaration parameter when wrapped.
        /// </summary>
        bool AddCommaAfterLastDeclParameter { get; }

        /// <summary>
        /// Casing used for the boolean constants; Keep leaves each occurrence as written.
        /// </summary>
        Casing BooleanConstantCasing { get; }

        /// <summary>
        /// Casing used for the null constant; Keep leaves each occurrence as written.
        /// </summary>
        Casing NullConstantCasing { get; }
    }
}

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// Kinds of expressions and operators.
    /// </summary>
    public enum Operations
    {
        // unary ops:
        Plus = 1,
        Minus,
        LogicNegation,
        BitNegation,
        AtSign,
        Print,
        Clone,

        // casts:
        BoolCast,
        Int8Cast,
        Int16Cast,
        Int32Cast,
        Int64Cast,
        UInt8Cast,
        UInt16Cast,
        UInt32Cast,
        UInt64Cast,
        DoubleCast,
        FloatCast,
        DecimalCast,
        StringCast,
        BinaryCast,
        UnicodeCast,
        ObjectCast,
        ArrayCast,
        UnsetCast,

        // binary ops:
        Xor, Or, And,
        BitOr, BitXor, BitAnd,
        Equal, NotEqual,
        Identical, NotIdentical,
        LessThan, GreaterThan, LessThanOrEqual, GreaterThanOrEqual,
        ShiftLeft, ShiftRight,
        Add, Sub, Mul, Pow, Div, Mod,
        Concat,
        Coalesce,
        Spaceship,
        /// <summary>The pipe operator <c>|&gt;</c>.</summary>
        Pipe,
        PipeOp = Pipe,

        // n-ary ops:
        ConcatN,
        List,
        Conditional,

        // assignments:
        AssignRef,
        AssignValue,
        AssignAdd,
        AssignSub,
        AssignMul,
        AssignPow,
        AssignDiv,
        AssignMod,
        AssignAnd,
        AssignOr,
        AssignXor,
        AssignShiftLeft,
        AssignShiftRight,
        AssignAppend,
        AssignPrepend,
        AssignCoalesce,

        // constants, variables, fields, items:
        GlobalConstUse,
        ClassConstUse,
        PseudoConstUse,
        DirectVarUse,
        IndirectVarUse,
        DirectStaticFieldUse,
        IndirectStaticFieldUse,
        ItemUse,

        // literals:
        NullLiteral,
        BoolLiteral,
        IntLiteral,
        DoubleLiteral,
        StringLiteral,
        BinaryStringLiteral,

        // routine calls:
        DirectCall,
        IndirectCall,
        DirectStaticCall,
        IndirectStaticCall,

        // instances:
        New,
        Array,
        InstanceOf,
        TypeOf,

        // built-in functions:
        Inclusion,
        Isset,
        Empty,
        Eval,

        // others:
        Exit,
        ShellCommand,
        IncDec,
        Yield,
        Throw,
        Match,

        // lambda function:
        Closure,
        ArrowFunc,

        // PHP 7 anonymous class instantiation:
        AnonymousTypeDecl,

        /// <summary>Parenthesized expression.</summary>
        Parenthesis,

        /// <summary>Output of a value (<c>echo</c>) written as an expression.</summary>
        Echo,

        /// <summary><c>assert(expression)</c> as a language construct.</summary>
        Assert,

        /// <summary>Character of a string literal, <c>"abc"[0]</c>.</summary>
        StringLiteralDereference,

        // aliases used by callers:
        Lambda = Closure,
        Function_Arrow = ArrowFunc,
        ArrowFunction = ArrowFunc,
        Assign = AssignValue,
        ConcatEx = ConcatN,
        FcnCall = DirectCall,
    }
}

/*
 * Static catalogs of error kinds, each a SimpleErrorInfo built from an id, a default severity and
 * a message format, with ids grouped by range: fatal errors from 1, errors from 100 and warnings
 * from 200. Callers pass one of these fields to IErrorSink.Error together with string arguments,
 * and ErrorInfo.ToString fills the placeholders. Each field is static readonly, so it is created
 * once when its class is first used, and every report shares that instance.
 */
namespace Renvilia.PHP.Errors
{
    /// <summary>
    /// Fatal errors; ids from 1.
    /// </summary>
    public static class FatalErrors
    {
        /// <summary>
        /// One argument: ToString("x") gives "Syntax error, x".
        /// </summary>
        public static readonly ErrorInfo SyntaxError = new SimpleErrorInfo(1, ErrorSeverity.FatalError, "Syntax error, {0}");
        public static readonly ErrorInfo TypeRedeclared = new SimpleErrorInfo(2, ErrorSeverity.FatalError, "Cannot redeclare type {0}");
        public static readonly ErrorInfo FunctionRedeclared = new SimpleErrorInfo(3, ErrorSeverity.FatalError, "Cannot redeclare function {0}()");
        public static readonly ErrorInfo ConstantRedeclared = new SimpleErrorInfo(4, ErrorSeverity.FatalError, "Cannot redeclare constant {0}");
        /// <summary>
        /// No placeholders: ToString() returns the text unchanged.
        /// </summary>
        public static readonly ErrorInfo ParentAccessedInParentlessClass = new SimpleErrorInfo(5, ErrorSeverity.FatalError, "Cannot access parent:: when current class scope has no parent");
    }

    /// <summary>
    /// Errors; ids from 100.
    /// </summary>
    public static class Errors
    {
        /// <summary>
        /// Ids are written by hand, so a new entry takes the next unused id in its class's range.
        /// </summary>
        public static readonly ErrorInfo AbstractPrivateMethodDeclared = new SimpleErrorInfo(100, ErrorSeverity.Error, "Abstract method cannot be declared private");
        public static readonly ErrorInfo AbstractFinalMethodDeclared = new SimpleErrorInfo(101, ErrorSeverity.Error, "Cannot use the final modifier on an abstract method");
        /// <summary>
        /// Two arguments, type then method: ToString("A", "f") gives "Abstract function A::f()
        /// cannot contain body".
        /// </summary>
        public static readonly ErrorInfo AbstractMethodWithBody = new SimpleErrorInfo(102, ErrorSeverity.Error, "Abstract function {0}::{1}() cannot contain body");
        public static readonly ErrorInfo InterfaceMethodWithBody = new SimpleErrorInfo(103, ErrorSeverity.Error, "Interface function {0}::{1}() cannot contain body");
        public static readonly ErrorInfo NonAbstractMethodWithoutBody = new SimpleErrorInfo(104, ErrorSeverity.Error, "Non-abstract method {0}::{1}() must contain body");
        public static readonly ErrorInfo MethodCannotTakeArguments = new SimpleErrorInfo(105, ErrorSeverity.Error, "Method {0}::{1}() cannot take arguments");
        public static readonly ErrorInfo ConstructCannotBeStatic = new SimpleErrorInfo(106, ErrorSeverity.Error, "Constructor {0}::{1}() cannot be static");
        public static readonly ErrorInfo DestructCannotBeStatic = new SimpleErrorInfo(107, ErrorSeverity.Error, "Destructor {0}::{1}() cannot be static");
        public static readonly ErrorInfo MultipleVisibilityModifiers = new SimpleErrorInfo(108, ErrorSeverity.Error, "Multiple access type modifiers are not allowed");
        public static readonly ErrorInfo MethodRedeclared = new SimpleErrorInfo(109, ErrorSeverity.Error, "Cannot redeclare {0}::{1}()");
        /// <summary>
        /// The '$' belongs to the format text, so the argument is the bare name: "a" gives
        /// "Redefinition of parameter $a".
        /// </summary>
        public static readonly ErrorInfo DuplicateParameterName = new SimpleErrorInfo(110, ErrorSeverity.Error, "Redefinition of parameter ${0}");
        public static readonly ErrorInfo CannotUseReservedName = new SimpleErrorInfo(111, ErrorSeverity.Error, "Cannot use '{0}' as class name as it is reserved");
    }

    /// <summary>
    /// Warnings; ids from 200.
    /// </summary>
    public static class Warnings
    {
        /// <summary>
        /// Unlike the next entry, the method name is fixed here, so this message takes no
        /// arguments.
        /// </summary>
        public static readonly ErrorInfo CallStatMustBePublicStatic = new SimpleErrorInfo(200, ErrorSeverity.Warning, "The magic method __callStatic() must have public visibility and be static");
        public static readonly ErrorInfo MagicMethodMustBePublicNonStatic = new SimpleErrorInfo(201, ErrorSeverity.Warning, "The magic method {0}() must have public visibility and cannot be static");
        /// <summary>
        /// Arguments are strings, so the caller turns the line number into text before reporting.
        /// </summary>
        public static readonly ErrorInfo UnterminatedComment = new SimpleErrorInfo(202, ErrorSeverity.Warning, "Unterminated comment starting line {0}");
    }
}

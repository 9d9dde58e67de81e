using Renvilia.PHP.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Errors.Resources;
using System;
using System.Resources;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Contains definition of errors.
    /// </summary>
    public static class Err
    {
        /// <summary>
        /// All other error codes.
        /// </summary>
        public static ErrorInfo SyntaxError { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.FatalErrors.SyntaxError, "SyntaxError"); } }
        /// <summary>
        /// Each read of this property calls FromLegacy again, which builds a new LegacyErrorInfo,
        /// so two reads never return the same object. Compare diagnostics by Id or ErrorCode, not
        /// by reference. The same holds for every legacy property down to
        /// ParentAccessedInParentlessClass. Unlike the readonly fields further down, these
        /// properties build nothing when the Err type is initialized. Every read allocates, so a
        /// hot path that reports this diagnostic often should read it once and keep the result.
        /// </summary>
        public static ErrorInfo TypeRedeclared { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.FatalErrors.TypeRedeclared, "TypeRedeclared"); } }
        /// <summary>
        /// The second argument is a string literal that only happens to repeat the property name.
        /// Renaming the property leaves the literal unchanged, and the literal is what gets passed
        /// on as the key. The source object here is taken from FatalErrors, as on the lines around
        /// it, so the wrapped entry keeps whatever that legacy entry carries.
        /// </summary>
        public static ErrorInfo FunctionRedeclared { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.FatalErrors.FunctionRedeclared, "FunctionRedeclared"); } }
        /// <summary>
        /// Redeclared constants come from the same FatalErrors source as redeclared types and
        /// functions. FieldRedeclared (2433) and EnumCaseRedeclared (2445) are separate entries
        /// built directly with their own ids, not wrapped from here.
        /// </summary>
        public static ErrorInfo ConstantRedeclared { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.FatalErrors.ConstantRedeclared, "ConstantRedeclared"); } }
        /// <summary>
        /// From here the source class changes from FatalErrors to Errors. Moving an entry to a
        /// different legacy class changes the object it wraps, even when the key string stays the
        /// same.
        /// </summary>
        public static ErrorInfo AbstractPrivateMethodDeclared { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.AbstractPrivateMethodDeclared, "AbstractPrivateMethodDeclared"); } }
        public static ErrorInfo AbstractFinalMethodDeclared { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.AbstractFinalMethodDeclared, "AbstractFinalMethodDeclared"); } }
        public static ErrorInfo AbstractMethodWithBody { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.AbstractMethodWithBody, "AbstractMethodWithBody"); } }
        /// <summary>
        /// The key passed here must stay spelled exactly as written. If the resource managers have
        /// no entry for a key, Name, Description and FormatString all fall back to the raw key
        /// text, so a typo shows up as a bare identifier in user-facing messages rather than as an
        /// exception.
        /// </summary>
        public static ErrorInfo InterfaceMethodWithBody { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.InterfaceMethodWithBody, "InterfaceMethodWithBody"); } }
        public static ErrorInfo NonAbstractMethodWithoutBody { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.NonAbstractMethodWithoutBody, "NonAbstractMethodWithoutBody"); } }
        public static ErrorInfo MethodCannotTakeArguments { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.MethodCannotTakeArguments, "MethodCannotTakeArguments"); } }
        public static ErrorInfo ConstructCannotBeStatic { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.ConstructCannotBeStatic, "ConstructCannotBeStatic"); } }
        public static ErrorInfo DestructCannotBeStatic { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.DestructCannotBeStatic, "DestructCannotBeStatic"); } }
        /// <summary>
        /// This entry and the next are wrapped from Warnings, not Errors. They are the only entries
        /// in the catalogue taken from that class.
        /// </summary>
        public static ErrorInfo CallStatMustBePublicStatic { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Warnings.CallStatMustBePublicStatic, "CallStatMustBePublicStatic"); } }
        public static ErrorInfo MagicMethodMustBePublicNonStatic { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Warnings.MagicMethodMustBePublicNonStatic, "MagicMethodMustBePublicNonStatic"); } }
        public static ErrorInfo MultipleVisibilityModifiers { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.Errors.MultipleVisibilityModifiers, "MultipleVisibilityModifiers"); } }
        /// <summary>
        /// This is the last wrapped legacy entry. The fields below are static readonly, so each is
        /// created once when Err's fields initialize and is then shared. An empty key in any of
        /// them makes the ErrorInfo constructor throw during that initialization, which surfaces as
        /// a TypeInitializationException on first use of Err. Field names and keys do not always
        /// match. MustReturnString uses key "MethodMustReturnString", MustNotReturnValue uses
        /// "MethodMustNotReturnValue", and Php4ConstructorDeprecated uses "Php4CtorDeprecated", and
        /// resources are looked up by the key. Ids are grouped by range: 4xx, 14xx, 24xx, 64xx for
        /// compatibility, 655x for outlining, 66xx and 71xx for suggestions. Nothing in the
        /// ErrorInfo constructor checks that an id is unused, so a repeated id produces a repeated
        /// error code.
        /// </summary>
        public static ErrorInfo ParentAccessedInParentlessClass { get { return ErrorInfo.FromLegacy(Renvilia.PHP.Errors.FatalErrors.ParentAccessedInParentlessClass, "ParentAccessedInParentlessClass"); } }

        /// <summary>
        /// <c>401</c> ArrayIndexTypeMismatch Indexing a variable using a type not s
        /// </summary>
        public static readonly ErrorInfo
            ArrayIndexTypeMismatch = new ErrorInfo(401, "ArrayIndexTypeMismatch", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>402</c> FncNameTypeMismatch Calling a variable as a function if none of
        /// </summary>
        public static readonly ErrorInfo
            FncNameTypeMismatch = new ErrorInfo(402, "FncNameTypeMismatch", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>404</c> MethodOnNonObject Calling a method while possibly no object is a
        /// </summary>
        public static readonly ErrorInfo
            MethodOnNonObject = new ErrorInfo(404, "MethodOnNonObject", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>405</c> NotAllPathsReturn If some function (method) is supposed to ret
        /// </summary>
        public static readonly ErrorInfo
            NotAllPathsReturn = new ErrorInfo(405, "NotAllPathsReturn", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>406</c> ParameterTypeMismatch Using a variable or a value of a wrong t
        /// </summary>
        public static readonly ErrorInfo
            ParameterTypeMismatch = new ErrorInfo(406, "ParameterTypeMismatch", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>407</c> PropertyOnNonObject Reading a property or calling method while
        /// </summary>
        public static readonly ErrorInfo
            PropertyOnNonObject = new ErrorInfo(407, "PropertyOnNonObject", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>408</c> ReturnTypeMismatch Functional (method) returns a value with wr
        /// </summary>
        public static readonly ErrorInfo
            ReturnTypeMismatch = new ErrorInfo(408, "ReturnTypeMismatch", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>409</c> ScalarUsedAsArray Using a scalar variable (null, bool, int, lo
        /// </summary>
        public static readonly ErrorInfo
            ScalarUsedAsArray = new ErrorInfo(409, "ScalarUsedAsArray", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>410</c> TypeMismatch Using a variable (a value) of a type the called
        /// </summary>
        public static readonly ErrorInfo
            TypeMismatch = new ErrorInfo(410, "TypeMismatch", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>411</c> UnusedLabel Label assigned but not used.
        /// </summary>
        public static readonly ErrorInfo
            UnusedLabel = new ErrorInfo(411, "UnusedLabel", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>413</c> UnknownClass Referencing a class that cannot be found by name
        /// </summary>
        public static readonly ErrorInfo
            UnknownClass = new ErrorInfo(413, "UnknownClass", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>414</c> UnknownClassConst Referencing a class const that cannot be fo
        /// </summary>
        public static readonly ErrorInfo
            UnknownClassConst = new ErrorInfo(414, "UnknownClassConst", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>415</c> UnknownConst Referencing a constant that cannot be found by n
        /// </summary>
        public static readonly ErrorInfo
            UnknownConst = new ErrorInfo(415, "UnknownConst", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>416</c> UnknownField Referencing a field that cannot be found by name
        /// </summary>
        public static readonly ErrorInfo
            UnknownField = new ErrorInfo(416, "UnknownField", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>417</c> UnknownFunction Calling... a function that cannot be found by 
        /// </summary>
        public static readonly ErrorInfo
            UnknownFunction = new ErrorInfo(417, "UnknownFunction", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>418</c> UnknownMethod Calling... a method that cannot be found by nam
        /// </summary>
        public static readonly ErrorInfo
            UnknownMethod = new ErrorInfo(418, "UnknownMethod", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>419</c> UnreachableCode Statements after a return/continue/break/thro
        /// </summary>
        public static readonly ErrorInfo
            UnreachableCode = new ErrorInfo(419, "UnreachableCode", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>420</c> UnreachableExit Exit/die() while there are some code paths th
        /// </summary>
        public static readonly ErrorInfo
            UnreachableExit = new ErrorInfo(420, "UnreachableExit", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>421</c> UnusedVariable A variable assigned but not used
        /// </summary>
        public static readonly ErrorInfo
            UnusedVariable = new ErrorInfo(421, "UnusedVariable", ErrorSeverity.Hint, ErrorGroup.None);

        /// <summary>
        /// <c>422</c> AssignToSame Assigning a variable to itself
        /// </summary>
        public static readonly ErrorInfo
            AssignToSame = new ErrorInfo(422, "AssignToSame", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>423</c> MandatoryParametersMissing Not passing a mandatory function (met
        /// </summary>
        public static readonly ErrorInfo
            MandatoryParametersMissing = new ErrorInfo(423, "MandatoryParametersMissing", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>424</c> ObjectUsedAsArray Using an object variable as an array
        /// </summary>
        public static readonly ErrorInfo
            ObjectUsedAsArray = new ErrorInfo(424, "ObjectUsedAsArray", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>431</c> DivisionByZero Division of expression with zero as divisor or
        /// </summary>
        public static readonly ErrorInfo
            DivisionByZero = new ErrorInfo(431, "DivisionByZero", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>432</c> NotInterface Class currently implementing an interface indicat
        /// </summary>
        public static readonly ErrorInfo
            NotInterface = new ErrorInfo(432, "NotInterface", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>433</c> DuplicitCase There are more branches of a switch statement tes
        /// </summary>
        public static readonly ErrorInfo
            DuplicitCase = new ErrorInfo(433, "DuplicitCase", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>434</c> ParentFinalClass Extending a final class
        /// </summary>
        public static readonly ErrorInfo
            ParentFinalClass = new ErrorInfo(434, "ParentFinalClass", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>435</c> MustReturnString __toString() must declare its return value to 
        /// </summary>
        public static readonly ErrorInfo
            MustReturnString = new ErrorInfo(435, "MethodMustReturnString", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>436</c> MustNotReturnValue Method must not return a value.
        /// </summary>
        public static readonly ErrorInfo
            MustNotReturnValue = new ErrorInfo(436, "MethodMustNotReturnValue", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>437</c> ThisInGlobalCode &lt;Placeholder for ErrorDescriptionResources.ThisI
        /// </summary>
        public static readonly ErrorInfo
            ThisInGlobalCode = new ErrorInfo(437, "ThisInGlobalCode", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>438</c> NonTraversableUnpacked &lt;Placeholder for ErrorDescriptionResources.NonTra
        /// </summary>
        public static readonly ErrorInfo
            NonTraversableUnpacked = new ErrorInfo(438, "NonTraversableUnpacked", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>439</c> PCREPatternError Malformed PCRE pattern.
        /// </summary>
        public static readonly ErrorInfo
            PCREPatternError = new ErrorInfo(439, "PCREPatternError", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>440</c> DuplicitKey Indexing a variable using a repeated key. As a r
        /// </summary>
        public static readonly ErrorInfo
            DuplicitKey = new ErrorInfo(440, "DuplicitKey", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>441</c> NewArgsWithNoConstructor NewArgsWithNoConstructor
        /// </summary>
        public static readonly ErrorInfo
            NewArgsWithNoConstructor = new ErrorInfo(441, "NewArgsWithNoConstructor", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>442</c> EmptyNamespaceDecl Namespace declaration does not declare any 
        /// </summary>
        public static readonly ErrorInfo
            EmptyNamespaceDecl = new ErrorInfo(442, "EmptyNamespaceDecl", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>443</c> TooManyArgs &lt;Placeholder for ErrorDescriptionResources.TooMan
        /// </summary>
        public static readonly ErrorInfo
            TooManyArgs = new ErrorInfo(443, "TooManyArgs", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>444</c> InstanceOfTrait &lt;Placeholder for ErrorDescriptionResources.Instan
        /// </summary>
        public static readonly ErrorInfo
            InstanceOfTrait = new ErrorInfo(444, "InstanceOfTrait", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>445</c> ShouldntBeAssignedByRef &lt;Placeholder for ErrorDescriptionResources.Shoul
        /// </summary>
        public static readonly ErrorInfo
            ShouldntBeAssignedByRef = new ErrorInfo(445, "ShouldntBeAssignedByRef", ErrorSeverity.Warning, ErrorGroup.None);

        #region ControlFlowWarning

        /// <summary>
        /// <c>1401</c> CannotPassByRef 
        /// </summary>
        public static readonly ErrorInfo
            CannotPassByRef = new ErrorInfo(1401, "CannotPassByRef", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>1402</c> NonExceptionThrown Throwing an expression which is not an excepti
        /// </summary>
        public static readonly ErrorInfo
            NonExceptionThrown = new ErrorInfo(1402, "NonExceptionThrown", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1403</c> NonExceptionCatch Catching an expression which is not an except
        /// </summary>
        public static readonly ErrorInfo
            NonExceptionCatch = new ErrorInfo(1403, "NonExceptionCatch", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1404</c> NeverReturningReturnsImplicitly Method declared to never return returns impli
        /// </summary>
        public static readonly ErrorInfo
            NeverReturningReturnsImplicitly = new ErrorInfo(1404, "NeverReturningReturnsImplicitly", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1405</c> WritingToGlobals Writing to the Globals array is not allow
        /// </summary>
        public static readonly ErrorInfo
            WritingToGlobals = new ErrorInfo(1405, "WritingToGlobals", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1406</c> ReferencingGlobals Referencing an element of the Globals array is
        /// </summary>
        public static readonly ErrorInfo
            ReferencingGlobals = new ErrorInfo(1406, "ReferencingGlobals", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1407</c> AbstractMethodInNonabstractClassError Class contains abstract methods and therefore mus
        /// </summary>
        public static readonly ErrorInfo
            AbstractMethodInNonabstractClassError = new ErrorInfo(1407, "AbstractMethodInNonabstractClassError", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1408</c> VoidAssigned Assigning a result of expression when that is
        /// </summary>
        public static readonly ErrorInfo
            VoidAssigned = new ErrorInfo(1408, "VoidAssigned", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>1409</c> VoidReturned Method declared as returning a void returns
        /// </summary>
        public static readonly ErrorInfo
            VoidReturned = new ErrorInfo(1409, "VoidReturned", ErrorSeverity.Warning, ErrorGroup.None);

        /// <summary>
        /// <c>1412</c> UninitializedVarUse Uninitialized variable being accessed
        /// </summary>
        public static readonly ErrorInfo
            UninitializedVarUse = new ErrorInfo(1412, "UninitializedVarUse", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1413</c> NonStaticMethodCalledStatically non-static method being called in a static conte
        /// </summary>
        public static readonly ErrorInfo
            NonStaticMethodCalledStatically = new ErrorInfo(1413, "NonStaticMethodCalledStatically", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1414</c> PrivateMethodDoesNotSatisfyOverride a method with the same name exists as private
        /// </summary>
        public static readonly ErrorInfo
            PrivateMethodDoesNotSatisfyOverride = new ErrorInfo(1414, "PrivateMethodDoesNotSatisfyOverride", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1415</c> DuplicitHookName duplicit name in #pragma hook can target multiple na
        /// </summary>
        public static readonly ErrorInfo
            DuplicitHookName = new ErrorInfo(1415, "DuplicitHookName", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>1416</c> MemberAccess attemp access to a private or protected member can cau
        /// </summary>
        public static readonly ErrorInfo
            MemberAccess = new ErrorInfo(1416, "MemberAccess", ErrorSeverity.Error, ErrorGroup.None);

        #endregion ControlFlowWarning

        #region ControlFlowError2

        /// <summary>
        /// <c>2401</c> AbstractClassCreated Abstract classes cannot be created
        /// </summary>
        public static readonly ErrorInfo
            AbstractClassCreated = new ErrorInfo(2401, "AbstractClassCreated", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2402</c> InterfaceCreated Interfaces cannot be created (“new instance of a 
        /// </summary>
        public static readonly ErrorInfo
            InterfaceCreated = new ErrorInfo(2402, "InterfaceCreated", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2403</c> LabelRedefined Label redefined
        /// </summary>
        public static readonly ErrorInfo
            LabelRedefined = new ErrorInfo(2403, "LabelRedefined", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2404</c> CannotReassignThis &lt;Placeholder for ErrorDescriptionResources.Cannot
        /// </summary>
        public static readonly ErrorInfo
            CannotReassignThis = new ErrorInfo(2404, "CannotReassignThis", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2405</c> UndefinedLabel Jump to an undefined label
        /// </summary>
        public static readonly ErrorInfo
            UndefinedLabel = new ErrorInfo(2405, "UndefinedLabel", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2406</c> ThisOutsideObject &lt;Placeholder for ErrorDescriptionResources.This
        /// </summary>
        public static readonly ErrorInfo
            ThisOutsideObject = new ErrorInfo(2406, "ThisOutsideObject", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2407</c> MustNotDeclareReturnType Construct are not allowed to have the return value typ
        /// </summary>
        public static readonly ErrorInfo
            MustNotDeclareReturnType = new ErrorInfo(2407, "MustNotDeclareReturnType", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>2408</c> MustTakeExactlyArgs construct must take exactly X argument(s)
        /// </summary>
        public static readonly ErrorInfo
            MustTakeExactlyArgs = new ErrorInfo(2408, "MustTakeExactlyArgs", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>2409</c> UnsupportedPropertyType &lt;Placeholder for ErrorDescriptionResources.Unsup
        /// </summary>
        public static readonly ErrorInfo
            UnsupportedPropertyType = new ErrorInfo(2409, "UnsupportedPropertyType", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>2410</c> TraitCreated Traits cannot be created
        /// </summary>
        public static readonly ErrorInfo
            TraitCreated = new ErrorInfo(2410, "TraitCreated", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2411</c> NotTrait Specified class/interface cannot be used in C#traitsll
        /// </summary>
        public static readonly ErrorInfo
            NotTrait = new ErrorInfo(2411, "NotTrait", ErrorSeverity.Error, ErrorGroup.None);

        /// <summary>
        /// <c>2412</c> ParentTrait An error when a class tries to extend a C#traitll
        /// </summary>
        public static readonly ErrorInfo
            ParentTrait = new ErrorInfo(2412, "ParentTrait", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2413</c> ParentInterface Error when a class tries to extend an interface
        /// </summary>
        public static readonly ErrorInfo
            ParentInterface = new ErrorInfo(2413, "ParentInterface", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2414</c> UnimplementedAbstracts This class must be declared abstract because i
        /// </summary>
        public static readonly ErrorInfo
            UnimplementedAbstracts = new ErrorInfo(2414, "UnimplementedAbstracts", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2415</c> CtorPropertyInAbstractMember Constructor promoted property declared in abstract
        /// </summary>
        public static readonly ErrorInfo
            CtorPropertyInAbstractMember = new ErrorInfo(2415, "CtorPropertyInAbstractMember", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2416</c> CtorPropertyNotConstructor Constructor promoted properties can only be declara
        /// </summary>
        public static readonly ErrorInfo
            CtorPropertyNotConstructor = new ErrorInfo(2416, "CtorPropertyNotConstructor", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2417</c> CtorPropertyVariadic Variadic parameters cannot be promoted to properties.
        /// </summary>
        public static readonly ErrorInfo
            CtorPropertyVariadic = new ErrorInfo(2417, "CtorPropertyVariadic", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2418</c> TypeCannotBeNullable In union types type 'nullable' or 'null' can be spec
        /// </summary>
        public static readonly ErrorInfo
            TypeCannotBeNullable = new ErrorInfo(2418, "TypeCannotBeNullable", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2419</c> ParameterTypeCannotBeVoid 'void' type cannot be used in function parameters
        /// </summary>
        public static readonly ErrorInfo
            ParameterTypeCannotBeVoid = new ErrorInfo(2419, "ParameterTypeCannotBeVoid", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2420</c> UnsupportedUnionType Union type %1 is not supported.
        /// </summary>
        public static readonly ErrorInfo
            UnsupportedUnionType = new ErrorInfo(2420, "UnsupportedUnionType", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2421</c> InvalidIterableDefault Only array is supported as iterable function parameter
        /// </summary>
        public static readonly ErrorInfo
            InvalidIterableDefault = new ErrorInfo(2421, "InvalidIterableDefault", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2422</c> UnknownNamedParam Unknown named parameter: %1
        /// </summary>
        public static readonly ErrorInfo
            UnknownNamedParam = new ErrorInfo(2422, "UnknownNamedParam", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2423</c> PositionalParamAfterNamed Positional parameter after a named parameter is not al
        /// </summary>
        public static readonly ErrorInfo
            PositionalParamAfterNamed = new ErrorInfo(2423, "PositionalParamAfterNamed", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2424</c> NamedParamOverwrites Named parameter would overwrite previous argument.
        /// </summary>
        public static readonly ErrorInfo
            NamedParamOverwrites = new ErrorInfo(2424, "NamedParamOverwrites", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2425</c> ParameterTypeCannotBeNever 'never' type cannot be used in function parameters
        /// </summary>
        public static readonly ErrorInfo
            ParameterTypeCannotBeNever = new ErrorInfo(2425, "ParameterTypeCannotBeNever", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2426</c> NeverReturningReturns Method declared to never return returns
        /// </summary>
        public static readonly ErrorInfo
            NeverReturningReturns = new ErrorInfo(2426, "NeverReturningReturns", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2427</c> EnumCreated Enums cannot be created
        /// </summary>
        public static readonly ErrorInfo
            EnumCreated = new ErrorInfo(2427, "EnumCreated", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2428</c> NeedsArrayIndexForReading Cannot use [] for reading.
        /// </summary>
        public static readonly ErrorInfo
            NeedsArrayIndexForReading = new ErrorInfo(2428, "NeedsArrayIndexForReading", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2429</c> ParameterTypeCannotBeStatic 'static' type cannot be used in function parameters
        /// </summary>
        public static readonly ErrorInfo
            ParameterTypeCannotBeStatic = new ErrorInfo(2429, "ParameterTypeCannotBeStatic", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2430</c> CannotBeUsedAsIntersectionType Type cannot be used as intersection type.
        /// </summary>
        public static readonly ErrorInfo
            CannotBeUsedAsIntersectionType = new ErrorInfo(2430, "CannotBeUsedAsIntersectionType", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2431</c> ReadOnlyPropertyMustHaveType Readonly property must have type declaration
        /// </summary>
        public static readonly ErrorInfo
            ReadOnlyPropertyMustHaveType = new ErrorInfo(2431, "ReadOnlyPropertyMustHaveType", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2432</c> NamespaceMustBeTheOnlyStatement Namespace declaration statement has to be the very fir
        /// </summary>
        public static readonly ErrorInfo
            NamespaceMustBeTheOnlyStatement = new ErrorInfo(2432, "NamespaceMustBeTheOnlyStatement", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2433</c> FieldRedeclared Cannot redeclare
        /// </summary>
        public static readonly ErrorInfo
            FieldRedeclared = new ErrorInfo(2433, "FieldRedeclared", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2434</c> BreakWrongContext Break statement not in loop or switch
        /// </summary>
        public static readonly ErrorInfo
            BreakWrongContext = new ErrorInfo(2434, "BreakWrongContext", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2435</c> InterfaceProperty Interfaces cannot declare properties
        /// </summary>
        public static readonly ErrorInfo
            InterfaceProperty = new ErrorInfo(2435, "InterfaceProperty", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2436</c> ReadOnlyPropertyWritten Readonly property can be written only within constructor.
        /// </summary>
        public static readonly ErrorInfo
            ReadOnlyPropertyWritten = new ErrorInfo(2436, "ReadOnlyPropertyWritten", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2437</c> OverrideNotSatisfied #[Override] attribute cannot be used as the method/pr
        /// </summary>
        public static readonly ErrorInfo
            OverrideNotSatisfied = new ErrorInfo(2437, "OverrideNotSatisfied", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2438</c> OverrideVisibilityMismatch Access level overridden method must be identical or less 
        /// </summary>
        public static readonly ErrorInfo
            OverrideVisibilityMismatch = new ErrorInfo(2438, "OverrideVisibilityMismatch", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2439</c> OverrideMismatch Declaration must be compatible with parent class definiti
        /// </summary>
        public static readonly ErrorInfo
            OverrideMismatch = new ErrorInfo(2439, "OverrideMismatch", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2440</c> OverridingFinal %3 of %1 must not override or hide %2::%3.
        /// </summary>
        public static readonly ErrorInfo
            OverridingFinal = new ErrorInfo(2440, "OverridingFinal", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2441</c> EnumBackingTypeMustBeIntOrString Enum backing type must be either int or string
        /// </summary>
        public static readonly ErrorInfo
            EnumBackingTypeMustBeIntOrString = new ErrorInfo(2441, "EnumBackingTypeMustBeIntOrString", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2442</c> EnumCaseMustHaveAValue All enum cases must have a value
        /// </summary>
        public static readonly ErrorInfo
            EnumCaseMustHaveAValue = new ErrorInfo(2442, "EnumCaseMustHaveAValue", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2443</c> EnumCaseMustNotHaveAValue All enum cases must not have a value
        /// </summary>
        public static readonly ErrorInfo
            EnumCaseMustNotHaveAValue = new ErrorInfo(2443, "EnumCaseMustNotHaveAValue", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2444</c> DuplicateEnumCaseValue Duplicate value in enum
        /// </summary>
        public static readonly ErrorInfo
            DuplicateEnumCaseValue = new ErrorInfo(2444, "DuplicateEnumCaseValue", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2445</c> EnumCaseRedeclared Cannot redeclare
        /// </summary>
        public static readonly ErrorInfo
            EnumCaseRedeclared = new ErrorInfo(2445, "EnumCaseRedeclared", ErrorSeverity.FatalError, ErrorGroup.None);

        /// <summary>
        /// <c>2446</c> InvalidConstantExpression Invalid constant expression
        /// </summary>
        public static readonly ErrorInfo
            InvalidConstantExpression = new ErrorInfo(2446, "InvalidConstantExpression", ErrorSeverity.FatalError, ErrorGroup.None);

        #endregion ControlFlowError2

        #region CompatibilityChecks

        /// <summary>
        /// <c>6401</c> UnsupportedConstruct 'CONSTRUCT' is not supported in SPECIFY_RUNTIME (e.g. ‘aamp
        /// </summary>
        public static readonly ErrorInfo
            UnsupportedConstruct = new ErrorInfo(6401, "UnsupportedConstruct", ErrorSeverity.Error, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6402</c> PrimitiveType Type ‘TYPENAME’ is not available in SPECIFY_RUNTIME.
        /// </summary>
        public static readonly ErrorInfo
            PrimitiveType = new ErrorInfo(6402, "PrimitiveType", ErrorSeverity.Warning, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6403</c> DeprecatedConstruct Construct 'CONSTRUCT' is deprecated   in SPECIFY_RUNTIME 
        /// </summary>
        public static readonly ErrorInfo
            DeprecatedConstruct = new ErrorInfo(6403, "DeprecatedConstruct", ErrorSeverity.Message, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6404</c> NotYetAvailableConstruct Construct 'CONSTRUCT' is not yet available   in SPECIFY_RUNTI
        /// </summary>
        public static readonly ErrorInfo
            NotYetAvailableConstruct = new ErrorInfo(6404, "NotYetAvailableConstruct", ErrorSeverity.Message, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6405</c> RemovedConstruct Construct 'CONSTRUCT' was removed in SPECIFY_RUNTIME 
        /// </summary>
        public static readonly ErrorInfo
            RemovedConstruct = new ErrorInfo(6405, "RemovedConstruct", ErrorSeverity.Message, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6406</c> UserDeprecated Function ‘FUNCTIONNAME’ is deprecated in SPECIFY_RUNTIME.
        /// </summary>
        public static readonly ErrorInfo
            UserDeprecated = new ErrorInfo(6406, "UserDeprecated", ErrorSeverity.Message, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6407</c> Php4CtorDeprecated This use of a constructor with the same name as its clas
        /// </summary>
        public static readonly ErrorInfo
            Php4ConstructorDeprecated = new ErrorInfo(6407, "Php4CtorDeprecated", ErrorSeverity.Message, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6408</c> ResourceConstant Using a resource constant is not supported in versions 
        /// </summary>
        public static readonly ErrorInfo
            ResourceConstant = new ErrorInfo(6408, "ResourceConstant", ErrorSeverity.Message, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6409</c> ArrayConstant Array constant is only available as of PHP 5.6
        /// </summary>
        public static readonly ErrorInfo
            ArrayConstant = new ErrorInfo(6409, "ArrayConstant", ErrorSeverity.Warning, ErrorGroup.Compatibility);

        /// <summary>
        /// <c>6410</c> ImplicitlyNullableParameter Implicitly nullable parameter type is deprecated in SPE
        /// </summary>
        public static readonly ErrorInfo
            ImplicitlyNullableParameter = new ErrorInfo(6410, "ImplicitlyNullableParameter", ErrorSeverity.Warning, ErrorGroup.Compatibility);

        #endregion CompatibilityChecks

        #region Other6500

        /// <summary>
        /// <c>6550</c> Outlining_StartRegionMissing no region started by `#pragma region`
        /// </summary>
        public static readonly ErrorInfo
            Outlining_StartRegionMissing = new ErrorInfo(6550, "Outlining_StartRegionMissing", ErrorSeverity.Message, ErrorGroup.Outlining);

        /// <summary>
        /// <c>6551</c> Outlining_EndRegionMissing close region `#pragma endregion` is missing
        /// </summary>
        public static readonly ErrorInfo
            Outlining_EndRegionMissing = new ErrorInfo(6551, "Outlining_EndRegionMissing", ErrorSeverity.Message, ErrorGroup.Outlining);

        #region Suggestion

        /// <summary>
        /// <c>6601</c> NameCanBeSimplified just a suggestion
        /// </summary>
        public static readonly ErrorInfo
            NameCanBeSimplified = new ErrorInfo(6601, "NameCanBeSimplified", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6602</c> MagicMethodField Missing declarations of special magic methods 
        /// </summary>
        public static readonly ErrorInfo
            MagicMethodField = new ErrorInfo(6602, "MagicMethodField", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6603</c> TypeExpectsParent just a suggestion
        /// </summary>
        public static readonly ErrorInfo
            TypeExpectsParent = new ErrorInfo(6603, "TypeExpectsParent", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6604</c> WrongStringConcat concatenation with a string in exponent
        /// </summary>
        public static readonly ErrorInfo
            WrongStringConcat = new ErrorInfo(6604, "WrongStringConcat", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6605</c> OverrideIgnoredOnPrivateMethod class overrides a base class method as a private method
        /// </summary>
        public static readonly ErrorInfo
            OverrideIgnoredOnPrivateMethod = new ErrorInfo(6605, "OverrideIgnoredOnPrivateMethod", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6606</c> ClassConstViaChild &lt;Placeholder for
        /// </summary>
        public static readonly ErrorInfo
            ClassConstViaChild = new ErrorInfo(6606, "ClassConstViaChild", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6607</c> EnumereeUsedAsValue Using an enum case as a value is not allowed
        /// </summary>
        public static readonly ErrorInfo
            EnumereeUsedAsValue = new ErrorInfo(6607, "EnumereeUsedAsValue", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6608</c> PseudoConstOutOfContext &lt;Placeholder for
        /// </summary>
        public static readonly ErrorInfo
            PseudoConstOutOfContext = new ErrorInfo(6608, "PseudoConstOutOfContext", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6609</c> PsrClassNameMismatch class name should have PascalCase style following to PSR-
        /// </summary>
        public static readonly ErrorInfo
            PsrClassNameMismatch = new ErrorInfo(6609, "PsrClassNameMismatch", ErrorSeverity.Message, ErrorGroup.Suggestion);

        #region Suggested improvements

        /// <summary>
        /// <c>6610</c> UnnecessaryReadOnly already readonly per readonly class
        /// </summary>
        public static readonly ErrorInfo
            UnnecessaryReadOnly = new ErrorInfo(6610, "UnnecessaryReadOnly", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6611</c> WrongModifiersOrder Wrong modifiers order. Final should be declared before public visibility modifier.
        /// </summary>
        public static readonly ErrorInfo
            WrongModifiersOrder = new ErrorInfo(6611, "WrongModifiersOrder", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6612</c> MissingVisibilityModifier Constant with visibility modifier expected.
        /// </summary>
        public static readonly ErrorInfo
            MissingVisibilityModifier = new ErrorInfo(6612, "MissingVisibilityModifier", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6613</c> TooManyTypesForTypeInferring too many types for type inferring
        /// </summary>
        public static readonly ErrorInfo
            TooManyTypesForTypeInferring = new ErrorInfo(6613, "TooManyTypesForTypeInferring", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6614</c> TypeExpectsInterface type expects interface
        /// </summary>
        public static readonly ErrorInfo
            TypeExpectsInterface = new ErrorInfo(6614, "TypeExpectsInterface", ErrorSeverity.Message, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6615</c> MethodCalledViaMagic suggestion to use the instance method instead of magic method (__call/__callStatic)
        /// </summary>
        public static readonly ErrorInfo
            MethodCalledViaMagic = new ErrorInfo(6615, "MethodCalledViaMagic", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>6616</c> UnoptimizedNativeFunctionInvocation specialized runtime function could be used instead
        /// </summary>
        public static readonly ErrorInfo
            UnoptimizedNativeFunctionInvocation = new ErrorInfo(6616, "UnoptimizedNativeFunctionInvocation", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        #endregion Suggested improvements

        #region Tipping

        /// <summary>
        /// <c>7101</c> UnusedUse Use statment which is not used.
        /// </summary>
        public static readonly ErrorInfo
            UnusedUse = new ErrorInfo(7101, "UnusedUse", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        #endregion

        /// <summary>
        /// <c>7102</c> UnnecessaryParentheses Unnecessary parentheses in the expression.
        /// </summary>
        public static readonly ErrorInfo
            UnnecessaryParentheses = new ErrorInfo(7102, "UnnecessaryParentheses", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        /// <summary>
        /// <c>7103</c> RedundantClosingTag Redundant closing tag ?> at the end of the file.
        /// </summary>
        public static readonly ErrorInfo
            RedundantClosingTag = new ErrorInfo(7103, "RedundantClosingTag", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        #region Removing unnecessary symbols: ?, !, @, ::

        /// <summary>
        /// <c>7104</c> UnnecessarySymbol Unnecessary symbol "?" in the expression.
        /// </summary>
        public static readonly ErrorInfo
            UnnecessarySymbol = new ErrorInfo(7104, "UnnecessarySymbol", ErrorSeverity.Hint, ErrorGroup.Suggestion);

        #endregion Removing unnecessary symbols: ?, !, @, ::

        #endregion Suggestion

        /// <summary>
        /// With four arguments after the span, this call binds to the params object[] overload of
        /// At. The arguments are passed in a fixed order: action, subject, the literal "PHP", then
        /// version. For example, CreateDeprecatedConstruct(span, "use", "x", "5.6") passes ["use",
        /// "x", "PHP", "5.6"]. The format string stored under the key "DeprecatedConstruct" must
        /// use its placeholders in that order, and reordering the parameters here shifts every word
        /// of the message. The result carries DeprecatedConstruct's Message severity and
        /// Compatibility group.
        /// </summary>
        public static CommonError CreateDeprecatedConstruct(Text.Span span, string action, string subject, string version) => DeprecatedConstruct.At(span, action, subject, "PHP", version);

        #endregion Other6500
    }
}

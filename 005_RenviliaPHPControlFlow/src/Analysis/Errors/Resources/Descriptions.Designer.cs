namespace Renvilia.PHP.ControlFlow.Analysis.Errors.Resources {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Descriptions {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Descriptions() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Renvilia.PHP.ControlFlow.Analysis.Errors.Resources.Descriptions", typeof(Descriptions).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Array index of type '…' is not valid here; … expected..
        /// </summary>
        internal static string ArrayIndexTypeMismatch {
            get {
                return ResourceManager.GetString("ArrayIndexTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value of type '…' cannot be called as a function..
        /// </summary>
        internal static string FncNameTypeMismatch {
            get {
                return ResourceManager.GetString("FncNameTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calling method '…' on a value of type '…' that is not an object..
        /// </summary>
        internal static string MethodOnNonObject {
            get {
                return ResourceManager.GetString("MethodOnNonObject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not all code paths of '…' return a value..
        /// </summary>
        internal static string NotAllPathsReturn {
            get {
                return ResourceManager.GetString("NotAllPathsReturn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Argument … of '…' expects '…', '…' given..
        /// </summary>
        internal static string ParameterTypeMismatch {
            get {
                return ResourceManager.GetString("ParameterTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accessing a property of a value of type '…' that is not an object..
        /// </summary>
        internal static string PropertyOnNonObject {
            get {
                return ResourceManager.GetString("PropertyOnNonObject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' should return '…', '…' returned..
        /// </summary>
        internal static string ReturnTypeMismatch {
            get {
                return ResourceManager.GetString("ReturnTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value of type '…' used as an array..
        /// </summary>
        internal static string ScalarUsedAsArray {
            get {
                return ResourceManager.GetString("ScalarUsedAsArray", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value of type '…' used where '…' is expected..
        /// </summary>
        internal static string TypeMismatch {
            get {
                return ResourceManager.GetString("TypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Label assigned but not used..
        /// </summary>
        internal static string UnusedLabel {
            get {
                return ResourceManager.GetString("UnusedLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class '…' not found..
        /// </summary>
        internal static string UnknownClass {
            get {
                return ResourceManager.GetString("UnknownClass", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class constant '…::…' not found..
        /// </summary>
        internal static string UnknownClassConst {
            get {
                return ResourceManager.GetString("UnknownClassConst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Constant '…' not found..
        /// </summary>
        internal static string UnknownConst {
            get {
                return ResourceManager.GetString("UnknownConst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property '…' not found in '…'..
        /// </summary>
        internal static string UnknownField {
            get {
                return ResourceManager.GetString("UnknownField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Call to unknown function '…'..
        /// </summary>
        internal static string UnknownFunction {
            get {
                return ResourceManager.GetString("UnknownFunction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Method '…' not found in '…'..
        /// </summary>
        internal static string UnknownMethod {
            get {
                return ResourceManager.GetString("UnknownMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unreachable code detected..
        /// </summary>
        internal static string UnreachableCode {
            get {
                return ResourceManager.GetString("UnreachableCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Exit statement while other code paths return a value..
        /// </summary>
        internal static string UnreachableExit {
            get {
                return ResourceManager.GetString("UnreachableExit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A variable assigned but not used.
        /// </summary>
        internal static string UnusedVariable {
            get {
                return ResourceManager.GetString("UnusedVariable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigning a variable to itself.
        /// </summary>
        internal static string AssignToSame {
            get {
                return ResourceManager.GetString("AssignToSame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not passing a mandatory function (met.
        /// </summary>
        internal static string MandatoryParametersMissing {
            get {
                return ResourceManager.GetString("MandatoryParametersMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Using an object variable as an array.
        /// </summary>
        internal static string ObjectUsedAsArray {
            get {
                return ResourceManager.GetString("ObjectUsedAsArray", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Division by zero..
        /// </summary>
        internal static string DivisionByZero {
            get {
                return ResourceManager.GetString("DivisionByZero", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is not an interface..
        /// </summary>
        internal static string NotInterface {
            get {
                return ResourceManager.GetString("NotInterface", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate case value..
        /// </summary>
        internal static string DuplicitCase {
            get {
                return ResourceManager.GetString("DuplicitCase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Extending a final class.
        /// </summary>
        internal static string ParentFinalClass {
            get {
                return ResourceManager.GetString("ParentFinalClass", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Method '…' must return a string, '…' returned..
        /// </summary>
        internal static string MethodMustReturnString {
            get {
                return ResourceManager.GetString("MethodMustReturnString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Method '…' must not return a value..
        /// </summary>
        internal static string MethodMustNotReturnValue {
            get {
                return ResourceManager.GetString("MethodMustNotReturnValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '$this' cannot be used in the global code..
        /// </summary>
        internal static string ThisInGlobalCode {
            get {
                return ResourceManager.GetString("ThisInGlobalCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only arrays and Traversables can be unpacked, '…' given..
        /// </summary>
        internal static string NonTraversableUnpacked {
            get {
                return ResourceManager.GetString("NonTraversableUnpacked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Malformed PCRE pattern..
        /// </summary>
        internal static string PCREPatternError {
            get {
                return ResourceManager.GetString("PCREPatternError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate array key..
        /// </summary>
        internal static string DuplicitKey {
            get {
                return ResourceManager.GetString("DuplicitKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to NewArgsWithNoConstructor.
        /// </summary>
        internal static string NewArgsWithNoConstructor {
            get {
                return ResourceManager.GetString("NewArgsWithNoConstructor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Namespace declaration does not declare anything..
        /// </summary>
        internal static string EmptyNamespaceDecl {
            get {
                return ResourceManager.GetString("EmptyNamespaceDecl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' called with … arguments, … expected..
        /// </summary>
        internal static string TooManyArgs {
            get {
                return ResourceManager.GetString("TooManyArgs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 'instanceof' of trait '…' is always false..
        /// </summary>
        internal static string InstanceOfTrait {
            get {
                return ResourceManager.GetString("InstanceOfTrait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The result of the call should not be assigned by reference..
        /// </summary>
        internal static string ShouldntBeAssignedByRef {
            get {
                return ResourceManager.GetString("ShouldntBeAssignedByRef", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only variables can be passed by reference..
        /// </summary>
        internal static string CannotPassByRef {
            get {
                return ResourceManager.GetString("CannotPassByRef", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Thrown value of type '…' is not an exception..
        /// </summary>
        internal static string NonExceptionThrown {
            get {
                return ResourceManager.GetString("NonExceptionThrown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Caught type '…' is not an exception..
        /// </summary>
        internal static string NonExceptionCatch {
            get {
                return ResourceManager.GetString("NonExceptionCatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is declared never to return but it returns implicitly..
        /// </summary>
        internal static string NeverReturningReturnsImplicitly {
            get {
                return ResourceManager.GetString("NeverReturningReturnsImplicitly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Writing to the $GLOBALS array is not allowed..
        /// </summary>
        internal static string WritingToGlobals {
            get {
                return ResourceManager.GetString("WritingToGlobals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Taking a reference to an element of $GLOBALS is not allowed..
        /// </summary>
        internal static string ReferencingGlobals {
            get {
                return ResourceManager.GetString("ReferencingGlobals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class contains abstract methods and must be declared abstract..
        /// </summary>
        internal static string AbstractMethodInNonabstractClassError {
            get {
                return ResourceManager.GetString("AbstractMethodInNonabstractClassError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' returns void; its result is assigned..
        /// </summary>
        internal static string VoidAssigned {
            get {
                return ResourceManager.GetString("VoidAssigned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is declared to return void but returns a value..
        /// </summary>
        internal static string VoidReturned {
            get {
                return ResourceManager.GetString("VoidReturned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uninitialized variable being accessed.
        /// </summary>
        internal static string UninitializedVarUse {
            get {
                return ResourceManager.GetString("UninitializedVarUse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Non-static method '…::…' called statically..
        /// </summary>
        internal static string NonStaticMethodCalledStatically {
            get {
                return ResourceManager.GetString("NonStaticMethodCalledStatically", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A private method of the same name exists; it cannot be overridden..
        /// </summary>
        internal static string PrivateMethodDoesNotSatisfyOverride {
            get {
                return ResourceManager.GetString("PrivateMethodDoesNotSatisfyOverride", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate hook name..
        /// </summary>
        internal static string DuplicitHookName {
            get {
                return ResourceManager.GetString("DuplicitHookName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot access … member '…'..
        /// </summary>
        internal static string MemberAccess {
            get {
                return ResourceManager.GetString("MemberAccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abstract classes cannot be created.
        /// </summary>
        internal static string AbstractClassCreated {
            get {
                return ResourceManager.GetString("AbstractClassCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot instantiate interface '…'..
        /// </summary>
        internal static string InterfaceCreated {
            get {
                return ResourceManager.GetString("InterfaceCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Label redefined.
        /// </summary>
        internal static string LabelRedefined {
            get {
                return ResourceManager.GetString("LabelRedefined", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot re-assign '$this'..
        /// </summary>
        internal static string CannotReassignThis {
            get {
                return ResourceManager.GetString("CannotReassignThis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Jump to an undefined label.
        /// </summary>
        internal static string UndefinedLabel {
            get {
                return ResourceManager.GetString("UndefinedLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '$this' cannot be used outside an object context..
        /// </summary>
        internal static string ThisOutsideObject {
            get {
                return ResourceManager.GetString("ThisOutsideObject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This method cannot declare a return type..
        /// </summary>
        internal static string MustNotDeclareReturnType {
            get {
                return ResourceManager.GetString("MustNotDeclareReturnType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Construct must take exactly X argument(s).
        /// </summary>
        internal static string MustTakeExactlyArgs {
            get {
                return ResourceManager.GetString("MustTakeExactlyArgs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property cannot have this type..
        /// </summary>
        internal static string UnsupportedPropertyType {
            get {
                return ResourceManager.GetString("UnsupportedPropertyType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Traits cannot be created.
        /// </summary>
        internal static string TraitCreated {
            get {
                return ResourceManager.GetString("TraitCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is not a trait..
        /// </summary>
        internal static string NotTrait {
            get {
                return ResourceManager.GetString("NotTrait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class cannot extend trait '…'..
        /// </summary>
        internal static string ParentTrait {
            get {
                return ResourceManager.GetString("ParentTrait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class cannot extend interface '…'..
        /// </summary>
        internal static string ParentInterface {
            get {
                return ResourceManager.GetString("ParentInterface", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class '…' must be declared abstract or implement the remaining abstract methods (…)..
        /// </summary>
        internal static string UnimplementedAbstracts {
            get {
                return ResourceManager.GetString("UnimplementedAbstracts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot declare a promoted property in an abstract constructor..
        /// </summary>
        internal static string CtorPropertyInAbstractMember {
            get {
                return ResourceManager.GetString("CtorPropertyInAbstractMember", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot declare a promoted property outside a constructor..
        /// </summary>
        internal static string CtorPropertyNotConstructor {
            get {
                return ResourceManager.GetString("CtorPropertyNotConstructor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variadic parameters cannot be promoted to properties..
        /// </summary>
        internal static string CtorPropertyVariadic {
            get {
                return ResourceManager.GetString("CtorPropertyVariadic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type cannot be marked as nullable in a union type..
        /// </summary>
        internal static string TypeCannotBeNullable {
            get {
                return ResourceManager.GetString("TypeCannotBeNullable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 'void' cannot be used as a parameter type..
        /// </summary>
        internal static string ParameterTypeCannotBeVoid {
            get {
                return ResourceManager.GetString("ParameterTypeCannotBeVoid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Union type '…' is not supported..
        /// </summary>
        internal static string UnsupportedUnionType {
            get {
                return ResourceManager.GetString("UnsupportedUnionType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Only an array can be the default value of an iterable parameter..
        /// </summary>
        internal static string InvalidIterableDefault {
            get {
                return ResourceManager.GetString("InvalidIterableDefault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown named parameter '…'..
        /// </summary>
        internal static string UnknownNamedParam {
            get {
                return ResourceManager.GetString("UnknownNamedParam", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot use a positional argument after a named argument..
        /// </summary>
        internal static string PositionalParamAfterNamed {
            get {
                return ResourceManager.GetString("PositionalParamAfterNamed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Named parameter would overwrite previous argument..
        /// </summary>
        internal static string NamedParamOverwrites {
            get {
                return ResourceManager.GetString("NamedParamOverwrites", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 'never' cannot be used as a parameter type..
        /// </summary>
        internal static string ParameterTypeCannotBeNever {
            get {
                return ResourceManager.GetString("ParameterTypeCannotBeNever", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is declared never to return but it returns..
        /// </summary>
        internal static string NeverReturningReturns {
            get {
                return ResourceManager.GetString("NeverReturningReturns", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enums cannot be created.
        /// </summary>
        internal static string EnumCreated {
            get {
                return ResourceManager.GetString("EnumCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot use [] for reading..
        /// </summary>
        internal static string NeedsArrayIndexForReading {
            get {
                return ResourceManager.GetString("NeedsArrayIndexForReading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 'static' cannot be used as a parameter type..
        /// </summary>
        internal static string ParameterTypeCannotBeStatic {
            get {
                return ResourceManager.GetString("ParameterTypeCannotBeStatic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type cannot be used as intersection type..
        /// </summary>
        internal static string CannotBeUsedAsIntersectionType {
            get {
                return ResourceManager.GetString("CannotBeUsedAsIntersectionType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Readonly property must have a type..
        /// </summary>
        internal static string ReadOnlyPropertyMustHaveType {
            get {
                return ResourceManager.GetString("ReadOnlyPropertyMustHaveType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Namespace declaration has to be the very first statement of the script..
        /// </summary>
        internal static string NamespaceMustBeTheOnlyStatement {
            get {
                return ResourceManager.GetString("NamespaceMustBeTheOnlyStatement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot redeclare.
        /// </summary>
        internal static string FieldRedeclared {
            get {
                return ResourceManager.GetString("FieldRedeclared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Break statement not in loop or switch.
        /// </summary>
        internal static string BreakWrongContext {
            get {
                return ResourceManager.GetString("BreakWrongContext", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Interfaces cannot declare properties.
        /// </summary>
        internal static string InterfaceProperty {
            get {
                return ResourceManager.GetString("InterfaceProperty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Readonly property can be written only within constructor..
        /// </summary>
        internal static string ReadOnlyPropertyWritten {
            get {
                return ResourceManager.GetString("ReadOnlyPropertyWritten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' has the #[Override] attribute but overrides no parent member..
        /// </summary>
        internal static string OverrideNotSatisfied {
            get {
                return ResourceManager.GetString("OverrideNotSatisfied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access level of '…' must be the same as or weaker than in the parent class..
        /// </summary>
        internal static string OverrideVisibilityMismatch {
            get {
                return ResourceManager.GetString("OverrideVisibilityMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Declaration of '…' must be compatible with the parent declaration..
        /// </summary>
        internal static string OverrideMismatch {
            get {
                return ResourceManager.GetString("OverrideMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' cannot override the final member of the parent class..
        /// </summary>
        internal static string OverridingFinal {
            get {
                return ResourceManager.GetString("OverridingFinal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enum backing type must be int or string..
        /// </summary>
        internal static string EnumBackingTypeMustBeIntOrString {
            get {
                return ResourceManager.GetString("EnumBackingTypeMustBeIntOrString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All enum cases must have a value.
        /// </summary>
        internal static string EnumCaseMustHaveAValue {
            get {
                return ResourceManager.GetString("EnumCaseMustHaveAValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All enum cases must not have a value.
        /// </summary>
        internal static string EnumCaseMustNotHaveAValue {
            get {
                return ResourceManager.GetString("EnumCaseMustNotHaveAValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate value in enum.
        /// </summary>
        internal static string DuplicateEnumCaseValue {
            get {
                return ResourceManager.GetString("DuplicateEnumCaseValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot redeclare.
        /// </summary>
        internal static string EnumCaseRedeclared {
            get {
                return ResourceManager.GetString("EnumCaseRedeclared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid constant expression.
        /// </summary>
        internal static string InvalidConstantExpression {
            get {
                return ResourceManager.GetString("InvalidConstantExpression", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is not supported in …..
        /// </summary>
        internal static string UnsupportedConstruct {
            get {
                return ResourceManager.GetString("UnsupportedConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type '…' is not available in …..
        /// </summary>
        internal static string PrimitiveType {
            get {
                return ResourceManager.GetString("PrimitiveType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is deprecated in …..
        /// </summary>
        internal static string DeprecatedConstruct {
            get {
                return ResourceManager.GetString("DeprecatedConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is not available in …..
        /// </summary>
        internal static string NotYetAvailableConstruct {
            get {
                return ResourceManager.GetString("NotYetAvailableConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' was removed in …..
        /// </summary>
        internal static string RemovedConstruct {
            get {
                return ResourceManager.GetString("RemovedConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to '…' is deprecated. ….
        /// </summary>
        internal static string UserDeprecated {
            get {
                return ResourceManager.GetString("UserDeprecated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Methods with the same name as their class will not be constructors in a future version of PHP..
        /// </summary>
        internal static string Php4CtorDeprecated {
            get {
                return ResourceManager.GetString("Php4CtorDeprecated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resource constants are not supported..
        /// </summary>
        internal static string ResourceConstant {
            get {
                return ResourceManager.GetString("ResourceConstant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Array constants are available as of PHP 5.6..
        /// </summary>
        internal static string ArrayConstant {
            get {
                return ResourceManager.GetString("ArrayConstant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Implicitly nullable parameter type is deprecated; use '?…'..
        /// </summary>
        internal static string ImplicitlyNullableParameter {
            get {
                return ResourceManager.GetString("ImplicitlyNullableParameter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No region started by `#pragma region`.
        /// </summary>
        internal static string Outlining_StartRegionMissing {
            get {
                return ResourceManager.GetString("Outlining_StartRegionMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Region end '#pragma endregion' is missing..
        /// </summary>
        internal static string Outlining_EndRegionMissing {
            get {
                return ResourceManager.GetString("Outlining_EndRegionMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Just a suggestion.
        /// </summary>
        internal static string NameCanBeSimplified {
            get {
                return ResourceManager.GetString("NameCanBeSimplified", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property '…' of '…' is provided by the magic method … (type '…')..
        /// </summary>
        internal static string MagicMethodField {
            get {
                return ResourceManager.GetString("MagicMethodField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Just a suggestion.
        /// </summary>
        internal static string TypeExpectsParent {
            get {
                return ResourceManager.GetString("TypeExpectsParent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to String concatenation inside an arithmetic expression; use parentheses..
        /// </summary>
        internal static string WrongStringConcat {
            get {
                return ResourceManager.GetString("WrongStringConcat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Private method does not override the base class method..
        /// </summary>
        internal static string OverrideIgnoredOnPrivateMethod {
            get {
                return ResourceManager.GetString("OverrideIgnoredOnPrivateMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class constant accessed through a child class..
        /// </summary>
        internal static string ClassConstViaChild {
            get {
                return ResourceManager.GetString("ClassConstViaChild", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enum case '…' used as a value..
        /// </summary>
        internal static string EnumereeUsedAsValue {
            get {
                return ResourceManager.GetString("EnumereeUsedAsValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Magic constant used out of its context..
        /// </summary>
        internal static string PseudoConstOutOfContext {
            get {
                return ResourceManager.GetString("PseudoConstOutOfContext", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class name '…' does not match the PSR-4 name '…' of file '…'..
        /// </summary>
        internal static string PsrClassNameMismatch {
            get {
                return ResourceManager.GetString("PsrClassNameMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Already readonly per readonly class.
        /// </summary>
        internal static string UnnecessaryReadOnly {
            get {
                return ResourceManager.GetString("UnnecessaryReadOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wrong modifiers order. Final should be declared before public visibility modifier..
        /// </summary>
        internal static string WrongModifiersOrder {
            get {
                return ResourceManager.GetString("WrongModifiersOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Constant with visibility modifier expected..
        /// </summary>
        internal static string MissingVisibilityModifier {
            get {
                return ResourceManager.GetString("MissingVisibilityModifier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Too many types for type inferring.
        /// </summary>
        internal static string TooManyTypesForTypeInferring {
            get {
                return ResourceManager.GetString("TooManyTypesForTypeInferring", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type expects interface.
        /// </summary>
        internal static string TypeExpectsInterface {
            get {
                return ResourceManager.GetString("TypeExpectsInterface", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Suggestion to use the instance method instead of magic method (__call/__callStatic).
        /// </summary>
        internal static string MethodCalledViaMagic {
            get {
                return ResourceManager.GetString("MethodCalledViaMagic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Call of '…' can be made faster by a fully qualified name..
        /// </summary>
        internal static string UnoptimizedNativeFunctionInvocation {
            get {
                return ResourceManager.GetString("UnoptimizedNativeFunctionInvocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Use statment which is not used..
        /// </summary>
        internal static string UnusedUse {
            get {
                return ResourceManager.GetString("UnusedUse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unnecessary parentheses in the expression..
        /// </summary>
        internal static string UnnecessaryParentheses {
            get {
                return ResourceManager.GetString("UnnecessaryParentheses", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unnecessary symbol "?" in the expression..
        /// </summary>
        internal static string UnnecessarySymbol {
            get {
                return ResourceManager.GetString("UnnecessarySymbol", resourceCulture);
            }
        }
    }
}

namespace Renvilia.PHP.ControlFlow.Analysis.Errors.Resources {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Names {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Names() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Renvilia.PHP.ControlFlow.Analysis.Errors.Resources.Names", typeof(Names).Assembly);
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
        ///   Looks up a localized string similar to Array index type mismatch.
        /// </summary>
        internal static string ArrayIndexTypeMismatch {
            get {
                return ResourceManager.GetString("ArrayIndexTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Fnc name type mismatch.
        /// </summary>
        internal static string FncNameTypeMismatch {
            get {
                return ResourceManager.GetString("FncNameTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Method on non object.
        /// </summary>
        internal static string MethodOnNonObject {
            get {
                return ResourceManager.GetString("MethodOnNonObject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not all paths return.
        /// </summary>
        internal static string NotAllPathsReturn {
            get {
                return ResourceManager.GetString("NotAllPathsReturn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter type mismatch.
        /// </summary>
        internal static string ParameterTypeMismatch {
            get {
                return ResourceManager.GetString("ParameterTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Property on non object.
        /// </summary>
        internal static string PropertyOnNonObject {
            get {
                return ResourceManager.GetString("PropertyOnNonObject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Return type mismatch.
        /// </summary>
        internal static string ReturnTypeMismatch {
            get {
                return ResourceManager.GetString("ReturnTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Scalar used as array.
        /// </summary>
        internal static string ScalarUsedAsArray {
            get {
                return ResourceManager.GetString("ScalarUsedAsArray", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type mismatch.
        /// </summary>
        internal static string TypeMismatch {
            get {
                return ResourceManager.GetString("TypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unused label.
        /// </summary>
        internal static string UnusedLabel {
            get {
                return ResourceManager.GetString("UnusedLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown class.
        /// </summary>
        internal static string UnknownClass {
            get {
                return ResourceManager.GetString("UnknownClass", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown class const.
        /// </summary>
        internal static string UnknownClassConst {
            get {
                return ResourceManager.GetString("UnknownClassConst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown const.
        /// </summary>
        internal static string UnknownConst {
            get {
                return ResourceManager.GetString("UnknownConst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown field.
        /// </summary>
        internal static string UnknownField {
            get {
                return ResourceManager.GetString("UnknownField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown function.
        /// </summary>
        internal static string UnknownFunction {
            get {
                return ResourceManager.GetString("UnknownFunction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown method.
        /// </summary>
        internal static string UnknownMethod {
            get {
                return ResourceManager.GetString("UnknownMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unreachable code.
        /// </summary>
        internal static string UnreachableCode {
            get {
                return ResourceManager.GetString("UnreachableCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unreachable exit.
        /// </summary>
        internal static string UnreachableExit {
            get {
                return ResourceManager.GetString("UnreachableExit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unused variable.
        /// </summary>
        internal static string UnusedVariable {
            get {
                return ResourceManager.GetString("UnusedVariable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assign to same.
        /// </summary>
        internal static string AssignToSame {
            get {
                return ResourceManager.GetString("AssignToSame", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mandatory parameters missing.
        /// </summary>
        internal static string MandatoryParametersMissing {
            get {
                return ResourceManager.GetString("MandatoryParametersMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Object used as array.
        /// </summary>
        internal static string ObjectUsedAsArray {
            get {
                return ResourceManager.GetString("ObjectUsedAsArray", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Division by zero.
        /// </summary>
        internal static string DivisionByZero {
            get {
                return ResourceManager.GetString("DivisionByZero", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not interface.
        /// </summary>
        internal static string NotInterface {
            get {
                return ResourceManager.GetString("NotInterface", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicit case.
        /// </summary>
        internal static string DuplicitCase {
            get {
                return ResourceManager.GetString("DuplicitCase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parent final class.
        /// </summary>
        internal static string ParentFinalClass {
            get {
                return ResourceManager.GetString("ParentFinalClass", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Method must return string.
        /// </summary>
        internal static string MethodMustReturnString {
            get {
                return ResourceManager.GetString("MethodMustReturnString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Method must not return value.
        /// </summary>
        internal static string MethodMustNotReturnValue {
            get {
                return ResourceManager.GetString("MethodMustNotReturnValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This in global code.
        /// </summary>
        internal static string ThisInGlobalCode {
            get {
                return ResourceManager.GetString("ThisInGlobalCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Non traversable unpacked.
        /// </summary>
        internal static string NonTraversableUnpacked {
            get {
                return ResourceManager.GetString("NonTraversableUnpacked", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pcre pattern error.
        /// </summary>
        internal static string PCREPatternError {
            get {
                return ResourceManager.GetString("PCREPatternError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicit key.
        /// </summary>
        internal static string DuplicitKey {
            get {
                return ResourceManager.GetString("DuplicitKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to New args with no constructor.
        /// </summary>
        internal static string NewArgsWithNoConstructor {
            get {
                return ResourceManager.GetString("NewArgsWithNoConstructor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Empty namespace decl.
        /// </summary>
        internal static string EmptyNamespaceDecl {
            get {
                return ResourceManager.GetString("EmptyNamespaceDecl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Too many args.
        /// </summary>
        internal static string TooManyArgs {
            get {
                return ResourceManager.GetString("TooManyArgs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Instance of trait.
        /// </summary>
        internal static string InstanceOfTrait {
            get {
                return ResourceManager.GetString("InstanceOfTrait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Shouldnt be assigned by ref.
        /// </summary>
        internal static string ShouldntBeAssignedByRef {
            get {
                return ResourceManager.GetString("ShouldntBeAssignedByRef", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot pass by ref.
        /// </summary>
        internal static string CannotPassByRef {
            get {
                return ResourceManager.GetString("CannotPassByRef", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Non exception thrown.
        /// </summary>
        internal static string NonExceptionThrown {
            get {
                return ResourceManager.GetString("NonExceptionThrown", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Non exception catch.
        /// </summary>
        internal static string NonExceptionCatch {
            get {
                return ResourceManager.GetString("NonExceptionCatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Never returning returns implicitly.
        /// </summary>
        internal static string NeverReturningReturnsImplicitly {
            get {
                return ResourceManager.GetString("NeverReturningReturnsImplicitly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Writing to globals.
        /// </summary>
        internal static string WritingToGlobals {
            get {
                return ResourceManager.GetString("WritingToGlobals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Referencing globals.
        /// </summary>
        internal static string ReferencingGlobals {
            get {
                return ResourceManager.GetString("ReferencingGlobals", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abstract method in nonabstract class error.
        /// </summary>
        internal static string AbstractMethodInNonabstractClassError {
            get {
                return ResourceManager.GetString("AbstractMethodInNonabstractClassError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Void assigned.
        /// </summary>
        internal static string VoidAssigned {
            get {
                return ResourceManager.GetString("VoidAssigned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Void returned.
        /// </summary>
        internal static string VoidReturned {
            get {
                return ResourceManager.GetString("VoidReturned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Uninitialized var use.
        /// </summary>
        internal static string UninitializedVarUse {
            get {
                return ResourceManager.GetString("UninitializedVarUse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Non static method called statically.
        /// </summary>
        internal static string NonStaticMethodCalledStatically {
            get {
                return ResourceManager.GetString("NonStaticMethodCalledStatically", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Private method does not satisfy override.
        /// </summary>
        internal static string PrivateMethodDoesNotSatisfyOverride {
            get {
                return ResourceManager.GetString("PrivateMethodDoesNotSatisfyOverride", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicit hook name.
        /// </summary>
        internal static string DuplicitHookName {
            get {
                return ResourceManager.GetString("DuplicitHookName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Member access.
        /// </summary>
        internal static string MemberAccess {
            get {
                return ResourceManager.GetString("MemberAccess", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Abstract class created.
        /// </summary>
        internal static string AbstractClassCreated {
            get {
                return ResourceManager.GetString("AbstractClassCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Interface created.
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
        ///   Looks up a localized string similar to Cannot reassign this.
        /// </summary>
        internal static string CannotReassignThis {
            get {
                return ResourceManager.GetString("CannotReassignThis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Undefined label.
        /// </summary>
        internal static string UndefinedLabel {
            get {
                return ResourceManager.GetString("UndefinedLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This outside object.
        /// </summary>
        internal static string ThisOutsideObject {
            get {
                return ResourceManager.GetString("ThisOutsideObject", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Must not declare return type.
        /// </summary>
        internal static string MustNotDeclareReturnType {
            get {
                return ResourceManager.GetString("MustNotDeclareReturnType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Must take exactly args.
        /// </summary>
        internal static string MustTakeExactlyArgs {
            get {
                return ResourceManager.GetString("MustTakeExactlyArgs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unsupported property type.
        /// </summary>
        internal static string UnsupportedPropertyType {
            get {
                return ResourceManager.GetString("UnsupportedPropertyType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Trait created.
        /// </summary>
        internal static string TraitCreated {
            get {
                return ResourceManager.GetString("TraitCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not trait.
        /// </summary>
        internal static string NotTrait {
            get {
                return ResourceManager.GetString("NotTrait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parent trait.
        /// </summary>
        internal static string ParentTrait {
            get {
                return ResourceManager.GetString("ParentTrait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parent interface.
        /// </summary>
        internal static string ParentInterface {
            get {
                return ResourceManager.GetString("ParentInterface", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unimplemented abstracts.
        /// </summary>
        internal static string UnimplementedAbstracts {
            get {
                return ResourceManager.GetString("UnimplementedAbstracts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ctor property in abstract member.
        /// </summary>
        internal static string CtorPropertyInAbstractMember {
            get {
                return ResourceManager.GetString("CtorPropertyInAbstractMember", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ctor property not constructor.
        /// </summary>
        internal static string CtorPropertyNotConstructor {
            get {
                return ResourceManager.GetString("CtorPropertyNotConstructor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ctor property variadic.
        /// </summary>
        internal static string CtorPropertyVariadic {
            get {
                return ResourceManager.GetString("CtorPropertyVariadic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type cannot be nullable.
        /// </summary>
        internal static string TypeCannotBeNullable {
            get {
                return ResourceManager.GetString("TypeCannotBeNullable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter type cannot be void.
        /// </summary>
        internal static string ParameterTypeCannotBeVoid {
            get {
                return ResourceManager.GetString("ParameterTypeCannotBeVoid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unsupported union type.
        /// </summary>
        internal static string UnsupportedUnionType {
            get {
                return ResourceManager.GetString("UnsupportedUnionType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid iterable default.
        /// </summary>
        internal static string InvalidIterableDefault {
            get {
                return ResourceManager.GetString("InvalidIterableDefault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown named param.
        /// </summary>
        internal static string UnknownNamedParam {
            get {
                return ResourceManager.GetString("UnknownNamedParam", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Positional param after named.
        /// </summary>
        internal static string PositionalParamAfterNamed {
            get {
                return ResourceManager.GetString("PositionalParamAfterNamed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Named param overwrites.
        /// </summary>
        internal static string NamedParamOverwrites {
            get {
                return ResourceManager.GetString("NamedParamOverwrites", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter type cannot be never.
        /// </summary>
        internal static string ParameterTypeCannotBeNever {
            get {
                return ResourceManager.GetString("ParameterTypeCannotBeNever", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Never returning returns.
        /// </summary>
        internal static string NeverReturningReturns {
            get {
                return ResourceManager.GetString("NeverReturningReturns", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enum created.
        /// </summary>
        internal static string EnumCreated {
            get {
                return ResourceManager.GetString("EnumCreated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Needs array index for reading.
        /// </summary>
        internal static string NeedsArrayIndexForReading {
            get {
                return ResourceManager.GetString("NeedsArrayIndexForReading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Parameter type cannot be static.
        /// </summary>
        internal static string ParameterTypeCannotBeStatic {
            get {
                return ResourceManager.GetString("ParameterTypeCannotBeStatic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot be used as intersection type.
        /// </summary>
        internal static string CannotBeUsedAsIntersectionType {
            get {
                return ResourceManager.GetString("CannotBeUsedAsIntersectionType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Read only property must have type.
        /// </summary>
        internal static string ReadOnlyPropertyMustHaveType {
            get {
                return ResourceManager.GetString("ReadOnlyPropertyMustHaveType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Namespace must be the only statement.
        /// </summary>
        internal static string NamespaceMustBeTheOnlyStatement {
            get {
                return ResourceManager.GetString("NamespaceMustBeTheOnlyStatement", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Field redeclared.
        /// </summary>
        internal static string FieldRedeclared {
            get {
                return ResourceManager.GetString("FieldRedeclared", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Break wrong context.
        /// </summary>
        internal static string BreakWrongContext {
            get {
                return ResourceManager.GetString("BreakWrongContext", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Interface property.
        /// </summary>
        internal static string InterfaceProperty {
            get {
                return ResourceManager.GetString("InterfaceProperty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Read only property written.
        /// </summary>
        internal static string ReadOnlyPropertyWritten {
            get {
                return ResourceManager.GetString("ReadOnlyPropertyWritten", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Override not satisfied.
        /// </summary>
        internal static string OverrideNotSatisfied {
            get {
                return ResourceManager.GetString("OverrideNotSatisfied", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Override visibility mismatch.
        /// </summary>
        internal static string OverrideVisibilityMismatch {
            get {
                return ResourceManager.GetString("OverrideVisibilityMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Override mismatch.
        /// </summary>
        internal static string OverrideMismatch {
            get {
                return ResourceManager.GetString("OverrideMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Overriding final.
        /// </summary>
        internal static string OverridingFinal {
            get {
                return ResourceManager.GetString("OverridingFinal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enum backing type must be int or string.
        /// </summary>
        internal static string EnumBackingTypeMustBeIntOrString {
            get {
                return ResourceManager.GetString("EnumBackingTypeMustBeIntOrString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enum case must have a value.
        /// </summary>
        internal static string EnumCaseMustHaveAValue {
            get {
                return ResourceManager.GetString("EnumCaseMustHaveAValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enum case must not have a value.
        /// </summary>
        internal static string EnumCaseMustNotHaveAValue {
            get {
                return ResourceManager.GetString("EnumCaseMustNotHaveAValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duplicate enum case value.
        /// </summary>
        internal static string DuplicateEnumCaseValue {
            get {
                return ResourceManager.GetString("DuplicateEnumCaseValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enum case redeclared.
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
        ///   Looks up a localized string similar to Unsupported construct.
        /// </summary>
        internal static string UnsupportedConstruct {
            get {
                return ResourceManager.GetString("UnsupportedConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Primitive type.
        /// </summary>
        internal static string PrimitiveType {
            get {
                return ResourceManager.GetString("PrimitiveType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Deprecated construct.
        /// </summary>
        internal static string DeprecatedConstruct {
            get {
                return ResourceManager.GetString("DeprecatedConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not yet available construct.
        /// </summary>
        internal static string NotYetAvailableConstruct {
            get {
                return ResourceManager.GetString("NotYetAvailableConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Removed construct.
        /// </summary>
        internal static string RemovedConstruct {
            get {
                return ResourceManager.GetString("RemovedConstruct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User deprecated.
        /// </summary>
        internal static string UserDeprecated {
            get {
                return ResourceManager.GetString("UserDeprecated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Php4 ctor deprecated.
        /// </summary>
        internal static string Php4CtorDeprecated {
            get {
                return ResourceManager.GetString("Php4CtorDeprecated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Resource constant.
        /// </summary>
        internal static string ResourceConstant {
            get {
                return ResourceManager.GetString("ResourceConstant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Array constant.
        /// </summary>
        internal static string ArrayConstant {
            get {
                return ResourceManager.GetString("ArrayConstant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Implicitly nullable parameter.
        /// </summary>
        internal static string ImplicitlyNullableParameter {
            get {
                return ResourceManager.GetString("ImplicitlyNullableParameter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start region missing.
        /// </summary>
        internal static string Outlining_StartRegionMissing {
            get {
                return ResourceManager.GetString("Outlining_StartRegionMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to End region missing.
        /// </summary>
        internal static string Outlining_EndRegionMissing {
            get {
                return ResourceManager.GetString("Outlining_EndRegionMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Name can be simplified.
        /// </summary>
        internal static string NameCanBeSimplified {
            get {
                return ResourceManager.GetString("NameCanBeSimplified", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Magic method field.
        /// </summary>
        internal static string MagicMethodField {
            get {
                return ResourceManager.GetString("MagicMethodField", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type expects parent.
        /// </summary>
        internal static string TypeExpectsParent {
            get {
                return ResourceManager.GetString("TypeExpectsParent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wrong string concat.
        /// </summary>
        internal static string WrongStringConcat {
            get {
                return ResourceManager.GetString("WrongStringConcat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Override ignored on private method.
        /// </summary>
        internal static string OverrideIgnoredOnPrivateMethod {
            get {
                return ResourceManager.GetString("OverrideIgnoredOnPrivateMethod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Class const via child.
        /// </summary>
        internal static string ClassConstViaChild {
            get {
                return ResourceManager.GetString("ClassConstViaChild", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Enumeree used as value.
        /// </summary>
        internal static string EnumereeUsedAsValue {
            get {
                return ResourceManager.GetString("EnumereeUsedAsValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Pseudo const out of context.
        /// </summary>
        internal static string PseudoConstOutOfContext {
            get {
                return ResourceManager.GetString("PseudoConstOutOfContext", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Psr class name mismatch.
        /// </summary>
        internal static string PsrClassNameMismatch {
            get {
                return ResourceManager.GetString("PsrClassNameMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unnecessary read only.
        /// </summary>
        internal static string UnnecessaryReadOnly {
            get {
                return ResourceManager.GetString("UnnecessaryReadOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wrong modifiers order.
        /// </summary>
        internal static string WrongModifiersOrder {
            get {
                return ResourceManager.GetString("WrongModifiersOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Missing visibility modifier.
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
        ///   Looks up a localized string similar to Method called via magic.
        /// </summary>
        internal static string MethodCalledViaMagic {
            get {
                return ResourceManager.GetString("MethodCalledViaMagic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unoptimized native function invocation.
        /// </summary>
        internal static string UnoptimizedNativeFunctionInvocation {
            get {
                return ResourceManager.GetString("UnoptimizedNativeFunctionInvocation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unused use.
        /// </summary>
        internal static string UnusedUse {
            get {
                return ResourceManager.GetString("UnusedUse", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unnecessary parentheses.
        /// </summary>
        internal static string UnnecessaryParentheses {
            get {
                return ResourceManager.GetString("UnnecessaryParentheses", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unnecessary symbol.
        /// </summary>
        internal static string UnnecessarySymbol {
            get {
                return ResourceManager.GetString("UnnecessarySymbol", resourceCulture);
            }
        }
    }
}

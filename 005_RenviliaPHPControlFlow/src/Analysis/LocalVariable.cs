using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Helper container of local variables declared within a PHP routine.
    /// </summary>
    public static class LocalVariable
    {
        /// <summary>
        /// Kind of declared local variable.
        /// </summary>
        public enum VarType
        {
            LocalVariable = 0,
            GlobalVariable = 1,
            Parameter = 2,
            UseParameter = 3,
            ThisVariable = 4,
            StaticVariable = 5,
            /// <summary>
            /// A variable represented by an <c>BladeComponentAttribute</c>.
            /// </summary>
            BladeComponentAttribute = 6, // special case: $attributes, $component
            /// <summary>
            /// The low three bits hold the VarType, so kinds must stay within 0..7 and flags start
            /// at bit 3. For example, Parameter with IsConstructorProperty is 2 | 8 = 10, and
            /// masking with 7 gives back 2.
            /// </summary>
            VarTypeMask = 7, // can be shifted by flags (8, 16, ...)

            Normal = LocalVariable,
            Local = LocalVariable,
            Global = GlobalVariable,
            Param = Parameter,
            Use = UseParameter,
            StaticVarInit = StaticVariable,
            ComponentAttribute = BladeComponentAttribute,
        }

        /// <summary>
        /// Additional flag which modifies the declared variable.
        /// Flags can be combined with <see cref="VarType"/>.
        /// </summary>
        public enum VarTypeFlags
        {
            /// <summary>
            /// Marks the first bit free for flags. It must stay above VarTypeMask so flags never
            /// change the decoded kind.
            /// </summary>
            _First = 1 << 3,

            /// <summary>
            /// The parameter or property has an ascociated declared constructor property.
            /// </summary>
            IsConstructorProperty = 1 << 3,

            /// <summary>
            /// Same as <see cref="IsConstructorProperty"/>: a promoted constructor parameter.
            /// </summary>
            Promoted = IsConstructorProperty,

            /// <summary>
            /// The declared variable is an alias of a global variable declared with <c>global</c> keyword in a local scope.
            /// </summary>
            IsGlobalVariableInLocalScope = 1 << 4,
        }

        /// <summary>
        /// Information about a declared local variable.
        /// </summary>
        public struct VarInfo
        {
            /// <summary>
            /// The flags value carries the VarType in its low bits and any VarTypeFlags above them.
            /// </summary>
            public VarInfo(VariableNameRef varname, int flags) { Name = varname; _flags = flags; }

            /// <summary>
            /// Member of the variable whithin the routine originally declared.
            /// </summary>
            public readonly VariableNameRef Name;

            readonly int _flags;

            /// <summary>
            /// Gets the kind of declared local variable.
            /// </summary>
            public VarType Type => (VarType)(_flags & (int)VarType.VarTypeMask);

            /// <summary>
            /// Gets value indicating the parameter of a constructor has an ascociated class property.
            /// </summary>
            public bool IsConstructorProperty => (_flags & (int)VarTypeFlags.IsConstructorProperty) == (int)VarTypeFlags.IsConstructorProperty;

            /// <summary>
            /// Set when the flags include the IsGlobalVariableInLocalScope bit (16), whatever the
            /// kind bits hold.
            /// </summary>
            public bool IsGlobalVariableInLocalScope => (_flags & (int)VarTypeFlags.IsGlobalVariableInLocalScope) == (int)VarTypeFlags.IsGlobalVariableInLocalScope;
        }
    }
}

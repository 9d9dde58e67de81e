using System;

namespace Renvilia.PHP.CodeSense.InlayHints
{
    /// <summary>Inlay hints features flags</summary>
    [Flags]
    public enum InlayHintsFeatures
    {
        None = 0,

        ReturnTypeHint = 1 << 0,

        AnonymousFnReturnTypeHint = 1 << 1,

        NamedParameter = 1 << 2,

        ParameterByRef = 1 << 3,

        DefaultParameters = 1 << 4,

        VariableTypes = 1 << 5,

        TraceTypes = 1 << 6,

        InferedParameterType = 1 << 7,

        InferedPropertyType = 1 << 8,

        /// <summary>
        /// Requested by the editor together with any other hint kind; no hint collector reads it yet.
        /// </summary>
        BooleanValues = 1 << 9,

        InferedReturnType = ReturnTypeHint,

        InferedReturnTypeAnonymous = AnonymousFnReturnTypeHint,


        // Don't display type hints for variables that are initialized by literals
        SuppressVariableTypesFromLiterals = 1 << 10,

        // Don't display type hints for variables that are initialized by a list construct
        SuppressVariableTypesOnList = 1 << 11,

        // Don't show parameter name hints if it exactly matches the passed value
        SuppressParameterNameMatchingArgument = 1 << 12,

        NamedParameterTooltipFromSummary = 1 << 13,


        /// <summary>
        /// The bits that switch a kind of hint on; the suppress bits and the tooltip bit only
        /// adjust hints already enabled.
        /// </summary>
        EnablementMask = ReturnTypeHint | AnonymousFnReturnTypeHint | NamedParameter | ParameterByRef | DefaultParameters | VariableTypes | TraceTypes | InferedParameterType | InferedPropertyType,

        /// <summary>
        /// VariableTypes and the suppress bits are not part of All, so variable type hints stay off
        /// unless set separately.
        /// </summary>
        All = ReturnTypeHint | AnonymousFnReturnTypeHint | NamedParameter | ParameterByRef | DefaultParameters | TraceTypes | InferedParameterType | InferedPropertyType | NamedParameterTooltipFromSummary,

        /// <summary>Hints at arguments unpacked into the parameters (<c>...$args</c>).</summary>
        Spread = 1 << 14,

        /// <summary>Declared types of typed class constants.</summary>
        TypedConstants = 1 << 15,

        /// <summary>Local variables bound by reference.</summary>
        LocalRefs = 1 << 16,

        // Names the language server (052) uses for the kinds above (its settings and hint kinds).
        Parameters = NamedParameter,
        ArgumentNames = NamedParameter,
        ByReference = ParameterByRef,
        ByRef = ParameterByRef,
        ParameterReferenceHints = ParameterByRef,
        SuppressNameMatchingWithValue = SuppressParameterNameMatchingArgument,
        AssignedVariables = VariableTypes,
        LocalsTypes = VariableTypes,
        LocalTypes = VariableTypes,
        SuppressAssignmentFromLiterals = SuppressVariableTypesFromLiterals,
        LambdaParameters = InferedParameterType,
        ParameterTypeHints = InferedParameterType,
        LocalsProps = InferedPropertyType,
        FunctionReturnTypeNamed = ReturnTypeHint,
        FunctionReturnTypeAnonymous = AnonymousFnReturnTypeHint,
        ReturnTypeHints = ReturnTypeHint,
        ReturnTypes = ReturnTypeHint | AnonymousFnReturnTypeHint,
    }
}

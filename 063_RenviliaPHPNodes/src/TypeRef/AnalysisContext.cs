using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Nodes.TypeRef;

/// <summary>
/// Hints for doing the type resolution.
/// </summary>
public struct AnalysisContext
{
    /// <summary>
    /// Flags to control the analysis.
    /// </summary>
    public ContextFlags Flags;

    /// <summary>
    /// List of pending routines that are required for type deduction and need to be reported by the <see cref="TypeRefWalker"/>.
    /// </summary>
    public HashSet<LangElement> PendingRoutines;


    /// <summary>
    /// The setter changes only its own bit and leaves the other flags as they are.
    /// </summary>
    public bool Is2ndPass { get => (Flags & ContextFlags.Is2ndPass) != 0; set { if (value) Flags |= ContextFlags.Is2ndPass; else Flags &= ~ContextFlags.Is2ndPass; } }

    /// <summary>
    /// A fresh context with zero flags counts as first pass.
    /// </summary>
    public bool Is1stPass => !Is2ndPass;

    public bool Requires2ndPass { get => (Flags & ContextFlags.Requires2ndPass) != 0; set { if (value) Flags |= ContextFlags.Requires2ndPass; else Flags &= ~ContextFlags.Requires2ndPass; } }

    /// <summary>
    /// A null routine or a missing pending set gives false.
    /// </summary>
    public bool IsPending(LangElement routine) => routine != null && PendingRoutines != null && PendingRoutines.Contains(routine);

    /// <summary>
    /// The flags are byte-backed, so each value must be a distinct power of two below 256.
    /// </summary>
    [Flags]
    public enum ContextFlags : byte
    {
        /// <summary>
        /// Each TypeRefWalker will be visited twice and they will specify how they should be resolved.
        /// </summary>
        Is2ndPass = 1,

        /// <summary>
        /// In 1st pass declares a routine to the application context that should be resolved in 2nd pass.
        /// </summary>
        Requires2ndPass = 2,

        /// <summary>
        /// Do not continue with intermediate analysis (like deducting static whole program data).
        /// </summary>
        ShallowAnalysis = 4,

        /// <summary>
        /// The analysis is run only to infer a type (e.g. the return type of a function without a declared one).
        /// </summary>
        GetInferredType = 8,

        /// <summary>
        /// The routine is analysed on demand to read its type information; no errors are reported.
        /// </summary>
        AnalysisOnly = 16,

        /// <summary>
        /// Class constants declared in the analysed code are evaluated too.
        /// </summary>
        EnableAnaliseLocalClassConstants = 32,

        /// <summary>
        /// The name 010's RefactoringTypeProvider uses when it analyses the
        /// routine of an element for its locals, as <c>ProjectTypesHelper</c> does with <see cref="EnableAnaliseLocalClassConstants"/>.
        /// </summary>
        ResolveRoutineLocals = EnableAnaliseLocalClassConstants,
    }
}

using System;
using System.Diagnostics;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A case-insensitive PHP name: a class, function, constant, namespace part or member name.
    /// </summary>
    [DebuggerDisplay("{Value,nq}")]
    public readonly struct Name : IEquatable<Name>, IEquatable<string>
    {
        /// <summary>
        /// The name as written.
        /// </summary>
        public string Value { get; }

        public Name(string value)
        {
            Value = value;
        }

        #region Special names

        /// <summary>
        /// The empty name; the base name of a <see cref="QualifiedName"/> that stands for a namespace.
        /// </summary>
        public static readonly Name EmptyBaseName = new Name(string.Empty);

        /// <summary>
        /// No names.
        /// </summary>
        public static readonly Name[] EmptyNames = Array.Empty<Name>();

        /// <summary>Compares name strings the way names compare (case-insensitively).</summary>
        public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

        public static readonly Name SelfClassName = new Name("self");
        public static readonly Name StaticClassName = new Name("static");
        public static readonly Name ParentClassName = new Name("parent");

        /// <summary><c>__clone</c>.</summary>
        public static Name CloneName => SpecialMethodNames.Clone;

        /// <summary>
        /// Names of the magic methods.
        /// </summary>
        public static class SpecialMethodNames
        {
            public static readonly Name Construct = new Name("__construct");
            public static readonly Name Destruct = new Name("__destruct");
            public static readonly Name Call = new Name("__call");
            public static readonly Name CallStatic = new Name("__callStatic");
            public static readonly Name Get = new Name("__get");
            public static readonly Name Set = new Name("__set");
            public static readonly Name Isset = new Name("__isset");
            public static readonly Name Unset = new Name("__unset");
            public static readonly Name Sleep = new Name("__sleep");
            public static readonly Name Wakeup = new Name("__wakeup");
            public static readonly Name Serialize = new Name("__serialize");
            public static readonly Name Unserialize = new Name("__unserialize");
            public static readonly Name Tostring = new Name("__toString");
            public static readonly Name Invoke = new Name("__invoke");
            public static readonly Name Clone = new Name("__clone");

            static readonly Name[] s_all = { Construct, Destruct, Call, CallStatic, Get, Set, Isset, Unset, Sleep, Wakeup, Serialize, Unserialize, Tostring, Invoke, Clone };

            /// <summary>
            /// Whether <paramref name="name"/> is the name of a magic method.
            /// </summary>
            public static bool IsSpecialName(Name name) => Array.IndexOf(s_all, name) >= 0;
        }

        public bool IsSelfClassName => Equals(SelfClassName);
        public bool IsStaticClassName => Equals(StaticClassName);
        public bool IsParentClassName => Equals(ParentClassName);

        /// <summary>
        /// Whether the name is <c>self</c>, <c>static</c> or <c>parent</c>.
        /// </summary>
        public bool IsReservedClassName => IsSelfClassName || IsStaticClassName || IsParentClassName;

        public bool IsConstructName => Equals(SpecialMethodNames.Construct);
        public bool IsDestructName => Equals(SpecialMethodNames.Destruct);
        public bool IsCallName => Equals(SpecialMethodNames.Call);
        public bool IsCallStaticName => Equals(SpecialMethodNames.CallStatic);
        public bool IsToStringName => Equals(SpecialMethodNames.Tostring);
        public bool IsCloneName => Equals(SpecialMethodNames.Clone);

        /// <summary>
        /// A name made by the parser, not written in the code (<c>class@anonymous#...</c>); no PHP identifier contains <c>@</c>.
        /// </summary>
        public bool IsGenerated => Value != null && Value.IndexOf('@') >= 0;

        #endregion

        public bool Equals(Name other) => string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

        public bool Equals(string other) => string.Equals(Value, other, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is Name name && Equals(name);

        public override int GetHashCode() => Value != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Value) : 0;

        public static bool operator ==(Name left, Name right) => left.Equals(right);

        public static bool operator !=(Name left, Name right) => !left.Equals(right);

        public static bool operator ==(Name left, string right) => left.Equals(right);

        public static bool operator !=(Name left, string right) => !left.Equals(right);

        public override string ToString() => Value;
    }

    /// <summary>
    /// A case-sensitive variable name, without the leading <c>$</c>.
    /// </summary>
    [DebuggerDisplay("${Value,nq}")]
    public readonly struct VariableName : IEquatable<VariableName>, IEquatable<string>
    {
        /// <summary>
        /// The sign that starts a variable.
        /// </summary>
        public const string DollarSign = "$";

        /// <summary>
        /// Name of the <c>$this</c> variable.
        /// </summary>
        public static readonly VariableName ThisVariableName = new VariableName("this");

        static readonly string[] s_autoGlobals = { "GLOBALS", "_SERVER", "_GET", "_POST", "_COOKIE", "_FILES", "_ENV", "_REQUEST", "_SESSION" };

        /// <summary>
        /// The name without <c>$</c>.
        /// </summary>
        public string Value { get; }

        public VariableName(string value)
        {
            Value = value;
        }

        public bool IsThisVariableName => Value == ThisVariableName.Value;

        /// <summary>
        /// Whether the variable is a superglobal such as <c>$_GET</c> or <c>$GLOBALS</c>.
        /// </summary>
        public bool IsAutoGlobal => Array.IndexOf(s_autoGlobals, Value) >= 0;

        public bool Equals(VariableName other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

        public bool Equals(string other) => string.Equals(Value, other, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is VariableName name && Equals(name);

        public override int GetHashCode() => Value != null ? Value.GetHashCode() : 0;

        public static bool operator ==(VariableName left, VariableName right) => left.Equals(right);

        public static bool operator !=(VariableName left, VariableName right) => !left.Equals(right);

        public static bool operator ==(VariableName left, string right) => left.Equals(right);

        public static bool operator !=(VariableName left, string right) => !left.Equals(right);

        public override string ToString() => Value;
    }
}

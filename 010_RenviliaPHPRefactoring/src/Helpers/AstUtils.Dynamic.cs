/*
 * Reads constant and class names written as a string literal in the first argument of a define,
 * defined or constant call. GetDynamicInfo checks for a plain global call to one of those three
 * names with a non-empty string literal as its first argument. It then passes the literal, its
 * value and the index of the first "::" to a factory function. GetConstInfo's factory describes a
 * global or class constant, while GetTypeInfo's factory describes only the class part and yields
 * null when there is no "::". Each result carries a Span that points inside the literal's source
 * text, with the other parts trimmed off.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Refactoring.Helpers
{
    partial class AstUtils
    {
        #region DynamicConstInfo, DynamicTypeInfo

        public abstract class DynamicInfo
        {
            public StringLiteral Literal { get; }

            public Span Span { get; }

            public NodeKind NodeType { get; set; }

            /// <summary>
            /// prefix characters are cut from the start and suffix characters from the end of the
            /// literal's span. For example, a literal starting at 10 with length 6 ("A::B"
            /// including its quotes), with prefix 1 and suffix 1, gives start 11 and length 4,
            /// covering A::B.
            /// </summary>
            public DynamicInfo(StringLiteral literal, int prefix, int suffix)
            {
                this.Literal = literal;
                this.Span = new Span(literal.Span.Start + prefix, literal.Span.Length - prefix - suffix);
            }
        }

        public sealed class DynamicConstInfo : DynamicInfo
        {
            public string Name { get; }

            public QualifiedName[] ClassNames { get; set; }

            public DynamicConstInfo(string name, StringLiteral literal, int prefix, int suffix) : base(literal, prefix, suffix)
            {
                this.Name = name;
            }
        }

        public sealed class DynamicTypeInfo : DynamicInfo
        {
            public QualifiedName QualifiedName { get; set; }

            /// <summary>
            /// The prefix is always 1, so the span starts just past the literal's first character.
            /// </summary>
            public DynamicTypeInfo(QualifiedName qualifiedName, StringLiteral literal, int suffix) : base(literal, 1, suffix)
            {
                this.QualifiedName = qualifiedName;
            }
        }

        #endregion

        /// <summary>
        /// Returns one shared empty array rather than allocating a new one on each call.
        /// </summary>
        public static QualifiedName[] EmptyQNameArray => EmptyArray<QualifiedName>.Instance;

        #region Constants: "FOO", define("BAR", ..), define("CLASSNAME::CONSTANTNAME", ..), define("\\Namespace1\\Namespace2\\CLASSNAME::CONSTANTNAME" ..)

        public static DynamicConstInfo GetConstInfo(this DirectFcnCall x)
        {
            return GetDynamicInfo(x, new Func<StringLiteral, string, int, DynamicConstInfo>((strLit, name, sep) =>
            {
                // sep is the index of the first "::" in the literal's value, or -1 when there is
                // none.
                if (sep >= 0)
                {
                    // "ClassName::ConstName"
                    return new DynamicConstInfo(name.Substring(sep + 2), strLit, 1 + sep + 2, 1)
                    {
                        NodeType = NodeKind.ClassConstUse_ClassConstUse,
                        ClassNames = new[] { QualifiedName.Parse(name.AsSpan(0, sep), true) },
                    };
                }
                else
                {
                    // "ConstName"
                    return new DynamicConstInfo(name, strLit, 1, 1)
                    {
                        NodeType = NodeKind.GlobalConstUse_GlobalConstUse,
                        ClassNames = EmptyQNameArray,
                    };
                }
            }));
        }

        #endregion

        #region Types: "CLASSNAME::CONSTANTNAME"

        public static DynamicTypeInfo GetTypeInfo(this DirectFcnCall x)
        {
            return GetDynamicInfo(x, new Func<StringLiteral, string, int, DynamicTypeInfo>((strLit, name, sep) => // string with expected position of "::" separator OR -1 when there is none
            {
                if (sep != -1)
                {
                    // ClassName::ConstName
                    return new DynamicTypeInfo(QualifiedName.Parse(name.AsSpan(0, sep), true), strLit, name.Length - sep + 1)
                    {
                        NodeType = NodeKind.ClassName,
                    };
                }
                else
                {
                    // A value with no class part yields null, so callers of GetTypeInfo must
                    // handle a null result.
                    return null;
                }
            }));
        }

        #endregion

        #region GetDynamicInfo

        static T GetDynamicInfo<T>(DirectFcnCall x, Func<StringLiteral, string, int, T> func) where T : DynamicInfo
        {
            Contract.ThrowIfNull(x);
            Contract.ThrowIfNull(func);

            // A non-null IsMemberOf marks a member call, and a name that is not simple is
            // namespaced. Both are rejected, so only bare global calls qualify.
            if (x.IsMemberOf == null && x.FullName.OriginalName.IsSimpleName)
            {
                var name = x.SimpleName;
                if (x.CallSignature.Parameters != null &&
                    x.CallSignature.Parameters.Length >= 1 &&
                    x.CallSignature.Parameters[0].Expression is StringLiteral fsparam &&
                    !string.IsNullOrEmpty(fsparam.Value))
                {
                    if (name.Equals("define") ||
                        name.Equals("defined") ||
                        name.Equals("constant"))
                    {
                        // first parameter
                        var fparam = fsparam.Value;

                        // Only the first "::" counts. "A::B::C" splits into the class "A" and the
                        // constant name "B::C".
                        return func(fsparam, fparam, fparam.IndexOf("::"));
                    }
                }
            }

            // T is a class, so this returns null for calls that are not define, defined or
            // constant, and for arguments that are not a non-empty string literal.
            return default;
        }

        #endregion
    }
}

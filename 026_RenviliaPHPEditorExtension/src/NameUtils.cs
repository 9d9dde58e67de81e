/*
 * Forwards qualified-name construction to ControlFlow.NameUtils and adds an element-by-element
 * equality test for arrays of names.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Editor.Extension
{
    internal static class NameUtils
    {
        public static QualifiedName MakeQualifiedName(Name name, NamespaceDecl ns)
        {
            return ControlFlow.NameUtils.MakeQualifiedName(name, ns);
        }

        public static QualifiedName MakeQualifiedName(TypeDecl type)
        {
            return ControlFlow.NameUtils.MakeQualifiedName(type);
        }

        /// <summary>
        /// Arrays of different length are unequal. Otherwise each pair is compared with Name's !=
        /// operator, so {A,B} against {A,C} fails at index 1. Neither array may be null.
        /// </summary>
        public static bool NamesEquals(this Name[] names1, Name[] names2)
        {
            if (names1.Length != names2.Length) return false;
            for (var i = 0; i < names1.Length; i++)
                if (names1[i] != names2[i])
                    return false;

            return true;
        }
    }
}

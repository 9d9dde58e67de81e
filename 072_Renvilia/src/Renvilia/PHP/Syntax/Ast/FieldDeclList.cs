using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// List of field declaration.
    /// </summary>
    public sealed partial class FieldDeclList : TypeMemberDecl
    {
        /// <summary>
        /// List of fields declaration that belongs together.
        /// </summary>
        public IReadOnlyList<FieldDecl> Fields => _fields;
    }

    /// <summary>
    /// Represents a field declaration.
    /// </summary>
    public sealed partial class FieldDecl : LangElement, IReadOnlyList<FieldDecl>
    {
        /// <summary>
        /// Field name.
        /// </summary>
        public VariableName Name => _name;

        #region IEnumerator<FieldDecl>

        /// <summary>
        /// Implemented explicitly, so reachable only through an IEnumerable or IReadOnlyList
        /// reference.
        /// </summary>
        IEnumerator<FieldDecl> IEnumerable<FieldDecl>.GetEnumerator()
        {
            yield return this;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            yield return this;
        }

        /// <summary>
        /// Always 1: a field acts as a one-item list of itself.
        /// </summary>
        int IReadOnlyCollection<FieldDecl>.Count => 1;

        FieldDecl IReadOnlyList<FieldDecl>.this[int aa] => aa == 0 ? this : throw new ArgumentOutOfRangeException(nameof(aa));

        #endregion
    }
}

using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// List of field declaration.
    /// </summary>
    public sealed class FieldDeclList : TypeMemberDecl
    {
        /// <summary>
        /// List of fields declaration that belongs together.
        /// </summary>
        public IReadOnlyList<FieldDecl> Fields => throw new NotSupportedException();
    }

    /// <summary>
    /// Represents a field declaration.
    /// </summary>
    public sealed class FieldDecl : LangElement, IReadOnlyList<FieldDecl>
    {
        /// <summary>
        /// Field name.
        /// </summary>
        public VariableName Name => throw new NotSupportedException();

        #region IEnumerator<FieldDecl>

        /// <summary>
        /// Implemented explicitly, so reachable only through an IEnumerable or IReadOnlyList
        /// reference.
        /// </summary>
        IEnumerator<FieldDecl> IEnumerable<FieldDecl>.GetEnumerator()
        {
            throw new NotSupportedException();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always 1: a field acts as a one-item list of itself, though enumerating or indexing it
        /// throws.
        /// </summary>
        int IReadOnlyCollection<FieldDecl>.Count => 1;

        FieldDecl IReadOnlyList<FieldDecl>.this[int aa] => throw new NotSupportedException();

        #endregion
    }
}

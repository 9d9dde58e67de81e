using Renvilia.PHP.Syntax;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>Search context for member of certain/expected type (lookup).</summary>
    public struct FindMemberSearchContext<TName> where TName : IEquatable<TName>
    {
        /// <summary>All names we are looking for are paired with structure of possible types these methods are declared in and information about visibility.</summary>
        readonly Dictionary<TName, MemberSearchContext.MemberScope> _members;

        /// <summary>The union of all members' MemberOf that helps for speedy lookup on QualifiedNames.</summary>
        readonly HashSet<QualifiedName> _memberOf;

        /// <summary>
        /// A default-constructed context has no dictionary; the count then reads zero, while
        /// Members and Contains would throw.
        /// </summary>
        public int MembersCount => _members?.Count ?? 0;
        public Dictionary<TName, MemberSearchContext.MemberScope>.KeyCollection Members => _members.Keys;

        /// <exception cref="ArgumentNullException"><paramref name="members"/> is <B>null</B>.</exception>
        internal FindMemberSearchContext(Dictionary<TName, MemberSearchContext.MemberScope> members)
        {
            _members = members ?? throw new ArgumentNullException(nameof(members));
            // The union is built once at construction; scopes changed afterwards are not reflected
            // in it.
            _memberOf = new HashSet<QualifiedName>();
            if (members.Count > 0)
            {
                foreach (MemberSearchContext.MemberScope memberScope in members.Values)
                {
                    if (memberScope.MemberOf != null)
                    {
                        _memberOf.UnionWith(memberScope.MemberOf);
                    }
                }
            }
        }

        /// <summary>Returns true when this context contains a member with given member.</summary>
        /// <param name="memberName">Searched member names.</param>
        /// <param name="scope">Output scope information on the method.</param>
        /// <returns><B>True</B> if <paramref name="memberName"/> was found.</returns>
        public bool Contains(TName memberName, out MemberSearchContext.MemberScope scope) => _members.TryGetValue(memberName, out scope);

        /// <returns>Whether this instance contains information on specified type.</returns>
        public bool ContainsMemberOf(QualifiedName memberOf) => _memberOf != null && _memberOf.Contains(memberOf);
    }
}

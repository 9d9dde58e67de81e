using System.Diagnostics;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers;

/// <summary>
/// Represents a value of class member (or <c>null</c>) and the actual containing class.
/// </summary>
[DebuggerDisplay("({ContainingClass,nq}) {Member}")]
public struct MemberValue<T>
{
    /// <summary>
    /// The member itself.
    /// May be <c>null</c> reference.
    /// </summary>
    public T Member;
    
    /// <summary>
    /// Actual class having the member.
    /// </summary>
    public ClassRefNode ContainingClass;

    /// <summary>
    /// Gets value indicating the <see cref="Member"/> is not a <c>null</c> reference.
    /// </summary>
    public bool HasValue => Member != null;

    /// <summary>
    /// The containing class is where the member was found, which may be a base of the class that
    /// was queried.
    /// </summary>
    internal MemberValue(ClassRefNode containing, T member)
    {
        this.Member = member;
        this.ContainingClass = containing;
    }
}

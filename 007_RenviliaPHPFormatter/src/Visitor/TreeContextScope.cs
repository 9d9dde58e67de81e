using System;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter.Visitor;

/// <summary>
/// Queries over the scope of a <see cref="ITreeContext"/>; the scope is searched from the innermost node outward.
/// </summary>
public static class TreeContextScope
{
    /// <summary>
    /// Gets the innermost enclosing node of type <typeparamref name="T"/>, or <c>null</c>.
    /// </summary>
    public static T Get<T>(this ITreeContext context) where T : class
    {
        foreach (var node in context.Scope)
        {
            if (node is T t)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the innermost enclosing node of type <typeparamref name="T"/> matching <paramref name="predicate"/>, or <c>null</c>.
    /// </summary>
    public static T Get<T>(this ITreeContext context, Func<T, bool> predicate) where T : class
    {
        foreach (var node in context.Scope)
        {
            if (node is T t && predicate(t))
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Like <see cref="Get{T}(ITreeContext)"/>, but the search stops at an enclosing closure or anonymous class,
    /// so a node outside of them is not found.
    /// </summary>
    public static T GetLambdaLimited<T>(this ITreeContext context) where T : class
    {
        foreach (var node in context.Scope)
        {
            if (node is T t)
            {
                return t;
            }

            if (node is LambdaFunctionExpr || node is AnonymousTypeDecl)
            {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the current node is inside a node of type <typeparamref name="T"/>.
    /// </summary>
    public static bool IsIn<T>(this ITreeContext context) where T : class => context.Get<T>() != null;

    /// <summary>
    /// Whether the current node is inside a node of type <typeparamref name="T"/>, and the innermost one.
    /// </summary>
    public static bool IsIn<T>(this ITreeContext context, out T node) where T : class => (node = context.Get<T>()) != null;

    /// <summary>
    /// Whether the current node is inside a node of type <typeparamref name="T"/> matching <paramref name="predicate"/>.
    /// </summary>
    public static bool IsIn<T>(this ITreeContext context, Func<T, bool> predicate) where T : class => context.Get(predicate) != null;

    /// <summary>
    /// Counts the enclosing nodes matching <paramref name="predicate"/>.
    /// </summary>
    public static int Count(this ITreeContext context, Func<IAstNode, bool> predicate)
    {
        int count = 0;
        foreach (var node in context.Scope)
        {
            if (predicate(node))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Gets the node entered right after (inside of) <paramref name="node"/>, or <c>null</c> when <paramref name="node"/>
    /// is the innermost one or not in the scope.
    /// </summary>
    public static IAstNode GetElementAfter(this ITreeContext context, IAstNode node)
    {
        var scope = context.Scope;
        for (int i = 1; i < scope.Count; i++)
        {
            if (ReferenceEquals(scope[i], node))
            {
                return scope[i - 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the current node is in the header of a class, interface, trait or enum declaration; <paramref name="header"/> is the header span.
    /// </summary>
    public static bool IsInTypeDeclHeader(this ITreeContext context, out Span header) => IsInHeader<DummyTypeDeclHeader>(context, out header);

    /// <summary>
    /// Whether the current node is in the header of a method declaration; <paramref name="header"/> is the header span.
    /// </summary>
    public static bool IsInMethodDeclHeader(this ITreeContext context, out Span header) => IsInHeader<DummyMethodDeclHeader>(context, out header);

    /// <summary>
    /// Whether the current node is in the header of a function declaration; <paramref name="header"/> is the header span.
    /// </summary>
    public static bool IsInFunctionDeclHeader(this ITreeContext context, out Span header) => IsInHeader<DummyFunctionDeclHeader>(context, out header);

    static bool IsInHeader<THeader>(ITreeContext context, out Span header) where THeader : DummyDeclHeader
    {
        // the header of the innermost declaration only; a header of an outer declaration does not count
        foreach (var node in context.Scope)
        {
            if (node is THeader h)
            {
                header = h.Span;
                return header.IsValid;
            }

            if (node is DummyDeclHeader || node is TypeDecl || node is FunctionDecl || node is MethodDecl || node is LambdaFunctionExpr)
            {
                break;
            }
        }

        header = Span.Invalid;
        return false;
    }

    /// <summary>
    /// Whether the innermost node is the header of a function, method or closure itself (not a node inside of it, like a parameter).
    /// </summary>
    public static bool IsAtFunctionDeclHeaderBounds(this ITreeContext context)
    {
        var scope = context.Scope;
        return scope.Count != 0 && scope[0] is DummyDeclHeader header && !(header is DummyTypeDeclHeader);
    }

    /// <summary>
    /// Whether the current node is in an anonymous class (<c>new class { }</c>); <paramref name="span"/> is the class declaration span.
    /// </summary>
    public static bool IsInAnonymousClassStatement(this ITreeContext context, out Span span)
    {
        var decl = context.Get<AnonymousTypeDecl>();
        span = decl != null ? decl.Span : Span.Invalid;
        return span.IsValid;
    }
}

extern alias original;
extern alias original_tokens;

using System.Linq;
using Renvilia.PHP.DocComments.ObjectPool;
using original::Renvilia.PHP.Syntax;
using original::Renvilia.PHP.Syntax.Ast;
using Tokens = original_tokens::Renvilia.PHP.Syntax.Tokens;

namespace Renvilia.IntelliPhp.Context
{
	/// <summary>
	/// Helper class for working with original models of the AST
	/// </summary>
	internal static class AstUtils
	{
		/// <summary>
		/// Lookup PHP 5 style constructor of a class.
		/// </summary>
		public static MethodDecl LookupConstructMethod(this TypeDecl type)
		{
			// Returns the first member that is a method named like the PHP 5 constructor; null
			// when the type has none.
			foreach (var member in type.Members)
			{
				if (member is MethodDecl md && md.IsPhp5Constructor())
				{
					return md;
				}
			}

			return null;
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a PHP 5 style constructor, i.e. one named <c>__construct</c>.
		/// </summary>
		public static bool IsPhp5Constructor(this MethodDecl method)
		{
			return method.Name.Name == Name.SpecialMethodNames.Construct;
		}

		/// <summary>
		/// Gets declared functions of Global code
		/// </summary>
		/// <param name="ast">Ast of the global code</param>
		public static FunctionDecl[] GetDeclaredFunctions(this GlobalCode ast)
		{
			// Reads the function list stored as a property on the source unit; falls back to a
			// shared empty array so callers can enumerate without a null check.
			return ast.ContainingSourceUnit.GetProperty<FunctionDecl[]>() ?? EmptyArray<FunctionDecl>.Instance;
		}
	}
}

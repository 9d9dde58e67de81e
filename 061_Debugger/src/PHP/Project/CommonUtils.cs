using System;
using System.IO;
using System.Text;

namespace PHP.Project
{
	///
	/// Path and debugger object-ID helpers shared by the debug engine and the expression helpers.
	/// An object ID is written "$" followed by digits ("$1"), which no PHP variable name can be.
	///
	public static class CommonUtils
	{
		///
		/// True when both paths name the same place: full paths compared without case, trailing
		/// separators ignored, '/' and '\' alike.
		///
		public static bool IsSamePath(string path1, string path2)
		{
			if (path1 == null || path2 == null)
				return path1 == path2;

			return string.Equals(NormalizePath(path1), NormalizePath(path2), StringComparison.OrdinalIgnoreCase);
		}

		private static string NormalizePath(string path)
		{
			path = path.Replace('\\', '/');
			if (Path.IsPathRooted(path))
			{
				try
				{
					path = Path.GetFullPath(path).Replace('\\', '/');
				}
				catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
				{
				}
			}
			return path.TrimEnd('/');
		}

		/// <summary>
		/// Removes one trailing line break ("\r\n", "\r" or "\n"); null gives an empty string.
		/// </summary>
		public static string TrimLastNewline(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return string.Empty;
			}
			if (text.EndsWith("\r\n"))
			{
				return text.Remove(text.Length - 2);
			}
			return text.EndsWith("\r") || text.EndsWith("\n") ? text.Remove(text.Length - 1) : text;
		}

		///
		/// True when the whole expression (surrounding white space aside) is one object ID.
		///
		public static bool IsObjectIdExpression(ReadOnlySpan<char> expression, out long objectId)
		{
			expression = expression.Trim();
			objectId = 0;
			if (expression.Length < 2 || expression[0] != '$')
				return false;

			for (int i = 1; i < expression.Length; i++)
			{
				if (expression[i] < '0' || expression[i] > '9')
					return false;
			}
			return long.TryParse(expression.Slice(1).ToString(), out objectId);
		}

		///
		/// Finds the object IDs in an expression, outside string literals, and replaces them.
		///
		public sealed class ObjectIDExpressionResolver
		{
			private readonly string _expression;

			public ObjectIDExpressionResolver(string expression)
			{
				_expression = expression ?? string.Empty;
			}

			///
			/// Each object ID is replaced by what replacement returns for its number; returns
			/// false (and the expression unchanged) when there is none.
			///
			public bool ReplaceObjectIdExpression(Func<long, string> replacement, out string newExpression)
			{
				var result = new StringBuilder(_expression.Length);
				bool replaced = false;
				char quote = '\0';
				for (int i = 0; i < _expression.Length; i++)
				{
					char c = _expression[i];
					if (quote != '\0')
					{
						result.Append(c);
						if (c == '\\' && i + 1 < _expression.Length)
							result.Append(_expression[++i]);
						else if (c == quote)
							quote = '\0';
						continue;
					}
					if (c == '\'' || c == '"')
					{
						quote = c;
						result.Append(c);
						continue;
					}

					int end = i + 1;
					while (c == '$' && end < _expression.Length && _expression[end] >= '0' && _expression[end] <= '9')
						end++;

					// "$$1" is a variable variable, not an object ID.
					bool afterDollar = i > 0 && _expression[i - 1] == '$';
					if (end > i + 1 && !afterDollar && long.TryParse(_expression.Substring(i + 1, end - i - 1), out long objectId))
					{
						result.Append(replacement(objectId));
						replaced = true;
						i = end - 1;
					}
					else
					{
						result.Append(c);
					}
				}
				newExpression = replaced ? result.ToString() : _expression;
				return replaced;
			}
		}
	}
}

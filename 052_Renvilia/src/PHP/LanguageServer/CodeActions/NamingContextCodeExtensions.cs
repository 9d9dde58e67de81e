using System.Text;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.LanguageServer.CodeActions
{
    /// <summary>
    /// Writes the naming context of a declaration as PHP code.
    /// </summary>
    internal static class NamingContextCodeExtensions
    {
        /// <summary>
        /// Writes the <c>namespace</c> declaration and the <c>use</c> statements of
        /// <paramref name="naming"/>, so that names in code written after them resolve the same way
        /// as in the original file. Nothing is written for a <c>null</c> context.
        /// </summary>
        public static StringBuilder GenerateCode(this StringBuilder sb, NamingContext naming)
        {
            if (naming == null)
            {
                return sb;
            }

            if (naming.CurrentNamespace is { } ns && !ns.IsEmpty())
            {
                sb.Append("namespace ").Append(ns.ToString()).AppendLine(";");
                sb.AppendLine();
            }

            if (naming.Aliases != null && naming.Aliases.Count != 0)
            {
                foreach (var pair in naming.Aliases)
                {
                    sb.Append("use ");
                    if (pair.Key.Kind == AliasKind.Function) sb.Append("function ");
                    else if (pair.Key.Kind == AliasKind.Constant) sb.Append("const ");

                    sb.Append(pair.Value.ToString());

                    // "use A\B as C;" when the alias differs from the last name segment
                    if (!pair.Value.Name.Equals(pair.Key.Name))
                    {
                        sb.Append(" as ").Append(pair.Key.Name.Value);
                    }

                    sb.AppendLine(";");
                }

                sb.AppendLine();
            }

            return sb;
        }
    }
}

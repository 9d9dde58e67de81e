using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Syntax
{
    public static partial class SyntaxFacts
    {
        /// <summary>
        /// Finds the parameter named <paramref name="name"/>; its position goes to <paramref name="index"/> (<c>-1</c> when there is none).
        /// </summary>
        public static bool HasParameter(FormalParam[] parameters, VariableName name, out int index, out FormalParam param)
        {
            if (parameters != null)
            {
                for (index = 0; index < parameters.Length; index++)
                {
                    param = parameters[index];
                    if (param.Name.Name == name)
                    {
                        return true;
                    }
                }
            }

            index = -1;
            param = null;
            return false;
        }
    }
}

using Renvilia.PHP.Syntax;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    public partial class MagicMethodPropertyError
    {
        /// <param name="ofType">Classes of the instance, none declaring the property.</param>
        /// <param name="name">The property name as used.</param>
        /// <param name="definedIn">Class declaring the magic method.</param>
        /// <param name="magicMethodName">The magic method (<c>__get</c>).</param>
        /// <param name="gettype">Type the magic method returns, as text.</param>
        public MagicMethodPropertyError(IEnumerable<QualifiedName> ofType, VariableNameRef name, QualifiedName definedIn, Name magicMethodName, string gettype)
            : this(ofType.ToArray(), name, definedIn, magicMethodName, gettype)
        {
        }

        MagicMethodPropertyError(QualifiedName[] ofType, VariableNameRef name, QualifiedName definedIn, Name magicMethodName, string gettype)
            : base(name.Span, Err.MagicMethodField, string.Join("|", ofType.Select(qn => qn.Name.Value)), name.Name.Value, definedIn.Name.Value + "::" + magicMethodName.Value, gettype)
        {
            __get_class = definedIn;
            __get_name = magicMethodName;
            __get_type = gettype;

            PropertyName = name.Name;
            OfType = ofType;
        }
    }
}

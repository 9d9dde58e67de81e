/*
 * Declares an internal sealed marker attribute that carries no data.
 */
using System;
using System.Collections.Generic;using System.Linq;using System.Text;
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute() { }
    }
}

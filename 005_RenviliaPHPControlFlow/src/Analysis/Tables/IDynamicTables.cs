/*
 * Stores and looks up dynamic properties by key, recording the source file, routine id, type
 * context and type mask with each, and enumerates the properties belonging to a type name.
 */
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    public interface IDynamicTables
    {
        void SetDynamicProperty(DynamicPropertyKey property, string sourceFile, string routineId, TypeRefContext ctx, TypeRefMask type);

        ITableVar GetDynamicProperty(DynamicPropertyKey property);

        IEnumerable<ITableVar> EnumerateDynamicProperties(QualifiedName typeName);
    }
}

using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.Analysis.Dynamic
{
    /// <summary>
    /// Types of dynamic properties assigned within one routine, in the routine's type context.
    /// Collected during the analysis and then written into the <see cref="IDynamicTables"/>.
    /// </summary>
    internal sealed class DynamicPropertySet
    {
        readonly TypeRefContext _ctx;
        readonly IRoutine _routine;
        readonly Dictionary<DynamicPropertyKey, TypeRefMask> _types = new Dictionary<DynamicPropertyKey, TypeRefMask>();

        public DynamicPropertySet(TypeRefContext ctx, IRoutine routine)
        {
            _ctx = ctx;
            _routine = routine;
        }

        /// <summary>
        /// Forgets all recorded property types.
        /// </summary>
        public void Clear() => _types.Clear();

        /// <summary>
        /// Adds <paramref name="type"/> to the types assigned to the property.
        /// </summary>
        public void SetPropertyType(DynamicPropertyKey property, TypeRefMask type)
        {
            _types.TryGetValue(property, out var current);
            _types[property] = current | type;
        }

        /// <summary>
        /// Gets the types assigned to the property so far; void if none.
        /// </summary>
        public TypeRefMask GetPropertyType(DynamicPropertyKey property)
        {
            return _types.TryGetValue(property, out var type) ? type : TypeRefMask.VoidType;
        }

        /// <summary>
        /// Writes the recorded properties into the tables, on behalf of this routine's file.
        /// </summary>
        public void WriteProperties(IDynamicTables tables)
        {
            if (_types.Count == 0)
            {
                return;
            }

            var sourceFile = _routine.SourceUnit?.FilePath ?? string.Empty;
            var routineId = RoutineId(_routine);

            foreach (var pair in _types)
            {
                tables.SetDynamicProperty(pair.Key, sourceFile, routineId, _ctx, pair.Value);
            }
        }

        /// <summary>
        /// Identifies the routine within its file: <c>Class::name</c>, <c>name</c>, or the position of the body of a lambda or the global code.
        /// </summary>
        static string RoutineId(IRoutine routine)
        {
            var name = routine.Name.HasValue ? routine.Name.QualifiedName.ToString() : "@" + routine.BodySpan.Start.ToString();
            return routine.TypeCtx != null ? routine.TypeCtx.QualifiedName.ToString() + "::" + name : name;
        }
    }
}

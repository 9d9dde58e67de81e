using Renvilia.PHP.Nodes.TypeRef;

#nullable enable

namespace Renvilia.PHP.Nodes.Tables;

/// <summary>
/// Table slot which contains supports assignment of value.
/// </summary>
public interface IWritableTableVar : ITableVar, IHasName
{
    /// <summary>
    /// Returns the value type the setter expects at this call site; callsiteContext must not be
    /// null.
    /// </summary>
    TypeRefMask GetExpectedSetterType(ITypeRefContext ctx, ICallSiteContext/*!*/callsiteContext);
}

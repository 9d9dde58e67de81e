/// <summary>
/// Records one unresolved reference: the target is updated once memberName is found in the
/// collection chosen by kind.
/// </summary>
internal sealed class PendingBinding
{
    /// <summary>
    /// Item that needs to be updated after a reference (string) is matched to an actual item
    /// </summary>
    internal PropertyBag target;

    /// <summary>
    /// Name of the referenced item
    /// </summary>
    internal string memberName;

    /// <summary>
    /// Where to look for the reference
    /// </summary>
    internal ReferenceKind kind;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="item">Item that has a reference that needs to be resolved</param>
    /// <param name="nameToReference">Name of the referenced item</param>
    /// <param name="where">Kind of the referenced item</param>
    internal PendingBinding(PropertyBag item, string nameToReference, ReferenceKind where)
    {
        target = item;
        memberName = nameToReference;
        kind = where;
    }
}

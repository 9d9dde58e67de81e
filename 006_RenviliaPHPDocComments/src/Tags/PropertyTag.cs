/*
 * Registers the property tags and their read-only and write-only variants under one class, with
 * access worked out from the tag name.
 */
using System;
using Renvilia.PHP.DocComments.Catalog;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("property", "@property ${1:mixed} $${2:name}")]
    [DocEntryTag("property-read", "@property-read ${1:mixed} $${2:name}")]
    [DocEntryTag("property-write", "@property-write ${1:mixed} $${2:name}")]
    [DocEntryTag("psalm-property")]
    [DocEntryTag("psalm-property-read")]
    [DocEntryTag("psalm-property-write")]
    public sealed class PropertyTag : TypeVarDescTag
    {
        /// <summary>
        /// The suffix decides access, so "psalm-property-read" is read-only while plain "property"
        /// is neither read-only nor write-only.
        /// </summary>
        public bool IsPropertyReadOnly => this.Name.EndsWith("-read", StringComparison.Ordinal);
        public bool IsPropertyWriteOnly => this.Name.EndsWith("-write", StringComparison.Ordinal);
    }
}

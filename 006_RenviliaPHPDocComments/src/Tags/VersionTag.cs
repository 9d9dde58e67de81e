/*
 * Exposes a version tag's text as Version, returned as-is with no parsing.
 */
using Renvilia.PHP.DocComments.Catalog;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("version", documentation: "@version ${1:1.0.0}")]
    public sealed class VersionTag : CommonTag
    {
        public string Version => Text;
    }
}

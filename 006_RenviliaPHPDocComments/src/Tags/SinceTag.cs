/*
 * Exposes a since tag's text as Version, returned as-is with no parsing.
 */
using Renvilia.PHP.DocComments.Catalog;
using System;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("since", documentation: "@since ${1:1.0.0}")]
    public sealed class SinceTag : CommonTag
    {
        public string Version => Text;
    }
}

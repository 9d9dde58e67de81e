/*
 * Combinable flags choosing which registry changes to watch, e.g. Key | Value = 5.
 */
using System;
using Microsoft.VisualStudio;

namespace Renvilia.VisualStudio.Shell
{
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 0x1,
        Attribute = 0x2,
        Value = 0x4,
        Security = 0x8,
    }
}

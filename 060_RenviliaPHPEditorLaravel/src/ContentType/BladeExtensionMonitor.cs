/*
 * Holds one IsBlade flag that callers set and read; nothing in the class changes it.
 */
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace Renvilia.PHP.Editor.Laravel.ContentType
{
    public class BladeExtensionMonitor
    {
        /// <summary>
        /// Starts false, since the empty constructor assigns nothing.
        /// </summary>
        public bool IsBlade { get; set; }
        public BladeExtensionMonitor()
        {
        }
    }
}

using System.Collections.Generic;
using Renvilia.PHP.Editor.Extension.PhpProxy;

namespace Renvilia.PHP.Editor.Extension
{
    /// <summary>
    /// Describes a change in registered code extensions.
    /// </summary>
    public class ExtensionChangedEventArgs
    {
        /// <summary>
        /// Changed extension types.
        /// </summary>
        public ExtensionType ChangedExtensionTypes;

        /// <summary>
        /// A null or empty list gives None.
        /// </summary>
        internal ExtensionChangedEventArgs(IList<ExtensionPoint> extensions)
        {
            var et = ExtensionType.None;
            if (extensions != null && extensions.Count != 0)
            {
                // Unions the flags of every point; for example, points typed 4 and 1 give 5.
                foreach (var x in extensions) et |= x.Type;
            }

            ChangedExtensionTypes = et;
        }
    }
}

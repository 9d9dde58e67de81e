using System;
using System.Runtime.CompilerServices;

namespace PHP.VisualStudio.Language.Editor
{
    public class OptionChangedEventArgs : EventArgs
    {
        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// Name of the changed option.
        /// </summary>
        /// -------------------------------------------------------------------------------------
        public string OptionName { get; }

        /// -------------------------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="OptionChangedEventArgs"/> class with
        /// the specified option name.
        /// </summary>
        ///
        /// <param name="option">option <see cref="string"/> that specifies the name of the option.</param>
        /// <exception cref="System.ArgumentNullException">option</exception>
        /// -------------------------------------------------------------------------------------
        internal OptionChangedEventArgs( string option )
        {
            // A null option name throws immediately, so OptionName is never null.
            OptionName = option ?? throw new ArgumentNullException(nameof(option));
        }
    }
}

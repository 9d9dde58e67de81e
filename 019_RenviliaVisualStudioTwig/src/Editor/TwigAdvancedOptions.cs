/*
 * Defines the Twig options page that Visual Studio shows through the DialogPage base. Only
 * EnableSplitView is public, so only it appears under the SplitView category; the constructor sets
 * both split-view settings to their defaults.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Renvilia.VisualStudio.Twig.Editor
{
    [Guid(TwigConstants.AdvancedOptionsGuid)]
    [ComVisible(true)]
    [Obfuscation(Exclude = true)]
    public sealed class TwigAdvancedOptions : DialogPage
    {
        /// <summary>
        /// These values stay in effect until DialogPage loads any saved settings over the public
        /// property.
        /// </summary>
        public TwigAdvancedOptions()
        {
            ShowSplitView = SplitViewDisplay.Designer;
            EnableSplitView = SplitViewEnabled.Show;
        }

        [DisplayName("Show SplitView")]
        [Description("Show SplitView when a Twig template is opened. The SplitView can show preview of the Twig template or the PHP code generated from the template.")]
        [Category("SplitView")]
        public SplitViewEnabled EnableSplitView { get; set; }

        /// <summary>
        /// TypeDescriptor lists only public properties, so this internal setting does not show in
        /// the page grid and keeps its Designer default unless code assigns it.
        /// </summary>
        internal SplitViewDisplay ShowSplitView { get; set; }
    }
}

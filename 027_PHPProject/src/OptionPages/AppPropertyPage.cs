/*
 * Application property page, identified to COM by its fixed Guid.
 */
using System;
using System.Runtime.InteropServices;

namespace PHP.Project.OptionPages
{
    /// <summary>
    /// Application property page. 
    /// </summary>
    [Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B3")]
    class AppPropertyPage : BasePropertyPage<AppPropertyControl>
    {
        /// <summary>
        /// The factory lambda hands this page itself to the control it builds.
        /// </summary>
        public AppPropertyPage()
            : base("Application", self => new AppPropertyControl(self))
        {
        }
    }
}

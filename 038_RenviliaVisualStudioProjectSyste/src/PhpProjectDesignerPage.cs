/*
 * Defines fixed metadata for the PHP project designer pages. Each entry pairs a page GUID with an
 * order value, and none carries a configuration condition. The order values are App 1, Cli and
 * Server 2, Debug 4, Events 8 and Settings 10, and the page providers return these shared
 * instances.
 */
using System;
using Microsoft.VisualStudio.ProjectSystem.VS.Properties;

namespace Renvilia.VisualStudio.ProjectSystem
{
    internal sealed class PhpProjectDesignerPage
    {
        public static readonly ProjectDesignerPageMetadata AppPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B3"), 1, false
            );

        public static readonly ProjectDesignerPageMetadata CliPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B2"), 2, false);

        /// <summary>
        /// Shares order 2 with CliPropertyPage. The two never appear together because the CLI and
        /// web providers have opposite PHPWebApp conditions.
        /// </summary>
        public static readonly ProjectDesignerPageMetadata ServerPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4C2"), 2, false);

        public static readonly ProjectDesignerPageMetadata EventsPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("E1EA136E-5A43-43CE-BA2B-5AFAF397B1B2"), 8, false);

        public static readonly ProjectDesignerPageMetadata SettingsPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("E1EA136E-4B43-43CE-BA2B-6EFAF397B1F6"), 10, false);

        public static readonly ProjectDesignerPageMetadata DebugPropertyPage = new ProjectDesignerPageMetadata(
            new Guid("0273C280-1882-4ED0-9308-52914672E3AA"), 4, false);
    }
}

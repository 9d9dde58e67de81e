/*
 * Collects GUID strings for the project and Composer command sets and for the property pages, and
 * builds the Guid and CommandID values that commands are registered and matched by.
 */
using System;
using System.ComponentModel.Design;

namespace PHP.Project.Immutable
{
    /// <summary>
    /// Class to hold GUID literals and general tools for project commands.
    /// </summary>
    public static class Commands
    {
        public const string GuidPhpProjectCmdSetString = "EB42C02A-B3A9-4EF2-A30A-7A3CEE60D620";
        public const string GuidComposerCmdSetString = "E9000E96-A301-4B30-A075-7237DF396A71";

        // property pages
        public const string GuidAppPropertyPage = "4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B3";
        public const string GuidSettingsPropertyPage = "E1EA136E-4B43-43CE-BA2B-6EFAF397B1F6";
        public const string GuidEventsPropertyPage = "E1EA136E-5A43-43CE-BA2B-5AFAF397B1B2";
        public const string GuidCliPropertyPageString = "4F60C6A0-F5A8-4442-8C95-3A0A30CFF4B2";
        public const string GuidServerPropertyPageString = "4F60C6A0-F5A8-4442-8C95-3A0A30CFF4C2";
        public const string GuidDebugPropertyPageString = "0273C280-1882-4ED0-9308-52914672E3AA";

        /// <summary>
        /// Parsed from the string constant when the class initializes, so the const form usable in
        /// attributes and this Guid form always name the same command set.
        /// </summary>
        public static readonly Guid GuidPhpProjectCmdSet = new Guid(GuidPhpProjectCmdSetString);
        public static readonly Guid GuidComposerCmdSet = new Guid(GuidComposerCmdSetString);

        /// <summary>
        /// Command <see cref="CommandID"/> of setting opened document to project's startup file.
        /// </summary>
        public static readonly CommandID SetAsStartupFile = new CommandID(GuidPhpProjectCmdSet, 0x3001);

        /// <summary>
        /// Each CommandID pairs the project command set GUID with a numeric ID, so these two and
        /// SetAsStartupFile share one set and differ only by number.
        /// </summary>
        public static readonly CommandID AddNewPhpScript = new CommandID(GuidPhpProjectCmdSet, 0x3101);
        public static readonly CommandID AddNewPhpClass = new CommandID(GuidPhpProjectCmdSet, 0x3102);
    }
}

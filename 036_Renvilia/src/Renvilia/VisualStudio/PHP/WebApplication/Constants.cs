/*
 * Holds the GUIDs of the PHP web application package and project factory, together with
 * command-set and package GUIDs used when working with other web and project components. The first
 * three are const strings, which, unlike the static readonly Guid fields, can appear in attribute
 * arguments and other constant expressions.
 */
using System;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    public static class Constants
    {
        public const string guidPWAPkgString = "8B9B29D1-810F-4C4F-A948-FEF42FEF518F";
        public const string guidPWAProjectFactory = "73520F3B-57D4-4D7D-8280-D81F0A3C992B";
        public const string guidPhpPublishPkg = "87261B7D-2DB7-4346-A105-7241DF592C9B";

        public static readonly Guid guidWebPackgeCmdId = new Guid("822e3603-e573-47d2-acf0-520e4ce641c2");
        public static readonly Guid guidWebPackageGuid = new Guid("d9a342d1-a429-4059-808a-e55ee6351f7f");
        public static readonly Guid guidVenusCmdId = new Guid("c7547851-4e3a-4e5b-9173-fa6e9c8bd82c");
        /// <summary>
        /// Same value as BasicBrowserDebugTargetSelection.guidWebAppCmdId_String; Guid parsing
        /// ignores the braces and letter case.
        /// </summary>
        public static readonly Guid guidWebAppCmdId = new Guid("CB26E292-901A-419c-B79D-49BD45C43929");
        public const string guidWAP = "349c5851-65df-11da-9384-00065b846f21";
        /// <summary>
        /// Built from the guidWAP string, so the string and Guid forms always agree.
        /// </summary>
        public static readonly Guid guidWAProject = new Guid(Constants.guidWAP);
        public static readonly Guid guidWebCommonPackage = new Guid("3eaee6e8-f9b7-4c06-98a9-a7bec2dfab28");
        public static readonly Guid guidWebSharedPackage = new Guid("F285DF87-079E-47A6-80E1-B92CC9305E60");
        public static readonly Guid guidEureka = new Guid("30947ebe-9147-45f9-96cf-401bfc671a82");
        public static readonly Guid guidAppInsight = new Guid("6EB2418A-EDB2-4F49-B074-5B23E372F1CF");
        public static readonly Guid guidConnectedServicesCmdSet = new Guid("A114CF9C-BD45-4A48-92EF-D9BBBC0B3DF0");
        public static readonly Guid guidAzureWebJobCmdSet = new Guid("C18C51BA-3E45-4FF2-ACAE-E8B665020949");
        public static readonly Guid guidAspNetMvc = new Guid("ABF9951D-5255-44C2-BDCC-B9231F81830C");
        public static readonly Guid guidOfficeSharePointCmdSet = new Guid("d26c976c-8ee8-4ec4-8746-f5f7702a17c5");
    }
}

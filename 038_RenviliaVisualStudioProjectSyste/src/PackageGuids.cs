/*
 * Declares each package, command-set and icon GUID twice: as a string constant usable in attribute
 * arguments, such as the package's Guid attribute, and as a parsed Guid field for runtime use.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Renvilia.VisualStudio.ProjectSystem
{
   sealed class PackageGuids
   {

       /// <summary>
       /// Each string must be valid GUID text, because the Guid constructor below parses it during
       /// type initialization and would throw on a malformed value.
       /// </summary>
       public const string Group_UndefinedString = "83285929-227c-11d3-b870-00c04f79f802";
       public const string Pkg_UndefinedString = "8328592a-227c-11d3-b870-00c04f79f802";
       public const string PackageGuidStringString = "b3ab9e94-3da2-4cfe-8837-b794b2968195";
       public const string SharedWebPackageGuidStringString = "f285df87-079e-47a6-80e1-b92cc9305e60";
       public const string guidDebugTargetHandlerPackageString = "6e87cfad-6c05-4adf-9cd7-3b7943875b7c";
       public const string RenviliaVSProjectSystemGuidString = "8716b03b-8a63-4fab-a1db-81fb3918374a";
       public const string guidPHPWebProjectSystemCommandSetString = "e4a68c7e-2c9d-4d9a-b0a9-3af1b2dd5653";
              public const string guidOfficeIconString = "d309f794-903f-11d0-9efc-00a0c911004f";
       /// <summary>
       /// Each field parses the matching string constant above; for example,
       /// RenviliaVSProjectSystemGuid comes from RenviliaVSProjectSystemGuidString.
       /// </summary>
       public static Guid Group_Undefined = new Guid(Group_UndefinedString);
       public static Guid Pkg_Undefined = new Guid(Pkg_UndefinedString);
       public static Guid PackageGuidString = new Guid(PackageGuidStringString);
       public static Guid SharedWebPackageGuidString = new Guid(SharedWebPackageGuidStringString);
       public static Guid guidDebugTargetHandlerPackage = new Guid(guidDebugTargetHandlerPackageString);
       public static Guid RenviliaVSProjectSystemGuid = new Guid(RenviliaVSProjectSystemGuidString);
       public static Guid guidPHPWebProjectSystemCommandSet = new Guid(guidPHPWebProjectSystemCommandSetString);
       public static Guid guidOfficeIcon = new Guid(guidOfficeIconString);

    }
}

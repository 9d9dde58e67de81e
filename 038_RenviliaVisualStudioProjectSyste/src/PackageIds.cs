/*
 * Lists numeric identifiers for menus, groups and commands covering web browser selection and
 * script debugging; the package uses them when registering its menu commands, such as the web
 * browsers command.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renvilia.VisualStudio.ProjectSystem
{
   sealed class PackageIds
   {

       /// <summary>
       /// Ids are written in either hex or decimal; for example, DebugTargetMenuWebBrowsersMenu is
       /// 256, the same as 0x100.
       /// </summary>
       public const int DebugTargetMenuControllerFooterGroup = 0x2000;
       public const int DebugTargetMenuControllerGroup = 0x1000;
       public const int cmdidDisableScriptDebugging = 0x703;
       public const int cmdidEnableScriptDebugging = 0x702;
       public const int cmdidSelectBrowsers = 0x701;
       public const int cmdidWebBrowsers = 0x500;
       public const int DebugTargetMenuSelectBrowsersGroup = 259;
       public const int DebugTargetMenuWebBrowsersGroup = 257;
       public const int DebugTargetMenuWebBrowsersMenu = 256;
       public const int ScriptDebuggingMenu = 0x110;
       public const int ScriptDebuggingMenuGroup = 0x111;
       public const int msotcidNoIcon = 0x2ea;
    }
}

/*
 * Shared names and defaults for PHP and Xdebug: the php.ini setting names used by Xdebug 2 and
 * Xdebug 3, their default client ports, and version thresholds kept as Version values.
 */
using System;

namespace Renvilia.PHP.Nodes.Environments
{
    public static class Constants
    {
        public const string phpexe = "php.exe";

        /// <summary>
        /// GetXdebugRemotePort falls back to 9000 for Xdebug 2 and 9003 otherwise when the port
        /// setting is missing or is not an integer.
        /// </summary>
        public const int DefaultXDebugPort = 9000;
        public const int DefaultXDebug3Port = 9003;
        public const string XDebugRemotePortSettingName = "xdebug.remote_port";
        public const string XDebug3RemotePortSettingName = "xdebug.client_port";

        public const string XDebugRemoteEnableSettingName = "xdebug.remote_enable";
        public const string XDebugRemoteLogSettingName = "xdebug.remote_log";
        public const string XDebugRemoteConnectBackSettingName = "xdebug.remote_connect_back";
        public const string XDebugRemoteAutostartSettingName = "xdebug.remote_autostart";
        public const string XDebugRemoteHostSettingName = "xdebug.remote_host";
        public const string XDebug3ModeSettingName = "xdebug.mode";
        public const string XDebug3ClientHostSettingName = "xdebug.client_host";
        /// <summary>
        /// Holds the same string as XDebug3RemotePortSettingName.
        /// </summary>
        public const string XDebug3ClietPortSettingName = "xdebug.client_port";
        public const string XDebug3StartWithRequestSettingName = "xdebug.start_with_request";

        public readonly static Version Xdebug3Version = new Version(3, 0);
        public readonly static Version PHPDevServerMinVersion = new Version(5, 4);
    }
}

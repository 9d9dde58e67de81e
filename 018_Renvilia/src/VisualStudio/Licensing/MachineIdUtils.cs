/*
 * Reads hardware identifiers through WMI for the hardware-based machine ID. Each getter swallows
 * exceptions and returns null, or whatever it had gathered, when a query fails, and
 * PackageHelpers.md5base turns null into an empty string. Values are queried again on every read,
 * with no caching here.
 */
using System.Management;
using System.Security.Permissions;

namespace Renvilia.VisualStudio.Licensing
{
    /// <summary>
    /// Unique machine identification numbers for computing unique software key.
    /// </summary>
    /// <remarks>The code in this class has been obfuscated.</remarks>
    internal static class MachineIdUtils
    {
        /// <summary>
        /// Returns the trimmed processorID of the first processor instance whose property is
        /// readable; an instance whose value is null throws inside the inner try and is skipped.
        /// </summary>
        public static string ProcessorId
        {
            [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
            get
            {
                try
                {
                    ManagementClass mc = new ManagementClass("win32_processor");
                    ManagementObjectCollection moc = mc.GetInstances();

                    foreach (ManagementBaseObject mo in moc)
                    {
                        try
                        {
                            return mo.Properties["processorID"].Value.ToString().Trim();
                        }
                        catch { }
                    }
                }
                catch { }

                return null;
            }
        }
        /// <summary>
        /// Concatenates the trimmed serial numbers of every baseboard in enumeration order; a
        /// failure partway through keeps the serials gathered so far.
        /// </summary>
        public static string BaseBoardId
        {
            [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
            get
            {
                /// Base board serial Id
                string bbId = null;
                try
                {
                    ManagementObjectSearcher query = new ManagementObjectSearcher("Select * From Win32_BaseBoard");
                    foreach (ManagementBaseObject mo in query.Get())
                    {
                        bbId += mo["SerialNumber"].ToString().Trim();
                    }
                }
                catch { }

                return bbId;
            }
        }
        /// <summary>
        /// Reads only the volume serial of logical disk C:, so reformatting that volume changes the
        /// value; returns null when the query fails.
        /// </summary>
        public static string HddId
        {
            [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
            get
            {
                /// HDD serial Id
                string hdd= null;
                try
                {
                    ManagementObject dsk = new ManagementObject(@"win32_logicaldisk.deviceid=""C:""");
                    dsk.Get();
                    hdd += dsk["VolumeSerialNumber"].ToString().Trim();
                }
                catch { }

                return hdd;
            }
        }
#pragma warning disable RCS1213 // Remove unused member declaration.
        /// <summary>
        /// Always returns null.
        /// </summary>
        public static string MacAddress
        {
            [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
            get
            {
                return null;
            }
        }
#pragma warning restore RCS1213 // Remove unused member declaration.
    }
}

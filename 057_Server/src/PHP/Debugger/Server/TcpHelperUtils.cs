using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PHP.Debugger.Server
{
    /// <summary>
    /// Finds out which process listens on a TCP port, from the table that netstat prints.
    /// </summary>
    internal static class TcpHelperUtils
    {
        /// <summary>
        /// Returns <c>true</c> and the process holding the port when something listens on
        /// <paramref name="port"/>, otherwise <c>false</c> and <c>null</c>.
        /// </summary>
        public static async Task<Tuple<bool, PortDetail>> IsPortInUseAsync(int port)
        {
            var table = await RunNetstatAsync();

            foreach (var line in table.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // "  TCP    0.0.0.0:9000    0.0.0.0:0    LISTENING    1234"; the state text is
                // localized, so a listener is told by its remote port 0.
                var columns = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length < 5 || !string.Equals(columns[0], "TCP", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (GetPort(columns[1]) != port || GetPort(columns[2]) != 0)
                    continue;

                int pid;
                if (!int.TryParse(columns[columns.Length - 1], out pid))
                    continue;

                return Tuple.Create(true, GetPortDetail(port, pid));
            }

            return Tuple.Create(false, (PortDetail)null);
        }

        /// <summary>
        /// Gets the port of an endpoint printed as "address:port", or -1.
        /// </summary>
        static int GetPort(string endpoint)
        {
            int port;
            var colon = endpoint.LastIndexOf(':');
            return colon >= 0 && int.TryParse(endpoint.Substring(colon + 1), out port) ? port : -1;
        }

        static PortDetail GetPortDetail(int port, int pid)
        {
            var detail = new PortDetail { Port = port, ProcessID = pid };
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    detail.ProcessName = process.ProcessName;
                    // The module of a system or elevated process cannot be read, and the path then
                    // stays empty.
                    detail.Path = process.MainModule?.FileName;
                }
            }
            catch { }

            return detail;
        }

        /// <summary>
        /// Runs "netstat -a -n -o -p TCP" and returns what it printed.
        /// </summary>
        static async Task<string> RunNetstatAsync()
        {
            var startinfo = new ProcessStartInfo("netstat", "-a -n -o -p TCP")
            {
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };

            using (var process = Process.Start(startinfo))
            {
                var output = await process.StandardOutput.ReadToEndAsync();
                process.WaitForExit();
                return output;
            }
        }
    }
}

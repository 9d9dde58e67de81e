using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace PHP.Debugger.Server
{
    /// <summary>
    /// TCP port ranges that Windows reserves (excludes) from use, as netsh prints them.
    /// </summary>
    internal static class TcpHelperUtils
    {
        /// <summary>
        /// The excluded TCP port ranges (start and end, both included); empty when netsh cannot be run.
        /// </summary>
        public static async Task<IList<Tuple<int, int>>> GetPortReservedRangesAsync()
        {
            string output;
            try
            {
                output = await RunAsync("netsh", "interface ipv4 show excludedportrange protocol=tcp");
            }
            catch (Exception)
            {
                return new List<Tuple<int, int>>();
            }

            return ParsePortRanges(output);
        }

        /// <summary>
        /// Reads the lines made of two numbers ("  50000  50059"), optionally followed by "*".
        /// </summary>
        internal static IList<Tuple<int, int>> ParsePortRanges(string output)
        {
            var ranges = new List<Tuple<int, int>>();
            foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var columns = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length >= 2 && int.TryParse(columns[0], out var start) && int.TryParse(columns[1], out var end))
                {
                    ranges.Add(Tuple.Create(start, end));
                }
            }
            return ranges;
        }

        public static bool IsPortInRange(int port, IEnumerable<Tuple<int, int>> ranges)
            => ranges.Any(range => port >= range.Item1 && port <= range.Item2);

        static async Task<string> RunAsync(string fileName, string arguments)
        {
            var startinfo = new ProcessStartInfo(fileName, arguments)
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

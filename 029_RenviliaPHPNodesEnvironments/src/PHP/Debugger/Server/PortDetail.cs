/*
 * Holds a port together with the ID, name and path of a process, and ToString formats these four
 * values as multi-line text.
 */
namespace PHP.Debugger.Server
{
    class PortDetail
    {
        public int Port { get; set; }
        public int ProcessID { get; set; }

        public string ProcessName { get; set; }

        public string Path {get;set;}

        public override string ToString()
        {
            return string.Format(" Process Name: {0} ,Process ID: {1} ,\r\n                                    Port: {2} ,\\nPath : {3}",
                this.ProcessName, this.ProcessID, this.Port, Path);
        }

    }
}

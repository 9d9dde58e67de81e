/*
 * Describes a TCP port and the process that holds it, by ID, name and path; the port-in-use
 * message is formatted from these four properties.
 */
namespace PHP.Debugger.Server
{
    class PortDetail
    {
        public int Port
        {
            get; set;
        }

        public int ProcessID
        {
            get; set;
        }

        public string ProcessName
        {
            get; set;
        }

        public string Path
        {
            get; set;
        }

        public override string ToString()
        {
            return $" Process Name: {ProcessName} ,Process ID: {ProcessID} ,\r\n                                    Port: {Port} ,\\nPath : {Path}";

        }
    }
}

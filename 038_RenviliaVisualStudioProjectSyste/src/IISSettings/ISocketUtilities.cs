/*
 * Declares operations that return one port number, or a requested count of port numbers.
 */
namespace Renvilia.VisualStudio.ProjectSystem.IISSettings
{
    internal interface ISocketUtilities
    {
        int GetNextAvailablePort();

        int[] GetNextAvailablePorts(int countOfPorts);
    }
}

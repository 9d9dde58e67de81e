/*
 * Lists Windows executable kinds as the SCS_* codes reported by the GetBinaryType API, stored as
 * unsigned integers.
 */
namespace Renvilia.PHP.Nodes.Environments.Config
{
    internal enum BinaryType : uint
    {
        SCS_32BIT_BINARY = 0,
        SCS_DOS_BINARY = 1,
        SCS_WOW_BINARY = 2,
        SCS_PIF_BINARY = 3,
        SCS_POSIX_BINARY = 4,
        SCS_OS216_BINARY = 5,
        SCS_64BIT_BINARY = 6,
    }
}

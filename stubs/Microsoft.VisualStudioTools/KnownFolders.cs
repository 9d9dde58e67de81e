// Stand-in: only the members that the project calls.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudioTools.Infrastructure
{
    public enum KnownFolder
    {
        Downloads,
    }

    /// <summary>
    /// Paths of the Windows known folders (SHGetKnownFolderPath).
    /// </summary>
    public static class KnownFolders
    {
        static readonly Guid DownloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        public static string GetPath(KnownFolder folder)
        {
            Guid id;
            switch (folder)
            {
                case KnownFolder.Downloads: id = DownloadsId; break;
                default: throw new ArgumentOutOfRangeException(nameof(folder));
            }

            Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out var path));
            return path;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, [MarshalAs(UnmanagedType.LPWStr)] out string pszPath);
    }
}

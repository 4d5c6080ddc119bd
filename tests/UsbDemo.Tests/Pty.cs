/*
 * Opens a POSIX pseudo-terminal through libc so that SerialPort gets a real device name while the
 * test reads and writes the other end as a stream. The constructor opens, grants and unlocks the
 * master, looks up the slave path and wraps the master descriptor. Dispose closes only the master.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace UsbDemo.Tests
{
    /// <summary>
    /// A pseudo-terminal pair: SerialPort opens SlaveName, the other end is Master.
    /// </summary>
    public sealed class Pty : IDisposable
    {
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        public Pty()
        {
            // O_NOCTTY keeps the pty from becoming the test process's controlling terminal.
            int fd = posix_openpt(2 | 0x100); // O_RDWR | O_NOCTTY
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0) throw new IOException("no pty");
            SlaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            // The SafeFileHandle owns fd, so disposing Master closes it; a buffer size of 1 leaves
            // the FileStream unbuffered, so each write reaches the device at once.
            Master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 1);
        }

        public string SlaveName { get; }

        public FileStream Master { get; }

        public void Dispose() => Master.Dispose();
    }
}

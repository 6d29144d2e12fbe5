/*
 * Declares kernel32 entry points so managed code can read ini values and run named pipes directly.
 * A server creates a pipe, waits in ConnectNamedPipe for a client, reads and writes with ReadFile
 * and WriteFile, then disconnects to serve the next client. A client waits for a free instance,
 * opens it with CreateFile and writes to it. Every handle ends with CloseHandle.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// The kernel32 calls used for the Bravario pipes and the ini files. Callers read
/// Marshal.GetLastWin32Error after a failure.
/// </summary>
public static class WindowsAPIFunctions
{
    /// <summary>
    /// Returns the count of characters copied, not counting the closing null; a value longer than
    /// nSize minus one is cut short.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

    /// <summary>
    /// Failure gives INVALID_HANDLE_VALUE, an IntPtr of -1, not zero.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern IntPtr CreateNamedPipe(string lpName, uint dwOpenMode, uint dwPipeMode, uint nMaxInstances, uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut, uint lpSecurityAttributes);

    /// <summary>
    /// On a pipe in wait mode with no overlapped structure, this blocks until a client opens the
    /// pipe.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ConnectNamedPipe(IntPtr hNamedPipe, uint lpOverlapped);

    /// <summary>
    /// Drops the current client so the same handle can be connected again.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DisconnectNamedPipe(IntPtr hNamedPipe);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern IntPtr CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess, [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern bool WaitNamedPipe(string lpNamedPipeName, uint nTimeOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool PeekNamedPipe(IntPtr hNamedPipe, byte[] lpBuffer, uint nBufferSize, ref uint lpBytesRead, ref uint lpTotalBytesAvail, ref uint lpBytesLeftThisMessage);

    /// <summary>
    /// On a message-mode pipe, a message larger than the buffer makes this return false with
    /// ERROR_MORE_DATA, and the rest stays to be read.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, uint lpOverlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("kernel32.dll")]
    public static extern void Sleep(uint dwMilliseconds);
}

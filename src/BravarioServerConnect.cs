/*
 * Sends commands to a server process over Windows named pipes and turns its text replies into
 * name/value collections or downloaded temporary files. Every request method but RequestRestart
 * builds a string array of "1", a command name and Name=Value fields, then hands it to
 * GetInformationFramework. That method opens the main or runner pipe with retries, writes the
 * joined message, and polls for one reply of up to 4096 bytes through WaitForPipeData. File
 * requests go through GetFileFramework instead: its reply names a server file and a size, and
 * RetrieveFile then reconnects, asks for that file over a separate per-transfer pipe and saves it
 * in the temp folder. Overloads taking a connection ID resolve the server through
 * GetServerName(int), and the option parsing helpers read typed values back out of reply lines.
 */
using System;
using System.Text;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;
using System.Threading;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Globalization;
using ForkliftImport;

public static class BravarioServerConnect
{
    /// <summary>
    /// Fixed root name of the pipe used for ordinary requests and for the file-transfer handshake;
    /// FormPipeName prefixes it with \\server\pipe\ when a client opens it.
    /// </summary>
    public const string MainPipe = "AMIBravarioMainConnection940424B5-ED1B-4554-946D-62D95E642B38";
    /// <summary>
    /// GetInformationFramework uses this pipe instead of MainPipe when UseRunnerPipe is true; in
    /// this class only RequestRestart asks for it.
    /// </summary>
    public const string RunnerPipe = "AMIBravarioRunnerConnection5C7FD6A1-B9B4-4E02-993F-79F46927E1FB";
    /// <summary>
    /// Root for the per-transfer file pipe. RetrieveFile appends a fresh GUID string to it, so each
    /// download names a distinct pipe for the server to create.
    /// </summary>
    public const string FilePipe = "AMIBravarioFileConnection";

    /// <summary>
    /// Used only as the wait limit for the file body in RetrieveFile. At 1,000,000 ms it is 1000
    /// seconds, a little under 17 minutes, against the 10 seconds allowed for ordinary replies.
    /// </summary>
    private const int RETRIEVE_FILE_TIMEOUT = 1000000;   // In ms

    #region Utility Functions

    /// <summary>
    /// Returns the value of the first "data source=" segment of a semicolon-separated connection
    /// string, or an empty string when none matches. The match is case-sensitive and must start the
    /// segment, so "Data Source=" or a segment with a space after the semicolon is skipped. For
    /// example "uid=a;data source=SRV1;x=y" gives "SRV1".
    /// </summary>
    public static string GetServerName(string ConnectionString)
    {
        string[] Strings = ConnectionString.Split(';');
        string Result = "";

        for (int i = 0; i < Strings.Length; i++)
        {
            // Requiring more than 12 characters skips a bare "data source=" with no value, so an
            // empty setting falls through to later segments instead of ending the search with an
            // empty result.
            if (Strings[i].Length > 12 && Strings[i].Substring(0, 12) == "data source=")
            {
                Result = Strings[i].Substring(12);
                break;
            }
        }

        return Result;
    }

    /// <summary>
    /// Every connection ID maps to ".", which in a pipe path such as \\.\pipe\name means the local
    /// machine, so all the int overloads below talk to a server on this computer.
    /// </summary>
    public static string GetServerName(int connId)
    {
        return ".";
    }

    /// <summary>
    /// An empty ServerName returns the bare pipe name, root plus suffix. This form is only passed
    /// to the server as a name to create. Any other name gives \\Server\pipe\RootAppend. For
    /// example, "." and MainPipe give \\.\pipe\AMIBravarioMainConnection&lt;guid&gt;.
    /// </summary>
    static string FormPipeName(string ServerName, string PipeRoot, string PipeAppend)
    {
        if (ServerName == "")
            return String.Format("{0}{1}", PipeRoot, PipeAppend);
        else
        {
            return String.Format("\\\\{0}\\pipe\\{1}{2}", ServerName, PipeRoot, PipeAppend);
        }
    }

    /// <summary>
    /// Looks for an "Exception" value in a parsed reply and only logs it. It never throws, so
    /// callers still get the collection back normally and must read "Exception" themselves if they
    /// need to react to a server-side error.
    /// </summary>
    private static void CheckReturns(NameValueCollection NVC)
    {
        string ServerException = NVC.Get("Exception");

        if (ServerException != null && ServerException != "")
        {
            Forklift.LogMessage("Bravario pipe call returned exception: " + ServerException);
        }
    }

    #endregion

    #region Communication Functions
    /// <summary>
    /// Polls a pipe every 100 ms until data is pending, then reads it into Buffer and reports the
    /// count through BytesRead. With ReadFullBuffer false any pending data is taken. With it true
    /// the method waits until exactly BufferSize bytes are pending, which lets RetrieveFile take a
    /// whole file in one pass. It returns true or throws: on timeout, on a failed ReadFile, or on a
    /// short full-buffer read.
    /// </summary>
    static bool WaitForPipeData(IntPtr PipeHandle, byte[] Buffer, uint BufferSize, ref uint BytesRead, int MaxMilliseconds, bool ReadFullBuffer)
    {
        bool Result = false;

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 96, 1, String.Format("BravarioServerConnect.WaitForPipeData(..., BufferSize={0}, BytesRead={1}, MaxMilliseconds={2}, ReadFullBuffer={3})", BufferSize, BytesRead, MaxMilliseconds, ReadFullBuffer));

            try
            {
                // The stopwatch spans every poll, so MaxMilliseconds bounds the whole wait, not a
                // single PeekNamedPipe call.
                Stopwatch StopWatch = new Stopwatch();
                StopWatch.Start();

                while (true)
                {
                    uint TotalBytesAvailable = 0;
                    uint BytesLeftThisMessage = 0;

                    // PeekNamedPipe reports how many bytes are pending without removing them from
                    // the pipe; it also copies them into Buffer and sets BytesRead, and the reads
                    // below overwrite both.
                    if (WindowsAPIFunctions.PeekNamedPipe(PipeHandle, Buffer, BufferSize, ref BytesRead, ref TotalBytesAvailable, ref BytesLeftThisMessage))
                    {
                        // Example with ReadFullBuffer true and BufferSize 5000: 3000 pending bytes
                        // do not qualify and the loop sleeps and polls again; once 5000 are
                        // pending the read starts. With ReadFullBuffer false, any nonzero count
                        // qualifies at once.
                        if (TotalBytesAvailable > 0 && (!ReadFullBuffer || TotalBytesAvailable == BufferSize))
                        {
                            uint CopyIndex = 0;

                            while (TotalBytesAvailable != 0 && CopyIndex < BufferSize)
                            {
                                // The first read goes straight into Buffer at offset zero. Later
                                // reads use a scratch array sized to what is still pending, and
                                // that array is then copied in at CopyIndex. No read asks for more
                                // than Buffer has room for, so a longer message is cut off.
                                uint BytesToRead = Math.Min(TotalBytesAvailable, BufferSize - CopyIndex);
                                byte[] TempBuffer = Buffer;

                                // Reading the first chunk straight into Buffer avoids a copy; from
                                // the second read on, a scratch array keeps ReadFile from
                                // overwriting the bytes already stored at the front of Buffer.
                                if (CopyIndex != 0) TempBuffer = new byte[BytesToRead];

                                if (!WindowsAPIFunctions.ReadFile(PipeHandle, TempBuffer, BytesToRead, out BytesRead, IntPtr.Zero))
                                {
                                    // The error code is taken right after the failed call so that
                                    // it reflects ReadFile and nothing later, before it goes into
                                    // the exception text.
                                    int LastError = Marshal.GetLastWin32Error();
                                    throw new BravarioServerConnectException("BravarioServerConnect.WaitForPipeData: ReadFile failed, GLE=" + LastError);
                                }

                                if (CopyIndex != 0)
                                {
                                    // BytesRead, not BytesToRead, sets the copy length, because
                                    // ReadFile may hand back fewer bytes than were asked for.
                                    System.Buffer.BlockCopy(TempBuffer, 0, Buffer, (int)CopyIndex, (int)BytesRead);
                                    TempBuffer = null;
                                }

                                // The loop ends when the bytes counted by PeekNamedPipe have all
                                // been consumed or Buffer is full. For example, 3000 available read
                                // as 2000 then 1000 leaves CopyIndex at 3000.
                                TotalBytesAvailable -= BytesRead;
                                CopyIndex += BytesRead;
                            }

                            // BytesRead now holds the total across all reads rather than the count
                            // from the last ReadFile, and callers use it as the data length.
                            BytesRead = CopyIndex;

                            if (ReadFullBuffer && BytesRead != BufferSize)
                            // ReadFile should always return everything, according to MS
                            {
                                // The message shows TotalBytesAvailable after the loop has
                                // subtracted each read, so it reports what was left over, not what
                                // was first pending.
                                throw new BravarioServerConnectException(String.Format("BravarioServerConnect.WaitForPipeData: ReadFile read wrong length, BytesAvailable={0}, BytesRead={1}, BufferSize={2}", TotalBytesAvailable, BytesRead, BufferSize));
                            }

                            // Got the data, let the caller worry about if that's the right data
                            Result = true;
                            break;
                        }
                    }
                    else
                    {
                        // A failed peek does not end the wait. The loop still checks the timeout
                        // and sleeps, so a pipe that keeps failing surfaces as a timeout exception
                        // once MaxMilliseconds has passed.
                        Forklift.LogMessage(String.Format("PeekNamedPipe failed, GLE={0}", Marshal.GetLastWin32Error()));
                    }

                    // The timeout is checked only after a poll that found no usable data, so a
                    // wait can run up to about one 100 ms sleep past MaxMilliseconds before it
                    // throws.
                    if (StopWatch.ElapsedMilliseconds > MaxMilliseconds)
                    {
                        throw new BravarioServerConnectException("BravarioServerConnect.WaitForPipeData: Timeout expired");
                    }

                    // This sleep sets the polling rate: a reply that arrives just after a poll is
                    // noticed up to about 100 ms later.
                    Thread.Sleep(100);
                }
            }
            catch (Exception E)
            {
                // Every exception is logged here and rethrown. The outer finally still reports
                // Result, which stays false on any throw.
                Forklift.LogException(E);
                throw E;
            }
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    /// <summary>
    /// Retrieves a file in two channels. It asks the main pipe for the file, naming a fresh
    /// GUID-suffixed pipe, and opens that pipe once it appears. It then reads exactly FileSize
    /// bytes into LocalFileName, and finally reads the main pipe's reply, throwing on an Exception
    /// in it. Returns false without throwing only when the main pipe never opened.
    /// </summary>
    private static bool RetrieveFile(string ServerName,
                                     string Agency,
                                     string RemoteFileName,
                                     string LocalFileName,
                                     uint FileSize)
    {
        bool Result = false;

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 141, 1, String.Format("BravarioServerConnect.RetrieveFile(Agency='{0}', RemoteFileName='{1}', LocalFileName='{2}', FileSize={3})",
                Agency, RemoteFileName, LocalFileName, FileSize));

            try
            {
                // CreateFile signals failure with INVALID_HANDLE_VALUE, which is -1 as a pointer;
                // every retry loop in this method compares against this value.
                IntPtr InvalidHandleValue = new IntPtr(-1);
                IntPtr PipeHandle = InvalidHandleValue;
                uint GLE;
                uint BytesWritten;

                int ErrorCount = 0;
                // This first wait only logs a failure. CreateFile is tried either way, and its own
                // error code decides whether to retry.
                bool Worked = WindowsAPIFunctions.WaitNamedPipe(FormPipeName(ServerName, MainPipe, ""), 10000);

                if (!Worked)
                {
                    Forklift.LogMessage(String.Format("WaitNamedPipe [1] returned error, GLE={0}", Marshal.GetLastWin32Error()));
                }

                // Loop in case bravario server needs to start
                while (PipeHandle == InvalidHandleValue && ErrorCount < 100)
                {
                    // Up to 100 attempts, counted by ErrorCount below. Only ERROR_PIPE_BUSY (231)
                    // leads to another attempt; any other error leaves the loop at once with the
                    // handle still invalid.
                    PipeHandle = WindowsAPIFunctions.CreateFile(
                        FormPipeName(ServerName, BravarioServerConnect.MainPipe, ""),
                        FileAccess.Read | FileAccess.Write,
                        FileShare.None,
                        IntPtr.Zero,
                        FileMode.Open,
                        0,
                        IntPtr.Zero);

                    if (PipeHandle == InvalidHandleValue)
                    {
                        GLE = unchecked((uint)Marshal.GetLastWin32Error());
                        Forklift.LogMessage(String.Format("CreateFile failed [1], GLE={0}", GLE));

                        if (GLE == 231) // All pipe instances are busy
                        {
                            Forklift.LogMessage("Calling WaitNamedPipe again");
                            // A busy pipe costs up to 10 seconds of waiting for a free instance
                            // plus a further 200 ms, so each retry takes at most about 10.2
                            // seconds before CreateFile runs again.
                            Worked = WindowsAPIFunctions.WaitNamedPipe(FormPipeName(ServerName, BravarioServerConnect.MainPipe, ""), 10000);
                            if (!Worked)
                            {
                                Forklift.LogMessage(String.Format("WaitNamedPipe [2] returned error, GLE={0}", Marshal.GetLastWin32Error()));
                            }
                            // Wait a bit for server to clear pipe
                            WindowsAPIFunctions.Sleep(200U);
                        }
                        else
                        {
                            Forklift.LogMessage("I don't think we'll reach here");
                            break;
                        }

                        // Bravario server not ready, loop and wait
                    }

                    // ErrorCount also goes up after a successful open, so the log line that
                    // follows shows ErrorCount=1 when the first attempt worked.
                    ErrorCount++;

                    Forklift.LogMessage(String.Format("PipeHandle={0} ErrorCount={1}", PipeHandle, ErrorCount));
                }

                // This line is logged even when every attempt failed; the check just after it
                // decides whether any request is sent.
                Forklift.LogMessage("============== Opened pipe");

                // On this path the method returns false without throwing. The finally that closes
                // the main pipe belongs to the else branch, so it is never entered here.
                if (PipeHandle == InvalidHandleValue)
                {
                    Forklift.LogMessage(String.Format("CreateFile failed [2], GLE={0}", Marshal.GetLastWin32Error()));
                }
                else try
                {
                    BytesWritten = 0;

                    // The empty server name makes FormPipeName return the bare root plus GUID, the
                    // form the server needs to create the pipe. ClientPipeName wraps that same
                    // name in \\server\pipe\ for this side to open.
                    string PipeName = FormPipeName("", BravarioServerConnect.FilePipe, Guid.NewGuid().ToString());
                    string ClientPipeName = FormPipeName(ServerName, PipeName, "");

                    // The request is "1", "SendFile" and three Name=Value fields. The code that
                    // follows waits for the server to create PipeName, reads the file body from
                    // it, and then reads a status reply from the main pipe.
                    string Message = BravarioUtilityFunctions.JoinStrings(new string[] { "1",
                                                     "SendFile",
                                                     "Agency=" + Agency,
                                                     "FileName=" + RemoteFileName,
                                                     "PipeName=" + PipeName });

                    // The message goes out as ASCII, so any character outside that range in Agency
                    // or RemoteFileName is sent as "?".
                    byte[] MessageToWrite = System.Text.Encoding.ASCII.GetBytes(Message + "\0");
                    Forklift.LogMessage("============== Asking for file");
                    bool Succeeded = WindowsAPIFunctions.WriteFile(PipeHandle, MessageToWrite, (uint)Message.Length, out BytesWritten, 0);

                    if (Succeeded)
                    {
                        Forklift.LogMessage(String.Format("============== Waiting for the pipe \"{0}\" to exist", ClientPipeName));

                        // Up to 20 waits of as much as 10 seconds each, with a 100 ms pause after
                        // each failure. This loop only waits: if the pipe never appears,
                        // PipeIsReady stays false and the CreateFile loop below still runs and
                        // produces the error.
                        bool PipeIsReady = false;
                        ErrorCount = 0;
                        while (!PipeIsReady && ErrorCount < 20)
                        {
                            Worked = WindowsAPIFunctions.WaitNamedPipe(ClientPipeName, 10000);

                            if (!Worked)
                            {
                                GLE = unchecked((uint)Marshal.GetLastWin32Error());
                                Forklift.LogMessage(String.Format("WaitNamedPipe [3] returned error, GLE={0}", GLE));
                                System.Threading.Thread.Sleep(100);
                                ErrorCount++;
                            }
                            else
                            {
                                PipeIsReady = true;
                            }
                        }

                        // Same retry rule as for the main pipe: up to 100 attempts, a further wait
                        // only on ERROR_PIPE_BUSY, and an immediate stop on any other error.
                        ErrorCount = 0;
                        IntPtr FilePipeHandle = InvalidHandleValue;
                        while (FilePipeHandle == InvalidHandleValue && ErrorCount < 100)
                        {
                            FilePipeHandle = WindowsAPIFunctions.CreateFile(
                                ClientPipeName,
                                FileAccess.Read | FileAccess.Write,
                                FileShare.None,
                                IntPtr.Zero,
                                FileMode.Open,
                                0,
                                IntPtr.Zero);

                            if (FilePipeHandle == InvalidHandleValue)
                            {
                                GLE = unchecked((uint)Marshal.GetLastWin32Error());
                                Forklift.LogMessage(String.Format("CreateFile failed [3], GLE={0}", GLE));

                                if (GLE == 231) // All pipe instances are busy
                                {
                                    Forklift.LogMessage("Calling WaitNamedPipe again");
                                    // A busy file pipe gets the same 10-second wait plus 200 ms
                                    // pause as a busy main pipe before the next CreateFile.
                                    Worked = WindowsAPIFunctions.WaitNamedPipe(ClientPipeName, 10000);
                                    if (!Worked)
                                    {
                                        Forklift.LogMessage(String.Format("WaitNamedPipe [4] returned error, GLE={0}", Marshal.GetLastWin32Error()));
                                    }
                                    // Wait a bit for server to clear pipe
                                    WindowsAPIFunctions.Sleep(200U);
                                }
                                else
                                {
                                    break;
                                }
                            }

                            ErrorCount++;
                        }

                        uint FileBytes = 0;
                        // Unlike a main pipe that cannot be opened, a file pipe that cannot be
                        // opened throws; the outer finally still closes the main pipe handle on
                        // the way out.
                        if (FilePipeHandle == InvalidHandleValue)
                        {
                            GLE = unchecked((uint)Marshal.GetLastWin32Error());
                            Forklift.LogMessage(String.Format("CreateFile failed [4], GLE={0}", GLE));
                            throw new BravarioServerConnectException("RetrieveFile: CreateFile failed, GLE=" + GLE);
                        }
                        else try
                        {
                            // The buffer is sized from the FileSize that GetFileFramework read
                            // from the server's first reply, so the whole file is held in memory
                            // before it is written.
                            byte[] FileBuffer = new byte[FileSize];

                            // Its return value is not needed: in full-buffer mode it either fills
                            // FileBuffer completely or throws, and a throw skips the file write
                            // and leaves Result false.
                            WaitForPipeData(FilePipeHandle, FileBuffer, FileSize, ref FileBytes, RETRIEVE_FILE_TIMEOUT, true);

                            // Write the file
                            using (FileStream SaveStream = new FileStream(LocalFileName, FileMode.Create, FileAccess.Write))
                            {
                                // FileMode.Create replaces any existing file at LocalFileName.
                                // GetFileFramework passes a new GUID-named temp path, so the name
                                // does not collide with earlier downloads.
                                SaveStream.Write(FileBuffer, 0, (int)FileBytes);
                            }

                            // Result turns true once the file is on disk, before the main pipe's
                            // status is read; a reported Exception afterwards still throws, so
                            // callers never receive true in that case.
                            Result = true;
                        }
                        finally
                        {
                            // Clean up the file pipe
                            WindowsAPIFunctions.DisconnectNamedPipe(FilePipeHandle);
                            WindowsAPIFunctions.CloseHandle(FilePipeHandle);
                        }

                        // Read any error message the main pipe thinks we might have had
                        byte[] MessageBuffer = new byte[4096];
                        uint MessageBytes = 0;
                        // The status reply is read after the file pipe is closed and waits at most
                        // 10 seconds; a missing reply throws a timeout even though the file has
                        // already been written.
                        WaitForPipeData(PipeHandle, MessageBuffer, 4096, ref MessageBytes, 10000, false);
                        string ReturnMessage = System.Text.Encoding.ASCII.GetString(MessageBuffer, 0, (int)MessageBytes);
                        // StringToCollection parses the reply text into name/value pairs. Only the
                        // "Exception" value is checked, and an empty or absent one counts as
                        // success.
                        string ReturnException = BravarioUtilityFunctions.StringToCollection(ReturnMessage).Get("Exception");
                        if (ReturnException != null && ReturnException != "")
                        {
                            throw new BravarioServerConnectException("RetrieveFile: " + ReturnException);
                        }
                    } // success == write msg
                    else
                    {
                        // A failed request write throws, unlike a failed open of the main pipe,
                        // which returns false.
                        GLE = unchecked((uint)Marshal.GetLastWin32Error());
                        Forklift.LogMessage(String.Format("WriteFile failed, GLE={0}", GLE));
                        throw new BravarioServerConnectException("RetrieveFile: WriteFile failed, GLE=" + GLE);
                    }
                } // if didn't create main pipe
                finally
                {
                    // Close main pipe
                    WindowsAPIFunctions.DisconnectNamedPipe(PipeHandle);
                    WindowsAPIFunctions.CloseHandle(PipeHandle);
                }
            }
            catch (Exception E)
            {
                // Exceptions from WaitForPipeData, the file write and the status check are all
                // logged once more here before being rethrown.
                Forklift.LogException(E);
                throw E;
            }
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    /// <summary>
    /// Runs one request that produces a file. It sends Message on the main pipe, reads a reply
    /// holding FileName and FileSize, closes that connection, then calls RetrieveFile to copy the
    /// named server file to a GUID-named file in the temp folder with the given Extension. The
    /// result has FileName set to that local path and FileSize to the size the server reported.
    /// Agency is used only in the SendFile request that RetrieveFile makes.
    /// </summary>
    public static NameValueCollection GetFileFramework(String ServerName, String Agency, String Extension, String[] Message)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 330, 1, String.Format("BravarioServerConnect.GetFileFramework(...)"));

            try
            {
                string FileName = "";
                string FilePath = "";
                uint FileSize = 0;

                IntPtr PipeHandle = IntPtr.Zero;
                uint GLE;
                uint BytesWritten;

                Forklift.LogMessage(String.Format("Creating pipe \"{0}\"", FormPipeName(ServerName, BravarioServerConnect.MainPipe, "")));

                IntPtr InvalidHandleValue = new IntPtr(-1);
                int ErrorCount = 0;

                // Opening loop: on the first attempt only, a logon failure (1326) or access denied
                // (5) triggers ConnectToServer and another try. Otherwise the loop stops on a
                // valid handle or once ErrorCount exceeds 20, which allows up to 22 CreateFile
                // calls. It pauses 300 ms only after ERROR_PIPE_BUSY; other errors retry at once.
                while (true)
                {
                    PipeHandle = WindowsAPIFunctions.CreateFile
                    (
                        FormPipeName(ServerName, BravarioServerConnect.MainPipe, ""),
                        FileAccess.Read | FileAccess.Write,
                        FileShare.None,
                        IntPtr.Zero,
                        FileMode.Open,
                        0,
                        IntPtr.Zero
                    );

                    GLE = unchecked((uint)Marshal.GetLastWin32Error());

                    if (PipeHandle == InvalidHandleValue && (GLE == 1326 || GLE == 5) && ErrorCount < 1)
                    {
                        // Incorrect username/password
                        ConnectToServer(ServerName);
                    }
                    else
                    {
                        if (ErrorCount > 20 || PipeHandle != InvalidHandleValue)
                        {
                            break;
                        }

                        if (GLE == 231)
                        {
                            System.Threading.Thread.Sleep(300);
                        }
                    }

                    ErrorCount++;
                }

                // The handle may still be invalid after the loop; this throws, unlike
                // RetrieveFile, which returns false for the same failure.
                if (PipeHandle == InvalidHandleValue)
                {
                    Forklift.LogMessage(String.Format("CreateFile failed, GLE={0}", Marshal.GetLastWin32Error()));
                    GLE = unchecked((uint)Marshal.GetLastWin32Error());
                    throw new BravarioServerConnectException("BravarioServerConnect.GetFileFramework: CreateFile failed, GLE=" + GLE);
                }
                else
                {
                    // Send the message
                    BytesWritten = 0;

                    // JoinStrings turns the array into one request string; GetInformationFramework
                    // and RetrieveFile join their messages the same way, so every request shares
                    // one framing.
                    string Messages = BravarioUtilityFunctions.JoinStrings(Message);
                    byte[] MessageToWrite = System.Text.Encoding.ASCII.GetBytes(Messages + "\0");
                    bool Succeeded = WindowsAPIFunctions.WriteFile(PipeHandle, MessageToWrite, (uint)Messages.Length, out BytesWritten, 0);

                    // The write result is checked inside this try so that the throw for a failed
                    // write still passes through the finally that closes the pipe.
                    try
                    {
                        if (Succeeded)
                        {
                            // Now we need to read reply, get the file
                            byte[] InBuffer = new byte[4096];
                            uint BytesRead = 0;

                            // The reply is any pending data up to 4096 bytes within 10 seconds;
                            // BreakString then splits it into lines for the option lookups.
                            WaitForPipeData(PipeHandle, InBuffer, 4096, ref BytesRead, 10000, false);
                            string TempString = System.Text.Encoding.ASCII.GetString(InBuffer, 0, (int)BytesRead);
                            List<string> Reply = BravarioUtilityFunctions.BreakString(TempString);

                            // FileName is the server's own name for the file. It is sent back in
                            // the SendFile request and never appears in the returned collection.
                            FileName = GetOptionString("FileName", 0, "", Reply);
                            // GetOptionInteger gives 0 when FileSize is absent or empty and throws
                            // on non-numeric text; the cast then gives the unsigned size that
                            // sizes the receive buffer.
                            FileSize = (uint)GetOptionInteger("FileSize", 0, 0, Reply);
                        }
                        else
                        {
                            Forklift.LogMessage(String.Format("WriteFile failed, GLE={0}", Marshal.GetLastWin32Error()));
                            GLE = unchecked((uint)Marshal.GetLastWin32Error());
                            throw new BravarioServerConnectException("BravarioServerConnect.GetFileFramework: WriteFile failed, GLE=" + GLE);
                        }
                    }
                    finally
                    {
                        // The main pipe is closed before RetrieveFile opens a new connection to it,
                        // also when the reply fails. That frees the instance for the second request.
                        WindowsAPIFunctions.DisconnectNamedPipe(PipeHandle);
                        WindowsAPIFunctions.CloseHandle(PipeHandle);
                    }

                    // The file is requested only when a name came back and the size is nonzero;
                    // otherwise FileName in the result stays empty and no second connection is
                    // made.
                    if (FileName != "" && FileSize != 0)
                    {
                        // Path.GetTempPath ends with a separator, so this yields a path such as
                        // the temp folder, a GUID, then ".pdf"; the GUID keeps downloads from
                        // sharing a file.
                        FilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + "." + Extension;
                        bool Worked = RetrieveFile(ServerName, Agency, FileName, FilePath, FileSize);
                        if (!Worked)
                        {
                            // RetrieveFile returns false only when it could not open the main
                            // pipe. The empty FileName tells the caller no file exists, while
                            // FileSize still carries the reported size.
                            FilePath = "";
                            Forklift.LogMessage("RetrieveFile failed");
                        }
                    }

                    Result.Add("FileName", FilePath);
                    Result.Add("FileSize", FileSize.ToString());
                }
            }
            catch (Exception E)
            {
                Forklift.LogException(E);
                throw E;
            }
        }
        finally
        {
            // Get returns null here if an exception left Result empty, so the exit log receives
            // null in that case.
            Forklift.ExitFunction(Result.Get("FileName"));
        }

        return Result;
    }

    /// <summary>
    /// Called from the opening loops of GetFileFramework and GetInformationFramework on a
    /// first-attempt 1326 or 5 error, before the same CreateFile is tried again.
    /// </summary>
    private static void ConnectToServer(string ServerName) {
    } 

    /// <summary>
    /// Opens the main pipe, or the runner pipe when UseRunnerPipe is set. It sends the joined
    /// Message and returns up to 4096 bytes of ASCII reply. A failed write throws, as in
    /// GetFileFramework. Agency is not used inside this method.
    /// </summary>
    public static string GetInformationFramework(String ServerName, String Agency, String[] Message, bool UseRunnerPipe = false)
    {
        string Result = "";

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 397, 1, String.Format("BravarioServerConnect.GetInformationFramework(...)"));

            try
            {
                IntPtr PipeHandle = IntPtr.Zero;
                uint GLE;
                uint BytesWritten;

                Forklift.LogMessage(String.Format("Creating pipe \"{0}\"", FormPipeName(ServerName, UseRunnerPipe ? BravarioServerConnect.RunnerPipe : BravarioServerConnect.MainPipe, "")));

                IntPtr InvalidHandleValue = new IntPtr(-1);
                int ErrorCount = 0;

                Forklift.LogMessage("Trying to open pipe \"" + FormPipeName(ServerName, UseRunnerPipe ? BravarioServerConnect.RunnerPipe : BravarioServerConnect.MainPipe, "") + "\"");

                // Same opening loop as GetFileFramework: one ConnectToServer call for 1326 or 5 on
                // the first attempt, up to 22 CreateFile calls in all, and a 300 ms pause only
                // after ERROR_PIPE_BUSY.
                while (true)
                {
                    PipeHandle = WindowsAPIFunctions.CreateFile
                    (
                        FormPipeName(ServerName, UseRunnerPipe ? BravarioServerConnect.RunnerPipe : BravarioServerConnect.MainPipe, ""),
                        FileAccess.Read | FileAccess.Write,
                        FileShare.None,
                        IntPtr.Zero,
                        FileMode.Open,
                        0,
                        IntPtr.Zero
                    );
                    // The error code is captured right after CreateFile and before logging, since
                    // that is the value the branch below tests.
                    GLE = unchecked((uint)Marshal.GetLastWin32Error());
                    Forklift.LogMessage("PipeHandle=" +
                                        PipeHandle.ToString() +
                                        " GLE=" +
                                        GLE.ToString());

                    if (PipeHandle == InvalidHandleValue && (GLE == 1326 || GLE == 5) && ErrorCount < 1)
                    {
                        // Incorrect username/password
                        ConnectToServer(ServerName);
                    }
                    else
                    {
                        if (ErrorCount > 20 || PipeHandle != InvalidHandleValue)
                        {
                            break;
                        }

                        if (GLE == 231)
                        {
                            System.Threading.Thread.Sleep(300);
                        }
                    }

                    ErrorCount++;
                }

                // An invalid handle throws before the try/finally, so nothing is closed on this
                // path.
                if (PipeHandle == InvalidHandleValue)
                {
                    Forklift.LogMessage(String.Format("CreateFile failed, GLE={0}", Marshal.GetLastWin32Error()));
                    GLE = unchecked((uint)Marshal.GetLastWin32Error());
                    throw new BravarioServerConnectException("BravarioServerConnect.GetInformationFramework: CreateFile failed, GLE=" + GLE);
                }
                else try
                {
                    // Send the message
                    BytesWritten = 0;

                    string Messages = BravarioUtilityFunctions.JoinStrings(Message);
                    byte[] MessageToWrite = System.Text.Encoding.ASCII.GetBytes(Messages + "\0");
                    bool Succeeded = WindowsAPIFunctions.WriteFile(PipeHandle, MessageToWrite, (uint)Messages.Length, out BytesWritten, 0);

                    if (Succeeded)
                    {
                        // Now we need to read reply
                        byte[] InBuffer = new byte[4096];
                        uint BytesRead = 0;

                        // A missing reply within 10 s throws out of WaitForPipeData. The handle is
                        // still closed below on that path.
                        WaitForPipeData(PipeHandle, InBuffer, 4096, ref BytesRead, 10000, false);

                        // Only the bytes actually read are decoded, so the string ends where the
                        // reply ends; a reply longer than 4096 bytes comes back cut off.
                        Result = System.Text.Encoding.ASCII.GetString(InBuffer, 0, (int)BytesRead);
                    }
                    else
                    {
                        Forklift.LogMessage(String.Format("WriteFile failed, GLE={0}", Marshal.GetLastWin32Error()));
                        GLE = unchecked((uint)Marshal.GetLastWin32Error());
                        throw new BravarioServerConnectException("BravarioServerConnect.GetInformationFramework: WriteFile failed, GLE=" + GLE);
                    }
                }
                finally
                {
                    WindowsAPIFunctions.DisconnectNamedPipe(PipeHandle);
                    WindowsAPIFunctions.CloseHandle(PipeHandle);
                }
            }
            catch (Exception E)
            {
                Forklift.LogException(E);
                throw E;
            }
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    #endregion

    #region User Functions

    /// <summary>
    /// This and the other int overloads below use the connection ID only to pick a server name,
    /// which GetServerName(int) always resolves to the local machine.
    /// </summary>
    public static NameValueCollection RequestRestart(int ConnectionID, string Agency)
    {
        return RequestRestart(GetServerName(ConnectionID), Agency);
    }

    /// <summary>
    /// Sends the single-element message "B" on the runner pipe rather than the usual "1" plus a
    /// command name. The reply is parsed into the collection and any Exception value is logged.
    /// </summary>
    public static NameValueCollection RequestRestart(String ServerName, String Agency)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            string[] Message = new string[] { "B" };
            string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, true);

            // FillCollection parses the reply text into Result. This shape, a call to
            // GetInformationFramework, then FillCollection, then CheckReturns, repeats in most
            // methods below.
            BravarioUtilityFunctions.FillCollection(Result, TempString);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("RequestRestart exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        // CheckReturns runs outside the try, so it sees only replies that arrived; a pipe failure
        // has already thrown by this point.
        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection GetBuildNumber(int ConnectionID, string Agency)
    {
        return GetBuildNumber(GetServerName(ConnectionID), Agency);
    }

    /// <summary>
    /// Asks the main pipe for "BuildNumber". A failure is logged twice, once with type and message
    /// and once through LogException, before reaching the caller.
    /// </summary>
    public static NameValueCollection GetBuildNumber(String ServerName, String Agency)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 465, 1, "BravarioServerConnect.GetBuildNumber(...)");

            try
            {
                try
                {
                    // The agency travels inside the message as a field; the empty Agency argument
                    // given to GetInformationFramework has no effect on the request.
                    string[] Message = new string[] { "1", "BuildNumber", "Agency=" + Agency };
                    string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

                    BravarioUtilityFunctions.FillCollection(Result, TempString);
                }
                catch (Exception E)
                {
                    Forklift.LogMessage(String.Format("GetBuildNumber exception: {0} {1}", E.GetType(), E.Message));
                    throw E;
                }

                BravarioServerConnect.CheckReturns(Result);
            }
            catch (Exception E)
            {
                Forklift.LogException(E);
                throw E;
            }
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static string NologPing(int ConnectionID, string Agency)
    {
        return NologPing(GetServerName(ConnectionID), Agency);
    }

    /// <summary>
    /// Returns the raw reply text unparsed, so no collection is built and no Exception check is
    /// made; failing to reach the server still throws.
    /// </summary>
    public static string NologPing(String ServerName, String Agency)
    {
        string Result = "";

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 465, 1, "BravarioServerConnect.NologPing(...)");

            try
            {
                string[] Message = new string[] { "1", "NologPing", "Agency=" + Agency };
                Result = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);
            }
            catch (Exception E)
            {
                Forklift.LogException(E);
                throw E;
            }
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection GetNextPolicyNumber(int ConnectionID, string Agency, string Client, TPolicyType PolicyType)
    {
        return GetNextPolicyNumber(GetServerName(ConnectionID), Agency, Client, PolicyType);
    }

    /// <summary>
    /// PolicyType goes out as whatever its ToString returns, and the reply is parsed into the
    /// collection like the other requests.
    /// </summary>
    public static NameValueCollection GetNextPolicyNumber(String ServerName, String Agency, String Client, TPolicyType PolicyType)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            string[] Message = new string[] { "1", "GetNextPolicyNumber", "Agency=" + Agency, "Client=" + Client, "PolicyType=" + PolicyType.ToString() };
            string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

            BravarioUtilityFunctions.FillCollection(Result, TempString);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("GetNextPolicyNumber exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection BravarioServerExit(int ConnectionID, string Agency)
    {
        return BravarioServerExit(GetServerName(ConnectionID), Agency);
    }

    /// <summary>
    /// Sends "Exit". The call still waits up to 10 seconds for a reply and throws if none arrives.
    /// </summary>
    public static NameValueCollection BravarioServerExit(String ServerName, String Agency)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 465, 1, "BravarioServerConnect.BravarioServerExit(...)");

            try
            {
                string[] Message = new string[] { "1", "Exit", "Agency=" + Agency };
                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("BravarioServerExit exception: {0} {1}", E.GetType(), E.Message));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection BravarioServerSleep(int ConnectionID, string Agency, int Milliseconds)
    {
        return BravarioServerSleep(GetServerName(ConnectionID), Agency, Milliseconds);
    }

    /// <summary>
    /// Sends "SleepABit" with Milliseconds as a field; the wait for the reply is still the fixed 10
    /// seconds of GetInformationFramework.
    /// </summary>
    public static NameValueCollection BravarioServerSleep(String ServerName, String Agency, int Milliseconds)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServerConnect.BravarioServerSleep(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\bravario-server.cs", 1796);

            try
            {
                string[] Message = new string[] { "1", "SleepABit", "Agency=" + Agency, "Milliseconds=" + Milliseconds.ToString() };
                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            catch (Exception E)
            {
                Forklift.LogException(E);
                throw E;
            }
            finally
            {
                // Here the exit log is written in the inner finally, before the outer catch logs
                // again and before CheckReturns runs.
                Forklift.ExitFunction(Result);
            }
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("BravarioServerSleep exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection GetClientStatementPDF(int ConnectionID, string Agency, string Client)
    {
        return GetClientStatementPDF(GetServerName(ConnectionID), Agency, Client);
    }

    /// <summary>
    /// Agency and Client must be non-blank before any pipe work starts; a null argument makes Trim
    /// throw a NullReferenceException instead. Client is sent as both FirstClient and LastClient,
    /// so the range covers one client, and the file is saved with a .pdf extension.
    /// </summary>
    public static NameValueCollection GetClientStatementPDF(String ServerName, String Agency, String Client)
    {
        NameValueCollection Result = null;

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 233, 1, String.Format("BravarioServerConnect.GetClientStatementPDF(Agency='{0}', Client='{1}')",
                Agency, Client));

            try
            {
                if (Agency.Trim() == "") throw new BravarioServerConnectException("GetClientStatementPDF: No agency specified");
                if (Client.Trim() == "") throw new BravarioServerConnectException("GetClientStatementPDF: No client specified");

                string[] Message = new string[] { "1", "ClientStatement", "Agency=" + Agency, "FirstClient=" + Client, "LastClient=" +
                    Client, "StatementDefaultExpansion=sdeExpandNone" };

                // The returned FileName is a local temp path, or empty when the server named no
                // file.
                Result = GetFileFramework(ServerName, Agency, "pdf", Message);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("GetClientStatementPDF exception: {0} {1}", E.GetType(), E.Message));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection GetInvoicePDF(int ConnectionID, string Agency, string Invoice, bool Binder)
    {
        return GetInvoicePDF(GetServerName(ConnectionID), Agency, Invoice, Binder);
    }

    /// <summary>
    /// Checks Agency and Invoice, then requests "MakeInvoicePDF"; Binder is encoded as "T" or "F",
    /// the same form GetOptionBool reads back.
    /// </summary>
    public static NameValueCollection GetInvoicePDF(String ServerName, String Agency, String Invoice, bool Binder)
    {
        NameValueCollection Result = null;

        try
        {
            if (Agency.Trim() == "") throw new BravarioServerConnectException("GetClientStatementPDF: No agency specified");
            if (Invoice.Trim() == "") throw new BravarioServerConnectException("GetClientStatementPDF: No invoice specified");

            string[] Message = new string[] { "1", "MakeInvoicePDF", "Agency=" + Agency, "Invoice=" + Invoice, "Binder=" + (Binder ? "T" : "F") };

            Result = GetFileFramework(ServerName, Agency, "pdf", Message);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("GetInvoicePDF exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection GetFormPDF(int ConnectionID, String Agency, String Client, String Policy, String HolderNumber,
                                                 int RiskSeq, int PolicySeq, int FormNumber, bool NoHolders)
    {
        return GetFormPDF(GetServerName(ConnectionID), Agency, Client, Policy, HolderNumber, RiskSeq, PolicySeq,
                          FormNumber, NoHolders);
    }

    /// <summary>
    /// Only Agency is checked; Client, Policy and HolderNumber go out as given, blank or not. The
    /// integers are sent in their ToString form and NoHolders as "T" or "F".
    /// </summary>
    public static NameValueCollection GetFormPDF(String ServerName, String Agency, String Client, String Policy, String HolderNumber,
                                                 int RiskSeq, int PolicySeq, int FormNumber, bool NoHolders)
    {
        NameValueCollection Result = null;

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 407, 1, String.Format("BravarioServerConnect.GetFormPDF(Agency='{0}', Client='{1}', Policy='{2}', ..., RiskSeq='{3}', PolicySeq='{4}', FormNumber='{5}', ...)", 
                Agency, Client, Policy, RiskSeq, PolicySeq, FormNumber));

            try
            {
                try
                {
                    if (Agency.Trim() == "") throw new BravarioServerConnectException("GetFormPDF: No agency specified");

                    string[] Message = new string[] {
                        "1", "MakeFormPDF",
                        "Agency=" + Agency, "Client=" + Client, "Policy=" + Policy,
                        "HolderNumber=" + HolderNumber, "RiskSeq=" + RiskSeq.ToString(), "PolicySeq=" + PolicySeq.ToString(),
                        "FormNumber=" + FormNumber.ToString(), "NoHolders=" + (NoHolders ? "T" : "F")
                    };

                    Result = GetFileFramework(ServerName, Agency, "pdf", Message);
                }
                catch (Exception E)
                {
                    Forklift.LogMessage(String.Format("GetFormPDF exception: {0} {1}", E.GetType(), E.Message));
                    throw E;
                }

                BravarioServerConnect.CheckReturns(Result);
            }
            catch(Exception E0)
            {
                Forklift.LogException(E0);
                throw E0;
            }
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection AttachFormPDF(int ConnectionID, String Agency, String Client, String Policy, string HolderNumber,
                                                 int RiskSeq, int PolicySeq, int FormNumber, bool NoHolders)
    {
        return AttachFormPDF(GetServerName(ConnectionID), Agency, Client, Policy, HolderNumber, RiskSeq, PolicySeq, 
                            FormNumber, NoHolders);
    }

    /// <summary>
    /// Sends the same fields as GetFormPDF, but under "AttachFormPDF" and through
    /// GetInformationFramework, so no file is downloaded and the result is the parsed reply.
    /// </summary>
    public static NameValueCollection AttachFormPDF(String ServerName, String Agency, String Client, String Policy, string HolderNumber, int RiskSeq,
                                                    int PolicySeq, int FormNumber, bool NoHolders)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 407, 1, String.Format("BravarioServerConnect.AttachFormPDF(Agency='{0}', Client='{1}', Policy='{2}', ..., RiskSeq='{3}', PolicySeq='{4}', FormNumber='{5}', ...)",
                Agency, Client, Policy, RiskSeq, PolicySeq, FormNumber));

            try
            {
                try
                {
                    if (Agency.Trim() == "") throw new BravarioServerConnectException("AttachFormPDF: No agency specified");

                    string[] Message = new string[] {
                        "1", "AttachFormPDF", 
                        "Agency=" + Agency, "Client=" + Client, "Policy=" + Policy, 
                        "HolderNumber=" + HolderNumber, "RiskSeq=" + RiskSeq.ToString(), "PolicySeq=" + PolicySeq.ToString(), 
                        "FormNumber=" + FormNumber.ToString(), "NoHolders=" + (NoHolders ? "T" : "F")
                    };
                    string TempString = GetInformationFramework(ServerName, Agency, Message, false);

                    BravarioUtilityFunctions.FillCollection(Result, TempString);
                }
                catch (Exception E)
                {
                    Forklift.LogMessage(String.Format("AttachFormPDF exception: {0} {1}", E.GetType(), E.Message));
                    throw E;
                }

                BravarioServerConnect.CheckReturns(Result);
            }
            catch(Exception E0)
            {
                Forklift.LogException(E0);
                throw E0;
            }
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection GetCashReceiptPDF(int ConnectionID, String Agency, String Cash)
    {
        return GetCashReceiptPDF(GetServerName(ConnectionID), Agency, Cash);
    }

    /// <summary>
    /// No argument checks here: blank values go to the server as they are, under
    /// "MakeCashReceiptPDF" with Cash sent as CashNumber.
    /// </summary>
    public static NameValueCollection GetCashReceiptPDF(String ServerName, String Agency, String Cash)
    {
        NameValueCollection Result = null;

        try
        {
            string[] Message = new string[] { "1", "MakeCashReceiptPDF", "Agency=" + Agency, "CashNumber=" + Cash };

            Result = GetFileFramework(ServerName, Agency, "pdf", Message);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("GetCashReceiptPDF exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection GetClientStatementJSON(int ConnectionID, string Agency, string Client)
    {
        return GetClientStatementJSON(GetServerName(ConnectionID), Agency, Client);
    }

    /// <summary>
    /// Same request shape as GetClientStatementPDF, under "ClientStatementJSON", with the download
    /// saved under a .json extension.
    /// </summary>
    public static NameValueCollection GetClientStatementJSON(String ServerName, String Agency, String Client)
    {
        NameValueCollection Result = null;

        try
        {
            if (Agency.Trim() == "") throw new BravarioServerConnectException("GetClientStatementJSON: No agency specified");
            if (Client.Trim() == "") throw new BravarioServerConnectException("GetClientStatementJSON: No client specified");

            string[] Message = new string[] { "1", "ClientStatementJSON", "Agency=" + Agency, "FirstClient=" + Client, "LastClient=" +
                Client, "StatementDefaultExpansion=sdeExpandNone" };

            Result = GetFileFramework(ServerName, Agency, "json", Message);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("GetClientStatementJSON exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection GetDownloadJSON(int ConnectionID, string Agency, int DownloadSeq, int DownloadItemSeq)
    {
        return GetDownloadJSON(GetServerName(ConnectionID), Agency, DownloadSeq, DownloadItemSeq);
    }

    /// <summary>
    /// Sends both sequence numbers as text under "DownloadToJSON" and downloads the result as a
    /// .json temp file.
    /// </summary>
    public static NameValueCollection GetDownloadJSON(String ServerName, String Agency, int DownloadSeq, int DownloadItemSeq)
    {
        NameValueCollection Result = null;

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 517, 1, String.Format("BravarioServerConnect.GetDownloadJSON(Agency='{0}', DownloadSeq='{1}', DownloadItemSeq='{2}')",
                Agency, DownloadSeq, DownloadItemSeq));

            try
            {
                // Only Agency is checked; sequence numbers of zero or below are sent as they are.
                if (Agency.Trim() == "") throw new BravarioServerConnectException("GetDownloadJSON: No agency specified");

                string[] Message = new string[] { "1", "DownloadToJSON", "Agency=" + Agency, "DownloadSeq=" + DownloadSeq.ToString(),
                    "DownloadItemSeq=" + DownloadItemSeq.ToString() };

                Result = GetFileFramework(ServerName, Agency, "json", Message);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("GetDownloadJSON exception: {0} {1}", E.GetType(), E.Message));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection FixPolicyTotals(int ConnectionID, String Agency, String PolicyNumber)
    {
        return FixPolicyTotals(GetServerName(ConnectionID), Agency, PolicyNumber);
    }

    /// <summary>
    /// Sends "FixPolicyTotals" with the policy number and returns the parsed reply.
    /// </summary>
    public static NameValueCollection FixPolicyTotals(String ServerName, String Agency, String PolicyNumber)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            string[] Message = new string[] { "1", "FixPolicyTotals", "Agency=" + Agency, "PolicyNumber=" + PolicyNumber };
            string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

            BravarioUtilityFunctions.FillCollection(Result, TempString);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("FixPolicyTotals exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection CopyForm(int ConnectionID, String Agency, String OldClient, String NewClient,
    String OldPolicy, String NewPolicy, int OldPolicySeq, int NewPolicySeq, int FormNumber, int OldRiskSeq, bool MoveBundle)
    {
        return CopyForm(GetServerName(ConnectionID), Agency, OldClient, NewClient, OldPolicy, NewPolicy, OldPolicySeq,
                NewPolicySeq, FormNumber, OldRiskSeq, MoveBundle);
    }

    /// <summary>
    /// Each old/new pair goes out as separate fields and MoveBundle as "T" or "F"; none of the
    /// values are checked here.
    /// </summary>
    public static NameValueCollection CopyForm(String ServerName, String Agency, String OldClient, String NewClient,
                        String OldPolicy, String NewPolicy, int OldPolicySeq, int NewPolicySeq, int FormNumber, int OldRiskSeq, bool MoveBundle)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            string[] Message = new string[] { "1", "CopyForm", "Agency=" + Agency, "OldClient=" + OldClient, "NewClient=" + NewClient
                , "OldPolicy=" + OldPolicy, "NewPolicy=" + NewPolicy, "OldPolicySeq=" + OldPolicySeq.ToString()
                , "NewPolicySeq=" + NewPolicySeq.ToString(), "FormNumber=" + FormNumber.ToString()
                , "OldRiskSeq=" + OldRiskSeq.ToString()
                , "MoveBundle=" + (MoveBundle ? "T" : "F") 
            };
            string TempString = GetInformationFramework(ServerName, "", Message, false);

            BravarioUtilityFunctions.FillCollection(Result, TempString);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("CopyForm exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection RebuildKeywords(int ConnectionID, string Agency, int Options)
    {
        return RebuildKeywords(GetServerName(ConnectionID), Agency, Options);
    }

    /// <summary>
    /// Options is sent as decimal text and is not interpreted on this side.
    /// </summary>
    public static NameValueCollection RebuildKeywords(String ServerName, String Agency, int Options)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            string[] Message = new string[] { "1", "RebuildKeywords", "Agency=" + Agency, "Options=" + Options.ToString() };
            string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

            BravarioUtilityFunctions.FillCollection(Result, TempString);
        }
        catch (Exception E)
        {
            Forklift.LogMessage(String.Format("RebuildKeywords exception: {0} {1}", E.GetType(), E.Message));
            throw E;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection ChangePolicyNumber(int ConnectionID, String Agency, String OldPolicyNumber, String NewPolicyNumber, String NewCompany)
    {
        return ChangePolicyNumber(GetServerName(ConnectionID), Agency, OldPolicyNumber, NewPolicyNumber, NewCompany);
    }

    /// <summary>
    /// ExitFunction runs in the inner finally, so it logs before the outer catch reports any
    /// failure and before CheckReturns looks at the reply.
    /// </summary>
    public static NameValueCollection ChangePolicyNumber(String ServerName, String Agency, String OldPolicyNumber, String NewPolicyNumber, String NewCompany)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 538, 1, String.Format("BravarioServerConnect.ChangePolicyNumber(Agency={0}, OldPolicyNumber={1}, NewPolicyNumber={2}, NewCompany={3})",
                Agency, OldPolicyNumber, NewPolicyNumber, NewCompany));
            try
            {
                string[] Message = new string[] { "1", "ChangePolicyNumber", "Agency=" + Agency, "OldPolicyNumber=" + OldPolicyNumber, "NewPolicyNumber=" + NewPolicyNumber, "NewCompany=" + NewCompany };
                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            finally
            {
                Forklift.ExitFunction(Result);
            }
        }
        catch(Exception E1)
        {
            Forklift.LogMessage(String.Format("ChangePolicyNumber exception: {0} {1}", E1.GetType(), E1.Message));
            throw E1;
        }

        BravarioServerConnect.CheckReturns(Result);

        return Result;
    }

    public static NameValueCollection ChangePolicyClient(int ConnectionID, String Agency, String PolicyNumber, int PolicySeq, String NewClientNumber)
    {
        return ChangePolicyClient(GetServerName(ConnectionID), Agency, PolicyNumber, PolicySeq, NewClientNumber);
    }

    /// <summary>
    /// This method also passes Agency as GetInformationFramework's Agency argument, which does not
    /// change the request; the agency still travels as a message field.
    /// </summary>
    public static NameValueCollection ChangePolicyClient(String ServerName, String Agency, String PolicyNumber, int PolicySeq, String NewClientNumber)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 561, 1, String.Format("BravarioServerConnect.ChangePolicyClient(Agency={0}, PolicyNumber={1}, PolicySeq={2}, NewClientNumber={3})",
                Agency, PolicyNumber, PolicySeq, NewClientNumber));
            try
            {
                string[] Message = new string[] { "1", "ChangePolicyClient", "Agency=" + Agency, "PolicyNumber=" + PolicyNumber, "PolicySeq=" + PolicySeq.ToString(), "NewClientNumber=" + NewClientNumber };
                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, Agency, Message, false);

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("ChangePolicyClient exception: {0} {1}", E.GetType(), E.Message));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection ConvertPolicy(int ConnectionID, String Agency, String OldPolicyNumber, int OldPolicySeq,
                                                    String NewPolicyNumber, TPolicyType NewPolicyType, String OldInvoice,
                                                    String NewInvoice, DateTime AccountsCurrentDate)
    {
        return ConvertPolicy(GetServerName(ConnectionID), Agency, OldPolicyNumber, OldPolicySeq, NewPolicyNumber,
                             NewPolicyType, OldInvoice, NewInvoice, AccountsCurrentDate);
    }

    /// <summary>
    /// AccountsCurrentDate is sent through DateTime.ToString() with no format, which uses the
    /// current culture, so its text form depends on the machine's regional settings.
    /// </summary>
    public static NameValueCollection ConvertPolicy(String ServerName, String Agency, String OldPolicyNumber, int OldPolicySeq,
                                                    String NewPolicyNumber, TPolicyType NewPolicyType, String OldInvoice,
                                                    String NewInvoice, DateTime AccountsCurrentDate)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 583, 1, String.Format("BravarioServerConnect.ConvertPolicy(Agency={0}, OldPolicyNumber={1}, PolicySeq={2}, NewPolicyNumber={3}, NewPolicyType={4}, ...)",
                Agency, OldPolicyNumber, OldPolicySeq, NewPolicyNumber, NewPolicyType));
            try
            {
                string[] Message = new string[] { "1", "ConvertPolicy", "Agency=" + Agency, "OldPolicyNumber=" + OldPolicyNumber,
                    "OldPolicySeq=" + OldPolicySeq.ToString(), "NewPolicyNumber=" + NewPolicyNumber, "NewPolicyType=" + NewPolicyType.ToString(),
                    "OldInvoice=" + OldInvoice, "NewInvoice=" + NewInvoice, "AccountsCurrentDate=" + AccountsCurrentDate.ToString() };
                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("ConvertPolicy exception: {0} {1}", E.GetType(), E.Message));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection InsertPolicyTransaction(int ConnectionID, String Agency, String PolicyNumber, int PolicySeq, String TransactionCode)
    {
        return InsertPolicyTransaction(GetServerName(ConnectionID), Agency, PolicyNumber, PolicySeq, TransactionCode);
    }

    /// <summary>
    /// Sends "InsertPolicyTransaction" with the policy, sequence and transaction code, and returns
    /// the parsed reply.
    /// </summary>
    public static NameValueCollection InsertPolicyTransaction(String ServerName, String Agency, String PolicyNumber, int PolicySeq, String TransactionCode)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 560, 1, String.Format("BravarioServerConnect.InsertPolicyTransaction(Agency={0}, PolicyNumber={1}, PolicySeq={2}, TransactionCode={3})",
                Agency, PolicyNumber, PolicySeq, TransactionCode));
            try
            {
                string[] Message = new string[] { "1", "InsertPolicyTransaction", "Agency=" + Agency, "PolicyNumber=" + PolicyNumber, "PolicySeq=" + PolicySeq.ToString(), "TransactionCode=" + TransactionCode };
                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("InsertPolicyTransaction exception: {0} {1}", E.GetType(), E.Message));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection CreateCash(int ConnectionID, CreateCashData CCD)
    {
        return CreateCash(GetServerName(ConnectionID), CCD);
    }

    /// <summary>
    /// The Create* methods for cash, checks, invoices, journals and policies all pass their data
    /// object to CreateTransaction, which takes the command name from CreateType.
    /// </summary>
    public static NameValueCollection CreateCash(String ServerName, CreateCashData CCD)
    {
        return CreateTransaction(ServerName, CCD);
    }

    public static NameValueCollection CreateCheck(int ConnectionID, CreateCheckData CCD)
    {
        return CreateCheck(GetServerName(ConnectionID), CCD);
    }

    public static NameValueCollection CreateCheck(String ServerName, CreateCheckData CCD)
    {
        return CreateTransaction(ServerName, CCD);
    }

    public static NameValueCollection CreateInvoice(int ConnectionID, CreateInvoiceData CID)
    {
        return CreateInvoice(GetServerName(ConnectionID), CID);
    }

    public static NameValueCollection CreateInvoice(String ServerName, CreateInvoiceData CID)
    {
        return CreateTransaction(ServerName, CID);
    }

    public static NameValueCollection CreateJournal(int ConnectionID, CreateJournalData CJD)
    {
        return CreateJournal(GetServerName(ConnectionID), CJD);
    }

    public static NameValueCollection CreateJournal(String ServerName, CreateJournalData CJD)
    {
        return CreateTransaction(ServerName, CJD);
    }

    public static NameValueCollection CreatePolicy(int ConnectionID, CreatePolicyData CPD)
    {
        return CreatePolicy(GetServerName(ConnectionID), CPD);
    }

    public static NameValueCollection CreatePolicy(String ServerName, CreatePolicyData CPD)
    {
        return CreateTransaction(ServerName, CPD);
    }

    /// <summary>
    /// Builds the request from the data object: "1", the command from CreateType, then whatever
    /// fields SpoolToStrings appends. After the call it writes results back into the same object,
    /// the "Number" value through SetNumber and, for policies, the extra fields below. The parsed
    /// reply is also returned as a collection.
    /// </summary>
    public static NameValueCollection CreateTransaction(String ServerName, CreateTransactionData CTD)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 1187, 1, "BravarioServerConnect.CreateTransaction(...)");
            try
            {
                List<string> NewMessage = new List<string>();

                NewMessage.Add("1");
                NewMessage.Add(CTD.CreateType());

                CTD.SpoolToStrings(NewMessage);

                // The list is copied into an array because GetInformationFramework takes a
                // string[].
                string[] Message = new string[NewMessage.Count];
                for (int i = 0; i < NewMessage.Count; i++) Message[i] = NewMessage[i];

                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);
                // BreakString splits the reply into lines for the option lookups, while
                // FillCollection below parses the same text again into the returned collection.
                List<string> Return = BravarioUtilityFunctions.BreakString(TempString);

                // A reply without "Number" passes an empty string to SetNumber rather than
                // skipping the call.
                CTD.SetNumber(GetOptionString("Number", 0, "", Return));

                // CreateType is asked again here; the cast throws InvalidCastException if an
                // object that is not CreatePolicyData reports "CreatePolicy".
                if (CTD.CreateType() == "CreatePolicy")
                {
                    CreatePolicyData CPD = (CreatePolicyData)CTD;
                    // Policy, PolicySeq and PolicyNotes keep their current values when the reply
                    // omits them, while the totals and MadeNewSequence fall back to zero or false.
                    // For example, a reply holding only "Number=12" leaves Policy unchanged but
                    // sets TotalPremium to 0.
                    CPD.Policy = GetOptionString("Policy", 0, CPD.Policy, Return);
                    CPD.PolicySeq = GetOptionInteger("PolicySeq", 0, CPD.PolicySeq, Return);
                    CPD.PolicyNotes = GetOptionString("PolicyNotes", 0, CPD.PolicyNotes, Return);
                    CPD.TotalNonpremium = GetOptionDecimal("TotalNonpremium", 0, 0.0m, Return);
                    CPD.TotalPremium = GetOptionDecimal("TotalPremium", 0, 0.0m, Return);
                    CPD.MadeNewSequence = GetOptionBool("MadeNewSequence", 0, false, Return);
                }

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("CreateTransaction/{2} exception: {0} {1}", E.GetType(), E.Message, CTD.CreateType()));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }

    public static NameValueCollection BankTransfer(int ConnectionID, BankTransferData BTD)
    {
        return BankTransfer(GetServerName(ConnectionID), BTD);
    }

    /// <summary>
    /// Same pattern as CreateTransaction with the fixed command "BankTransfer", but nothing is
    /// written back into the data object.
    /// </summary>
    public static NameValueCollection BankTransfer(String ServerName, BankTransferData BTD)
    {
        NameValueCollection Result = new NameValueCollection();

        try
        {
            Forklift.EnterFunction("BravarioServer.cs", 2287, 1, "BravarioServerConnect.BankTransfer(...)");
            try
            {
                List<string> NewMessage = new List<string>();

                NewMessage.Add("1");
                NewMessage.Add("BankTransfer");

                BTD.SpoolToStrings(NewMessage);

                string[] Message = new string[NewMessage.Count];
                for (int i = 0; i < NewMessage.Count; i++) Message[i] = NewMessage[i];

                string TempString = BravarioServerConnect.GetInformationFramework(ServerName, "", Message, false);

                BravarioUtilityFunctions.FillCollection(Result, TempString);
            }
            catch (Exception E)
            {
                Forklift.LogMessage(String.Format("BankTransfer exception: {0} {1}", E.GetType(), E.Message));
                throw E;
            }

            BravarioServerConnect.CheckReturns(Result);
        }
        finally
        {
            Forklift.ExitFunction(Result);
        }

        return Result;
    }
    #endregion

    #region Option Parsing Functions
    /// <summary>
    /// Finds the first line, from StartLine on, that begins with Name followed by "=". Including
    /// the "=" stops a name from matching a longer one: "FileSize" matches "FileSize=2048", giving
    /// "2048", but not "FileSizeMax=1". The comparison is case-sensitive. A line "FileSize=" yields
    /// an empty string; Default is used only when no line matches.
    /// </summary>
    private static string GetOptionString(String Name, int StartLine, String Default, List<String> Message)
    {
        String Result = Default;
        Name += "=";
        int Length = Name.Length;

        for (int i = StartLine; i < Message.Count; i++)
        {
            if (Message[i].Length >= Length && Message[i].Substring(0, Length) == Name)
            {
                Result = Message[i].Substring(Length);
                break;
            }
        }

        return Result;
    }

    /// <summary>
    /// An empty or missing value gives Default; otherwise Int32.Parse uses the current culture and
    /// throws on text that is not a whole number within the Int32 range.
    /// </summary>
    private static int GetOptionInteger(String Name, int StartLine, int Default, List<String> Message)
    {
        int Result = Default;
        String tmpString = GetOptionString(Name, StartLine, "", Message);

        if (tmpString != "")
            Result = Int32.Parse(tmpString);

        return Result;
    }

    /// <summary>
    /// This parses with the invariant culture, so a reply using '.' reads the same whatever the
    /// machine's decimal separator.
    /// </summary>
    private static decimal GetOptionDecimal(String Name, int StartLine, decimal Default, List<String> Message)
    {
        decimal Result = Default;
        String tmpString = GetOptionString(Name, StartLine, "", Message);

        // Text that is not a valid decimal makes Decimal.Parse throw rather than fall back to
        // Default.
        if (tmpString != "")
            Result = Decimal.Parse(tmpString, CultureInfo.InvariantCulture);

        return Result;
    }

    /// <summary>
    /// Only the exact text "T" gives true; any other non-empty value, including "t" or "True",
    /// gives false, and an empty or missing value gives Default.
    /// </summary>
    private static bool GetOptionBool(String Name, int StartLine, bool Default, List<String> Message)
    {
        bool Result = Default;
        String tmpString = GetOptionString(Name, StartLine, "", Message);

        if (tmpString != "")
            Result = (tmpString == "T" ? true : false);

        return Result;
    }

    #endregion
}

// Stand-in for the suite's Silent Bravario Server ("nempmain"): a plain server that serves the main
// pipe through WindowsAPIFunctions and answers the requests of BravarioServerConnect, each reply
// made from its request. It is not the real accounting server.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading;

public static class SilentBravarioServerStandIn
{
    public const string Build = "9999.1";

    public static int Main(string[] Args)
    {
        IntPtr Pipe = WindowsAPIFunctions.CreateNamedPipe("\\\\.\\pipe\\" + BravarioServerConnect.MainPipe, 3, 6, 255, 4096, 4096, 0, 0);
        if (Pipe == new IntPtr(-1)) return 1;
        bool ExitRequested = false;
        while (!ExitRequested)
        {
            if (!WindowsAPIFunctions.ConnectNamedPipe(Pipe, 0)) continue;
            byte[] Buffer = new byte[65536];
            uint BytesRead;
            if (WindowsAPIFunctions.ReadFile(Pipe, Buffer, (uint)Buffer.Length, out BytesRead, IntPtr.Zero))
            {
                string Request = Encoding.ASCII.GetString(Buffer, 0, (int)BytesRead);
                List<string> Fields = BravarioUtilityFunctions.BreakString(Request);
                string Command = Fields.Count > 1 ? Fields[1] : "";
                NameValueCollection Values = BravarioUtilityFunctions.StringToCollection(Request);
                ExitRequested = Command == "Exit";
                Reply(Pipe, Answer(Command, Values));
            }
            WindowsAPIFunctions.DisconnectNamedPipe(Pipe);
        }
        WindowsAPIFunctions.CloseHandle(Pipe);
        return 0;
    }

    static void Reply(IntPtr Pipe, List<string> Fields)
    {
        Fields.Insert(0, "1");
        byte[] Message = Encoding.ASCII.GetBytes(BravarioUtilityFunctions.JoinStrings(Fields));
        uint BytesWritten;
        WindowsAPIFunctions.WriteFile(Pipe, Message, (uint)Message.Length, out BytesWritten, 0);
    }

    static List<string> Answer(string Command, NameValueCollection Values)
    {
        switch (Command)
        {
            case "BuildNumber":
                return new List<string> { "BuildNumber=" + Build };
            case "NologPing":
            case "Exit":
                return new List<string> { "Result=OK" };
            case "SleepABit":
                Thread.Sleep(int.Parse(Values.Get("Milliseconds")));
                return new List<string> { "Result=OK" };
            default:
                return new List<string> { "Exception=Unknown command " + Command };
        }
    }
}

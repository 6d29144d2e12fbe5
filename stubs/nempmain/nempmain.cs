// Stand-in for the suite's Silent Bravario Server ("nempmain"): a plain server that serves the main
// pipe through WindowsAPIFunctions and answers the requests of BravarioServerConnect, each reply
// made from its request. It is not the real accounting server.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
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
                Values.Remove("Bad0");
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

    static Dictionary<string, int> LastNumbers = new Dictionary<string, int>();

    /// <summary>
    /// The next number of a kind of transaction: 1001, 1002, ...
    /// </summary>
    static string NextNumber(string Kind)
    {
        int Last;
        LastNumbers.TryGetValue(Kind, out Last);
        LastNumbers[Kind] = Last == 0 ? 1001 : Last + 1;
        return LastNumbers[Kind].ToString();
    }

    static decimal Amount(NameValueCollection Values, string Name)
    {
        string Value = Values.Get(Name);
        return string.IsNullOrEmpty(Value) ? 0m : decimal.Parse(Value, CultureInfo.InvariantCulture);
    }

    static string Describe(string Command, NameValueCollection Values)
    {
        string Text = Command;
        foreach (string Name in Values.AllKeys) Text += " " + Name + "=" + Values.Get(Name);
        return Text;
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
            case "CreateCash":
            case "CreateInvoice":
            case "CreateJournal":
                return new List<string> { "Result=OK", "Number=" + NextNumber(Command) };
            case "CreateCheck":
                return new List<string> { "Result=OK", "Number=" + (Values.Get("Number") != "" ? Values.Get("Number") : NextNumber(Command)) };
            case "CreatePolicy":
                return CreatePolicy(Values);
            case "BankTransfer":
                return new List<string> { "Result=OK", "Number=" + (Values.Get("CheckNumber") != "" ? Values.Get("CheckNumber") : NextNumber(Command)),
                    "Description=Transferred " + Values.Get("Amount") + " from " + Values.Get("SourceBank") + " to " + Values.Get("DestinationBank") };
            case "ClientStatement":
            case "MakeInvoicePDF":
            case "MakeFormPDF":
            case "MakeCashReceiptPDF":
                return MakeFile("pdf", Pdf(Describe(Command, Values)));
            case "ClientStatementJSON":
            case "DownloadToJSON":
                return MakeFile("json", Json(Command, Values));
            case "SendFile":
                return SendFile(Values.Get("FileName"), Values.Get("PipeName"));
            case "GetNextPolicyNumber":
                return new List<string> { "Result=OK", "Policy=" + Values.Get("PolicyType").Substring(2, 1) + NextNumber(Command) };
            case "FixPolicyTotals":
            case "CopyForm":
            case "RebuildKeywords":
            case "ChangePolicyNumber":
            case "ChangePolicyClient":
            case "ConvertPolicy":
            case "InsertPolicyTransaction":
            case "AttachFormPDF":
                foreach (string Name in Values.AllKeys)
                {
                    if (Name.Contains("Policy") && Values.Get(Name) == "") return new List<string> { "Exception=" + Command + ": no " + Name };
                }
                return new List<string> { "Result=OK", "Done=" + Describe(Command, Values) };
            default:
                return new List<string> { "Exception=Unknown command " + Command };
        }
    }

    static List<string> CreatePolicy(NameValueCollection Values)
    {
        string Policy = string.IsNullOrEmpty(Values.Get("Policy")) ? "P" + NextNumber("CreatePolicy") : Values.Get("Policy");
        int PolicySeq = int.Parse(Values.Get("PolicySeq")) + 1;
        return new List<string> { "Result=OK", "Number=" + Policy, "Policy=" + Policy, "PolicySeq=" + PolicySeq,
            "TotalPremium=" + (Amount(Values, "CurrentPremium") + Amount(Values, "FirstSeqCurrentPremium")).ToString(CultureInfo.InvariantCulture),
            "TotalNonpremium=" + (Amount(Values, "CurrentNonPremium") + Amount(Values, "FirstSeqCurrentNonPremium")).ToString(CultureInfo.InvariantCulture),
            "MadeNewSequence=" + (PolicySeq > 1 ? "T" : "F"),
            "PolicyNotes=Sequence " + PolicySeq + " of " + Policy + " for client " + Values.Get("Client") };
    }

    /// <summary>
    /// Keeps the made file for the SendFile request that fetches it.
    /// </summary>
    static List<string> MakeFile(string Extension, byte[] Content)
    {
        string FileName = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString() + "." + Extension);
        System.IO.File.WriteAllBytes(FileName, Content);
        return new List<string> { "FileName=" + FileName, "FileSize=" + Content.Length };
    }

    /// <summary>
    /// Sends the file as one message on the file pipe that the client names, then deletes it.
    /// </summary>
    static List<string> SendFile(string FileName, string PipeName)
    {
        byte[] Content = System.IO.File.ReadAllBytes(FileName);
        IntPtr FilePipe = WindowsAPIFunctions.CreateNamedPipe("\\\\.\\pipe\\" + PipeName, 3, 6, 1, 4096, 4096, 0, 0);
        uint BytesWritten;
        bool Sent = WindowsAPIFunctions.ConnectNamedPipe(FilePipe, 0) && WindowsAPIFunctions.WriteFile(FilePipe, Content, (uint)Content.Length, out BytesWritten, 0);
        WindowsAPIFunctions.CloseHandle(FilePipe);
        System.IO.File.Delete(FileName);
        return new List<string> { Sent ? "Result=OK" : "Exception=SendFile could not send " + FileName };
    }

    /// <summary>
    /// A one-page PDF that shows Text.
    /// </summary>
    static byte[] Pdf(string Text)
    {
        string Content = "BT /F1 10 Tf 36 750 Td (" + Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
        string[] Objects = {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length " + Content.Length + " >>\nstream\n" + Content + "\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        StringBuilder Pdf = new StringBuilder("%PDF-1.4\n");
        StringBuilder Xref = new StringBuilder("xref\n0 " + (Objects.Length + 1) + "\n0000000000 65535 f \n");
        for (int i = 0; i < Objects.Length; i++)
        {
            Xref.Append(Pdf.Length.ToString("D10") + " 00000 n \n");
            Pdf.Append((i + 1) + " 0 obj\n" + Objects[i] + "\nendobj\n");
        }
        int XrefOffset = Pdf.Length;
        Pdf.Append(Xref).Append("trailer\n<< /Size " + (Objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + XrefOffset + "\n%%EOF\n");
        return Encoding.ASCII.GetBytes(Pdf.ToString());
    }

    static byte[] Json(string Command, NameValueCollection Values)
    {
        string Text = "{\"Command\": \"" + Command + "\"";
        foreach (string Name in Values.AllKeys)
        {
            Text += ", \"" + Name + "\": \"" + Values.Get(Name).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
        return Encoding.ASCII.GetBytes(Text + "}\n");
    }
}

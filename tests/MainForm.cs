using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CyriNex;

/// <summary>
/// A frmMain in the test, set up as Form1_Shown sets it from a master ini, logging to its own
/// programs folder. Close runs its FormClosed handler and kills the server it left running.
/// </summary>
class MainForm : IDisposable
{
    public readonly frmMain Form = new frmMain();
    public readonly string Programs;
    public readonly string Agency = TestRoot.NewAgency();

    public MainForm(int SleepSeconds = 3)
    {
        Programs = TestRoot.MakePrograms(Agency, "");
        MariaDB.MDBUtilities.SetConnectionString(TestRoot.SampleEmpfiles);
        MDBUtilityLog.SetPaths(Path.GetDirectoryName(Programs), "programs", null, false, frmMain.PROGRAM_TAG);
        MDBUtilityLog.DLLogAgency = Agency;
        Form.MasterSilentBravarioAgency = Agency;
        Form.BravarioExe = Path.Combine(TestRoot.Out, "nempmain.exe");
        Form.BravarioArguments = "/amimode=ami";
        Form.SleepSeconds = SleepSeconds;
        Form.BravarioStartupSeconds = 1;
        Form.MonitorDelaySeconds = 1;
    }

    public CheckBox Box(string Name)
    {
        // An unknown name gives null from GetField, and GetValue then throws.
        return (CheckBox)typeof(frmMain).GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public void Click(string Handler)
    {
        // Runs the handler synchronously on the calling thread with the form as sender.
        typeof(frmMain).GetMethod(Handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { Form, EventArgs.Empty });
    }

    public string Log
    {
        get { return TestRoot.Log(Programs); }
    }

    /// <summary>
    /// Waits for the Count-th server start and returns its PID.
    /// </summary>
    public int WaitForServer(int Count)
    {
        // Up to 600 more polls, 100 ms apart, wait until the marker appears Count times, which
        // gives Count + 1 split pieces. Piece Count starts with the PID of that start, read up to
        // the comma.
        string Content = TestRoot.WaitFor(Log, "Starting Bravario, PID=", 30);
        for (int i = 0; i < 600 && Content.Split(new[] { "Starting Bravario, PID=" }, StringSplitOptions.None).Length <= Count; i++)
        {
            System.Threading.Thread.Sleep(100);
            Content = File.ReadAllText(Log);
        }
        string[] Starts = Content.Split(new[] { "Starting Bravario, PID=" }, StringSplitOptions.None);
        Xunit.Assert.True(Starts.Length > Count, "server start " + Count + " not logged");
        System.Threading.Thread.Sleep(1000);
        return int.Parse(Starts[Count].Substring(0, Starts[Count].IndexOf(',')));
    }

    public static void Signal(int PID, string Name)
    {
        // Uses the kill command and waits for it to finish; STOP freezes the process and KILL ends
        // it.
        Process.Start("kill", "-" + Name + " " + PID).WaitForExit();
    }

    public void Dispose()
    {
        Process Server = Form.Bravario;
        typeof(frmMain).GetMethod("Form1_FormClosed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { Form, new FormClosedEventArgs(CloseReason.UserClosing) });
        if (Server != null) Signal(Server.Id, "KILL");
    }
}

/*
 * Runs the real CyriNex.exe under mono in a fresh programs folder from TestRoot, then waits on its
 * log files and DLLog rows. Each test kills CyriNex in a finally block, along with any server it
 * started, so no process outlives the test.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class StartupTests
{
    [Fact]
    public void StartReadsTheMasterIniAndLogsToFileAndDLLog()
    {
        string Agency = TestRoot.NewAgency();
        string Programs = TestRoot.MakePrograms(Agency, "Sleep Seconds=7\n");
        using (var CyriNex = TestRoot.StartCyriNex(Programs, "test.ini -nosuch"))
        {
            try
            {
                // Once the working-directory line is there, the earlier startup lines are already
                // in the log.
                string Log = TestRoot.WaitFor(TestRoot.Log(Programs), "The current working directory is");
                Assert.Contains("================== CyriNex Starting", Log);
                Assert.Contains("WARN", Log);
                Assert.Contains("Unknown option: -nosuch", Log);
                // The expected path joins the -epath and -pdir options that StartCyriNex passes
                // with the ini name given here.
                Assert.Contains("Silent Bravario configuration file ..\\programs\\test.ini", Log);
                Assert.Contains("Using empfiles " + Path.Combine(Programs, "empfiles.ini"), Log);
                // Both values are the 1-second settings that MakePrograms writes.
                Assert.Contains("BravarioStartupSeconds=1, MonitorDelaySeconds=1", Log);
                string Row = TestRoot.WaitForDLLog(Agency, "CyriNex is starting");
                // Operator matches the Producer=TST that MakePrograms writes into the ini.
                Assert.Contains("Operator=TST;SourceID=MF.192;", Row);
                Assert.Contains("Silent=1;", Row);
                Assert.Contains("ItemType=NSR;", Row);
                Assert.Contains("BuildNumber=10113;", Row);
            }
            finally
            {
                CyriNex.Kill();
            }
        }
    }

    [Fact]
    public void AutoStartsTheServerMonitorAndBounceWatcherFromTheIni()
    {
        // A box that the ini leaves out is set too.
        string Programs = TestRoot.MakePrograms(TestRoot.NewAgency(), "Monitor Silent Bravario Server=1\n");
        using (var CyriNex = TestRoot.StartCyriNex(Programs, "-auto test.ini"))
        {
            string Log = TestRoot.WaitFor(TestRoot.Log(Programs), "Starting Bravario, PID=");
            // The PID is the text between "PID=" and the next comma, so "PID=4321, ..." gives
            // 4321.
            int PID = int.Parse(Log.Substring(Log.IndexOf("PID=") + 4).Split(',')[0]);
            try
            {
                string Trace = TestRoot.WaitFor(Path.Combine(Programs, "forklift.log"), "Enter frmMain.WaitForBounceRequests()");
                Assert.Contains("Enter frmMain.MonitorSilentBravario(...)", Trace);
            }
            finally
            {
                CyriNex.Kill();
                // The server is its own process, so it is signalled by PID as well as CyriNex
                // being killed.
                MainForm.Signal(PID, "KILL");
            }
        }
    }

    [Fact]
    public void KeepRunningWithTheWindowShownSurvivesRepeatedKills()
    {
        string Programs = TestRoot.MakePrograms(TestRoot.NewAgency(), "Monitor Silent Bravario Server=0\nWatch For Bounce Requests=0\n");
        using (var CyriNex = TestRoot.StartCyriNex(Programs, "-auto test.ini"))
        {
            int Server = 0;
            try
            {
                // Thirteen passes, each waiting up to 300 × 100 ms for a server PID other than the
                // last one killed; the first twelve passes kill it, so CyriNex must bring up a new
                // server twelve times without exiting.
                for (int Kill = 0; Kill <= 12; Kill++)
                {
                    int Killed = Server;
                    for (int i = 0; i < 300 && (Server == 0 || Server == Killed); i++)
                    {
                        Thread.Sleep(100);
                        Server = ServerOf(CyriNex.Id);
                    }
                    Assert.False(CyriNex.HasExited, "CyriNex ended after kill " + Kill);
                    Assert.True(Server != 0 && Server != Killed, "no new server after kill " + Kill);
                    if (Kill < 12) MainForm.Signal(Server, "KILL");
                }
            }
            finally
            {
                CyriNex.Kill();
                if (Server != 0) MainForm.Signal(Server, "KILL");
            }
        }
    }

    /// <summary>
    /// The PID of a live child process of Parent, the server that CyriNex started, or 0.
    /// </summary>
    static int ServerOf(int Parent)
    {
        foreach (string Stat in Directory.GetDirectories("/proc").Select(D => Path.Combine(D, "stat")).Where(File.Exists))
        {
            string[] Fields;
            try { Fields = File.ReadAllText(Stat).Split(')').Last().Trim().Split(' '); }
            catch (IOException) { continue; }
            // The text after the last ')' begins with the state and then the parent PID; splitting
            // there skips the process name, which may hold spaces or parentheses. State "Z" is
            // skipped so a killed but unreaped server is not counted.
            if (Fields[0] != "Z" && Fields[1] == Parent.ToString()) return int.Parse(Path.GetFileName(Path.GetDirectoryName(Stat)));
        }
        return 0;
    }
}

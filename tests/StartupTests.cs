using System.IO;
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
                string Log = TestRoot.WaitFor(TestRoot.Log(Programs), "The current working directory is");
                Assert.Contains("================== CyriNex Starting", Log);
                Assert.Contains("WARN", Log);
                Assert.Contains("Unknown option: -nosuch", Log);
                Assert.Contains("Silent Bravario configuration file ..\\programs\\test.ini", Log);
                Assert.Contains("Using empfiles " + Path.Combine(Programs, "empfiles.ini"), Log);
                Assert.Contains("BravarioStartupSeconds=1, MonitorDelaySeconds=1", Log);
                string Row = TestRoot.WaitForDLLog(Agency, "CyriNex is starting");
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
        string Programs = TestRoot.MakePrograms(TestRoot.NewAgency(), "Monitor Silent Bravario Server=1\nWatch For Bounce Requests=1\n");
        using (var CyriNex = TestRoot.StartCyriNex(Programs, "-auto test.ini"))
        {
            string Log = TestRoot.WaitFor(TestRoot.Log(Programs), "Starting Bravario, PID=");
            int PID = int.Parse(Log.Substring(Log.IndexOf("PID=") + 4).Split(',')[0]);
            try
            {
                string Trace = TestRoot.WaitFor(Path.Combine(Programs, "forklift.log"), "Enter frmMain.WaitForBounceRequests()");
                Assert.Contains("Enter frmMain.MonitorSilentBravario(...)", Trace);
            }
            finally
            {
                CyriNex.Kill();
                MainForm.Signal(PID, "KILL");
            }
        }
    }
}

/*
 * Checks MDBUtilityLog, whose paths, callback, counts and indent are static and shared across
 * tests. A line written before SetPaths names a folder is held and later flushed to the file.
 * Flags choose among file, window, callback and DLLog. A write from another thread waits for the
 * one in progress, while one from inside the callback is dropped.
 */
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LogTests
{
    [Fact]
    public void LinesGoToBacklogFileWindowAndDLLogAsTheirFlagsSay()
    {
        string Agency = TestRoot.NewAgency();
        string Programs = TestRoot.MakePrograms(Agency, "");
        MariaDB.MDBUtilities.SetConnectionString(TestRoot.SampleEmpfiles);
        MDBUtilityLog.DLLogAgency = Agency;
        TextBox Window = new TextBox();
        // With no folder yet, file lines are held back, so the log file does not exist until the
        // next SetPaths.
        MDBUtilityLog.SetPaths("", "", null, false, "TST");
        string Called = "";
        // The callback sees each line separately: the two-line text below calls it twice with the
        // same flags.
        MDBUtilityLog.SetLogCallback((Flags, Increment, S) => Called += Flags + "," + Increment + "," + S + ";");
        int Errors = MDBUtilityLog.GetErrorCount();
        int Warnings = MDBUtilityLog.GetWarningCount();

        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "held\r\nin backlog", "T.1");
        Assert.False(File.Exists(TestRoot.Log(Programs)));
        // Naming the folder flushes the held lines into the log file.
        MDBUtilityLog.SetPaths(Path.GetDirectoryName(Programs), "programs", Window, false, "TST");
        MDBUtilityLog.IndentLog();
        // lfDontTallyError keeps the warning count unchanged. After one IndentLog, the callback's
        // Increment is 1 and the window line shows the indent.
        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfWindow | MDBUtilityLog.lfWarning | MDBUtilityLog.lfDontTallyError, "window only");
        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfDontLogCallback, "not called back");
        MDBUtilityLog.UnindentLog();
        MDBUtilityLog.SetLogCallback(null);

        string Log = File.ReadAllText(TestRoot.Log(Programs));
        Assert.Contains(" ERROR", Log);
        Assert.Contains("|10113| held\r\n", Log);
        Assert.Contains("|10113| in backlog\r\n", Log);
        Assert.DoesNotContain("window only", Log);
        Assert.Contains("      W   window only\r\n", Window.Text);
        Assert.DoesNotContain("held", Window.Text);
        Assert.Equal("73,0,held;73,0,in backlog;38,1,window only;", Called);
        // Both held lines were counted as errors.
        Assert.Equal(Errors + 2, MDBUtilityLog.GetErrorCount());
        Assert.Equal(Warnings, MDBUtilityLog.GetWarningCount());
        string Row = TestRoot.DLLogRow(Agency, "in backlog");
        Assert.Contains("SourceID=T.1;", Row);
        Assert.Contains("Action=102;ActionSub=27;Status=2;", Row);
    }

    [Fact]
    public void WriteFromAnotherThreadWaitsForTheWriteInProgressAndOneFromItsCallbackIsDropped()
    {
        string Programs = TestRoot.MakePrograms(TestRoot.NewAgency(), "");
        MDBUtilityLog.SetPaths(Path.GetDirectoryName(Programs), "programs", null, false, "TST");
        Thread Other = new Thread(() => MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile, "from another thread"));
        MDBUtilityLog.SetLogCallback((Flags, Increment, S) =>
        {
            if (S != "first") return;
            Other.Start();
            // The other thread is now waiting for the lock, or it has returned without writing.
            SpinWait.SpinUntil(() => (Other.ThreadState & (ThreadState.WaitSleepJoin | ThreadState.Stopped)) != 0, 5000);
            // A nested write on the thread already writing is dropped, as the last assert checks.
            MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile, "from the callback");
        });

        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile, "first");
        Other.Join();
        MDBUtilityLog.SetLogCallback(null);

        string Log = File.ReadAllText(TestRoot.Log(Programs));
        Assert.Contains("| first\r\n", Log);
        Assert.Contains("| from another thread\r\n", Log);
        Assert.DoesNotContain("from the callback", Log);
    }
}

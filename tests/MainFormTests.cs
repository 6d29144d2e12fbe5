using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class MainFormTests
{
    [Fact]
    public void KeepRunningStartsTheServerAgainAfterAKill()
    {
        using (MainForm Main = new MainForm())
        {
            // A server that has exited but is not cleared yet is not killed again.
            Main.Form.Bravario = Process.Start("true");
            Main.Form.Bravario.WaitForExit();
            Main.Click("btnDontAskNicely_Click");
            // Cleared so the keep-running thread starts a server of its own.
            Main.Form.Bravario = null;

            // Checking the box starts the keep-running thread; once the server has started, the
            // monitor and bounce boxes are enabled.
            Main.Box("chkKeepSilentBravarioServerRunning").Checked = true;
            int First = Main.WaitForServer(1);
            Assert.True(Main.Box("chkMonitorSilentBravarioServer").Enabled);
            Assert.True(Main.Box("chkWatchForBounceRequests").Enabled);
            // Kills the server; the keep-running thread logs its exit with code 137 and starts a
            // second one with a new PID.
            Main.Click("btnDontAskNicely_Click");
            int Second = Main.WaitForServer(2);
            Assert.NotEqual(First, Second);
            Assert.Contains("Bravario Exited, PID=" + First + " Returned 137", File.ReadAllText(Main.Log));
        }
    }

    [Fact]
    public void BuildNumberAndExitRequestsAreAnswered()
    {
        using (MainForm Main = new MainForm())
        {
            Main.Box("chkKeepSilentBravarioServerRunning").Checked = true;
            int First = Main.WaitForServer(1);
            Main.Click("btnGetBuildNumbers_Click");
            Assert.Contains("Bravario build numbers: " + SilentBravarioServerStandIn.Build, File.ReadAllText(Main.Log));
            Main.Click("btnSilentBravarioServerExit_Click");
            Assert.Contains("Silent Bravario exit request response: OK", File.ReadAllText(Main.Log));
            Main.WaitForServer(2);
            Assert.Contains("Bravario Exited, PID=" + First + " Returned 0", File.ReadAllText(Main.Log));
        }
    }

    [Fact]
    public void ASleepLongerThanTheClientWaitsIsLoggedAsATimeout()
    {
        using (MainForm Main = new MainForm(11))
        {
            Main.Box("chkKeepSilentBravarioServerRunning").Checked = true;
            Main.WaitForServer(1);
            Main.Click("btnSleep15Seconds_Click");
            string Log = File.ReadAllText(Main.Log);
            Assert.Contains("Asking Silent Bravario Server to sleep for 11 seconds", Log);
            Assert.Contains("Exception in sleep request, presumably a timeout: BravarioServerConnectException", Log);
        }
    }

    [Fact]
    public void MonitorKillsAServerThatStopsAnswering()
    {
        using (MainForm Main = new MainForm())
        {
            Main.Box("chkKeepSilentBravarioServerRunning").Checked = true;
            int First = Main.WaitForServer(1);
            Main.Box("chkMonitorSilentBravarioServer").Checked = true;
            Thread.Sleep(2000);
            // NologPing calls are not written to the log while the server answers.
            Assert.DoesNotContain("NologPing", File.ReadAllText(Main.Log));
            // SIGSTOP freezes the server without ending it, so pings fail until the error count
            // reaches 3 and the monitor restarts it.
            MainForm.Signal(First, "STOP");
            Assert.NotEqual(First, Main.WaitForServer(2));
            Assert.Contains("MonitorSilentBravario: ErrorCount is 3, restarting Silent Bravario Server", File.ReadAllText(Main.Log));
        }
    }

    [Fact]
    public void BounceRequestsRestartTheServerAndOtherMessagesAreLogged()
    {
        using (MainForm Main = new MainForm())
        {
            Main.Box("chkKeepSilentBravarioServerRunning").Checked = true;
            int First = Main.WaitForServer(1);
            Main.Box("chkWatchForBounceRequests").Checked = true;
            Thread.Sleep(300);
            // The runner pipe has 10 instances; each watcher that the box stops closes its own.
            for (int i = 0; i < 10; i++)
            {
                // Read before unchecking so the join waits on the watcher that the box stops; each
                // must end within 5 seconds.
                Thread Watcher = Main.Form.WaitForBounce;
                Main.Box("chkWatchForBounceRequests").Checked = false;
                Assert.True(Watcher.Join(5000));
                Main.Box("chkWatchForBounceRequests").Checked = true;
                Thread.Sleep(300);
            }
            Thread.Sleep(1000);
            // The watcher answers OK and sends the server an exit request, and the keep-running
            // thread then starts a new one.
            Assert.Equal("OK", BravarioServerConnect.RequestRestart(".", Main.Agency).Get("Result"));
            Assert.NotEqual(First, Main.WaitForServer(2));
            Assert.Contains("WaitForBounceRequests: Sending an exit request to Silent Bravario Server", File.ReadAllText(Main.Log));

            // Opens the runner pipe as a plain client and writes a message the watcher does not
            // know.
            IntPtr Pipe = WindowsAPIFunctions.CreateFile("\\\\.\\pipe\\" + BravarioServerConnect.RunnerPipe, FileAccess.ReadWrite, FileShare.None, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
            byte[] Message = System.Text.Encoding.ASCII.GetBytes("Xylophone");
            uint Written;
            Assert.True(WindowsAPIFunctions.WriteFile(Pipe, Message, (uint)Message.Length, out Written, 0));
            WindowsAPIFunctions.CloseHandle(Pipe);
            TestRoot.WaitFor(Main.Log, "WaitForBounceRequests: Unknown message recieved: Xylophone");
            // Closing while the watcher still writes this line to DLLog would abort it mid-write.
            TestRoot.WaitForDLLog(Main.Agency, "WaitForBounceRequests: Unknown message recieved: Xylophone");
        }
    }

    [Fact]
    public void ClosingStopsTheThreadsAndLogsTheExit()
    {
        MainForm Main = new MainForm();
        Main.Box("chkKeepSilentBravarioServerRunning").Checked = true;
        Main.WaitForServer(1);
        Main.Box("chkMonitorSilentBravarioServer").Checked = true;
        Main.Box("chkWatchForBounceRequests").Checked = true;
        // Taken before Dispose so the threads can be joined after the form is closed.
        Thread Keep = Main.Form.KeepBravarioRunning, Monitor = Main.Form.MonitorSilentBravarioThread, Watch = Main.Form.WaitForBounce;
        Main.Dispose();
        Assert.True(Keep.Join(5000) && Monitor.Join(5000) && Watch.Join(5000));
        Assert.Contains("================== CyriNex Exit", File.ReadAllText(Main.Log));
        // The exit line also goes to DLLog with its SourceID.
        Assert.Contains("SourceID=MF.237;", TestRoot.DLLogRow(Main.Agency, "================== CyriNex Exit"));
    }

    [Fact]
    public void ACallWithNoServerRunningThrows()
    {
        Assert.Throws<BravarioServerConnectException>(() => BravarioServerConnect.GetBuildNumber(".", "01"));
    }
}

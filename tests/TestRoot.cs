/*
 * Builds the on-disk setup the startup tests need and polls for their results. It makes a unique
 * temp programs folder holding a copy of the sample empfiles ini and a generated test.ini,
 * supplies the command line that starts CyriNex there, and provides helpers that wait on log files
 * or query the DLLog table. Tests run one at a time because they share fixed names such as the
 * main pipe and forklift.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test roots: a new folder holding programs\ with the sample empfiles ini and a master ini, and
/// the DLLog rows that the runs write.
/// </summary>
static class TestRoot
{
    /// <summary>
    /// The output folder, which also holds CyriNex.exe and nempmain.exe.
    /// </summary>
    public static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string SampleEmpfiles = Path.GetFullPath(Path.Combine(Out, "..", "sample", "programs", "empfiles.ini"));

    public static string MakePrograms(string Agency, string Settings)
    {
        string Programs = Path.Combine(Path.GetTempPath(), "cyrinex-" + Guid.NewGuid().ToString("N"), "programs");
        Directory.CreateDirectory(Programs);
        File.Copy(SampleEmpfiles, Path.Combine(Programs, "empfiles.ini"));
        // Settings is appended last, inside [Settings], so callers can add keys to that section;
        // the 1-second startup and monitor delays keep the runs short.
        File.WriteAllText(Path.Combine(Programs, "test.ini"), "[Files]\nEmpfiles=" + Path.Combine(Programs, "empfiles.ini") +
            "\n[AMI Login]\nAgency=" + Agency + "\nProducer=TST\n[Settings]\nBravario Exe=" + Path.Combine(Out, "nempmain.exe") +
            "\nBravario Startup Seconds=1\nMonitor Delay Seconds=1\n" + Settings);
        return Programs;
    }

    public static Process StartCyriNex(string Programs, string Options)
    {
        ProcessStartInfo Info = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, "CyriNex.exe") + "\" -epath=.. -pdir=programs " + Options);
        // The programs folder is the working directory, so the relative -epath=.. and
        // -pdir=programs options and relative log names refer to it.
        Info.WorkingDirectory = Programs;
        Info.UseShellExecute = false;
        return Process.Start(Info);
    }

    /// <summary>
    /// Waits until the file holds Text and returns what it holds; fails after Seconds.
    /// </summary>
    public static string WaitFor(string FileName, string Text, int Seconds = 30)
    {
        string Content = "";
        // Polls every 100 ms, Seconds*10 times, rereading the whole file each time, and a missing
        // file counts as empty; the default of 30 gives 300 polls.
        for (int i = 0; i < Seconds * 10 && !Content.Contains(Text); i++)
        {
            Thread.Sleep(100);
            if (File.Exists(FileName)) Content = File.ReadAllText(FileName);
        }
        // On timeout this fails the test and shows the last content read.
        Assert.Contains(Text, Content);
        return Content;
    }

    public static string Log(string Programs)
    {
        return Path.Combine(Programs, "MDBUtility.log");
    }

    /// <summary>
    /// The first DLLog row of an agency and description, as "column=value" pairs joined by ';'.
    /// </summary>
    public static string DLLogRow(string Agency, string Description)
    {
        // The connection values come from the EmpfilesNdx section of the sample empfiles ini, the
        // same file that every programs folder copies.
        string Connection = string.Format("server={0};database={1};uid={2};pwd={3}",
            SilentBravarioConfiguration.GetSetting(SampleEmpfiles, "EmpfilesNdx", "mdbserv", ""),
            SilentBravarioConfiguration.GetSetting(SampleEmpfiles, "EmpfilesNdx", "mdbbase", ""),
            SilentBravarioConfiguration.GetSetting(SampleEmpfiles, "EmpfilesNdx", "mdbuser", ""),
            SilentBravarioConfiguration.GetSetting(SampleEmpfiles, "EmpfilesNdx", "mdbpass", ""));
        using (MySqlConnection C = new MySqlConnection(Connection))
        {
            C.Open();
            // Ordering by AutoID with LIMIT 1 picks the earliest matching row.
            MySqlCommand Cmd = new MySqlCommand("SELECT * FROM DLLog WHERE AgyCode=@Agency AND Description=@Description ORDER BY AutoID LIMIT 1", C);
            Cmd.Parameters.AddWithValue("@Agency", Agency);
            Cmd.Parameters.AddWithValue("@Description", Description);
            using (MySqlDataReader R = Cmd.ExecuteReader())
            {
                string Row = "";
                if (R.Read())
                {
                    for (int i = 0; i < R.FieldCount; i++) Row += R.GetName(i) + "=" + R.GetValue(i) + ";";
                }
                // No row gives "", which WaitForDLLog treats as not yet written.
                return Row;
            }
        }
    }

    /// <summary>
    /// Waits for the DLLog row of an agency and description; fails after Seconds.
    /// </summary>
    public static string WaitForDLLog(string Agency, string Description, int Seconds = 10)
    {
        string Row = "";
        for (int i = 0; i < Seconds * 10 && Row == ""; i++)
        {
            Thread.Sleep(100);
            Row = DLLogRow(Agency, Description);
        }
        Assert.NotEqual("", Row);
        return Row;
    }

    public static string NewAgency()
    {
        // Eight hex characters of a new GUID, so each test's DLLog rows stay apart from those of
        // other runs.
        return Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}

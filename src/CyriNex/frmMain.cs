/*
 * Supervises a server process from a Windows Forms window. At startup it works out its directories
 * and a master ini file from the command line, then runs up to three background threads, each
 * switched on and off by a check box. One thread starts the process and waits on it, starting a
 * new one each time it exits. One listens on a named pipe for bounce messages, and one pings the
 * server and kills it after three failed pings in a row. These three share the Bravario field, and
 * the bounce and monitor threads only ask the server to exit or kill it, leaving the restart to
 * the first thread.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MariaDB;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using ForkliftImport;

namespace CyriNex
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Passed to MDBUtilityLog both in the constructor and again in SetPaths once the
        /// directories are known.
        /// </summary>
        public const string PROGRAM_TAG = "SNRN";

        /// <summary>
        /// Root directory expected to hold data, programs and static subdirectories. It is found
        /// from the working directory, or set by -epath=, and is used to complete a bare master ini
        /// name.
        /// </summary>
        public string EmpirePath;
        /// <summary>
        /// Set only when the master ini has an Empfiles entry naming a file that exists; it is then
        /// handed to MDBUtilities.SetConnectionString.
        /// </summary>
        public string EmpfilesIniFileName;
        public string TasIniFileName;
        /// <summary>
        /// A directory name rather than a full path. It defaults to "programs", is replaced by the
        /// name of the executable's own folder, and can be overridden by -pdir=.
        /// </summary>
        public string ProgramsDir;

        /// <summary>
        /// Set by -auto. Form1_Shown then checks the keep-running box itself and sets the other two
        /// boxes from the master ini.
        /// </summary>
        public bool AutoRunMode;
        /// <summary>
        /// Full path of the master ini once Form1_Shown has finished; an empty string means no ini
        /// was named on the command line yet.
        /// </summary>
        public string MasterSilentBravarioIni;
        /// <summary>
        /// Read from the master ini's "AMI Login" section and passed to every BravarioServerConnect
        /// call, so an ini without it leaves these calls with a null agency.
        /// </summary>
        public string MasterSilentBravarioAgency;
        public string MasterSilentBravarioOperator;
        public DateTime StartTime;

        /// <summary>
        /// Program and arguments given to Process.Start each time KeepBravarioServerRunning starts
        /// a server; a name without a path is resolved from the working directory.
        /// </summary>
        public string BravarioExe;
        public string BravarioArguments;
        /// <summary>
        /// Set when the form closes; all three worker loops test it together with their check box.
        /// </summary>
        public bool ExitRequested;
        /// <summary>
        /// The server process currently being waited on, or null when none is running. It is shared
        /// by the keeper, bounce and monitor threads and the kill button, so readers copy it to a
        /// local before use.
        /// </summary>
        public Process Bravario;
        /// <summary>
        /// Each of these three thread fields is non-null only while its check box is checked; the
        /// CheckedChanged handlers create and abort them.
        /// </summary>
        public Thread KeepBravarioRunning;
        public Thread WaitForBounce;
        public Thread MonitorSilentBravarioThread;
        /// <summary>
        /// Seconds the sleep button asks the server to sleep, converted to milliseconds when sent;
        /// it also sets the button's caption.
        /// </summary>
        public int SleepSeconds;
        /// <summary>
        /// Wait after a start or restart before the server is expected to answer; used in auto
        /// mode, after a bounce and after the monitor's kill.
        /// </summary>
        public int BravarioStartupSeconds;
        /// <summary>
        /// Pause between monitor pings, so with the default of 5 one ping goes out roughly every 5
        /// seconds plus the ping time.
        /// </summary>
        public int MonitorDelaySeconds;

        public frmMain()
        {
            InitializeComponent();
            MDBUtilityLog.SetProgramTag(PROGRAM_TAG);
            StartTime = DateTime.Now;
            // The build number is appended to the designer's caption.
            this.Text = this.Text + " - Build " + BuildNumber.DisplayNumber;
            Forklift.StartDebugLog("SOFTWARE\\Example Vendor\\Forklift Dll Default", "D:\\Source\\C#\\Tests\\NamedPipeTester\\NamedPipeTester\\bin\\Debug\\debug.ini", "D:\\Source\\C#\\Tests\\NamedPipeTester\\NamedPipeTester\\bin\\Debug\\debug_files.ini");
            // The trace log is opened here, before any method below calls Forklift.EnterFunction.
            Forklift.DebugLogSetParanoia(Forklift.DP_ULTRA_PARANOID);
            Forklift.EnterFunction("frmMain.MainForm(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 54);
            Forklift.ExitFunction(0);
        }

        /// <summary>
        /// Starts with no server process and no worker threads; all real setup waits for the Shown
        /// event, once the log box is visible.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            ExitRequested = false;
            Bravario = null;
            KeepBravarioRunning = null;
            WaitForBounce = null;
        }

        /// <summary>
        /// Turns a name into an ini name by replacing or adding an extension, e.g. "master.cfg"
        /// becomes "master.ini" and "master" becomes "master.ini". "MASTER.INI" is returned
        /// unchanged, as is any name of four characters or fewer.
        /// </summary>
        private string AddIni(string S)
        {
            string Ret = S;
            // The outer try/finally pairs each EnterFunction with an ExitFunction, whether the
            // body returns or throws; the same shape is used by every method below.
            try
            {
                Forklift.EnterFunction(string.Format("frmMain.AddIni(S=\"{0}\")", S), true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 69);
                try
                {
                    // The extension test ignores case, so ".INI" counts as already present.
                    if (S.Length > 4 && S.Substring(S.Length - 4).ToLower() != ".ini")
                    {
                        // The text from the last dot onward is cut off before ".ini" is added.
                        if (S.Contains('.'))
                        {
                            Ret = S.Substring(0, S.LastIndexOf('.')) + ".ini";
                        }
                        else
                        {
                            Ret = S + ".ini";
                        }
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction(S);
            }
            return Ret;
        }

        /// <summary>
        /// Runs once, after the form is first shown. It sets up logging, finds EmpirePath and
        /// ProgramsDir, and reads command-line options. It then resolves and reads the master ini,
        /// and in auto mode starts the worker threads. The form is closed through Application.Exit
        /// if no usable ini or a named file is missing.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.Form1_Show(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 90);
                try
                {
                    string[] Args = System.Environment.GetCommandLineArgs();
                    mmoLog.Text = "";
                    // The log box is attached before the first log line, so startup messages
                    // appear in the window.
                    MDBUtilityLog.SetMemoComponent(mmoLog);
                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile, "================== CyriNex Starting");
                    // TempPath starts as the working directory cut at its last backslash, and is
                    // tested as a candidate root in up to two steps.
                    string TempPath = Utilities.StringUntilLastSubstring(System.Environment.CurrentDirectory, "\\");
                    // A parent named "programs" makes its own parent the root without checking for
                    // subdirectories.
                    if (Utilities.StringAfterLastSubstring(TempPath, "\\").ToLower() == "programs")
                    {
                        EmpirePath = Utilities.StringUntilLastSubstring(TempPath, "\\");
                    }
                    else
                    {
                        // Otherwise the parent counts as the root only if it holds data, programs
                        // and static; failing that, one more level up is tried. If neither
                        // matches, EmpirePath keeps its earlier value unless -epath= sets it.
                        if (Directory.Exists(TempPath + "\\data") && Directory.Exists(TempPath + "\\programs") && Directory.Exists(TempPath + "\\static"))
                        {
                            EmpirePath = TempPath;
                        }
                        else
                        {
                            TempPath = Utilities.StringUntilLastSubstring(TempPath, "\\");
                            if (Directory.Exists(TempPath + "\\data") && Directory.Exists(TempPath + "\\programs") && Directory.Exists(TempPath + "\\static"))
                            {
                                EmpirePath = TempPath;
                            }
                        }
                    }
                    MasterSilentBravarioIni = "";
                    ProgramsDir = "programs";
                    // Args[0] is the executable's path; its folder name becomes ProgramsDir, e.g.
                    // "C:\Emp\progs\app.exe" gives "progs".
                    TempPath = Utilities.StringUntilLastSubstring(Args[0], "\\");
                    if (TempPath != "")
                    {
                        TempPath = Utilities.StringAfterLastSubstring(TempPath, "\\");
                        if (TempPath != "")
                            ProgramsDir = TempPath;
                    }
                    // Options are handled in order, and the ini name is resolved as soon as it is
                    // seen. A -epath= or -pdir= that comes after the ini name therefore does not
                    // change the ini's path.
                    for (int i = 1; i < Args.Length; i++)
                    {
                        // Every argument is lowercased before matching, so paths taken from
                        // -epath=, -pdir= and the ini name are lowercased too.
                        TempPath = Args[i].ToLower();
                        // An empty argument is skipped.
                        if (TempPath == "") continue;
                        // A leading slash is treated as a dash, so "/auto" and "-auto" are the
                        // same option.
                        if (TempPath[0] == '/' && TempPath.Length > 1)
                            TempPath = '-' + TempPath.Substring(1);
                        if (TempPath == "-auto")
                        {
                            AutoRunMode = true;
                        }
                        else if (TempPath.Length > 7 && TempPath.Substring(0, 7) == "-epath=")
                        {
                            // The root is whatever follows "-epath=", e.g. "-epath=c:\emp" gives
                            // "c:\emp"; it replaces the value found from the working directory.
                            EmpirePath = TempPath.Substring(7);
                        }
                        else if (TempPath.Length > 6 && TempPath.Substring(0, 6) == "-pdir=")
                        {
                            ProgramsDir = TempPath.Substring(6);
                        }
                        else if (TempPath == "-superlog")
                        {
                            MDBUtilityLog.SetSuperLog(true);
                        }
                        else if (MasterSilentBravarioIni == "")
                        {
                            // The first argument that matches no option is taken as the master
                            // ini; any later such argument is logged as unknown.
                            MasterSilentBravarioIni = TempPath;
                            // A name with no backslash is looked for in EmpirePath\ProgramsDir,
                            // e.g. "site" becomes "<root>\programs\site".
                            if (MasterSilentBravarioIni.IndexOf('\\') == -1)
                            {
                                MasterSilentBravarioIni = EmpirePath + "\\" + ProgramsDir + "\\" + MasterSilentBravarioIni;
                            }
                            // If the name as given is missing but its ini form exists, the ini
                            // form is used, so "site" can find "site.ini".
                            if (!File.Exists(MasterSilentBravarioIni) && File.Exists(AddIni(MasterSilentBravarioIni)))
                            {
                                MasterSilentBravarioIni = AddIni(MasterSilentBravarioIni);
                            }
                        }
                        else // Unknown command line parameter
                        {
                            MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWarning, "Unknown option: " + Args[i]);
                        }
                    }
                    // The log is given its final paths only after the options are read, so that
                    // -epath=, -pdir= and -superlog take effect.
                    MDBUtilityLog.SetPaths(EmpirePath, ProgramsDir, mmoLog, MDBUtilityLog.GetSuperLog(), PROGRAM_TAG);
                    // With no ini named, or a named ini that does not exist, the user is asked to
                    // pick one, starting in the executable's folder.
                    if (MasterSilentBravarioIni == "" || !File.Exists(MasterSilentBravarioIni))
                    {
                        opnMasterIni.InitialDirectory = Utilities.StringUntilLastSubstring(Args[0], "\\");
                        if (opnMasterIni.ShowDialog() == DialogResult.OK)
                        {
                            MasterSilentBravarioIni = opnMasterIni.FileName;
                        }
                        else
                        {
                            MessageBox.Show("Can't continue without a master Silent Bravario ini file", "No Ini File");
                            // Application.Exit does not end this method. MasterSilentBravarioIni
                            // is still missing, so the not-found branch below logs and returns.
                            Application.Exit();
                        }
                    }
                    if (File.Exists(MasterSilentBravarioIni))
                    {
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow, "Silent Bravario configuration file " + MasterSilentBravarioIni);
                        // An empty Empfiles setting keeps EmpfilesIniFileName unset and continues;
                        // a non-empty one that names no existing file stops the program.
                        TempPath = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Files", "Empfiles", "");
                        if (TempPath != "")
                        {
                            if (File.Exists(TempPath))
                            {
                                EmpfilesIniFileName = TempPath;
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow, "Using empfiles " + EmpfilesIniFileName + " from Silent Bravario master ini ");
                            }
                            else
                            {
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError, "Silent Bravario master ini specifies empfiles " + TempPath + " which does not exist, exiting");
                                Application.Exit();
                                return;
                            }
                        }
                        // This runs whether or not Empfiles was set, so the connection string
                        // comes from EmpfilesIniFileName as it stands.
                        MDBUtilities.SetConnectionString(EmpfilesIniFileName);
                        // TasIni follows the same rule as Empfiles: empty is allowed, but a path
                        // that does not exist stops the program.
                        TempPath = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Files", "TasIni", "");
                        if (TempPath != "")
                        {
                            if (File.Exists(TempPath))
                            {
                                TasIniFileName = TempPath;
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow, "Using tas.ini " + TasIniFileName + " from Silent Bravario master ini ");
                            }
                            else
                            {
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError, "Silent Bravario master ini specifies tas.ini " + TempPath + " which does not exist, exiting");
                                Application.Exit();
                                return;
                            }
                        }
                        // Agency and producer keep their earlier values when the ini leaves them
                        // blank.
                        TempPath = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "AMI Login", "Agency", "");
                        if (TempPath != "")
                        {
                            MasterSilentBravarioAgency = TempPath;
                        }
                        TempPath = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "AMI Login", "Producer", "");
                        if (TempPath != "")
                        {
                            MasterSilentBravarioOperator = TempPath;
                        }
                        // Defaults apply when the ini lacks a key, e.g. no "Bravario Exe" gives
                        // "nempmain" started with "/amimode=ami".
                        BravarioExe = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Settings", "Bravario Exe", "nempmain");
                        BravarioArguments = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Settings", "Bravario Arguments", "/amimode=ami");

                        SleepSeconds = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Settings", "Sleep Seconds", 15);
                        // The caption is rebuilt so that it shows the configured number instead of
                        // the designer's 15.
                        btnSleep15Seconds.Text = "Tell Silent Bravario Server To Sleep For " + SleepSeconds.ToString() + " Seconds";
                        BravarioStartupSeconds = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Settings", "Bravario Startup Seconds", 15);
                        MonitorDelaySeconds = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Settings", "Monitor Delay Seconds", 5);
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow, "BravarioStartupSeconds=" + BravarioStartupSeconds.ToString() + ", MonitorDelaySeconds=" + MonitorDelaySeconds.ToString());
                    }
                    else
                    {
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError, "Silent Bravario master ini " + MasterSilentBravarioIni + " not found, exiting");
                        Application.Exit();
                        return;
                    }
                    // A mismatch with the working directory is only logged. BravarioExe is started
                    // relative to the working directory unless it is a full path.
                    if ((EmpirePath + "\\" + ProgramsDir).Replace("\\\\", "\\").ToLower() != Environment.CurrentDirectory.ToLower())
                    {
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow, "The current working directory is " + Environment.CurrentDirectory + " (vs programs directory, " + (EmpirePath + "\\" + ProgramsDir).Replace("\\\\", "\\") + ")");
                    }
                    // The agency and operator are stored in MDBUtilityLog before the DLLog startup
                    // entry, so later log lines written with lfWriteToDLLog can carry them.
                    MDBUtilityLog.DLLogAgency = MasterSilentBravarioAgency;
                    MDBUtilityLog.DLLogOperator = MasterSilentBravarioOperator;
                    DLLog.WriteDLLog("MF.192", MasterSilentBravarioAgency, MasterSilentBravarioOperator, (int)DLLog.DLActions.DLA_DIAGNOSTIC_INFO, "CyriNex is starting", MasterSilentBravarioIni, false);
                    // Auto mode starts the server and then waits BravarioStartupSeconds on the UI
                    // thread before enabling monitoring, so the first pings do not fail while the
                    // server is still starting. The form does not respond during this wait.
                    if (AutoRunMode)
                    {
                        // Setting the box runs its CheckedChanged handler, which starts the keeper
                        // thread and enables the other two boxes, so they can be set below.
                        chkKeepSilentBravarioServerRunning.Checked = true;
                        System.Threading.Thread.Sleep(BravarioStartupSeconds * 1000); // Wait for server start up
                        // Both boxes default to checked when the ini does not mention them;
                        // checking each one starts its thread.
                        chkMonitorSilentBravarioServer.Checked = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Settings", "Monitor Silent Bravario Server", true);
                        chkWatchForBounceRequests.Checked = SilentBravarioConfiguration.GetSetting(MasterSilentBravarioIni, "Settings", "Watch For Bounce Requests", true);
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Set first, so that every worker loop ends at its next check even if an abort is
            // missed.
            ExitRequested = true;
            // Clearing this box runs its CheckedChanged handler, which aborts KeepBravarioRunning
            // and clears the other two boxes, which in turn stop their own threads. The explicit
            // null checks below then find the fields already cleared.
            chkKeepSilentBravarioServerRunning.Checked = false;
            if (KeepBravarioRunning != null)
            {
                lock (KeepBravarioRunning)
                {
                    KeepBravarioRunning.Abort();
                    KeepBravarioRunning = null;
                }
            }
            chkWatchForBounceRequests.Checked = false;
            if (WaitForBounce != null)
            {
                lock (WaitForBounce)
                {
                    WaitForBounce.Abort();
                    WaitForBounce = null;
                }
            }
            chkMonitorSilentBravarioServer.Checked = false;
            if (MonitorSilentBravarioThread != null)
            {
                lock (MonitorSilentBravarioThread)
                {
                    MonitorSilentBravarioThread.Abort();
                    MonitorSilentBravarioThread = null;
                }
            }
            // Logged after the threads are stopped, as the last entry before the application
            // exits.
            MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWriteToDLLog, "================== CyriNex Exit", "MF.237");
            Application.Exit();
        }

        /// <summary>
        /// Keeper thread body. Each pass starts the server if there is none, blocks until it exits,
        /// logs the exit code, CPU time and run time, then clears Bravario. It loops while the
        /// keep-running box is checked, so any exit or kill of the server leads to a restart.
        /// </summary>
        private void KeepBravarioServerRunning()
        {
            try
            {
                Forklift.EnterFunction("frmMain.KeepBravarioServerRunning(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 243);
                try
                {
                    try
                    {
                        while (chkKeepSilentBravarioServerRunning.Checked && !ExitRequested)
                        {
                            // A new stopwatch each pass, so the logged elapsed time covers one
                            // server's run; e.g. a server killed 2 hours 5 minutes after start
                            // logs "02:05:00".
                            Stopwatch WatchElapsedTime = new Stopwatch();
                            WatchElapsedTime.Start();
                            // Bravario is only non-null here if something else set it, so a running
                            // process is reused rather than a second one being started.
                            if (Bravario == null)
                            {
                                Bravario = Process.Start(BravarioExe, BravarioArguments);
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Starting Bravario, PID=" + Bravario.Id.ToString() + ", Command line: " + BravarioExe + " " + BravarioArguments, "MF.253");
                            }
                            else
                            {
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Using existing Bravario, PID=" + Bravario.Id.ToString() + ", Command line: " + BravarioExe + " " + BravarioArguments, "MF.255");
                            }
                            try
                            {
                                // This blocks the thread for the whole life of the server; a kill
                                // from the monitor, the bounce handler or the kill button ends the
                                // wait.
                                Bravario.WaitForExit();
                            }
                            finally
                            {
                                Forklift.LogMessage("Out of Bravario.WaitForExit()");
                            }
                            WatchElapsedTime.Stop();
                            // The null check covers Bravario being cleared by another thread while
                            // this one was waiting.
                            if (Bravario == null)
                            {
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Bravario Exited, Bravario variable is null, Elapsed time " + WatchElapsedTime.Elapsed.ToString(@"hh\:mm\:ss"), "MF.267");
                            }
                            else
                            {
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Bravario Exited, PID=" + Bravario.Id.ToString() + " Returned " + Bravario.ExitCode.ToString() + " CPU " + Bravario.TotalProcessorTime.ToString() + " Elapsed time " + WatchElapsedTime.Elapsed.ToString(@"hh\:mm\:ss"), "MF.269");
                            }
                            // Bravario is cleared so that the next pass of the loop starts a fresh
                            // process instead of waiting on the one that has already exited.
                            Bravario = null;
                        }
                    }
                    finally
                    {
                        // When the loop ends or the thread is aborted, Bravario is cleared so the
                        // other threads and the kill button see no running server.
                        lock (this)
                        {
                            Bravario = null;
                        }
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// Runs on a background thread and serves one named pipe instance. A message starting with
        /// 'B' bounces the server: it is asked to exit, killed if it has not exited, and then
        /// restarted by KeepBravarioServerRunning.
        /// </summary>
        private void WaitForBounceRequests()
        {
            // Starts as the invalid-handle value so the finally block knows whether a pipe was
            // created.
            IntPtr RunnerPipe = new IntPtr(-1);
            try
            {
                Forklift.EnterFunction("frmMain.WaitForBounceRequests()", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 287);
                try
                {
                    // The pipe name is BravarioServerConnect.RunnerPipe under the local pipe
                    // namespace; the 4096-byte buffer sizes match cBuffer below.
                    RunnerPipe = WindowsAPIFunctions.CreateNamedPipe("\\\\.\\pipe\\" + BravarioServerConnect.RunnerPipe,
                                                                            0x80080003,
                                                                            6,
                                                                            10, 4096, 4096, 0, 0);
                    Forklift.LogMessage("RunnerPipe=" + RunnerPipe.ToString());
                    // CreateNamedPipe reports failure with this value, and the thread ends by
                    // throwing; the pipe is then left unopened, so the finally block skips
                    // CloseHandle.
                    IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
                    if (RunnerPipe == INVALID_HANDLE_VALUE)
                    {
                        int LastError = Marshal.GetLastWin32Error();
                        throw new Exception("frmMain.WaitForBounceRequests CreateNamedPipe failed, GLE=" + LastError.ToString());
                    }
                    // One pass per client connection or failure, with a half-second pause after
                    // each; the box and ExitRequested are tested between passes.
                    while (chkWatchForBounceRequests.Checked && !ExitRequested)
                    {
                        bool ConnectStatus = WindowsAPIFunctions.ConnectNamedPipe(RunnerPipe, 0);
                        // The error code is read straight after ConnectNamedPipe so that later
                        // calls cannot change it.
                        int LastError = Marshal.GetLastWin32Error();
                        // A false return with error 535 is handled the same as a successful
                        // connect and goes on to read the message.
                        if (ConnectStatus || LastError == 535)
                        {
                            byte[] cBuffer = new byte[4096];
                            uint Ctr, cbBytesReadorLeftThisMsg, AvailBytes;
                            cbBytesReadorLeftThisMsg = 0;
                            Ctr = 0;
                            AvailBytes = 0;
                            // PeekNamedPipe gives AvailBytes, the number of bytes waiting, which
                            // is then used as the length for ReadFile.
                            ConnectStatus = WindowsAPIFunctions.PeekNamedPipe(RunnerPipe, cBuffer, 4096, ref cbBytesReadorLeftThisMsg, ref AvailBytes, ref Ctr);
                            if (ConnectStatus)
                            {
                                // On return, cbBytesReadorLeftThisMsg holds the number of bytes
                                // actually read; it is reused below to size the unknown-message
                                // log text.
                                ConnectStatus = WindowsAPIFunctions.ReadFile(RunnerPipe, cBuffer, AvailBytes, out cbBytesReadorLeftThisMsg, IntPtr.Zero);
                                // The field is read once, as KeepBravarioServerRunning may clear it.
                                Process Server = Bravario;
                                if (ConnectStatus && Server != null)
                                {
                                    if (cBuffer[0] == (byte)'B')
                                    {
                                        // The PID is saved so that, after the wait, a process that
                                        // has already been restarted by KeepBravarioServerRunning
                                        // can be told apart from the old one that is still
                                        // running. Only a matching PID leads to the kill.
                                        int OldPID = Server.Id;
                                        // RequestRestart waits for a reply, so it is
                                        // answered before the bounce.
                                        byte[] Reply = System.Text.Encoding.ASCII.GetBytes("1|Result=OK");
                                        WindowsAPIFunctions.WriteFile(RunnerPipe, Reply, (uint)Reply.Length, out cbBytesReadorLeftThisMsg, 0);
                                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests: Sending an exit request to Silent Bravario Server", "MF.328");
                                        // Called directly on this thread with null arguments; that
                                        // handler only sends the exit request and logs, so it
                                        // needs neither sender nor event data.
                                        btnSilentBravarioServerExit_Click(this, null);
                                        // With the default BravarioStartupSeconds of 15, one
                                        // bounce keeps this thread busy for about 18 seconds: 3
                                        // seconds here plus 15 below.
                                        System.Threading.Thread.Sleep(3000);        // Wait for Silent Bravario
                                        // Bravario is read again because the keeper thread may
                                        // have cleared it or started a new process during the
                                        // sleep.
                                        Server = Bravario;
                                        if (Server != null && Server.Id == OldPID)
                                        {
                                            MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests: Apparently it hasn't exited, forcing Silent Bravario Server to terminate", "MF.332");
                                            btnDontAskNicely_Click(this, null);
                                        }
                                        // This waits for the replacement started by
                                        // KeepBravarioServerRunning to come up before another pipe
                                        // message is accepted, so back-to-back bounce requests do
                                        // not hit a server that is still starting.
                                        System.Threading.Thread.Sleep(this.BravarioStartupSeconds * 1000);        // Wait for server start up
                                    }
                                    else
                                    {
                                        // At most 256 bytes of the unknown message are logged;
                                        // e.g. a 300-byte message logs its first 256 bytes.
                                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWarning | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests: Unknown message recieved: " + System.Text.Encoding.ASCII.GetString(cBuffer, 0, (int)(cbBytesReadorLeftThisMsg > 256 ? 256 : cbBytesReadorLeftThisMsg)), "MF.337");
                                    }
                                }
                                else if (ConnectStatus)
                                {
                                    // A readable message that arrives while no server runs is
                                    // dropped without a reply.
                                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWarning | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests: No Silent Bravario Server is running, message ignored", "MF.339");
                                }
                                else
                                {
                                    LastError = Marshal.GetLastWin32Error();
                                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests ReadFile failed, GLE=" + LastError.ToString(), "MF.341");
                                }
                            }
                            else
                            {
                                LastError = Marshal.GetLastWin32Error();
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests PeekNamedPipe failed, GLE=" + LastError.ToString(), "MF.345");
                            }
                        }
                        else
                        {
                            // On error 232 the pipe is disconnected so that the same instance can
                            // accept the next client; any other connect error is only logged.
                            if (LastError == 232)
                            {
                                ConnectStatus = WindowsAPIFunctions.DisconnectNamedPipe(RunnerPipe);
                                if (!ConnectStatus)
                                {
                                    LastError = Marshal.GetLastWin32Error();
                                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests DisconnectNamedPipe failed, GLE=" + LastError.ToString(), "MF.352");
                                }
                            }
                            else
                            {
                                LastError = Marshal.GetLastWin32Error();
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "WaitForBounceRequests ConnectNamedPipe failed, GLE=" + LastError.ToString(), "MF.356");
                            }
                        }
                        // The half-second pause keeps a pipe that fails repeatedly from turning
                        // this loop into a busy loop.
                        System.Threading.Thread.Sleep(500);
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                // The pipe instance is closed also when the thread is aborted, so that unchecking
                // and checking the box again does not use up the pipe's instances.
                if (RunnerPipe != new IntPtr(-1)) WindowsAPIFunctions.CloseHandle(RunnerPipe);
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// Monitor thread body. It pings the server every MonitorDelaySeconds and counts failures
        /// in a row, where a blank reply or an exception counts as one failure. At three failures
        /// it kills the server through btnDontAskNicely_Click and waits for the keeper thread to
        /// restart it.
        /// </summary>
        private void MonitorSilentBravario()
        {
            try
            {
                Forklift.EnterFunction("frmMain.MonitorSilentBravario(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 370);
                try
                {
                    try
                    {
                        // FailCount counts consecutive failures only: any non-empty reply sets it
                        // back to 0, e.g. fail, fail, OK, fail leaves it at 1.
                        int FailCount = 0;
                        while (chkMonitorSilentBravarioServer.Checked && !ExitRequested)
                        {
                            string Response = "";
                            try
                            {
                                // The ping goes to the local machine with the master agency.
                                Response = BravarioServerConnect.NologPing(".", MasterSilentBravarioAgency);
                                if (Response != "")
                                {
                                    FailCount = 0;
                                }
                                else
                                {
                                    FailCount++;
                                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "MonitorSilentBravario: NologPing returned blank string", "MF.384");
                                }
                            }
                            catch (Exception ERR) when (!(ERR is ThreadAbortException))
                            {
                                FailCount++;
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "MonitorSilentBravario: NologPing exception: " + ERR.GetType().ToString() + " " + ERR.Message, "MF.388");
                            }
                            // After 3 consecutive failures the server is killed, and
                            // KeepBravarioServerRunning restarts it. For example, with
                            // MonitorDelaySeconds=5, the kill comes about 15 seconds plus three
                            // ping times after the server stops answering.
                            if (FailCount >= 3)
                            {
                                MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "MonitorSilentBravario: ErrorCount is 3, restarting Silent Bravario Server", "MF.391");
                                btnDontAskNicely_Click(this, null);
                                // The pause gives the restarted server BravarioStartupSeconds to
                                // come up, so that its startup time is not counted as more failed
                                // pings.
                                System.Threading.Thread.Sleep(this.BravarioStartupSeconds * 1000);        // Wait for server start up
                                FailCount = 0;
                            }
                            // The delay follows every pass, including one that has just waited out
                            // a restart.
                            System.Threading.Thread.Sleep(MonitorDelaySeconds * 1000);
                        }
                    }
                    catch (Exception ERR) when (!(ERR is ThreadAbortException))
                    {
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "MonitorSilentBravario: Exception: " + ERR.GetType().ToString() + " " + ERR.Message, "MF.399");
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// Asks the server for its build number and logs the "BuildNumber" value; if the request
        /// throws, the error is logged and an empty build number follows.
        /// </summary>
        private void btnGetBuildNumbers_Click(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.btnGetBuildNumbers_Click(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 410);
                try
                {
                    string Response = "";
                    try
                    {
                        // Get("BuildNumber") is taken from the reply of GetBuildNumber.
                        Response = BravarioServerConnect.GetBuildNumber(".", MasterSilentBravarioAgency).Get("BuildNumber");
                    }
                    catch (Exception ERR)
                    {
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "GetBuildNumber exception: " + ERR.GetType().ToString() + " " + ERR.Message, "MF.418");
                    }
                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Bravario build numbers: " + Response, "MF.420");
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// Sends the server an exit request and logs its "Result" value. The bounce thread also
        /// calls this on a worker thread, so it touches no controls, and a failed request only
        /// logs.
        /// </summary>
        private void btnSilentBravarioServerExit_Click(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.btnSilentBravarioServerExit_Click(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 430);
                try
                {
                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Asking Silent Bravario to exit", "MF.434");
                    string Response = "";
                    try
                    {
                        // If the request throws, Response stays empty, and the line logged after
                        // it shows an empty result.
                        Response = BravarioServerConnect.BravarioServerExit(".", MasterSilentBravarioAgency).Get("Result");
                    }
                    catch (Exception ERR)
                    {
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfError | MDBUtilityLog.lfWriteToDLLog, "BravarioServerExit exception: " + ERR.GetType().ToString() + " " + ERR.Message, "MF.439");
                    }
                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Silent Bravario exit request response: " + Response, "MF.441");
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// The keep-running box governs the other two. Checking it enables them and starts the
        /// keeper thread. Unchecking it aborts the keeper and unchecks both of them, and their own
        /// handlers then stop their threads.
        /// </summary>
        private void chkKeepSilentBravarioServerRunning_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.chkKeepSilentBravarioServerRunning_CheckedChanged(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 451);
                try
                {
                    // The two dependent boxes are disabled whenever this box is cleared, so
                    // monitoring and bounce watching can only start while a keeper thread runs.
                    chkMonitorSilentBravarioServer.Enabled = chkKeepSilentBravarioServerRunning.Checked;
                    chkWatchForBounceRequests.Enabled = chkKeepSilentBravarioServerRunning.Checked;
                    if (chkKeepSilentBravarioServerRunning.Checked)
                    {
                        // Checking the box expects no keeper thread; a thread left over from an
                        // earlier check would fail this assertion in a debug build.
                        Debug.Assert(KeepBravarioRunning == null);
                        KeepBravarioRunning = new Thread(KeepBravarioServerRunning);
                        KeepBravarioRunning.IsBackground = true;
                        KeepBravarioRunning.Start();
                    }
                    else
                    {
                        // The field is cleared under the lock so that a second uncheck finds it
                        // null and does not abort twice.
                        if (KeepBravarioRunning != null)
                        {
                            lock (KeepBravarioRunning)
                            {
                                KeepBravarioRunning.Abort();
                                KeepBravarioRunning = null;
                            }
                        }
                        // Cleared after the keeper is stopped, so the monitor and bounce threads
                        // are stopped only once no restart is pending.
                        chkMonitorSilentBravarioServer.Checked = false;
                        chkWatchForBounceRequests.Checked = false;
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        private void btnDontAskNicely_Click(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.btnDontAskNicely_Click(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 481);
                try
                {
                    // This is also called from the worker threads. Killing the process ends
                    // WaitForExit in KeepBravarioServerRunning, which then starts a replacement
                    // while its box is still checked.
                    // The field is read once, as KeepBravarioServerRunning may clear it, and a process
                    // that has already exited is not killed again.
                    Process Server = Bravario;
                    if (Server != null)     // Kill Silent Bravario
                    {
                        lock (Server)
                        {
                            if (!Server.HasExited) Server.Kill();
                        }
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// Starts the named-pipe thread when the box is checked and aborts it when cleared;
        /// WaitForBounceRequests closes its pipe handle in its finally block when aborted.
        /// </summary>
        private void chkWatchForBounceRequests_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.chkWatchForBounceRequests_CheckedChanged(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 499);
                try
                {
                    if (chkWatchForBounceRequests.Checked)
                    {
                        // As with the keeper, at most one bounce thread may exist at a time.
                        Debug.Assert(WaitForBounce == null);
                        WaitForBounce = new Thread(WaitForBounceRequests);
                        WaitForBounce.IsBackground = true;
                        WaitForBounce.Start();
                    }
                    else
                    {
                        if (WaitForBounce != null)
                        {
                            lock (WaitForBounce)
                            {
                                WaitForBounce.Abort();
                                WaitForBounce = null;
                            }
                        }
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// Starts the ping thread when the box is checked and aborts it when cleared; the thread
        /// field is non-null only while it runs.
        /// </summary>
        private void chkMonitorSilentBravarioServer_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.chkMonitorSilentBravarioServer_CheckedChanged(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 526);
                try
                {
                    if (chkMonitorSilentBravarioServer .Checked)
                    {
                        // At most one monitor thread may exist at a time.
                        Debug.Assert(MonitorSilentBravarioThread == null);
                        MonitorSilentBravarioThread = new Thread(MonitorSilentBravario);
                        MonitorSilentBravarioThread.IsBackground = true;
                        MonitorSilentBravarioThread.Start();
                    }
                    else
                    {
                        if (MonitorSilentBravarioThread != null)
                        {
                            lock (MonitorSilentBravarioThread)
                            {
                                MonitorSilentBravarioThread.Abort();
                                MonitorSilentBravarioThread = null;
                            }
                        }
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        /// <summary>
        /// Asks the server to sleep for SleepSeconds. The call is made on the UI thread, so the
        /// window waits until the request returns or throws.
        /// </summary>
        private void btnSleep15Seconds_Click(object sender, EventArgs e)
        {
            try
            {
                Forklift.EnterFunction("frmMain.btnSleep15Seconds_Click(...)", true, "D:\\Source\\C#\\Tests\\CyriNex\\MainForm.cs", 552);
                try
                {
                    MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Asking Silent Bravario Server to sleep for " + SleepSeconds.ToString() + " seconds", "MF.553");
                    try
                    {
                        // SleepSeconds is sent in milliseconds, e.g. 15 seconds becomes 15000.
                        BravarioServerConnect.BravarioServerSleep(".", MasterSilentBravarioAgency, SleepSeconds * 1000);
                    }
                    catch (Exception ERR)
                    {
                        // The exception is logged without the error flag used elsewhere, and the
                        // button handler then returns normally.
                        MDBUtilityLog.WriteToMDBUtilityLog(MDBUtilityLog.lfFile | MDBUtilityLog.lfWindow | MDBUtilityLog.lfWriteToDLLog, "Exception in sleep request, presumably a timeout: " + ERR.GetType().ToString() + " " + ERR.Message, "MF.557");
                    }
                }
                catch (Exception ERR)
                {
                    Forklift.LogException(ERR);
                    throw ERR;
                }
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

    }
}

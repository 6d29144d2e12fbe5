using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.NetworkInformation;

using ForkliftImport;


/// <summary>
/// This class is an EmpireUtilityUnion class that provides universal logging service for all Bravario Programs 
/// and Independent Programs needing to log transactions against a central database.
/// </summary>
public static class MDBUtilityLog
{

    /// <summary>
    /// Callback receives the flags, the current indentation depth and the message text.
    /// </summary>
    public delegate void LogCallbackDelegate(int Flags, int Increment, string S);

    //Callback function lets us create a form to be notified when interesting things happen in logging
    private static bool MDUSuperLog = false;
    private static string MDUEmpirePath = "";
    private static string MDUProgramsDir = "";
    private static TextBox MDUmmoLog = null;
    private static string MDUProgramTag = "";
    private static DateTime LastLog = DateTime.MinValue;
    private static int LogIndention = 0;
    private static List<string> Backlog = null;
    private static LogCallbackDelegate LogCallback = null;
    [ThreadStatic] private static bool Recursed = false;
    private static int WarningCount = 0;
    private static int ErrorCount = 0;
    /// <summary>
    /// Shared lock object for all writers; it is never reassigned, so every caller locks the same
    /// instance.
    /// </summary>
    private static string LockString = "";


    //Values for DLLog Access through MDBUtilities
    public static string DLLogAgency = "";
    public static string DLLogOperator = "";


    public const int lfFile = 1;
    public const int lfWindow = 2;
    public const int lfWarning = 4;
    public const int lfError = 8;
    public const int lfDontLogCallback = 16;
    public const int lfDontTallyError = 32;
    public const int lfWriteToDLLog = 64;
    

    //The go-to function for logging information
    //------------------------------------------
    public static void WriteToMDBUtilityLog(int Flags, string S, string SourceID)
    {
        Forklift.EnterFunction("MDBUtilityLog.cs", 126, 1, string.Format("MDBUtilityLog.WriteToMDBUtilityLog(Flags={0}, S=\"{1}\")", Flags, S));
        // A call made from inside a write on the same thread (for example from the callback or the
        // database log) is dropped, not queued; a write on another thread waits for LockString.
        if (Recursed)
        {
            Forklift.ExitFunction();
            return;
        }
        try
        {
            lock (LockString)
            {
                // Recursed is set while logging runs, so any write triggered from inside it
                // returns at once.
                Recursed = true;
                //If we are logging an evalute statement with a multi-line result
                //(which we allow), split it into multiple single-line-results.
                //To be classy-like, we do that by recursing.  
                if (S.Contains("\r\n"))
                {
                    var SL = S.Split('\r');
                    // Cleared before recursing so the single-line calls below are not dropped by
                    // the recursion guard.
                    Recursed = false;
                    for (int i = 0; i < SL.Length; i++)
                    {
                        // Splitting on '\r' leaves the '\n' at the start of a later piece;
                        // "a\r\nb" gives "a" and "\nb", and the '\n' is removed here. A piece
                        // after a bare '\r' keeps its first character.
                        if (i > 0 && SL[i].StartsWith("\n")) SL[i] = SL[i].Substring(1); //bump off the escape, which came from the \r.
                        WriteToMDBUtilityLog(Flags, SL[i], SourceID);
                    }
                }
                else
                {
                    // Callers pass lfDontTallyError for follow-on lines so that one logical error
                    // is counted once.
                    if (!FlagIsSet(lfDontTallyError, Flags))
                    {
                        if (FlagIsSet(lfError, Flags)) ErrorCount += 1;
                        if (FlagIsSet(lfWarning, Flags)) WarningCount += 1;
                    }
                    var ElapsedTime = 0.0;
                    // SuperLog forces file output even without lfFile; elapsed time is measured
                    // only between file writes.
                    if (MDUSuperLog || FlagIsSet(lfFile, Flags))
                    {
                        var Now = DateTime.Now;
                        if (LastLog != DateTime.MinValue) {
                            ElapsedTime = (Now - LastLog).TotalSeconds;
                        }
                        LastLog = Now;

                        // Until SetPaths supplies a path, file lines are held in Backlog and
                        // written out later by SetPaths.
                        if (MDUEmpirePath != "")
                        {
                            File.AppendAllText(MDUEmpirePath + "\\" + MDUProgramsDir + "\\" + "MDBUtility.log", LogLine(ElapsedTime, Flags, S));
                        }
                        else
                        {
                            if (Backlog == null) Backlog = new List<string>();
                            Backlog.Add(LogLine(ElapsedTime, Flags, S));
                        }
                    }
                    if (FlagIsSet(lfWindow, Flags) && MDUmmoLog != null)
                    {
                        // The text box gets a shorter line than the file: time, level and
                        // indentation, with no date or user.
                        var WindowLine = DateTime.Now.ToString("HH:mm:ss") + " " + GetLevel(Flags).PadLeft(6) + " " + GetIndentation() + S + "\r\n";
                        MethodInvoker AppendWindowLine = delegate
                        {
                            MDUmmoLog.Text += WindowLine;
                            MDUmmoLog.SelectionLength = 0;
                            MDUmmoLog.SelectionStart = MDUmmoLog.TextLength;
                            MDUmmoLog.ScrollToCaret();
                        };
                        // A line logged on another thread is appended on the text box's own
                        // thread. BeginInvoke does not wait: that thread may be waiting for
                        // LockString, which this writer holds.
                        if (MDUmmoLog.InvokeRequired) MDUmmoLog.BeginInvoke(AppendWindowLine);
                        else AppendWindowLine();
                    }
                    // Configured is read as a static property here on purpose; the other way of
                    // checking it hangs when running the Launcher.
                    if (FlagIsSet(lfWriteToDLLog, Flags) && MariaDB.MDBUtilities.Configured) //the other way to call Configured hangs when running the Launcher.
                    {
                        MariaDB.DLLog.WriteDLLog(SourceID, DLLogAgency, DLLogOperator, MariaDB.DLProgram.MDUtility, S, "", FlagIsSet(lfError, Flags));
                        
                    }
                    if (LogCallback != null && !FlagIsSet(lfDontLogCallback, Flags))
                    {
                        LogCallback(Flags, LogIndention, S);
                    }
                }
            }
        }
        finally
        {
            // Always cleared, even if a sink throws, so later calls are not dropped forever.
            Recursed = false;
            // Every EnterFunction above is matched, also when a sink throws.
            Forklift.ExitFunction();
        }
    }

    public static void WriteToMDBUtilityLog(int Flags, string S)
    {
        WriteToMDBUtilityLog(Flags, S, "");
    }

    //---------------------------------------------------------------------------------
    public static void WriteStringsToMDBUtilityLog(int Flags, string Caption, string[] SL)
    {
        if (Caption != null && Caption != "") WriteToMDBUtilityLog(Flags, Caption);
        try
        {
            IndentLog();
            for (var i = 0; i < SL.Length; i++)
            {
                WriteToMDBUtilityLog(Flags, SL[i]);
                // From the third line on, error and warning flags no longer add to the counts; the
                // caption and the first two lines are counted.
                if (i == 1) Flags |= MDBUtilityLog.lfDontTallyError;
            }
        }
        finally
        {
            UnindentLog();
        }
    }

    //---------------------------------------------------------------------------------
    public static void WriteStringsToMDBUtilityLog(int Flags, string Caption, List<string> SL)
    {
        if (Caption != null && Caption != "") WriteToMDBUtilityLog(Flags, Caption);
        try
        {
            IndentLog();
           
            for (var i = 0; i < SL.Count; i++)
            {
                WriteToMDBUtilityLog(Flags, SL[i]);
                // Same tally rule as the array version: only the caption and the first two lines
                // are counted.
                if (i == 1) Flags |= MDBUtilityLog.lfDontTallyError;
            }
        }
        finally
        {
            UnindentLog();
        }
    }

    public static int IndentLog()
    {
        LogIndention += 1;
        return LogIndention;
    }

    public static int UnindentLog()
    {
        LogIndention -= 1;
        // Unindent is clamped at zero, so extra unindents cannot make the indentation negative.
        if (LogIndention < 0) LogIndention = 0;
        return LogIndention;
    }

    private static bool FlagIsSet(int Flag, int Flags)
    {
        return ((Flag & Flags) != 0);
    }

    //-------------------------------------------------------------------
    private static string GetLevel(int Flags)
    {
        var Result = "";
        if (FlagIsSet(lfError, Flags))
        {
            // A short level letter marks a line that was not counted in the totals.
            if (FlagIsSet(MDBUtilityLog.lfDontTallyError, Flags))
            {
                Result = "E";
            }else {
                Result = "ERROR";
            }
        }else if (FlagIsSet(lfWarning, Flags)) {
            if (FlagIsSet(MDBUtilityLog.lfDontTallyError, Flags))
            {
                Result = "W";
            }
            else
            {
                Result = "WARN";
            }
        }
        return Result;

    }

    //-------------------------------------------------------------------
    private static string GetElapsed(double Elapsed)
    {
        // Intervals under one millisecond, including the very first line with no previous time,
        // show as blank.
        if (Elapsed < 0.001) {
            return "";
        }else return Elapsed.ToString("F3");
    }

    //-------------------------------------------------------------------
    private static string GetIndentation()
    {
        if (LogIndention > 0) {
            return new String(' ', 2 * LogIndention);
        }else return "";
    }


    public static void SetPaths(string EmpirePath, string ProgramsDir, TextBox LogMemo, bool SuperLog, string ProgramTag)
    {
        MDUEmpirePath = EmpirePath;
        MDUProgramsDir = ProgramsDir;
        MDUmmoLog = LogMemo;
        MDUSuperLog = SuperLog;
        // The first non-empty tag wins; later calls here do not replace it, but SetProgramTag
        // does.
        if (MDUProgramTag == "" && ProgramTag != "") MDUProgramTag = ProgramTag;
        if (Backlog != null && Backlog.Count > 0)
        {
            for (var i = 0; i < Backlog.Count; i++)
            {
                File.AppendAllText(MDUEmpirePath + "\\" + MDUProgramsDir + "\\" + "MDBUtility.log", Backlog[i]);
            }
            // Backlog lines keep the timestamp and indentation they had when logged, not when
            // flushed.
            Backlog = null;
        }
    }

    public static void SetProgramTag(string ProgramTag)
    {
        MDUProgramTag = ProgramTag;
    }

    public static void SetLogCallback(LogCallbackDelegate Callback)
    {
        LogCallback = Callback;
    }

    public static void SetMemoComponent(TextBox mmoLog) {
        MDUmmoLog = mmoLog;
    }

    public static int GetWarningCount()
    {
        return WarningCount;
    }

    public static int GetErrorCount()
    {
        return ErrorCount;
    }

    //-------------------------------------------------------------------
    private static string GetUserId()
    {
        return Environment.MachineName + "." + Environment.UserName;
    }

    //-------------------------------------------------------------------
    private static string LogLine(double Elapsed, int Flags, string S)
    {
        // The file line has fixed-width columns: date and time, elapsed (10), level (6),
        // machine.user (31), tag (4), the build number, then indentation and text.
        return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") +
            GetElapsed(Elapsed).PadLeft(10) +
            GetLevel(Flags).PadLeft(6) + GetUserId().PadLeft(31) + " |" + MDUProgramTag.PadLeft(4) + "|" + BuildNumber.Number.ToString() + "| " + GetIndentation() + S + "\r\n";
    }


    public static void SetSuperLog(bool Value)
    {
        MDUSuperLog = Value;
    }

    public static bool GetSuperLog()
    {
        return MDUSuperLog;
    }

}

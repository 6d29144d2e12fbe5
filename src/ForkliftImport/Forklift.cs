using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ForkliftImport {
    public static class Forklift {
        // Mono cannot marshal AnsiBStr, so the Mono build passes plain C strings.
#if MONO
        private const UnmanagedType StringType = UnmanagedType.LPStr;
#else
        private const UnmanagedType StringType = UnmanagedType.AnsiBStr;
#endif
        /// <summary>
        /// Option flags for the Options argument of TruncateString; they are powers of two so they
        /// can be combined, e.g. TS_PRINTABLE | TS_ELLIPSES = 6.
        /// </summary>
        public const int TS_PRINTALL = 1;
        public const int TS_PRINTABLE = 2;
        public const int TS_ELLIPSES = 4;

        /// <summary>
        /// Paranoia values passed to DebugLogSetParanoia.
        /// </summary>
        public const int DP_NOT_PARANOID = 0;
        public const int DP_SLIGHTLY_PARANOID = 1;
        public const int DP_VERY_PARANOID = 2;
        public const int DP_ULTRA_PARANOID = 3;
        public const int DP_DEFAULT_PARANOID = 4;
        /// <summary>
        /// Level values passed to DebugLogSetLevel; LogException uses DLL_LOG_EVERYTHING.
        /// </summary>
        public const int DLL_LOG_DEFAULT = 0;
        public const int DLL_LOG_NOTHING = 1;
        public const int DLL_LOG_EVERYTHING = 2;

        /// <summary>
        /// StartDebugLog should run before the other logging calls; StopDebugLog ends the log.
        /// </summary>
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_start_debug_log@12")]
        public static extern void StartDebugLog([MarshalAs(StringType)] string RegistryRoot, [MarshalAs(StringType)] string IniFile, [MarshalAs(StringType)] string FilesFile);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_stop_debug_log@0")]
        public static extern void StopDebugLog();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_enter_function@16")]
        public static extern int EnterFunction([MarshalAs(StringType)] string FileName, int Line, int Log, [MarshalAs(StringType)] string Text);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_exit_function@4")]
        public static extern void RawExitFunction(int Handle);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_set_exit_message@8")]
        public static extern void SetExitMessage(int Handle, [MarshalAs(StringType)] string Message);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_is_logged@4")]
        public static extern int IsLogged(int Handle);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_recurse_level@4")]
        public static extern int RecurseLevel(int Handle);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_function_nest_depth@4")]
        public static extern int FunctionNestDepth(int Handle);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_dump_call_stack@4")]
        public static extern void DumpCallStack(bool ShowAll);
        /// <summary>
        /// The native side writes into Buffer, and BufferLength gives its size in characters.
        /// </summary>
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_generate_call_stack@16")]
        public static extern void GenerateCallStack(StringBuilder Buffer, int BufferLength, int OmitTop, int ShowAll);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_dump_profile_report@0")]
        public static extern void DumpProfileReport();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_log_message@4")]
        public static extern void LogMessage([MarshalAs(StringType)] string Text);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_log_message_nonl@4")]
        public static extern void LogMessageNoNL([MarshalAs(StringType)] string Text);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_dump_memory@8")]
        public static extern void DumpMemory(IntPtr Start, int Length);
        /// <summary>
        /// FunctionIndent and TruncateString return the library's own ANSI text, which
        /// Marshal.PtrToStringAnsi reads.
        /// </summary>
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_function_indent@0")]
        public static extern IntPtr FunctionIndent();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_indent_more@0")]
        public static extern void IndentMore();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_indent_less@0")]
        public static extern void IndentLess();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_log_memory_stats@0")]
        public static extern void LogMemoryStats();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_log_memory_load@0")]
        public static extern void LogMemoryLoad();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_log_time@0")]
        public static extern void LogTime();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_log_function_time@0")]
        public static extern void LogFunctionTime();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_truncate_string@12")]
        public static extern IntPtr TruncateString([MarshalAs(StringType)] string Text, int Length, int Options);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_is_log_constructed@0")]
        public static extern int IsLogConstructed();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_flush@0")]
        public static extern void DebugLogFlush();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_closeopen@0")]
        public static extern void DebugLogCloseOpen();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_set_level@4")]
        public static extern void DebugLogSetLevel(int Level);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_get_level@0")]
        public static extern int DebugLogGetLevel();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_restore_level@0")]
        public static extern void DebugLogRestoreLevel();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_set_paranoia@4")]
        public static extern void DebugLogSetParanoia(int Paranoia);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_get_paranoia@0")]
        public static extern int DebugLogGetParanoia();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_restore_paranoia@0")]
        public static extern void DebugLogRestoreParanoia();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_set_auto_censor@4")]
        public static extern void DebugLogSetAutoCensor(int Censor);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_get_auto_censor@0")]
        public static extern int DebugLogGetAutoCensor();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_debug_log_restore_auto_censor@0")]
        public static extern void DebugLogRestoreAutoCensor();
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_should_be_logged@12")]
        public static extern int ShouldBeLogged([MarshalAs(StringType)] string FileName, int Line, [MarshalAs(StringType)] string FunctionName);
        [DllImport("fklftgls.dll", CharSet = CharSet.Ansi, EntryPoint = "_add_file_options@20")]
        public static extern void AddFileOptions([MarshalAs(StringType)] string FileName, int Line, [MarshalAs(StringType)] string FunctionName, int Logged, int Paranoia);

        // Helpers

        public static int EnterFunction(string Message, bool Log = true, [CallerFilePath] string FileName = "", [CallerLineNumber] int Line = 0) {
            return EnterFunction(FileName, Line, Log ? 1 : 0, Message);
        }
        public static void ExitFunction(int Returning) {
            // Each ExitFunction overload sets the result text before leaving, so the message is
            // attached to the frame being closed. Handle 0 is always passed.
            SetExitMessage(0, "Result=" + Returning);
            RawExitFunction(0);
        }
        public static void ExitFunction(string Returning) {
            SetExitMessage(0, "Result=" + Returning);
            RawExitFunction(0);
        }
        public static void ExitFunction(bool Returning) {
            // Booleans are logged as a single letter, e.g. "Result=T".
            SetExitMessage(0, "Result=" + (Returning ? "T" : "F"));
            RawExitFunction(0);
        }
        public static void ExitFunction(double Returning) {
            // Concatenation uses the current culture, so 1.5 may appear as "Result=1,5" on some
            // systems.
            SetExitMessage(0, "Result=" + Returning);
            RawExitFunction(0);
        }
        public static void ExitFunction(System.Collections.Specialized.NameValueCollection Returning) {
            // The keys are logged, joined by commas.
            SetExitMessage(0, "Result=" + (Returning == null ? "" : String.Join(",", Returning.AllKeys)));
            RawExitFunction(0);
        }
        /// <summary>
        /// Closes the frame without setting a result message.
        /// </summary>
        public static void ExitFunction() {
            RawExitFunction(0);
        }
        /// <summary>
        /// Forces the log to record everything, uncensored, for the duration of one exception
        /// report, then puts the caller's level and censor setting back. A null exception logs
        /// nothing.
        /// </summary>
        public static void LogException(Exception E) {
            if (E != null) {
                // Read the current level and censor before changing them; the finally block
                // restores exactly these values rather than calling the restore functions.
                int GoalLevel = Forklift.DebugLogGetLevel();
                int GoalCensor = Forklift.DebugLogGetAutoCensor();

                try {
                    // Raised so the exception is written even when the current level would
                    // suppress it.
                    Forklift.DebugLogSetLevel(DLL_LOG_EVERYTHING);
                    // Censoring is switched off so the exception text and stack are logged in
                    // full.
                    Forklift.DebugLogSetAutoCensor(0);

                    Forklift.LogMessage(String.Format("Exception {0}: {1}", E.GetType(), E.Message));
                    // Passing true asks for the full stack rather than a filtered one.
                    Forklift.DumpCallStack(true);
                } finally {
                    // Runs even if logging throws, so a failed report never leaves the log stuck
                    // at full verbosity with censoring off.
                    Forklift.DebugLogSetLevel(GoalLevel);
                    Forklift.DebugLogSetAutoCensor(GoalCensor);
                }
            }
        }
    }
}

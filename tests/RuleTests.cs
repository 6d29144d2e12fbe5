/*
 * Pins the exact parsing rules of helpers used across the program: ini lookups with defaults, the
 * pipe-and-backslash field encoding, turning a reply into a collection, reading the server from a
 * connection string, and the Forklift debug log. Each test feeds literal input and compares exact
 * output, so the expected strings act as the specification.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

public class RuleTests
{
    [Fact]
    public void GetSettingFallsBackToItsDefaults()
    {
        string Ini = Path.GetTempFileName();
        // The file mixes case, padding spaces and quotes, and repeats Name in another section. The
        // asserts show that section and key match ignoring case and surrounding spaces, that
        // quotes are stripped, and that only the requested section counts.
        File.WriteAllText(Ini, "[Other]\nName=wrong\n[ settings ]\n NAME = \"quoted value\" \nCount=12\nBad Count=x\nOn=1\nOff=T\nEmpty=\n");
        Assert.Equal("quoted value", SilentBravarioConfiguration.GetSetting(Ini, "Settings", "name", "default"));
        Assert.Equal("default", SilentBravarioConfiguration.GetSetting(Ini, "Settings", "Missing", "default"));
        // An empty value and a missing file both give the default, just as a missing key does.
        Assert.Equal("default", SilentBravarioConfiguration.GetSetting(Ini, "Settings", "Empty", "default"));
        Assert.Equal("default", SilentBravarioConfiguration.GetSetting(Ini + ".none", "Settings", "Name", "default"));
        Assert.Equal(12, SilentBravarioConfiguration.GetSetting(Ini, "Settings", "Count", 5));
        // A value that is not an integer gives the default; for booleans "1" reads true, while "T"
        // reads false even when the default is true.
        Assert.Equal(5, SilentBravarioConfiguration.GetSetting(Ini, "Settings", "Bad Count", 5));
        Assert.Equal(5, SilentBravarioConfiguration.GetSetting(Ini, "Settings", "Missing", 5));
        Assert.True(SilentBravarioConfiguration.GetSetting(Ini, "Settings", "On", false));
        Assert.False(SilentBravarioConfiguration.GetSetting(Ini, "Settings", "Off", true));
        Assert.True(SilentBravarioConfiguration.GetSetting(Ini, "Settings", "Missing", true));
    }

    [Fact]
    public void JoinAndBreakKeepEscapedPipesAndBackslashes()
    {
        string[] Fields = { "a|b", "c\\", "", "d\\|e" };
        string Joined = BravarioUtilityFunctions.JoinStrings(Fields);
        // Each backslash is doubled and each pipe inside data gets a backslash before it, so
        // "d\|e" becomes "d\\\|e"; bare pipes separate the fields.
        Assert.Equal("a\\|b|c\\\\||d\\\\\\|e", Joined);
        Assert.Equal(new List<string>(Fields), BravarioUtilityFunctions.BreakString(Joined));
        // A trailing pipe yields a final empty field, but an empty string yields no fields at all.
        Assert.Equal(new List<string> { "a", "" }, BravarioUtilityFunctions.BreakString("a|"));
        Assert.Empty(BravarioUtilityFunctions.BreakString(""));
    }

    [Fact]
    public void FillCollectionNamesFieldsWithoutEqualsBad()
    {
        NameValueCollection NVC = BravarioUtilityFunctions.StringToCollection("1|Result=OK|junk|Formula=a=b|more");
        // The leading "1" field does not become a key. Fields without '=' are named Bad0, Bad1 in
        // the order they appear, and a field splits at its first '=' only.
        Assert.Equal(new[] { "Result", "Bad0", "Formula", "Bad1" }, NVC.AllKeys);
        Assert.Equal("OK", NVC.Get("Result"));
        Assert.Equal("junk", NVC.Get("Bad0"));
        Assert.Equal("a=b", NVC.Get("Formula"));
        Assert.Equal("more", NVC.Get("Bad1"));
    }

    [Fact]
    public void GetServerNameReadsOnlyALowerCaseDataSource()
    {
        Assert.Equal("db1", BravarioServerConnect.GetServerName("user id=x;data source=db1;password=y"));
        // Only the lower-case "data source" key counts, so its empty value gives "" here; a
        // non-string argument gives ".".
        Assert.Equal("", BravarioServerConnect.GetServerName("Data Source=db1;data source="));
        Assert.Equal(".", BravarioServerConnect.GetServerName(7));
    }

    [Fact]
    public void ForkliftHelpersLogResultsAndExceptionsWhateverTheLevel()
    {
        ForkliftImport.Forklift.StartDebugLog("", "", "");
        // A fresh GUID lets this run's lines be found in forklift.log, which is read from the
        // working directory.
        string Marker = System.Guid.NewGuid().ToString();
        ForkliftImport.Forklift.EnterFunction(Marker);
        ForkliftImport.Forklift.ExitFunction(true);
        ForkliftImport.Forklift.DebugLogSetLevel(ForkliftImport.Forklift.DLL_LOG_NOTHING);
        // Under DLL_LOG_NOTHING this message is dropped, but the exception below is still written;
        // the level is set back before the log is read.
        ForkliftImport.Forklift.LogMessage("silenced " + Marker);
        ForkliftImport.Forklift.LogException(new System.InvalidOperationException("boom " + Marker));
        Assert.Equal(ForkliftImport.Forklift.DLL_LOG_NOTHING, ForkliftImport.Forklift.DebugLogGetLevel());
        ForkliftImport.Forklift.DebugLogSetLevel(ForkliftImport.Forklift.DLL_LOG_DEFAULT);
        string Trace = File.ReadAllText("forklift.log");
        Assert.Contains("Enter " + Marker + "\n", Trace);
        // Searching only from the marker ensures the "Exit Result=T" line written by
        // ExitFunction(true) is the one after this Enter.
        Assert.Contains("Exit Result=T\n", Trace.Substring(Trace.IndexOf(Marker)));
        Assert.DoesNotContain("silenced " + Marker, Trace);
        Assert.Contains("Exception System.InvalidOperationException: boom " + Marker, Trace);

        // The library's answers reach the caller: a call stack written into the buffer, the
        // indentation and a truncated text.
        int Indent = Marshal.PtrToStringAnsi(ForkliftImport.Forklift.FunctionIndent()).Length;
        ForkliftImport.Forklift.EnterFunction("outer " + Marker);
        ForkliftImport.Forklift.EnterFunction("inner", false);
        StringBuilder Stack = new StringBuilder(256);
        ForkliftImport.Forklift.GenerateCallStack(Stack, Stack.Capacity, 0, 1);
        // The stack lists the innermost function first, one per line.
        Assert.StartsWith("inner\nouter " + Marker + "\n", Stack.ToString());
        // Two nested entries widen the indent by 4 characters; the two ExitFunction calls then
        // unwind them.
        Assert.Equal(Indent + 4, Marshal.PtrToStringAnsi(ForkliftImport.Forklift.FunctionIndent()).Length);
        ForkliftImport.Forklift.ExitFunction();
        ForkliftImport.Forklift.ExitFunction();
        // With a limit of 6 and TS_ELLIPSES, three characters of text plus "..." fill the six.
        Assert.Equal("abc...", Marshal.PtrToStringAnsi(ForkliftImport.Forklift.TruncateString("abcdefghij", 6, ForkliftImport.Forklift.TS_ELLIPSES)));
    }
}

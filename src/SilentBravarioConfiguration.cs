using System;
using System.Text;

/// <summary>
/// This is a class that is specifically created to do silent (meaning invisible to the user 
/// or not reported to the MDBUtilityLog) reads of segments from the ini file.
/// </summary>


public static class SilentBravarioConfiguration
{
    private const int MAX_SIZE = 1024;

    //STRING
    public static string GetSetting(string FileName, string Section, string Name, string Default)
    {
        // Default is returned whenever the API call reports zero characters, so an empty value in
        // the file is treated as missing.
        string result = Default;
        StringBuilder stringBuilder = new StringBuilder(SilentBravarioConfiguration.MAX_SIZE);

        // The buffer holds MAX_SIZE characters; longer values come back cut short by the API.
        uint success = WindowsAPIFunctions.GetPrivateProfileString(Section, Name, Default, stringBuilder, MAX_SIZE, FileName);
        if (success != 0)
        {
            result = stringBuilder.ToString();
        }
        return result;
    }

    //INTEGER
    public static int GetSetting(string FileName, string Section, string Name, int Default)
    {
        // An empty default is passed so a missing key parses as a failure and falls back to the
        // integer Default.
        var stringValue = GetSetting(FileName, Section, Name, "");

        int result;
        if (!Int32.TryParse(stringValue, out result)) result = Default;

        return result;
    }

    //BOOLEAN
    public static bool GetSetting(string FileName, string Section, string Name, bool Default)
    {
        // Only the exact text "1" counts as true; a missing or empty key gives Default.
        var stringValue = GetSetting(FileName, Section, Name, "");
        return stringValue == "" ? Default : stringValue == "1";
    }





} // Class

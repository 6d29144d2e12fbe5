/*
 * Cuts strings before or after the first or last occurrence of a delimiter, and packs a list of
 * strings into one pipe-separated string and splits it back. Joining escapes each backslash and
 * pipe with a backslash; breaking treats a pipe as a separator only when it is not escaped, then
 * undoes the escaping in each piece.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public static class Utilities
{
    public static string StringUntilSubstring(string S, string Substring)
    {
        int ind = S.IndexOf(Substring);
        if (ind == -1) return S;
        else return S.Substring(0, ind);
    }
    public static string StringUntilLastSubstring(string S, string Substring)
    {
        int ind = S.LastIndexOf(Substring);
        if (ind == -1) return S;
        else return S.Substring(0, ind);
    }
    public static string StringAfterSubstring(string S, string Substring)
    {
        int ind = S.IndexOf(Substring);
        if (ind == -1) return "";
        else return S.Substring(ind + Math.Max(Substring.Length, 1));
    }
    public static string StringAfterLastSubstring(string S, string Substring)
    {
        int ind = S.LastIndexOf(Substring);
        if (ind == -1) return "";
        else return S.Substring(Math.Min(ind + Math.Max(Substring.Length, 1), S.Length));
    }
    private static string PrepForJoin(string s)
    {
        // Backslashes are escaped before pipes so the backslashes added for pipes are not doubled
        // again.
        string ans = s.Replace("\\", "\\\\");
        return ans.Replace("|", "\\|");
    }
    private static string PrepForBreak(string s)
    {
        string ans = s.Replace(@"\|", "|");
        return ans.Replace(@"\\", @"\");
    }
    public static string JoinStrings(List<string> SL)
    {
        string ans = "";
        for (int i = 0; i < SL.Count; i++)
        {
            ans += PrepForJoin(SL[i]);
            if (i < SL.Count - 1) ans += "|";
        }
        return ans;
    }
    public static string JoinStrings(string[] SL)
    {
        string ans = "";
        for (int i = 0; i < SL.Length; i++)
        {
            ans += PrepForJoin(SL[i]);
            if (i < SL.Length - 1) ans += "|";
        }
        return ans;
    }
    public static List<string> BreakString(string s)
    {
        int len = s.Length;
        int slashes = 0;
        int starting_ind = 0;
        List<string> ans = new List<string>();
        // An empty input yields an empty list.
        if (s != "")
        {
            for (int i = 0; i < len; i++)
            {
                // A pipe splits only after an even run of backslashes, since each pair is one
                // escaped backslash: two backslashes before a pipe split, one does not.
                if (slashes % 2 == 0 && s[i] == '|')
                {
                    if (i == starting_ind) ans.Add("");
                    else ans.Add(PrepForBreak(s.Substring(starting_ind, i - starting_ind)));
                    starting_ind = i + 1;
                }
                if (s[i] == '\\') slashes++;
                else slashes = 0;
            }
            // Adds the text after the last separator, so "a|" yields "a" and "".
            if ((starting_ind <= len) || (starting_ind == (len + 1) && s[len] == '|'))
                ans.Add(PrepForBreak(s.Substring(starting_ind, len - starting_ind)));
        }
        return ans;
    }
}

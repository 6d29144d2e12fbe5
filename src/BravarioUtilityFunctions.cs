/*
 * Packs lists of strings into one pipe-delimited string with backslash escaping, unpacks them
 * again, and cuts strings at a marker. JoinStrings escapes each item with PrepForJoin and joins
 * the items with "|". BreakString walks that text and treats a "|" as a separator only when an
 * even run of backslashes comes before it. It then unescapes each piece with PrepForBreak.
 * FillCollection breaks a string this way and splits each name=value item with the substring
 * helpers.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data.SqlClient;


public static class BravarioUtilityFunctions
{

    /// <summary>
    /// Backslashes are doubled before pipes are escaped, so "a|b" becomes "a\|b" and a literal
    /// backslash is never read as an escape.
    /// </summary>
    private static string PrepForJoin(string s)
    {
        string result = s.Replace("\\", "\\\\");
        return result.Replace("|", "\\|");
    }

    /// <summary>
    /// Undoes PrepForJoin on one piece: "\|" first, then "\\" back to "\".
    /// </summary>
    private static string PrepForBreak(string s)
    {
        string result = s.Replace("\\|", "|");
        return result.Replace("\\\\", "\\");
    }

    /// <summary>
    /// Example: the items "a|b" and "c" give "a\|b|c"; an empty list gives "".
    /// </summary>
    public static string JoinStrings(List<string> SL)
    {
        string result = "";
        for (var i = 0; i < SL.Count; i++)
        {
            result += PrepForJoin(SL[i]);
            if (i < SL.Count - 1) result += "|";
        }
        return result;
    }

    public static string JoinStrings(string[] SL)
    {
        string result = "";
        for (var i = 0; i < SL.Length; i++)
        {
            result += PrepForJoin(SL[i]);
            if (i < SL.Length - 1) result += "|";
        }
        return result;
    }

    /// <summary>
    /// Returns the text before the first Substr, all of S when Substr is absent, and "" when S
    /// starts with it.
    /// </summary>
    public static string StringUntilSubstring(string S, string Substr)
    {
        string result;
        var position = S.IndexOf(Substr);
        if (position == -1)
        {
            result = S;
        }
        else if (position == 0)
        {
            result = "";
        }
        else
        {
            result = S.Substring(0, position);
        }
        return result;
    }

    public static string StringUntilLastSubstring(string S, string Substr)
    {
        string result;
        var position = S.LastIndexOf(Substr);
        if (position == -1)
        {
            result = S;
        }
        else if (position == 0)
        {
            result = "";
        }
        else
        {
            result = S.Substring(0, position);
        }
        return result;
    }

    /// <summary>
    /// Returns the text after the first Substr, or "" when Substr is absent; "k=v=w" split on "="
    /// gives "v=w".
    /// </summary>
    public static string StringAfterSubstring(string S, string Substr)
    {
        string result;
        var position = S.IndexOf(Substr);
        if (position == -1)
        {
            result = "";
        }
        else if (position == 0)
        {
            result = S.Substring(Substr.Length);
        }
        else
        {
            result = S.Substring(position + Substr.Length);
        }
        return result;
    }

    public static string StringAfterLastSubstring(string S, string Substr)
    {
        string result;
        var position = S.LastIndexOf(Substr);
        if (position == -1)
        {
            result = "";
        }
        else
        {
            result = S.Substring(position + Substr.Length);
        }
        return result;
    }

    /// <summary>
    /// Trace of "a\|b|c": the "|" at index 2 follows one backslash and is kept. The "|" at index 4
    /// ends the piece "a\|b", which unescapes to "a|b", and the tail adds "c". An empty string
    /// gives an empty list, and a trailing "|" adds a final "".
    /// </summary>
    public static List<string> BreakString(string s)
    {
        var length = s.Length;
        var slashCount = 0;
        var start = 0;
        List<string> result = new List<string>();
        if (s != "")
        {
            for (var i = 0; i < length; i++)
            {
                if (slashCount % 2 == 0 && s[i] == '|')
                {
                    if (i == start)
                    {
                        result.Add("");
                    }
                    else
                    {
                        result.Add(PrepForBreak(s.Substring(start, i - start)));
                    }
                    start = i + 1;
                }
                // slashCount is the length of the current run of backslashes, so "\\|" (two of
                // them) still splits.
                if (s[i] == '\\')
                {
                    slashCount += 1;
                }
                else
                {
                    slashCount = 0;
                }
            }
            if (start <= length || (start == (length + 1) && s[length] == '|'))
            {
                result.Add(PrepForBreak(s.Substring(start, length - start)));
            }
        }
        return result;
    }

    /// <summary>
    /// Items without "=" are kept in order under Bad0, Bad1 and so on, except "1", which is
    /// skipped. Example: "A=1|x|1|B=c=d" gives A=1, Bad0=x and B=c=d.
    /// </summary>
    public static void FillCollection(NameValueCollection NVC, string s)
    {
        List<string> SL = BreakString(s);
        int nBad = 0;
        for (var i = 0; i < SL.Count; i++)
        {
            if (!(SL[i].IndexOf("=") == -1))
            {
                NVC.Add(StringUntilSubstring(SL[i], "="), StringAfterSubstring(SL[i], "="));
            } else if (SL[i] != "1")
            {
                NVC.Add("Bad" + nBad.ToString(),SL[i]);
                nBad++;
            }
        }
    }

    public static NameValueCollection StringToCollection(string s)
    {
        NameValueCollection NVC = new NameValueCollection();
        FillCollection(NVC, s);
        return NVC;
    }

        
}

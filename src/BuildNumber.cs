/// <summary>
/// Fixed build identifiers; DLLog.InsertToTable stores Number in the BuildNumber column of each row
/// it writes.
/// </summary>
public static class BuildNumber
{
    public const int Number = 10113;
    public const int Subnumber = 4;
    public const string BuildTime = "Thu Feb  8 11:49:53 2024";
    public const string DisplayNumber = "10113.4";
}

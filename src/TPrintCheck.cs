/// <summary>
/// Three-way print-check choice; pcYes, pcNo and pcWire hold the values 0, 1 and 2.
/// </summary>
public enum TPrintCheck
{
    pcYes, pcNo, pcWire
};

using System;

/// <summary>
/// Exception for possible errors in connecting to SQL Server
/// </summary>
public class BravarioServerConnectException : Exception
{
    /// <summary>
    /// Thrown here also for the read-only Number setter, not only for connection errors.
    /// </summary>
    public BravarioServerConnectException()
        : base()
    {
    }

    public BravarioServerConnectException(string Message)
        : base(Message)
    {
    }

    public BravarioServerConnectException(string Message, Exception Inner)
        : base(Message, Inner)
    {
    }

}

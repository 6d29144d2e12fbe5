using System;
using System.Collections.Generic;

public abstract class CreateTransactionData : IDisposable
{
    public string Agency;
    protected string FNumber;

    /// <summary>
    /// Number can be read on every transaction, but assigning it throws unless a derived class
    /// overrides the setter, as CreateCheckData does.
    /// </summary>
    public virtual string Number
    {  //This is a property for the Number component of the data structures.
       //Virtual: This is a property that some derived class may or may not have a different
       //definition for.  Therefor it should deffault to reading/writing the base class data member.
        get
        {
            return FNumber;
        }
        set
        {
            throw new BravarioServerConnectException("Number is read only in most transactions");
        }
    }

    //But, the backdoor way to set the number is thru a non-virtual function!
    public void SetNumber(string value)
    {
        // SetNumber is not virtual, so it writes FNumber directly and works on every transaction
        // type.
        FNumber = value;
    }

    protected bool Disposed;

    public CreateTransactionData()
    {
        Disposed = false;
    }

    /// <summary>
    /// The finalizer clears fields and runs Dispose(true) even during garbage collection, so
    /// overrides must only touch managed fields.
    /// </summary>
    ~CreateTransactionData()
    {
        Agency = "";
        FNumber = "";
        Dispose();
    }


    public virtual void Dispose()
    {
        if (!Disposed) Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Disposed = true;
        }
    }

    /// <summary>
    /// Subclasses append key=value lines to SL; the key order they write is the layout the receiver
    /// reads.
    /// </summary>
    public abstract void SpoolToStrings(List<string> SL);

    public abstract string CreateType();

}

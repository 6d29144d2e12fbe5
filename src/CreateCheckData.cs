/*
 * Holds the fields of a check and flattens them into name=value lines. Unlike the base, this class
 * lets Number be assigned and stores null as "". SpoolToStrings writes the header, then each
 * CreateCheckApply with suffixes 0, 1 and so on, with no count line. Dispose clears the strings
 * and ApplyList, then the base marks the object disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


public class CreateCheckData : CreateTransactionData
{
    public string Bank;
    public string GL;
    public string SubGL;
    public string Description;
    public string Department;
    public decimal OAAmount;
    public DateTime CheckDate;
    public DateTime PayableDate;
    public TPrintCheck PrintCheck;
    public bool ShowDetails;
    public bool OverridePayee;
    public string Override1;
    public string Override2;
    public string Override3;
    public string Override4;
    public List<CreateCheckApply> ApplyList;

    /// <summary>
    /// Replaces the base setter, which throws BravarioServerConnectException, so code that holds
    /// the base type can assign Number on a check.
    /// </summary>
    public override string Number
    {  //Because checks are "self-designating" we have to give them the opportunity to change this.
        get
        {
            return FNumber;
        }
        set
        {
            FNumber = (value == null ? "" : value);
        }
    }


    public CreateCheckData()
        : base()
    {
        Disposed = false;
        ApplyList = new List<CreateCheckApply>();
    }

    /// <summary>
    /// Calls Dispose(), which reaches Dispose(true) unless the object is already disposed.
    /// </summary>
    ~CreateCheckData()
    {
        Dispose();
    }

    public override void Dispose()
    {
        if (!Disposed) Dispose(true);
    }

    protected override void Dispose(bool disposing)
    {
        //The parameter disposing indicates whether this method is being called directly or by the garbage collector.
        if (disposing)
        {
            Bank = "";
            GL = "";
            SubGL = "";
            Description = "";
            Department = "";
            Override1 = "";
            Override2 = "";
            Override3 = "";
            Override4 = "";
            // After this, ApplyList is null and SpoolToStrings would throw, so it must run before
            // Dispose.
            ApplyList = null;

            base.Dispose(true);
        }
    }

    public override void SpoolToStrings(List<string> SL)
    {
        SL.Add("Agency=" + Agency);
        SL.Add("Bank=" + Bank);
        SL.Add("Number=" + (Number == null ? "" : Number));
        SL.Add("GL=" + GL);
        SL.Add("SubGL=" + SubGL);
        SL.Add("Description=" + Description);
        SL.Add("Department=" + Department);
        SL.Add("OAAmount=" + OAAmount.ToString(CultureInfo.InvariantCulture));
        SL.Add("CheckDate=" + CheckDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        SL.Add("PayableDate=" + PayableDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        // PrintCheck is written as its ToString text.
        SL.Add("PrintCheck=" + PrintCheck.ToString());
        SL.Add("ShowDetails=" + (ShowDetails ? "T" : "F"));
        SL.Add("OverridePayee=" + (OverridePayee ? "T" : "F"));
        SL.Add("Override1=" + Override1);
        SL.Add("Override2=" + Override2);
        SL.Add("Override3=" + Override3);
        SL.Add("Override4=" + Override4);
        // The apply entries follow the header directly, numbered from 0.
        for (var i = 0; i < ApplyList.Count; i++)
        {
            ApplyList[i].SpoolToStrings(SL, i);
        }
    }
    public override string CreateType()
    {
        return "CreateCheck";
    }
}

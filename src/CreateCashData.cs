/*
 * Holds the fields of a cash transaction and flattens them into name=value lines. SpoolToStrings
 * writes the header fields, then ApplyCount, then each CreateCashApply with its list position as
 * suffix. Dispose blanks the strings, drops ApplyList and lets the base mark the object disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;


public class CreateCashData : CreateTransactionData
{
    public string GL;
    public string SubGL;
    public string Bank;
    public string Department;
    public decimal Amount;
    public DateTime EffectDate;
    public bool Transmittal;
    public string Policy;
    public string Company;
    public string Description;
    public string Check;
    public List<CreateCashApply> ApplyList;

    public CreateCashData()
        : base()
    {
        Disposed = false;
        ApplyList = new List<CreateCashApply>();
    }

    /// <summary>
    /// The finalizer goes through Dispose(), so an object that is never disposed still reaches
    /// Dispose(true).
    /// </summary>
    ~CreateCashData()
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
            GL = "";
            SubGL = "";
            Bank = "";
            Department = "";
            Policy = "";
            Company = "";
            Description = "";
            Check = "";
            // ApplyList is null from here on and SpoolToStrings would throw, so spool before
            // disposing.
            ApplyList = null;

            base.Dispose(true);
        }
    }

    public override void SpoolToStrings(List<string> SL)
    {
        SL.Add("Agency=" + Agency);
        SL.Add("Number=" + (Number == null ? "" : Number));
        SL.Add("GL=" + GL);
        SL.Add("SubGL=" + SubGL);
        SL.Add("Bank=" + Bank);
        SL.Add("Department=" + Department);
        SL.Add("Amount=" + Amount.ToString(CultureInfo.InvariantCulture));
        // Custom format "MM/dd/yyyy" with the invariant culture keeps "/" as the date separator.
        SL.Add("EffectDate=" + EffectDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        SL.Add("Transmittal=" + (Transmittal ? "T" : "F"));
        SL.Add("Policy=" + Policy);
        SL.Add("Company=" + Company);
        SL.Add("Description=" + Description);
        SL.Add("Check=" + Check);
        // The count comes before the entries, which are numbered 0 to ApplyCount-1.
        SL.Add("ApplyCount=" + ApplyList.Count.ToString());
        for (var i = 0; i < ApplyList.Count; i++)
        {
            ApplyList[i].SpoolToStrings(SL, i);
        }
    }

    public override string CreateType()
    {
        return "CreateCash";
    }
}

/*
 * Holds one journal entry and writes it as ten name=value lines with no repeated groups. Unlike
 * the other create types, it writes no Number line. Dispose blanks the string fields before the
 * base marks the object disposed, and CreateType gives "CreateJournal".
 */
using System;
using System.Collections.Generic;
using System.Globalization;


public class CreateJournalData : CreateTransactionData
{
    // Journal Data Constants
    public const int RC_ADJUST_CLIENT = 1;
    public const int RC_ADJUST_AB_COMPANY = 2;
    public const int RC_ADJUST_DB_COMPANY = 3;
    public const int RC_ADJUST_PRODUCER1 = 4;
    public const int RC_ADJUST_PRODUCER2 = 5;
    public const int RC_ADJUST_PRODUCEREXPENSE = 6;
    public const int RC_ADJUST_BROKEREXPENSE = 7;
    public const int RC_ADJUST_AB_INCOME = 8;
    public const int RC_ADJUST_DB_INCOME = 9;
    public const int RC_ADJUST_CUSTOM = 10;

    public string GL;
    public string SubGL;
    public string Department;
    public decimal Amount;
    public DateTime EffectDate;
    public string Description;
    /// <summary>
    /// ApplySide is written as a plain integer. Nothing in this class checks it against the
    /// RC_ADJUST_ constants, which run from 1 to 10.
    /// </summary>
    public int ApplySide;
    public string Invoice;
    public int InvoiceInstallment;
    public int InvoiceLine;



    /// <summary>
    /// Adds nothing; the base constructor already sets Disposed to false.
    /// </summary>
    public CreateJournalData()
        : base()
    {
    }

    /// <summary>
    /// Calls Dispose(), which runs Dispose(true) only while Disposed is still false.
    /// </summary>
    ~CreateJournalData()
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
            Department = "";
            Description = "";
            Invoice = "";

            base.Dispose(true);
        }
    }

    public override void SpoolToStrings(List<string> SL)
    {
        SL.Add("Agency=" + Agency);
        SL.Add("GL=" + GL);
        SL.Add("SubGL=" + SubGL);
        // Amount uses invariant formatting, so the decimal separator is always ".".
        SL.Add("Amount=" + Amount.ToString(CultureInfo.InvariantCulture));
        SL.Add("EffectDate=" + EffectDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        SL.Add("Description=" + Description);
        SL.Add("ApplySide=" + ApplySide.ToString());
        SL.Add("Invoice=" + Invoice);
        SL.Add("InvoiceInstallment=" + InvoiceInstallment.ToString());
        SL.Add("InvoiceLine=" + InvoiceLine.ToString());
    }

    public override string CreateType()
    {
        return "CreateJournal";
    }


}

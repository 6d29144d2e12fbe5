/*
 * Holds the fields of an invoice and its lines and flattens them into name=value lines.
 * SpoolToStrings writes the header fields and a fixed AllAgencyIncomeOnDP value. It then writes
 * LineCount and each CreateInvoiceLine with its index as suffix. Dates use the MM/dd/yyyy form.
 * Dispose blanks the strings, drops Lines and lets the base mark the object disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;



public class CreateInvoiceData : CreateTransactionData
{
    public string Policy;
    public int PolicySeq;
    public string Client;
    public string Operator;
    public bool DirectBill;
    public TPolicyType PolicyType;
    public DateTime EffectDate;
    public DateTime EntryDate;
    public DateTime GLDate;
    public bool Reconciled;
    public string OverridePayee1;
    public string OverridePayee2;
    public string OverridePayee3;
    public string OverridePayee4;
    public List<CreateInvoiceLine> Lines;
    public bool Installments;
    public DateTime FirstPayment;
    public int InstallmentCount;
    public int StartOn;
    public int MonthsBetween;
    public bool DontFixPolicyTotals;
    
    public CreateInvoiceData()
        : base()
    {
        Disposed = false;
        Lines = new List<CreateInvoiceLine>();
    }

    /// <summary>
    /// The body is empty, but the base finalizer still runs after it and calls the virtual
    /// Dispose(), which reaches this class's Dispose(true).
    /// </summary>
    ~CreateInvoiceData()
    {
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
            Policy = "";
            Client = "";
            Operator = "";
            OverridePayee1 = "";
            OverridePayee2 = "";
            OverridePayee3 = "";
            OverridePayee4 = "";
            
            // Lines is null from here on, so SpoolToStrings would throw after disposal.
            Lines = null;

            base.Dispose(true);
        }
    }

       public override void SpoolToStrings(List<string> SL)
    {
        SL.Add("Agency=" + Agency);
        SL.Add("Number=" + (Number == null ? "" : Number));
        SL.Add("Policy=" + Policy);
        SL.Add("PolicySeq=" + PolicySeq.ToString());
        SL.Add("Client=" + Client);
        SL.Add("Operator=" + Operator);
        SL.Add("DirectBill=" + (DirectBill ? "T" : "F"));
        // PolicyType is written as its ToString text.
        SL.Add("PolicyType=" + PolicyType.ToString());
        SL.Add("EffectDate=" + EffectDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        SL.Add("EntryDate=" + EntryDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        SL.Add("GLDate=" + GLDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        SL.Add("Reconciled=" + (Reconciled ? "T" : "F"));
        SL.Add("OverridePayee1=" + OverridePayee1);
        SL.Add("OverridePayee2=" + OverridePayee2);
        SL.Add("OverridePayee3=" + OverridePayee3);
        SL.Add("OverridePayee4=" + OverridePayee4);
        // The Installments flag goes out under the key text "Instalments", not the field's name.
        SL.Add("Instalments=" + (Installments ? "T" : "F"));
        // These installment values are written whatever Installments holds; an unset FirstPayment
        // prints as 01/01/0001.
        SL.Add("FirstPayment=" + FirstPayment.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
        SL.Add("InstallmentCount=" + InstallmentCount.ToString());
        SL.Add("StartOn=" + StartOn.ToString());
        SL.Add("MonthsBetween=" + MonthsBetween.ToString());
        SL.Add("DontFixPolicyTotals=" + (DontFixPolicyTotals ? "T" : "F"));
        // Always written as F; no field of this class feeds it.
        SL.Add("AllAgencyIncomeOnDP=F");
        // LineCount comes before the line groups, which are numbered 0 to LineCount-1.
        SL.Add("LineCount=" + Lines.Count.ToString());
        for (int i = 0; i < Lines.Count; i++)
        {
            Lines[i].SpoolToStrings(SL, i);
        }
    }

    public override string CreateType()
    {
        return "CreateInvoice";
    }
}

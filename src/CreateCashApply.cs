/*
 * Writes one cash application as eight name=value lines whose names end in the entry's index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public class CreateCashApply
{
    public string Invoice;
    public int Installment;
    public int Line;
    public decimal Amount;
    public bool ReverseLines;
    public bool OverPay;
    public bool ReconcileInvoice;
    public bool Producer2;

    /// <summary>
    /// Index 2 gives "Invoice2=...", "Line2=..." and so on. Booleans go out as "T" or "F", and a
    /// null Invoice gives an empty value.
    /// </summary>
    public void SpoolToStrings(List<string> SL, int Index)
    {
        SL.Add("Invoice" + Index.ToString() + "=" + Invoice);
        SL.Add("Installment" + Index.ToString() + "=" + Installment.ToString());
        SL.Add("Line" + Index.ToString() + "=" + Line.ToString());
        // Decimal ToString uses the invariant culture, so the decimal separator is '.' whatever the
        // machine settings.
        SL.Add("Amount" + Index.ToString() + "=" + Amount.ToString(CultureInfo.InvariantCulture));
        SL.Add("ReverseLines" + Index.ToString() + "=" + (ReverseLines ? "T" : "F"));
        SL.Add("OverPay" + Index.ToString() + "=" + (OverPay ? "T" : "F"));
        SL.Add("ReconcileInvoice" + Index.ToString() + "=" + (ReconcileInvoice ? "T" : "F"));
        SL.Add("Producer2" + Index.ToString() + "=" + (Producer2 ? "T" : "F"));
    }
}

/*
 * Writes one check application as eight name=value lines, each name suffixed with the entry's
 * index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public class CreateCheckApply
{
    public string Invoice;
    public bool OnAccount;
    public string OADepartment;
    public int Installment;
    public int Line;
    public decimal Amount;
    public bool ReconcileInvoice;
    public bool Producer2;

    /// <summary>
    /// With Index 0 the lines begin "Invoice0=", then "OnAccount0=T" or "F"; a null string field
    /// gives an empty value.
    /// </summary>
    public void SpoolToStrings(List<string> SL, int Index)
    {
        SL.Add("Invoice" + Index.ToString() + "=" + Invoice);
        SL.Add("OnAccount" + Index.ToString() + "=" + (OnAccount ? "T" : "F"));
        SL.Add("OADepartment" + Index.ToString() + "=" + OADepartment);
        SL.Add("Installment" + Index.ToString() + "=" + Installment.ToString());
        SL.Add("Line" + Index.ToString() + "=" + Line.ToString());
        // Amount uses the invariant culture's decimal format.
        SL.Add("Amount" + Index.ToString() + "=" + Amount.ToString(CultureInfo.InvariantCulture));
        SL.Add("ReconcileInvoice" + Index.ToString() + "=" + (ReconcileInvoice ? "T" : "F"));
        SL.Add("Producer2" + Index.ToString() + "=" + (Producer2 ? "T" : "F"));
    }
}

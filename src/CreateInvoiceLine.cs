/*
 * Holds one invoice line and writes it as fifteen name=value lines, each name suffixed with the
 * line's index in its invoice.
 */
using System.Collections.Generic;
using System.Globalization;

public class CreateInvoiceLine
{
    public bool PrintLine;
    public string Department;
    public string Description;
    public bool Insured;
    public string Company;
    public string ClassCode;
    public string Producer1;
    public string Producer2;
    public string Transaction;
    public decimal Amount;
    public decimal BrokerAmount;
    public decimal AgencyAmount;
    public decimal Producer1Amount;
    public decimal Producer2Amount;
    public decimal DownPayment;

    public void SpoolToStrings(List<string> SL, int Line)
    {
        SL.Add("PrintLine" + Line.ToString() + "=" + (PrintLine ? "T" : "F"));
        SL.Add("Department" + Line.ToString() + "=" + Department);
        SL.Add("Description" + Line.ToString() + "=" + Description);
        SL.Add("Insured" + Line.ToString() + "=" + (Insured ? "T" : "F"));
        SL.Add("Company" + Line.ToString() + "=" + Company);
        SL.Add("ClassCode" + Line.ToString() + "=" + ClassCode);
        SL.Add("Producer1" + Line.ToString() + "=" + Producer1);
        SL.Add("Producer2" + Line.ToString() + "=" + Producer2);
        SL.Add("Transaction" + Line.ToString() + "=" + Transaction);
        // The amount fields use invariant-culture decimal formatting.
        SL.Add("Amount" + Line.ToString() + "=" + Amount.ToString(CultureInfo.InvariantCulture));
        // Decimals keep their scale and have no group separators, so 1234.50m is written as
        // "1234.50".
        SL.Add("BrokerAmount" + Line.ToString() + "=" + BrokerAmount.ToString(CultureInfo.InvariantCulture));
        SL.Add("AgencyAmount" + Line.ToString() + "=" + AgencyAmount.ToString(CultureInfo.InvariantCulture));
        SL.Add("Producer1Amount" + Line.ToString() + "=" + Producer1Amount.ToString(CultureInfo.InvariantCulture));
        SL.Add("Producer2Amount" + Line.ToString() + "=" + Producer2Amount.ToString(CultureInfo.InvariantCulture));
        SL.Add("DownPayment" + Line.ToString() + "=" + DownPayment.ToString(CultureInfo.InvariantCulture));
    }
}

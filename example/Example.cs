// How the suite's other programs call the Silent Bravario Server through BravarioServerConnect:
// a cash receipt, a policy, an invoice PDF and one maintenance request.
using System;
using System.Collections.Specialized;
using System.IO;

public static class Example
{
    /// <summary>
    /// Prints every key of a reply with its value, one per line under the caption; an empty reply
    /// prints only the caption.
    /// </summary>
    static void Print(string Caption, NameValueCollection Reply)
    {
        Console.WriteLine(Caption);
        foreach (string Name in Reply.AllKeys) Console.WriteLine("  " + Name + "=" + Reply.Get(Name));
    }

    public static void Main()
    {
        CreateCashData Cash = new CreateCashData();
        Cash.Agency = "01";
        Cash.Bank = "1";
        Cash.Amount = 150.00m;
        Cash.EffectDate = DateTime.Today;
        // The two applications, 100.00 and 50.00, add up to the 150.00 receipt amount.
        Cash.ApplyList.Add(new CreateCashApply { Invoice = "5001", Installment = 1, Line = 1, Amount = 100.00m });
        Cash.ApplyList.Add(new CreateCashApply { Invoice = "5002", Installment = 1, Line = 1, Amount = 50.00m });
        Print("CreateCash", BravarioServerConnect.CreateCash(".", Cash));
        // CreateCash writes the server's Number back into Cash, so this prints the same number the
        // reply holds.
        Console.WriteLine("  cash number on the data: " + Cash.Number);

        CreatePolicyData Policy = new CreatePolicyData();
        Policy.Agency = "01";
        Policy.Client = "SMITH01";
        Policy.Policy = "HO-1234";
        Policy.PolicyType = TPolicyType.ptPolicy;
        Policy.CurrentPremium = 800.00m;
        Policy.CurrentNonPremium = 25.00m;
        // CreatePolicy likewise writes the server's policy number, sequence, totals and
        // MadeNewSequence back into Policy.
        Print("CreatePolicy", BravarioServerConnect.CreatePolicy(".", Policy));
        Console.WriteLine("  policy on the data: " + Policy.Policy + " sequence " + Policy.PolicySeq + ", premium " + Policy.TotalPremium +
                          ", nonpremium " + Policy.TotalNonpremium + ", new sequence " + Policy.MadeNewSequence);

        // The fourth argument goes out as Binder, T when true; the reply's FileName names a local
        // copy of the PDF, which the caller deletes when done.
        NameValueCollection Invoice = BravarioServerConnect.GetInvoicePDF(".", "01", "5001", false);
        Print("GetInvoicePDF", Invoice);
        Console.WriteLine("  bytes in the local file: " + new FileInfo(Invoice.Get("FileName")).Length);
        File.Delete(Invoice.Get("FileName"));

        // A refusal such as an empty policy number comes back as an Exception key in the reply
        // rather than being thrown.
        Print("FixPolicyTotals", BravarioServerConnect.FixPolicyTotals(".", "01", "HO-1234"));
    }
}

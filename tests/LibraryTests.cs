using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the server stand-in for the library's calls.
/// </summary>
public class ServerStandIn : IDisposable
{
    /// <summary>
    /// The field initializer starts the process before the constructor polls for it.
    /// </summary>
    readonly Process Server = Process.Start("mono", "\"" + Path.Combine(TestRoot.Out, "nempmain.exe") + "\"");

    public ServerStandIn()
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                BravarioServerConnect.NologPing(".", "01");
                return;
            }
            catch (BravarioServerConnectException)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        Server.Kill();
        Server.WaitForExit();
    }
}

public class LibraryTests : IClassFixture<ServerStandIn>
{
    [Fact]
    public void CreateCallsReturnTheServersNumbers()
    {
        CreateCashData Cash = new CreateCashData { Agency = "01", Amount = 150m };
        Cash.ApplyList.Add(new CreateCashApply { Invoice = "5001", Amount = 100m });
        Cash.ApplyList.Add(new CreateCashApply { Invoice = "5002", Amount = 50m });
        NameValueCollection Reply = BravarioServerConnect.CreateCash(".", Cash);
        Assert.Equal("OK", Reply.Get("Result"));
        // The library copies the reply's Number into Cash.Number.
        Assert.Equal(Reply.Get("Number"), Cash.Number);
        Assert.NotEqual("", Cash.Number);

        CreatePolicyData Policy = new CreatePolicyData { Agency = "01", Client = "SMITH01", Policy = "HO-1", PolicySeq = 1 };
        Policy.CurrentPremium = 800m;
        Policy.FirstSeqCurrentPremium = 200m;
        Policy.CurrentNonPremium = 25m;
        BravarioServerConnect.CreatePolicy(".", Policy);
        Assert.Equal("HO-1", Policy.Policy);
        Assert.Equal(2, Policy.PolicySeq);
        Assert.Equal(1000m, Policy.TotalPremium);
        Assert.Equal(25m, Policy.TotalNonpremium);
        Assert.True(Policy.MadeNewSequence);
        Assert.Equal("Sequence 2 of HO-1 for client SMITH01", Policy.PolicyNotes);

        CreateCheckData Check = new CreateCheckData { Agency = "01", Number = "777" };
        Assert.Equal("777", BravarioServerConnect.CreateCheck(".", Check).Get("Number"));
        Assert.Equal("777", Check.Number);
        CreateInvoiceData Invoice = new CreateInvoiceData { Agency = "01" };
        BravarioServerConnect.CreateInvoice(".", Invoice);
        Assert.NotEqual("", Invoice.Number);
        CreateJournalData Journal = new CreateJournalData { Agency = "01" };
        BravarioServerConnect.CreateJournal(".", Journal);
        Assert.NotEqual("", Journal.Number);
        BankTransferData Transfer = new BankTransferData { Agency = "01", SourceBank = "1", DestinationBank = "2", Amount = 75m };
        // The Description repeats the spooled amount, so 75m goes out as 75.
        Assert.Equal("Transferred 75 from 1 to 2", BravarioServerConnect.BankTransfer(".", Transfer).Get("Description"));
    }

    [Fact]
    public void DocumentsArriveInTempFilesOfTheServersSize()
    {
        NameValueCollection Pdf = BravarioServerConnect.GetInvoicePDF(".", "01", "5001", true);
        byte[] Content = File.ReadAllBytes(Pdf.Get("FileName"));
        File.Delete(Pdf.Get("FileName"));
        Assert.EndsWith(".pdf", Pdf.Get("FileName"));
        // Comparing the server's FileSize with the local file's length checks that every byte
        // arrived.
        Assert.Equal(Pdf.Get("FileSize"), Content.Length.ToString());
        string Text = System.Text.Encoding.ASCII.GetString(Content);
        Assert.StartsWith("%PDF-", Text);
        Assert.Contains("MakeInvoicePDF Agency=01 Invoice=5001 Binder=T", Text);

        NameValueCollection Json = BravarioServerConnect.GetClientStatementJSON(".", "01", "SMITH01");
        Assert.Contains("\"FirstClient\": \"SMITH01\"", File.ReadAllText(Json.Get("FileName")));
        File.Delete(Json.Get("FileName"));

        var Refused = Assert.Throws<BravarioServerConnectException>(() => BravarioServerConnect.GetClientStatementPDF(".", "01", " "));
        Assert.Equal("GetClientStatementPDF: No client specified", Refused.Message);
    }

    [Fact]
    public void MaintenanceRepliesComeBackAndExceptionsAreLogged()
    {
        Assert.StartsWith("Q", BravarioServerConnect.GetNextPolicyNumber(".", "01", "SMITH01", TPolicyType.ptQuote).Get("Policy"));
        NameValueCollection Changed = BravarioServerConnect.ChangePolicyNumber(".", "01", "HO-1", "HO-2", "ACME");
        Assert.Equal("OK", Changed.Get("Result"));
        Assert.Contains("NewPolicyNumber=HO-2", Changed.Get("Done"));

        ForkliftImport.Forklift.StartDebugLog("", "", "");
        NameValueCollection Refused = BravarioServerConnect.FixPolicyTotals(".", "01", "");
        Assert.Equal("FixPolicyTotals: no PolicyNumber", Refused.Get("Exception"));
        Assert.Contains("Bravario pipe call returned exception: FixPolicyTotals: no PolicyNumber", File.ReadAllText("forklift.log"));
    }
}

public class SpoolTests
{
    [Fact]
    public void CashSpoolsItsKeysInOrderWithApplyCount()
    {
        // Keys keep a fixed order, unset strings spool empty, booleans as T or F, and 2.5m as 2.5.
        // Every apply entry follows ApplyCount with its index appended to each key.
        CreateCashData Cash = new CreateCashData { Agency = "01", Transmittal = true, Amount = 2.5m, EffectDate = new DateTime(2024, 3, 7) };
        Cash.ApplyList.Add(new CreateCashApply { Invoice = "9", OverPay = true });
        List<string> SL = new List<string>();
        Cash.SpoolToStrings(SL);
        Assert.Equal(new[] { "Agency=01", "Number=", "GL=", "SubGL=", "Bank=", "Department=", "Amount=2.5", "EffectDate=03/07/2024",
            "Transmittal=T", "Policy=", "Company=", "Description=", "Check=", "ApplyCount=1", "Invoice0=9", "Installment0=0", "Line0=0",
            "Amount0=0", "ReverseLines0=F", "OverPay0=T", "ReconcileInvoice0=F", "Producer20=F" }, SL);
    }

    [Fact]
    public void InvoiceAndCheckSpoolTheirLines()
    {
        // The Installments property spools under the key Instalments.
        CreateInvoiceData Invoice = new CreateInvoiceData { Installments = true };
        Invoice.Lines.Add(new CreateInvoiceLine { PrintLine = true, Amount = 1m });
        List<string> SL = new List<string>();
        Invoice.SpoolToStrings(SL);
        Assert.Contains("Instalments=T", SL);
        Assert.Equal(new[] { "AllAgencyIncomeOnDP=F", "LineCount=1", "PrintLine0=T" }, SL.GetRange(SL.IndexOf("AllAgencyIncomeOnDP=F"), 3));

        // Check apply entries are indexed like cash ones, but no ApplyCount key is written.
        CreateCheckData Check = new CreateCheckData { PrintCheck = TPrintCheck.pcWire };
        Check.ApplyList.Add(new CreateCheckApply { OnAccount = true });
        SL.Clear();
        Check.SpoolToStrings(SL);
        Assert.Equal(new[] { "Agency=", "Bank=", "Number=" }, SL.GetRange(0, 3));
        Assert.Contains("PrintCheck=pcWire", SL);
        Assert.Contains("OnAccount0=T", SL);
        Assert.DoesNotContain(SL, S => S.StartsWith("ApplyCount"));
    }

    [Fact]
    public void PolicySkipsFieldsThatWereNeverSet()
    {
        // Client is trimmed. Policy, Company, Invoice and ACM, never assigned, are left out, while
        // PolicySeq and ExpireDate, also never assigned, spool their defaults.
        CreatePolicyData Policy = new CreatePolicyData { Agency = "01", Client = " SMITH01 ", Open = false, CurrentPremium = 10m };
        List<string> SL = new List<string>();
        Policy.SpoolToStrings(SL);
        Assert.Equal("Agency=01", SL[0]);
        Assert.Contains("Client=SMITH01", SL);
        Assert.Contains("Open=F", SL);
        Assert.Contains("CurrentPremium=10", SL);
        Assert.Contains("PolicySeq=0", SL);
        Assert.Contains("ExpireDate=01/01/0001", SL);
        Assert.DoesNotContain(SL, S => S.StartsWith("Policy=") || S.StartsWith("Company=") || S.StartsWith("Invoice=") || S.StartsWith("ACM="));
        List<string> Sorted = new List<string>(SL.GetRange(1, SL.Count - 1));
        Sorted.Sort(StringComparer.OrdinalIgnoreCase);
        Assert.Equal(Sorted, SL.GetRange(1, SL.Count - 1));
    }
}

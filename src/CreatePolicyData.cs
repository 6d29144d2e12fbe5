/*
 * Collects the fields for creating a policy transaction on top of CreateTransactionData and turns
 * them into Key=value text lines. The property setters keep string values from being null, and
 * they trim Client, NamedInsured and Policy. Nullable number, flag and enum-typed values stay null
 * until they are set. SpoolToStrings writes Agency, every date and PolicySeq unconditionally, and
 * writes the other values only when they are not null, so a field that was never assigned leaves
 * no line. Dispose, also run from the finalizer, resets the backing fields to null and then hands
 * on to the base class, after which those optional lines no longer appear.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;

/// <summary>
/// Each property wraps a private backing field and its getter returns that field unchanged, so any
/// normalising happens when a value is assigned.
/// </summary>
public class CreatePolicyData : CreateTransactionData
{
   
   private Int32 _PolicySeq;
   /// <summary>
   /// Not nullable, so it starts at 0 and is always written, as "PolicySeq=0" if it is never
   /// assigned.
   /// </summary>
   public Int32 PolicySeq
   {
      get { return _PolicySeq; }
      set
      {
         _PolicySeq = value;
      }
   }
   
   private string _Client;
   /// <summary>
   /// String.Trim with no arguments removes all leading and trailing white space. For example, two
   /// spaces followed by X1 and a tab is stored as X1, and null is stored as an empty string.
   /// </summary>
   public string Client
   {
      get { return _Client; }
      set
      {
         // Remove possible leading and trailing blanks and tabs
         // When assigning a nonnull string value to a string
         _Client = ((null == value) ? "" : value.Trim());
      }
   }

   
   private string _NamedInsured;
   public string NamedInsured
   {
      get { return _NamedInsured; }
      set
      {
         // Remove possible leading and trailing blanks and tabs
         // When assigning a nonnull string value to a string
         _NamedInsured = ((null == value) ? "" : value.Trim());
      }
   }

   
   /// <summary>
   /// Has no field of its own: it reads and writes the inherited FNumber, and trims incoming values
   /// the same way Client does.
   /// </summary>
   public string Policy
   {
      get { return FNumber; }
      set
      {
         // Remove possible leading and trailing blanks and tabs
         // When assigning a nonnull string value to a string
         FNumber = ((null == value) ? "" : value.Trim());
      }
   }

   
   private string _Company;
   /// <summary>
   /// Unlike Client, this setter only turns null into an empty string and keeps surrounding blanks,
   /// so " 01 " is stored with its spaces. Every string property declared after Company follows the
   /// same rule.
   /// </summary>
   public string Company
   {
      get { return _Company; }
      set
      {
         _Company = ((null == value) ? "" : value);
      }
   }

   
   private string _Transaction;
   public string Transaction
   {
      get { return _Transaction; }
      set
      {
         _Transaction = ((null == value) ? "" : value);
      }
   }

   
   private string _ClassCode;
   public string ClassCode
   {
      get { return _ClassCode; }
      set
      {
         _ClassCode = ((null == value) ? "" : value);
      }
   }

   
   private string _SubClassCode;
   public string SubClassCode
   {
      get { return _SubClassCode; }
      set
      {
         _SubClassCode = ((null == value) ? "" : value);
      }
   }

   
   private string _Contract;
   public string Contract
   {
      get { return _Contract; }
      set
      {
         _Contract = ((null == value) ? "" : value);
      }
   }

   
   private string _Department;
   public string Department
   {
      get { return _Department; }
      set
      {
         _Department = ((null == value) ? "" : value);
      }
   }

   
   private string _Producer;
   public string Producer
   {
      get { return _Producer; }
      set
      {
         _Producer = ((null == value) ? "" : value);
      }
   }

   
   private string _Operator;
   public string Operator
   {
      get { return _Operator; }
      set
      {
         _Operator = ((null == value) ? "" : value);
      }
   }

   
   private string _ProducerSubCode;
   public string ProducerSubCode
   {
      get { return _ProducerSubCode; }
      set
      {
         _ProducerSubCode = ((null == value) ? "" : value);
      }
   }

   
   private string _TagDescription;
   public string TagDescription
   {
      get { return _TagDescription; }
      set
      {
         _TagDescription = ((null == value) ? "" : value);
      }
   }

   
   /// <summary>
   /// Null stands for no value given, and SpoolToStrings then leaves the Invoice line out entirely
   /// rather than writing an empty one. The other nullable properties behave the same way.
   /// </summary>
   private Int32? _Invoice;
   public Int32? Invoice
   {
      get { return _Invoice; }
      set
      {
         _Invoice = value;
      }
   }
   
   private DateTime _EntryDate;
   public DateTime EntryDate
   {
      get { return _EntryDate; }
      set
      {
         _EntryDate = value;
      }
   }
   
   /// <summary>
   /// A plain DateTime, so an unassigned date holds DateTime.MinValue and is still written, as
   /// 01/01/0001. The same holds for the other non-nullable dates.
   /// </summary>
   private DateTime _EffectDate;
   public DateTime EffectDate
   {
      get { return _EffectDate; }
      set
      {
         _EffectDate = value;
      }
   }
   
   private DateTime _ExpireDate;
   public DateTime ExpireDate
   {
      get { return _ExpireDate; }
      set
      {
         _ExpireDate = value;
      }
   }
   
   private DateTime _TermEffectDate;
   public DateTime TermEffectDate
   {
      get { return _TermEffectDate; }
      set
      {
         _TermEffectDate = value;
      }
   }
   
   private DateTime _TermExpireDate;
   public DateTime TermExpireDate
   {
      get { return _TermExpireDate; }
      set
      {
         _TermExpireDate = value;
      }
   }
   
   private DateTime _PayableDate;
   public DateTime PayableDate
   {
      get { return _PayableDate; }
      set
      {
         _PayableDate = value;
      }
   }

   private TPolicyType? _PolicyType;
   public TPolicyType? PolicyType
   {
      get { return _PolicyType; }
      set
      {
         _PolicyType = value;
      }
   }

   private TCompanyStatus? _CompanyStatus;
   public TCompanyStatus? CompanyStatus
   {
      get { return _CompanyStatus; }
      set
      {
         _CompanyStatus = value;
      }
   }

   
   private Int32? _PolicyTermMonths;
   public Int32? PolicyTermMonths
   {
      get { return _PolicyTermMonths; }
      set
      {
         _PolicyTermMonths = value;
      }
   }
   
   /// <summary>
   /// Three states: null leaves the Open line out of SpoolToStrings, true is written as T and false
   /// as F.
   /// </summary>
   private Nullable<Boolean> _Open;
   public Nullable<Boolean> Open
   {
      get { return _Open; }
      set
      {
         _Open = value;
      }
   }
   
   private decimal? _CurrentPremium;
   public decimal? CurrentPremium
   {
      get { return _CurrentPremium; }
      set
      {
         _CurrentPremium = value;
      }
   }
   
   private decimal? _CurrentNonPremium;
   public decimal? CurrentNonPremium
   {
      get { return _CurrentNonPremium; }
      set
      {
         _CurrentNonPremium = value;
      }
   }
   
   private decimal? _TotalPremium;
   public decimal? TotalPremium
   {
      get { return _TotalPremium; }
      set
      {
         _TotalPremium = value;
      }
   }
   
   private decimal? _TotalNonpremium;
   public decimal? TotalNonpremium
   {
      get { return _TotalNonpremium; }
      set
      {
         _TotalNonpremium = value;
      }
   }
   
   private decimal? _FirstSeqCurrentPremium;
   public decimal? FirstSeqCurrentPremium
   {
      get { return _FirstSeqCurrentPremium; }
      set
      {
         _FirstSeqCurrentPremium = value;
      }
   }
   
   private decimal? _FirstSeqCurrentNonPremium;
   public decimal? FirstSeqCurrentNonPremium
   {
      get { return _FirstSeqCurrentNonPremium; }
      set
      {
         _FirstSeqCurrentNonPremium = value;
      }
   }
   
   /// <summary>
   /// Held as text, unlike the decimal AnnualizedAmt, so SpoolToStrings writes it exactly as
   /// assigned, with no number formatting. PrevAnnualAmt is handled the same way.
   /// </summary>
   private string _OverrideAnnualized;
   public string OverrideAnnualized
   {
      get { return _OverrideAnnualized; }
      set
      {
         _OverrideAnnualized = ((null == value) ? "" : value);
      }
   }
   
   private decimal? _AnnualizedAmt;
   public decimal? AnnualizedAmt
   {
      get { return _AnnualizedAmt; }
      set
      {
         _AnnualizedAmt = value;
      }
   }

   private Nullable<Boolean> _SmartInsert;
   public Nullable<Boolean> SmartInsert
   {
      get { return _SmartInsert; }
      set
      {
         _SmartInsert = value;
      }
   }

   private Nullable<Boolean> _ToInvoice;
   public Nullable<Boolean> ToInvoice
   {
      get { return _ToInvoice; }
      set
      {
         _ToInvoice = value;
      }
   }

   private DateTime _OverrideAnnualDate;
   public DateTime OverrideAnnualDate
   {
      get { return _OverrideAnnualDate; }
      set
      {
         _OverrideAnnualDate = value;
      }
   }

   private string _PrevAnnualAmt;
   public string PrevAnnualAmt
   {
      get { return _PrevAnnualAmt; }
      set
      {
         _PrevAnnualAmt = ((null == value) ? "" : value);
      }
   }

   private Nullable<Boolean> _CopyTermDates;
   public Nullable<Boolean> CopyTermDates
   {
      get { return _CopyTermDates; }
      set
      {
         _CopyTermDates = value;
      }
   }
   
   private TAnnualizedCopyMethod? _ACM;
   public TAnnualizedCopyMethod? ACM
   {
      get { return _ACM; }
      set
      {
         _ACM = value;
      }
   }

   private decimal? _AnnualPercentageRate;
   public decimal? AnnualPercentageRate
   {
      get { return _AnnualPercentageRate; }
      set
      {
         _AnnualPercentageRate = value;
      }
   }
   
   /// <summary>
   /// One value carries both the date and the time, and SpoolToStrings splits it into
   /// BinderEffectDate and BinderEffectTime lines.
   /// </summary>
   private DateTime _BinderEffectDateTime;
   public DateTime BinderEffectDateTime
   {
      get { return _BinderEffectDateTime; }
      set
      {
         _BinderEffectDateTime = value;
      }
   }
   
   private DateTime _BinderExpireDate;
   public DateTime BinderExpireDate
   {
      get { return _BinderExpireDate; }
      set
      {
         _BinderExpireDate = value;
      }
   }
   
   private decimal? _DownPayment;
   public decimal? DownPayment
   {
      get { return _DownPayment; }
      set
      {
         _DownPayment = value;
      }
   }
   
   private Int32? _NumberOfPayments;
   public Int32? NumberOfPayments
   {
      get { return _NumberOfPayments; }
      set
      {
         _NumberOfPayments = value;
      }
   }
   
   private string _PriorCarrierName;
   public string PriorCarrierName
   {
      get { return _PriorCarrierName; }
      set
      {
         _PriorCarrierName = ((null == value) ? "" : value);
      }
   }
   
   private DateTime _PriorExpireDate;
   public DateTime PriorExpireDate
   {
      get { return _PriorExpireDate; }
      set
      {
         _PriorExpireDate = value;
      }
   }
   
   private string _PriorPolicy;
   public string PriorPolicy
   {
      get { return _PriorPolicy; }
      set
      {
         _PriorPolicy = ((null == value) ? "" : value);
      }
   }
   
   private string _PolicyNotes;
   public string PolicyNotes
   {
      get { return _PolicyNotes; }
      set
      {
         _PolicyNotes = ((null == value) ? "" : value);
      }
   }
   
   private Nullable<Boolean> _MadeNewSequence;
   public Nullable<Boolean> MadeNewSequence
   {
      get { return _MadeNewSequence; }
      set
      {
         _MadeNewSequence = value;
      }
   }

   /// <summary>
   /// Disposed is the inherited flag that Dispose checks. EntryDate starts as DateTime.Today, the
   /// current local date at midnight, so it is written as today's date unless it is replaced. The
   /// other dates keep their default value.
   /// </summary>
   public CreatePolicyData()
      : base()
   {
      Disposed = false;
      EntryDate = DateTime.Today;
   }

   /// <summary>
   /// Calls the overriding Dispose when the garbage collector finalizes the object.
   /// </summary>
   ~CreatePolicyData()
   {
      Dispose();
   }
   /// <summary>
   /// Goes on only while the inherited Disposed flag is false.
   /// </summary>
   public override void Dispose()
   {
      if (!Disposed)
         Dispose(true);
   }

   /// <summary>
   /// Sets every nullable and string backing field declared here to null directly, bypassing the
   /// setters so the null-to-empty rule does not apply. Afterwards SpoolToStrings still writes
   /// Agency, the dates and PolicySeq, but it drops the guarded lines for these fields.
   /// </summary>
   protected override void Dispose(bool disposing)
   {
      if (disposing)
      {
         //Dispose all owned objects
         //Close all owned connections and readers
         //After everything is closed I can set to null
         _Client = null;
         _NamedInsured = null;
         _Company = null;
         _Transaction = null;
         _ClassCode = null;
         _SubClassCode = null;
         _Contract = null;
         _Department = null;
         _Producer = null;
         _Operator = null;
         _ProducerSubCode = null;
         _TagDescription = null;
         _Invoice = null;
         _PolicyType = null;
         _CompanyStatus = null;
         _PolicyTermMonths = null;
         _Open = null;
         _CurrentPremium = null;
         _CurrentNonPremium = null;
         _TotalPremium = null;
         _TotalNonpremium = null;
         _FirstSeqCurrentPremium = null;
         _FirstSeqCurrentNonPremium = null;
         _OverrideAnnualized = null;
         _AnnualizedAmt = null;
         _SmartInsert = null;
         _ToInvoice = null;
         _PrevAnnualAmt = null;
         _CopyTermDates = null;
         _ACM = null;
         _AnnualPercentageRate = null;
         _DownPayment = null;
         _NumberOfPayments = null;
         _PriorCarrierName = null;
         _PriorPolicy = null;
         _PolicyNotes = null;
         _MadeNewSequence = null;

         // Reached only in the disposing branch, so a call with false neither clears these fields
         // nor reaches the base class.
         base.Dispose(true);
      }
   }

   /// <summary>
   /// Appends to the caller's list without clearing it. A value that contains an equals sign or a
   /// line break is written as is, because nothing is escaped.
   /// </summary>
   public override void SpoolToStrings(List<String> SL)
   {
      // Written even when null, because concatenating null gives an empty string, for example
      // "Agency=".
      SL.Add("Agency=" + Agency);
      if (_ACM != null)
         SL.Add("ACM=" + _ACM.ToString());
      // The code takes Value so that the decimal ToString overload with a culture can be called;
      // Nullable<decimal> itself offers only the parameterless ToString.
      if (_AnnualizedAmt != null)
         SL.Add("AnnualizedAmt=" + _AnnualizedAmt.Value.ToString(CultureInfo.InvariantCulture));
      if (_AnnualPercentageRate != null)
         SL.Add("AnnualPercentageRate=" + _AnnualPercentageRate.Value.ToString(CultureInfo.InvariantCulture));
      // Time of day is kept for the binder only, written in 24-hour form, for example 14:05:00.
      // Every other date is written as MM/dd/yyyy.
      // MM/dd/yyyy gives month before day, for example 03/07/2024 for 7 March. The "/" is a format
      // character, so the invariant culture is given to keep it a slash.
      SL.Add("BinderEffectDate=" + _BinderEffectDateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      SL.Add("BinderEffectTime=" + _BinderEffectDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
      SL.Add("BinderExpireDate=" + _BinderExpireDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      // A backing string is null only before its first assignment or after Dispose, because the
      // setters turn null into an empty string. So assigning ClassCode = null still yields the
      // line "ClassCode=", while never assigning it yields no line.
      if (_ClassCode != null)
         SL.Add("ClassCode=" + _ClassCode);
      if (_Client != null)
         SL.Add("Client=" + _Client);
      if (_Company != null)
         SL.Add("Company=" + _Company);
      if (_CompanyStatus != null)
         SL.Add("CompanyStatus=" + _CompanyStatus.ToString());
      if (_Contract != null)
         SL.Add("Contract=" + _Contract);
      // The cast runs only after the null check, so the flag always has a value here.
      if (_CopyTermDates != null)
         SL.Add("CopyTermDates=" + (((bool)_CopyTermDates) ? "T" : "F"));
      // Decimals use the invariant culture's '.' as decimal separator, and enums appear as their
      // member names.
      if (_CurrentNonPremium != null)
         SL.Add("CurrentNonPremium=" + _CurrentNonPremium.Value.ToString(CultureInfo.InvariantCulture));
      if (_CurrentPremium != null)
         SL.Add("CurrentPremium=" + _CurrentPremium.Value.ToString(CultureInfo.InvariantCulture));
      if (_Department != null)
         SL.Add("Department=" + _Department);
      if (_DownPayment != null)
         SL.Add("DownPayment=" + _DownPayment.Value.ToString(CultureInfo.InvariantCulture));
      SL.Add("EffectDate=" + _EffectDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      SL.Add("EntryDate=" + _EntryDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      SL.Add("ExpireDate=" + _ExpireDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      if (_FirstSeqCurrentNonPremium != null)
         SL.Add("FirstSeqCurrentNonPremium=" + _FirstSeqCurrentNonPremium.Value.ToString(CultureInfo.InvariantCulture));
      if (_FirstSeqCurrentPremium != null)
         SL.Add("FirstSeqCurrentPremium=" + _FirstSeqCurrentPremium.Value.ToString(CultureInfo.InvariantCulture));
      // Whole numbers such as Invoice, NumberOfPayments, PolicyTermMonths and PolicySeq use
      // ToString with no culture argument, unlike the decimals.
      if (_Invoice != null)
         SL.Add("Invoice=" + _Invoice.ToString());
      if (_NamedInsured != null)
         SL.Add("NamedInsured=" + _NamedInsured);
      if (_NumberOfPayments != null)
         SL.Add("NumberOfPayments=" + _NumberOfPayments.ToString());
      if (_Open != null)
         SL.Add("Open=" + (((bool)_Open) ? "T" : "F"));
      if (_Operator != null)
         SL.Add("Operator=" + _Operator);
      SL.Add("OverrideAnnualDate=" + _OverrideAnnualDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      if (_OverrideAnnualized != null)
         SL.Add("OverrideAnnualized=" + _OverrideAnnualized);
      SL.Add("PayableDate=" + _PayableDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      // Policy is read through its property, which returns the inherited FNumber. The setter never
      // stores null, so this line is left out only when FNumber is null without having been set
      // through Policy.
      if (Policy != null)
         SL.Add("Policy=" + Policy);
      // Has no guard because an Int32 cannot be null.
      SL.Add("PolicySeq=" + _PolicySeq.ToString());
      if (_PolicyTermMonths != null)
         SL.Add("PolicyTermMonths=" + _PolicyTermMonths.ToString());
      if (_PolicyType != null)
         SL.Add("PolicyType=" + _PolicyType.ToString());
      if (_PrevAnnualAmt != null)
         SL.Add("PrevAnnualAmt=" + _PrevAnnualAmt);
      if (_PriorCarrierName != null)
         SL.Add("PriorCarrierName=" + _PriorCarrierName);
      SL.Add("PriorExpireDate=" + _PriorExpireDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      if (_PriorPolicy != null)
         SL.Add("PriorPolicy=" + _PriorPolicy);
      if (_Producer != null)
         SL.Add("Producer=" + _Producer);
      if (_ProducerSubCode != null)
         SL.Add("ProducerSubCode=" + _ProducerSubCode);
      if (_SmartInsert != null)
         SL.Add("SmartInsert=" + (((bool)_SmartInsert) ? "T" : "F"));
      if (_SubClassCode != null)
         SL.Add("SubClassCode=" + _SubClassCode);
      if (_TagDescription != null)
         SL.Add("TagDescription=" + _TagDescription);
      SL.Add("TermEffectDate=" + _TermEffectDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      SL.Add("TermExpireDate=" + _TermExpireDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      if (_ToInvoice != null)
         SL.Add("ToInvoice=" + (((bool)_ToInvoice) ? "T" : "F"));
      if (_Transaction != null)
         SL.Add("Transaction=" + _Transaction);
   }

   /// <summary>
   /// Returns a fixed name for this kind of transaction and overrides the base class member.
   /// </summary>
   public override string CreateType()
   {
      return "CreatePolicy";
   }
}

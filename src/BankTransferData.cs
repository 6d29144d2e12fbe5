/*
 * Carries one bank transfer as public fields and writes it out as Key=value text lines through
 * SpoolToStrings. Dispose, which the finalizer also calls, sets every string field to an empty
 * string and leaves Amount, EffectDate and PrintCheck unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;

public class BankTransferData
{
   public string Agency;
   public string SourceBank;
   public string DestinationBank;
   public decimal Amount;
   public DateTime EffectDate;
   public string CheckNumber;
   public string Department;
   public string Description;
   public string BankTransferGL;
   public TPrintCheck PrintCheck;
   public string OverridePayee1;
   public string OverridePayee2;
   public string OverridePayee3;
   public string OverridePayee4;
   
   protected bool Disposed;
   public BankTransferData()

   {
      Disposed = false;
   }
   ~BankTransferData()
   {
      Dispose();
   }
   public void Dispose()
   {
      if(!Disposed)
         Dispose(true);
   }
   
   /// <summary>
   /// Only the disposing branch does any work, so a call with false changes nothing.
   /// </summary>
   protected void Dispose(bool disposing)
   {
      if(disposing)
      {
         //Dispose all owned objects
         //Close all owned connections and readers
         Agency = "";
         SourceBank = "";
         DestinationBank = "";
         CheckNumber = "";
         Department = "";
         Description = "";
         BankTransferGL = "";
         OverridePayee1 = "";
         OverridePayee2 = "";
         OverridePayee3 = "";
         OverridePayee4 = "";
      }
   }

   /// <summary>
   /// Appends fourteen lines in a fixed order to the caller's list without clearing it. A null
   /// string field gives an empty value, for example "Agency=", because concatenation treats null
   /// as empty.
   /// </summary>
   public void SpoolToStrings(List<String> SL)
   {
      SL.Add("Agency=" + Agency);
      SL.Add("SourceBank=" + SourceBank);
      SL.Add("DestinationBank=" + DestinationBank);
      SL.Add("Amount=" + Amount.ToString(CultureInfo.InvariantCulture));
      SL.Add("EffectDate=" + EffectDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
      SL.Add("CheckNumber=" + ((CheckNumber == null) ? "" : CheckNumber));
      SL.Add("Department=" + Department);
      SL.Add("Description=" + Description);
      SL.Add("BankTransferGL=" + BankTransferGL);
      SL.Add("PrintCheck=" + PrintCheck.ToString());
      SL.Add("OverridePayee1=" + OverridePayee1);
      SL.Add("OverridePayee2=" + OverridePayee2);
      SL.Add("OverridePayee3=" + OverridePayee3);
      SL.Add("OverridePayee4=" + OverridePayee4);
   }
}

/*
 * Writes event rows for the silent utility into the DLLog table of the MariaDB database. Callers
 * use the static WriteDLLog overloads. The two shorter overloads fill in defaults and forward to
 * the full form. The full form fills a short-lived DLLog instance inside a using block, stamps it
 * with the machine and user names, and calls InsertToTable. InsertToTable turns the instance's
 * properties into a named-parameter list and hands it to MDBUtilities.SqlUpdate, so that class
 * must already hold a connection string. The public constants supply the numeric and text codes
 * for the Action, ActionSub, Status, DownloadMode and ItemType columns, and DLProgram exposes one
 * of them to other code.
 */
using System;
using System.Collections;
using MySql.Data.MySqlClient;
using ForkliftImport;

namespace MariaDB
{
    /// <summary>
    /// ActionSub values of the programs that log through MDBUtilityLog.
    /// </summary>
    public static class DLProgram
    {
        /// <summary>
        /// Evaluates to 27, the silent-utility subtype, so a caller can pass it straight to
        /// WriteDLLog as the ActionSub argument.
        /// </summary>
        public const int MDUtility = DLLog.DLAS_SILENT_BRAVARIO_UTILITY;
    }

    /// <summary>
    /// One instance carries the values of a single row. It is created, filled and disposed within
    /// one call to the full WriteDLLog, and the row exists only once InsertToTable has run.
    /// </summary>
    internal class DLLog : IDisposable
    {
        /// <summary>
        /// Holds a single member; the WriteDLLog overloads take plain ints, so the member must be
        /// cast to int to be passed as ActionSub.
        /// </summary>
        public enum DLActions
        {
            /// <summary>
            /// Equals DLAS_CYRINEX, 28, so its value follows the subtype numbering rather than the
            /// DLA_ aggregate series.
            /// </summary>
            DLA_DIAGNOSTIC_INFO = DLAS_CYRINEX
        }

        // Aggregate event types
        public const int DLA_DOWNLOAD = 1;
        public const int DLA_FILE_LOAD = 2;
        public const int DLA_PROCESS = 3;
        public const int DLA_UNDO = 4;
        public const int DLA_ERROR = 5;
        public const int DLA_NOTE = 6;
        public const int DLA_DOWNLOADALERT = 7;
        /// <summary>
        /// Aggregate codes from 100 up are spaced apart from the download codes 1 to 7, so the two
        /// ranges never overlap.
        /// </summary>
        public const int DLA_USER_ACTION = 100;
        public const int DLA_SILENT_BRAVARIO = 101;
        public const int DLA_SILENT_BRAVARIO_UTILITY = 102;
        public const int DLA_AMI = 103;

        // Event Sub-types
        // User Action log
        public const int DLAS_ENTER_WINDOW = 1;
        /// <summary>
        /// Subtype numbers are one running sequence across all groups below, not restarting per
        /// group, so each DLAS_ value from 1 to 29 names exactly one subtype.
        /// </summary>
        public const int DLAS_EXIT_WINDOW = 2;
        public const int DLAS_USER_PROCESS = 3;
        public const int DLAS_EDIT_DETAILS = 4;
        public const int DLAS_EDIT_DETAILS_DONE = 5;
        public const int DLAS_CREATE_NEW = 6;
        public const int DLAS_CONVERTED_COMMBUILD = 7;
        public const int DLAS_MADE_FORM = 8;
        public const int DLAS_CERT_AGENT = 9;
        public const int DLAS_SAVE_DETAILS = 10;
        public const int DLAS_AUTO_MADE_PDF = 11;
        public const int DLAS_USER_CANCELLED = 12;
        public const int DLAS_LOCATED_EXISTING = 13;

        // Download alert Log
        public const int DLAS_ALERT_TRIGGERED = 14;
        /// <summary>
        /// Continues the numbering from the user-action group, which ends at 13, so alert subtypes
        /// run from 14 to 23.
        /// </summary>
        public const int DLAS_ALERT_TRIGGERED_MADESUSP = 15;
        public const int DLAS_ALERT_TRIGGERED_MADEEMAIL = 16;
        public const int DLAS_ALERT_CREATED = 17;
        public const int DLAS_ALERT_EDITED = 18;
        public const int DLAS_ALERT_DEACTIVATED = 19;
        public const int DLAS_ALERT_REACTIVATED = 20;
        public const int DLAS_ALERT_RETIRED = 21;
        public const int DLAS_ALERTS_SUSPENDED = 22;
        public const int DLAS_ALERTS_UNSUSPENDED = 23;

        // Download management log
        public const int DLAS_DOWNLOAD_CONFIGURATION = 24;

        // Silent downloading subtypes
        public const int DLAS_SILENT_BRAVARIO = 25;

        // Server
        public const int DLAS_SILENT_BRAVARIO_SERVER = 26;

        // Silent downloading utilities subtypes
        public const int DLAS_SILENT_BRAVARIO_UTILITY = 27;

        // Cyrinex 
        public const int DLAS_CYRINEX = 28;

        // AMI
        public const int DLAS_AMI = 29;

        // Status values
        public const int DLS_SUCCESS = 1;
        public const int DLS_ERROR = 2;

        // Download modes
        public const int DLM_DOWNLOADMANAGEMENT = 1;
        public const int DLM_CLIENTEXPLORER = 2;
        public const int DLM_CERTAGENT = 3;
        public const int DLM_UNKNOWN = 4;    // Used when a download is undone as part of the 
                                             //     rollback of the previous version
        public const int DLM_SILENTNEWTON = 5;
        public const int DLM_CYRINEX = 6;
        public const int DLM_AMI = 7;

        // Item types
        public const string IT_ADDITIONALINTEREST = "ADI";
        public const string IT_ATTACHMENT = "ATT";
        public const string IT_CHECK = "CHK";
        public const string IT_CASH = "CSH";
        public const string IT_CLAIM = "CLA";
        public const string IT_CLIENT = "CLT";
        public const string IT_CONTACT = "CON";
        public const string IT_DOWNLOADFILE = "DWN";
        public const string IT_EMAIL = "EMA";
        public const string IT_FORM = "FRM";
        public const string IT_INVOICE = "INV";
        public const string IT_JOURNAL = "JRN";
        public const string IT_NAMEDINSURED = "NAI";
        public const string IT_POLICY = "POL";
        public const string IT_POLICYNOTE = "PNT";
        public const string IT_SCHEDULE = "SCH";
        public const string IT_SUSPENSE = "SSP";
        public const string IT_USERACTION = "USR";
        public const string IT_DOWNLOADNOTE = "NOT";
        public const string IT_QUICKJUMP = "QJP";
        public const string IT_QUICKQUOTE = "QQT";
        public const string IT_DOWNLOADALERT = "DLA";
        /// <summary>
        /// Shares the text "NAI" with IT_NAMEDINSURED, so a stored item type of "NAI" on its own
        /// cannot tell the two apart.
        /// </summary>
        public const string IT_NAIC_CODE = "NAI";
        public const string IT_AL3_LINE = "LOB";
        public const string IT_COMPANY = "CMP";
        public const string IT_PRODUCER = "PRD";
        public const string IT_SILENTNEWTON = "SIL";
        public const string IT_POLICYSTUB = "PST";
        public const string IT_BRANCHOFFICE = "BRO";
        public const string IT_CYRINEX = "NSR";
        public const string IT_AMI = "AMI";

        // AL3 Contex
        public const int DCLRV_BEFOREUNDOS = 1;
        public const int DCLRV_CURRENTVERSION = 2;

        // Form Numbers:  These are only needed when logging something
        //                that does not have a downloaditem record.
        public const int FN_DOWNLOADSILENTNEWTON = 20064;
        /// <summary>
        /// 20067 is the FormNumber that the full WriteDLLog stores on every row it writes;
        /// FN_DOWNLOADSILENTNEWTON, 20064, is not used by this class.
        /// </summary>
        public const int FN_DOWNLOADSILENTNEWTONUTILITY = 20067;

        private int _AutoID;
        private string _Agency;
        private int _DownloadFileSeq;
        private int _DownloadSeq;
        private int _DownloadItemSeq;
        private string _Operator;
        private string _SourceID;
        private int _RunID;
        private int _Action;
        private int _ActionSub;
        private int _Status;

        /// <summary>
        /// Bound as the text "1" or "0" for the Silent column.
        /// </summary>
        private bool _Silent;
        private DateTime _EventDateTime;
        private int _RawType;
        private string _ComputerName;
        private string _UserName;
        private int _DownloadMode;
        private int _DownloadOptions;
        private string _ItemType;
        private int _FormNumber;

        /// <summary>
        /// These stay empty unless the full WriteDLLog overload is called with real values, because
        /// the shorter overloads pass empty strings for them.
        /// </summary>
        private string _Client;
        private string _NamedInsured;
        private string _TransactionNum;
        private string _Policy;

        private int _RiskSeq;
        private int _ScheduleSeq;
        private string _ItemIdentity;

        private string _Description;
        private string _FileName;

        /// <summary>
        /// Set only at the end of Dispose(true), once every string field has been blanked;
        /// Dispose() checks it so the clearing runs at most once per instance.
        /// </summary>
        protected bool Disposed;


        /// <summary>
        /// The only public property; every other property is private and is set solely inside the
        /// full WriteDLLog.
        /// </summary>
        public int AutoID
        {
            get { return _AutoID; }
            set { _AutoID = value; }
        }
        /// <summary>
        /// Like each string property here, the setter turns null into "" and trims, so "  ABC " is
        /// kept as "ABC". WriteDLLog sets every bound string, so its rows never bind null for these
        /// columns.
        /// </summary>
        private string Agency
        {
            get { return _Agency; }
            set { _Agency = (value == null) ? "" : value.Trim(); }
        }
        /// <summary>
        /// Integer properties keep their value unchanged, so a 0 coming from the shorter overloads
        /// is written to the table as 0.
        /// </summary>
        private int DownloadFileSeq
        {
            get { return _DownloadFileSeq; }
            set { _DownloadFileSeq = value; }
        }
        private int DownloadSeq
        {
            get { return _DownloadSeq; }
            set { _DownloadSeq = value; }
        }
        private int DownloadItemSeq
        {
            get { return _DownloadItemSeq; }
            set { _DownloadItemSeq = value; }
        }
        private string Operator
        {
            get { return _Operator; }
            set { _Operator = (value == null) ? "" : value.Trim(); }
        }
        private string SourceID
        {
            get { return _SourceID; }
            set { _SourceID = (value == null) ? "" : value.Trim(); }
        }
        private int RunID
        {
            get { return _RunID; }
            set { _RunID = value; }
        }
        private int Action
        {
            get { return _Action; }
            set { _Action = value; }
        }
        private int ActionSub
        {
            get { return _ActionSub; }
            set { _ActionSub = value; }
        }
        private int Status
        {
            get { return _Status; }
            set { _Status = value; }
        }
        private bool Silent
        {
            get { return _Silent; }
            set { _Silent = value; }
        }
        private DateTime EventDateTime
        {
            get { return _EventDateTime; }
            set { _EventDateTime = value; }
        }
        private int RawType
        {
            get { return _RawType; }
            set { _RawType = value; }
        }
        private string ComputerName
        {
            get { return _ComputerName; }
            set { _ComputerName = (value == null) ? "" : value.Trim(); }
        }
        private string UserName
        {
            get { return _UserName; }
            set { _UserName = (value == null) ? "" : value.Trim(); }
        }
        private int DownloadMode
        {
            get { return _DownloadMode; }
            set { _DownloadMode = value; }
        }
        private int DownloadOptions
        {
            get { return _DownloadOptions; }
            set { _DownloadOptions = value; }
        }
        private string ItemType
        {
            get { return _ItemType; }
            set { _ItemType = (value == null) ? "" : value.Trim(); }
        }
        private int FormNumber
        {
            get { return _FormNumber; }
            set { _FormNumber = value; }
        }
        private string Client
        {
            get { return _Client; }
            set { _Client = (value == null) ? "" : value.Trim(); }
        }
        private string NamedInsured
        {
            get { return _NamedInsured; }
            set { _NamedInsured = (value == null) ? "" : value.Trim(); }
        }
        private string TransactionNum
        {
            get { return _TransactionNum; }
            set { _TransactionNum = (value == null) ? "" : value.Trim(); }
        }
        private string Policy
        {
            get { return _Policy; }
            set { _Policy = (value == null) ? "" : value.Trim(); }
        }
        private int RiskSeq
        {
            get { return _RiskSeq; }
            set { _RiskSeq = value; }
        }
        private int ScheduleSeq
        {
            get { return _ScheduleSeq; }
            set { _ScheduleSeq = value; }
        }
        private string ItemIdentity
        {
            get { return _ItemIdentity; }
            set { _ItemIdentity = (value == null) ? "" : value.Trim(); }
        }
        private string Description
        {
            get { return _Description; }
            set { _Description = (value == null) ? "" : value.Trim(); }
        }
        private string FileName
        {
            get { return _FileName; }
            set { _FileName = (value == null) ? "" : value.Trim(); }
        }

        /// <summary>
        /// Binds every property by a name that matches a placeholder in the SQL text, then runs the
        /// insert through MDBUtilities.SqlUpdate. Any exception from SqlUpdate, including the one
        /// raised when no connection string is set, propagates to WriteDLLog.
        /// </summary>
        private void InsertToTable()
        {
            string SQL = @"INSERT INTO DLLog 
                         (AgyCode,DownloadFileSeq,DownloadSeq,DownloadItemSeq,Operator,SourceID,RunID,Action,ActionSub,Status,
                         Silent,EventDate,EventTime,RawType,ComputerName,UserName,RecordFormat,DownloadMode,DownloadOptions,ItemType,
                         FormNumber,Client,NamedInsured,TransactionNum,Policy,RiskSeq,ScheduleSeq,ItemIdentity,Description,
                         FileName,BuildNumber) VALUES 
                         (@AgyCode,@DownloadFileSeq,@DownloadSeq,@DownloadItemSeq,@Operator,@SourceID,null,@Action,@ActionSub,@Status,
                         @Silent,@EventDate,@EventTime,@RawType,@ComputerName,@UserName,@RecordFormat,@DownloadMode,@DownloadOptions,@ItemType,
                         @FormNumber,@Client,@NamedInsured,@TransactionNum,@Policy,@RiskSeq,@ScheduleSeq,@ItemIdentity,@Description,
                         @FileName,@BuildNumber)";
            // Reads the local clock once, so EventDate and EventTime describe the same instant;
            // two separate reads could straddle midnight and pair the wrong day with the time.
            DateTime dtNow = DateTime.Now;
            // All values are passed as text: integers through ToString and Silent as "1" or "0".
            // EventDate uses yyyy-MM-dd. EventTime keeps up to seven fraction digits but drops
            // trailing zeros, and drops the dot as well when all of them are zero, giving for
            // example 14:03:07.25 or 14:03:07. RecordFormat is fixed at 2.
            ArrayList AL = new ArrayList()
            {
                new MariaDB.MDBUtilities.dbParam("@AgyCode",MySqlDbType.VarChar,Agency),
                new MariaDB.MDBUtilities.dbParam("@DownloadFileSeq",MySqlDbType.Int32,DownloadFileSeq.ToString()),
                new MariaDB.MDBUtilities.dbParam("@DownloadSeq",MySqlDbType.Int32,DownloadSeq.ToString()),
                new MariaDB.MDBUtilities.dbParam("@DownloadItemSeq",MySqlDbType.Int32,DownloadItemSeq.ToString()),
                new MariaDB.MDBUtilities.dbParam("@Operator",MySqlDbType.VarChar,Operator),
                new MariaDB.MDBUtilities.dbParam("@SourceID",MySqlDbType.VarChar,SourceID),
                new MariaDB.MDBUtilities.dbParam("@RunID",MySqlDbType.Int32,RunID.ToString()),
                new MariaDB.MDBUtilities.dbParam("@Action",MySqlDbType.Int32,Action.ToString()),
                new MariaDB.MDBUtilities.dbParam("@ActionSub",MySqlDbType.Int32,ActionSub.ToString()),
                new MariaDB.MDBUtilities.dbParam("@Status",MySqlDbType.Int32,Status.ToString()),
                new MariaDB.MDBUtilities.dbParam("@Silent",MySqlDbType.Int32,Silent?"1":"0"),
                new MariaDB.MDBUtilities.dbParam("@EventDate",MySqlDbType.Date,dtNow.ToString("yyyy-MM-dd")),
                new MariaDB.MDBUtilities.dbParam("@EventTime",MySqlDbType.Time,dtNow.ToString("HH:mm:ss.FFFFFFF")),
                new MariaDB.MDBUtilities.dbParam("@RawType",MySqlDbType.Int32,RawType.ToString()),
                new MariaDB.MDBUtilities.dbParam("@ComputerName",MySqlDbType.VarChar,ComputerName),
                new MariaDB.MDBUtilities.dbParam("@UserName",MySqlDbType.VarChar,UserName),
                new MariaDB.MDBUtilities.dbParam("@RecordFormat",MySqlDbType.Int32,2.ToString()),
                new MariaDB.MDBUtilities.dbParam("@DownloadMode",MySqlDbType.Int32,DownloadMode.ToString()),
                new MariaDB.MDBUtilities.dbParam("@DownloadOptions",MySqlDbType.Int32,DownloadOptions.ToString()),
                new MariaDB.MDBUtilities.dbParam("@ItemType",MySqlDbType.VarChar,DLLog.IT_CYRINEX),
                new MariaDB.MDBUtilities.dbParam("@FormNumber",MySqlDbType.Int32,FormNumber.ToString()),
                new MariaDB.MDBUtilities.dbParam("@Client",MySqlDbType.VarChar,Client),
                new MariaDB.MDBUtilities.dbParam("@NamedInsured",MySqlDbType.VarChar,NamedInsured),
                new MariaDB.MDBUtilities.dbParam("@TransactionNum",MySqlDbType.VarChar,TransactionNum),
                new MariaDB.MDBUtilities.dbParam("@Policy",MySqlDbType.VarChar,Policy),
                new MariaDB.MDBUtilities.dbParam("@RiskSeq",MySqlDbType.Int32,RiskSeq.ToString()),
                new MariaDB.MDBUtilities.dbParam("@ScheduleSeq",MySqlDbType.Int32,ScheduleSeq.ToString()),
                new MariaDB.MDBUtilities.dbParam("@ItemIdentity",MySqlDbType.VarChar,ItemIdentity),
                new MariaDB.MDBUtilities.dbParam("@Description",MySqlDbType.VarChar,Description),
                new MariaDB.MDBUtilities.dbParam("@FileName",MySqlDbType.VarChar,FileName),
                new MariaDB.MDBUtilities.dbParam("@BuildNumber",MySqlDbType.Int32,BuildNumber.Number.ToString())
            };
            // GetId is false, so SqlUpdate returns 0 and the id of the new row is not read back.
            MDBUtilities.SqlUpdate(SQL, AL, false);
        }

        /// <summary>
        /// Shortest form: passes zeros for the file, download and item sequence numbers and
        /// forwards to the next overload.
        /// </summary>
        public static void WriteDLLog(string SourceID, string Agency, string Operator, int ActionSub,
                                            string Description, string FileName, bool Error)
        {
            WriteDLLog(SourceID, Agency, Operator, 0, 0, 0, ActionSub, Description, FileName, Error);
        }
        /// <summary>
        /// Passes RawType 0 and empty strings for Client, NamedInsured, Policy, TransactionNum and
        /// ItemIdentity, then calls the full form; the setters keep those as "".
        /// </summary>
        public static void WriteDLLog(string SourceID, string Agency, string Operator, int FileSeq, int DownloadSeq,
                                      int DownloadItemSeq, int ActionSub, string Description, string FileName, bool Error)
        {
            WriteDLLog(SourceID, Agency, Operator, FileSeq, DownloadSeq, DownloadItemSeq, 0, ActionSub,
                       "","","","","",Description, FileName, Error);
        }
        /// <summary>
        /// Full form. Action is always DLA_SILENT_BRAVARIO_UTILITY and DownloadMode is always
        /// DLM_CYRINEX, whatever the caller is logging. Error selects DLS_ERROR,
        /// otherwise DLS_SUCCESS. Requires MDBUtilities.SetConnectionString to have run first, or
        /// the insert throws MariaDBException.
        /// </summary>
        public static void WriteDLLog(string SourceID, string Agency, string Operator, int FileSeq, int DownloadSeq,
                                      int DownloadItemSeq, int RawType, int ActionSub, string Client, string NamedInsured,
                                      string Policy, string TransactionNum, string ItemIdentity,
                                      string Description, string FileName, bool Error)
        {
            // EnterFunction and ExitFunction bracket the call in the Forklift trace, and the
            // finally block logs the exit whether the insert succeeds or throws.
            try
            {
                // Only SourceID and Description are put into the trace entry; the other arguments
                // are not logged here.
                Forklift.EnterFunction(string.Format("DLLog.WriteDLLog(SourceID=\"{0}\", Description=\"{1}\"...)", SourceID, Description));
                // The using block disposes the instance, blanking its strings, both after a
                // successful insert and when the insert throws.
                using (DLLog DL = new DLLog())
                {
                    DL.SourceID = SourceID;
                    DL.Agency = Agency;
                    DL.DownloadFileSeq = FileSeq;
                    DL.DownloadSeq = DownloadSeq;
                    DL.DownloadItemSeq = DownloadItemSeq;
                    DL.Operator = Operator;
                    DL.Action = DLA_SILENT_BRAVARIO_UTILITY;
                    DL.ActionSub = ActionSub;
                    DL.Status = Error ? DLS_ERROR : DLS_SUCCESS;
                    // Silent is always true here, and FormNumber is always 20067, for every row
                    // this method writes.
                    DL.Silent = true;
                    DL.RawType = RawType;
                    DL.FormNumber = FN_DOWNLOADSILENTNEWTONUTILITY;

                    DL.Client = Client;
                    DL.NamedInsured = NamedInsured;
                    DL.TransactionNum = TransactionNum;
                    DL.Policy = Policy;

                    // No parameter feeds RiskSeq or ScheduleSeq, so both are always stored as 0.
                    DL.RiskSeq = 0;
                    DL.ScheduleSeq = 0;
                    DL.ItemIdentity = ItemIdentity;

                    DL.Description = Description;
                    DL.FileName = FileName;

                    DL.DownloadMode = MariaDB.DLLog.DLM_CYRINEX;

                    // Takes the machine and account names of the running process; the setters trim
                    // them.
                    DL.ComputerName = System.Environment.MachineName;
                    DL.UserName = System.Environment.UserName;

                    // Runs last, so every property above is already assigned when InsertToTable
                    // builds its parameters.
                    DL.InsertToTable();
                }
            }
            catch (Exception Ex)
            {
                // The exception is logged and then rethrown, so callers still see the failure
                // after the trace records it.
                Forklift.LogException(Ex);
                throw Ex;
            }
            finally
            {
                Forklift.ExitFunction();
            }
        }

        // De/Constructor
        public DLLog()
        {
            // Other fields keep their defaults, so each string stays null until its setter runs.
            Disposed = false;
        }
        /// <summary>
        /// Only has work to do when the instance was never disposed; after an explicit Dispose the
        /// flag makes this call do nothing.
        /// </summary>
        ~DLLog()
        {
            Dispose();
        }

        /// <summary>
        /// Once Disposed is set, repeat calls, including the one from the finalizer, return at
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (!Disposed) Dispose(true);
        }
        /// <summary>
        /// Only the disposing path does anything: it blanks all thirteen string fields and marks
        /// the instance disposed. The int, bool and DateTime fields keep their values, and a call
        /// with false leaves Disposed unchanged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Agency = "";
                _Operator = "";
                _SourceID = "";
                _ComputerName = "";
                _UserName = "";
                _ItemType = "";
                _Client = "";
                _NamedInsured = "";
                _TransactionNum = "";
                _Policy = "";
                _ItemIdentity = "";
                _Description = "";
                _FileName = "";

                Disposed = true;
            }
        }

    }
}

/*
 * Holds the process-wide MariaDB connection settings and runs parameterised write statements
 * against that database. SetConnectionString must run before SqlUpdate. It reads the server,
 * database, user and password from an INI file and stores the built string in a static field that
 * every later SqlUpdate call shares. SqlUpdate opens a fresh connection per call, binds dbParam
 * entries by name, executes the statement and can read back the new row id. MariaDBException
 * reports use before configuration.
 */
using System;
using System.Collections;
using MySql.Data.MySqlClient;
using ForkliftImport;

namespace MariaDB
{
    public class MariaDBException : Exception
    {
        public MariaDBException()
        {
        }
        public MariaDBException(string Message) : base(Message)
        {
        }
        public MariaDBException(string Message, Exception Inner) : base(Message, Inner)
        {
        }
    }

    public static class MDBUtilities
    {
        /// <summary>
        /// Null until SetConnectionString succeeds; both Configured and SqlUpdate test it for null.
        /// </summary>
        static string ConnectionString;

        public static bool Configured
        {
            get { return ConnectionString != null; }
        }

        public static void SetConnectionString(string EmpfilesIni)
        {
            // Only the first successful call builds the string; later calls, even with a different
            // INI path, change nothing.
            if (ConnectionString == null)
            {
                try
                {
                    Forklift.EnterFunction("MDBUtilities.SetConnectionString(EmpfilesIni=\"" + EmpfilesIni + "\")");
                    // Each key in the EmpfilesNdx section defaults to "", so a missing key leaves
                    // that part blank, as in data source=; the result is still non-null and
                    // Configured becomes true.
                    string Server = SilentBravarioConfiguration.GetSetting(EmpfilesIni, "EmpfilesNdx", "mdbserv", "");
                    string Base = SilentBravarioConfiguration.GetSetting(EmpfilesIni, "EmpfilesNdx", "mdbbase", "");
                    string User = SilentBravarioConfiguration.GetSetting(EmpfilesIni, "EmpfilesNdx", "mdbuser", "");
                    string Pass = SilentBravarioConfiguration.GetSetting(EmpfilesIni, "EmpfilesNdx", "mdbpass", "");
                    // Assigned last, so if any read above throws, the field stays null and a later
                    // call can try again.
                    ConnectionString = string.Format("data source={0};initial catalog={1};user id={2};password={3}", Server, Base, User, Pass);
                }
                catch (Exception Ex)
                {
                    Forklift.LogException(Ex);
                    throw Ex;
                }
                finally
                {
                    Forklift.ExitFunction();
                }
            }
        }

        public struct dbParam
        {
            string _name;
            MySqlDbType _type;
            object _value;

            public string Name { get { return _name; } set { _name = value; } }
            public MySqlDbType Type { get { return _type; } set { _type = value; } }
            public object Value { get { return _value; } set { _value = value; } }

            public dbParam(string name, MySqlDbType type, object value)
            {
                _name = name;
                _type = type;
                _value = value;
            }
        }
        /// <summary>
        /// Returns 0 unless GetId is true. The loop casts each element of AL to dbParam, so an
        /// element of any other type throws; a null AL binds no parameters.
        /// </summary>
        public static int SqlUpdate(string SQL,ArrayList AL=null,bool GetId=false)
        {
            int Res = 0;
            try
            {
                Forklift.EnterFunction("MDBUtilities.SqlUpdate(...)");
                // Only the SQL text goes to the log; the bound parameter values do not.
                Forklift.LogMessage("SQL=\"" + SQL + "\"");
                // Thrown inside the try, so the catch below logs it before rethrowing it to the
                // caller.
                if (ConnectionString == null) throw new MariaDBException("MDBUtilities.SqlUpdate: Connection string not set");
                using (MySqlConnection C = new MySqlConnection(ConnectionString))
                {
                    C.Open();
                    using (MySqlCommand Cmd = new MySqlCommand(SQL, C))
                    {
                        // Lets each statement run for up to 120 seconds before timing out.
                        Cmd.CommandTimeout = 120;
                        if (AL != null)
                        {
                            foreach(dbParam p in AL)
                            {
                                Cmd.Parameters.AddWithValue(p.Name, p.Value);
                            }
                        }
                        Cmd.ExecuteNonQuery();
                        if (GetId)
                        {
                            // Reuses the same command on the same open connection, so @@Identity
                            // reports the id generated by this session's insert.
                            Cmd.CommandText = "SELECT @@Identity AS NewId";
                            Res = Convert.ToInt32(Cmd.ExecuteScalar());
                        }
                    }
                    C.Close();
                }
            }
            catch(Exception Ex)
            {
                Forklift.LogException(Ex);
                throw Ex;
            }
            finally
            {
                // Logs Res, which is still 0 when GetId is false or an exception occurred.
                Forklift.ExitFunction(Res);
            }
            return Res;
        }

        
    }

}

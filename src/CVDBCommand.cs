/*
 * Opens a SQL Server or OleDb connection, runs either a text SQL command or a stored procedure on
 * it, and renders the results as JSON strings. The database type string picks the provider, and
 * connectToDB must run before executeSQL or executeSP, which both return null while no connection
 * exists. executeSP turns the SPHelper parameter list into provider parameters, runs the
 * procedure, and passes the reader and the output parameters to getJSONFromReaderSP. That method
 * adds "db_outparams" to the "db_result" and "db_result_columns" arrays built by the
 * three-argument getJSONFromReader. The connection held in m_objConnection is the only state
 * shared between calls, and Close releases it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using Newtonsoft.Json;

public class CVDBCommand
{
    private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger("dbRequest");

    private string m_strConnectionString = null;
    private string m_strSQL = null;
    private string m_strQueryTimeout = null;
    private string m_strDbType = null;
    /// <summary>
    /// Set only by connectToDB; it stays null until then.
    /// </summary>
    private DbConnection m_objConnection = null;

    /// <summary>
    /// The timeout is kept as a string and parsed again in executeSQL; values of 5 or less are
    /// raised to 5, so "3" becomes "5" while "30" stays. A null or non-numeric timeout makes
    /// Int32.Parse throw here.
    /// </summary>
    public CVDBCommand(string strConnectionString, string strSQL
        , string strQueryTimeout, string strDbType) {
        m_Log.Info("CVDBCommand constructor() in");
        m_strConnectionString = strConnectionString;
        m_strSQL = strSQL;
        m_strDbType = strDbType;
        if (Int32.Parse(strQueryTimeout) > 5) {
            m_strQueryTimeout = strQueryTimeout;
        }
        else {
            m_strQueryTimeout = "5";
        }
        // Only whether the connection string is empty is logged, never its text.
        m_Log.Debug("m_strConnectionString: " + (String.IsNullOrEmpty(m_strConnectionString) ? "(empty)" : "(hidden)"));
        m_Log.Debug("m_strSQL: " + m_strSQL);
        m_Log.Debug("m_strQueryTimeout: " + m_strQueryTimeout);
    } // end CVDBCommand()
    /// <summary>
    /// This overload leaves the SQL text and timeout null; executeSP uses neither, but executeSQL
    /// parses the timeout and runs the SQL.
    /// </summary>
    public CVDBCommand(string strConnectionString, string strDbType) {
        m_strConnectionString = strConnectionString;
        m_strDbType = strDbType;
        m_Log.Debug("m_strConnectionString: " + (String.IsNullOrEmpty(m_strConnectionString) ? "(empty)" : "(hidden)"));
        m_Log.Debug("m_strDbType: " + m_strDbType);
    } // end CVDBCommand()

    /// <summary>
    /// Does nothing if connectToDB never created a connection.
    /// </summary>
    public void Close() {
        m_Log.Info("CVDBCommand::Close()");
        if (m_objConnection != null) {
            m_objConnection.Close();
        }
    } // end Close

    /// <summary>
    /// The type match is exact and case-sensitive: "MSSQL" uses SqlConnection and "ORACLE" uses
    /// OleDbConnection. Any other value leaves the field unchanged, so Open runs on a null or
    /// earlier connection. Failure surfaces as an exception from Open, never as false.
    /// </summary>
    public bool connectToDB() {
        m_Log.Info("CVDBCommand::connectToDB()");
        if (m_strDbType == "MSSQL") {
            m_objConnection = new SqlConnection(m_strConnectionString);
        }
        else if (m_strDbType == "ORACLE") {
            m_objConnection = new OleDbConnection(m_strConnectionString);
        }
        m_objConnection.Open();
        return true;
    } // end connectToDB()

    public string executeSP(ref SPHelper spHelper, string strSPName) {
        m_Log.Info("CVDBCommand::executeSP() in");
        DbCommand objCommand             = null;
        DbDataReader objReader           = null;
        int nRowsAffected                = -1;
        int nParamCount                  = -1;
        // Collects each ReturnValue, Output or InputOutput parameter in list order, so their
        // values can be read after execution.
        List<DbParameter> lstOutputParams = new List<DbParameter>();
        SqlParameter sqlParam            = null;
        OleDbParameter oleDbParam        = null;

        if (m_objConnection == null) {
            m_Log.Info("CVDBCommand::executeSP() null connection");
            return null;
        } // end if

        // Create command object
        objCommand                       = m_objConnection.CreateCommand();
        objCommand.CommandText           = strSPName;
        objCommand.CommandType           = CommandType.StoredProcedure;

        // Parameters are added in list order, which matters for OleDb because it matches
        // parameters by position rather than by name.
        foreach (SPParam param in spHelper.m_paramsList) {
            nParamCount++;
            if (m_strDbType == "MSSQL") {
                // Create parameter for SP
                sqlParam                = new SqlParameter();
                // No DbType is set on the SQL Server path; only the direction and, for input
                // directions, the value are given.
                sqlParam.Direction      = utilGetParameterDirection(param.ParamDirection);
                if (sqlParam.Direction == ParameterDirection.Output
                    || sqlParam.Direction == ParameterDirection.InputOutput) {
                    sqlParam.Size       = -1;
                    // if you set the size = -1 then sql server will send a datatype of MAX
                    // this will ensure that you wont have anyone failures because of cut off errors like 
                    //when you specify a size of 1024 which is only large enough to wrap when the stored proc has an nvarchar(4000)
                } // end if
                if (sqlParam.Direction == ParameterDirection.Input
                    || sqlParam.Direction == ParameterDirection.InputOutput) {
                    // Output-only and return parameters get no value.
                    sqlParam.Value      = param.ParamInputValue;
                } // end if
                // nParamCount starts at -1 and is raised before use, so the first parameter sees 0
                // and keeps its bare name while every later one gets '@'. For example,
                // "RETURN_VALUE" then "id" become "RETURN_VALUE" and "@id".
                sqlParam.ParameterName  = (nParamCount != 0) ? '@' + param.ParamName : param.ParamName;

                // Add parameter to command
                objCommand.Parameters.Add(sqlParam);

                if ((sqlParam.Direction == ParameterDirection.ReturnValue)
                    || (sqlParam.Direction == ParameterDirection.InputOutput)
                    || (sqlParam.Direction == ParameterDirection.Output)) {
                    lstOutputParams.Add(sqlParam);
                }
            }
            else {
                // Create parameter for SP
                oleDbParam              = new OleDbParameter();
                // Unknown type names fall back to VarChar, so an output "VARCHAR2" parameter gets
                // Size 1024 below.
                oleDbParam.OleDbType    = utilGetOleDBDataType(param.ParamType);
                oleDbParam.Direction    = utilGetParameterDirection(param.ParamDirection);
                // Output buffers are sized by type: VarChar or WChar get 1024, Char gets 256 and
                // the numeric types get 20. Dates, Boolean and LongVarChar get no explicit Size.
                if (oleDbParam.Direction == ParameterDirection.Output
                    || oleDbParam.Direction == ParameterDirection.InputOutput) {
                    if (oleDbParam.OleDbType == OleDbType.VarChar
                        || oleDbParam.OleDbType == OleDbType.WChar) {
                        oleDbParam.Size     = 1024;
                    }
                    else if (oleDbParam.OleDbType == OleDbType.Char) {
                        oleDbParam.Size     = 256;
                    }
                    // Numerics
                    else if (oleDbParam.OleDbType == OleDbType.BigInt
                        || oleDbParam.OleDbType == OleDbType.Currency
                        || oleDbParam.OleDbType == OleDbType.Decimal
                        || oleDbParam.OleDbType == OleDbType.Double
                        || oleDbParam.OleDbType == OleDbType.Integer
                        || oleDbParam.OleDbType == OleDbType.Numeric
                        || oleDbParam.OleDbType == OleDbType.Single
                        || oleDbParam.OleDbType == OleDbType.SmallInt
                        || oleDbParam.OleDbType == OleDbType.TinyInt
                        || oleDbParam.OleDbType == OleDbType.UnsignedBigInt
                        || oleDbParam.OleDbType == OleDbType.UnsignedInt
                        || oleDbParam.OleDbType == OleDbType.UnsignedSmallInt
                        || oleDbParam.OleDbType == OleDbType.UnsignedTinyInt
                        || oleDbParam.OleDbType == OleDbType.VarNumeric) {
                        oleDbParam.Size     = 20;
                    }
                }
                if (oleDbParam.Direction == ParameterDirection.Input
                    || oleDbParam.Direction == ParameterDirection.InputOutput) {
                    oleDbParam.Value    = param.ParamInputValue;
                }
                // Same naming rule as the SQL Server branch: only the first parameter lacks '@'.
                oleDbParam.ParameterName    = (nParamCount != 0) ? '@' + param.ParamName : param.ParamName;

                // Add parameter to command
                objCommand.Parameters.Add(oleDbParam);

                if ((oleDbParam.Direction == ParameterDirection.ReturnValue)
                    || (oleDbParam.Direction == ParameterDirection.InputOutput)
                    || (oleDbParam.Direction == ParameterDirection.Output)) {
                    lstOutputParams.Add(oleDbParam);
                }
            } // end if...else
        } // end foreach

        // Execute the command
        if (spHelper.m_nReturnValueIndex != -1) {
            // A reader is opened only when SPHelper marks a return value index. Otherwise
            // ExecuteNonQuery runs, objReader stays null, and the JSON gets empty "db_result" and
            // "db_result_columns" arrays.
            try {
                m_Log.Debug("objCommand.ExecuteReader()");
                objReader = objCommand.ExecuteReader();
            }
            catch (Exception e) {
                // The message is logged and the exception rethrown, so the caller gets no JSON.
                m_Log.Error("Exception: " + e.Message);
                throw (e);
            }
        } // end if
        else {
            nRowsAffected               = -1;
            m_Log.Debug("objCommand.ExecuteNonQuery()");
            nRowsAffected               = objCommand.ExecuteNonQuery();
        }

        // Get JSON string from command results
        string strJSONFromReader        = getJSONFromReaderSP(ref objReader, ref lstOutputParams);
        // The full JSON, including output values, is logged at Info level.
        m_Log.Info("CVDBCommand::executeSP() out: " + strJSONFromReader);
        return strJSONFromReader;
    } // end executeSP()
    
    #region -- ORACLE Specific routines --
    /// <summary>
    /// Matches are exact and case-sensitive, so "integer" or "VARCHAR" fall through to VarChar.
    /// "FLOAT" maps to Decimal, not Double, and a null name throws on Equals.
    /// </summary>
    private OleDbType utilGetOleDBDataType(string p) {
        m_Log.Info("CVDBCommand::utilGetOleDBDataType('" + p + "') in");
        if (p.Equals("INTEGER")) {
            return OleDbType.Integer;
        }
        else if (p.Equals("BIGINT")) {
            return OleDbType.BigInt;
        }
        else if (p.Equals("BOOLEAN")) {
            return OleDbType.Boolean;
        }
        else if (p.Equals("CHAR")) {
            return OleDbType.Char;
        }
        else if (p.Equals("DATE")) {
            return OleDbType.DBDate;
        }
        else if (p.Equals("DECIMAL")) {
            return OleDbType.Decimal;
        }
        else if (p.Equals("DOUBLE")) {
            return OleDbType.Double;
        }
        else if (p.Equals("FLOAT")) {
            return OleDbType.Decimal;
        }
        else if (p.Equals("LONGVARCHAR")) {
            return OleDbType.LongVarChar;
        }
        else if (p.Equals("NUMERIC")) {
            return OleDbType.Numeric;
        }
        else if (p.Equals("SMALLINT")) {
            return OleDbType.SmallInt;
        }
        else if (p.Equals("TIME")) {
            return OleDbType.DBTime;
        }
        else if (p.Equals("TIMESTAMP")) {
            return OleDbType.DBTimeStamp;
        }
        else {
            return OleDbType.VarChar;
        } // end if...else
    }
    /// <summary>
    /// Only the lowercase strings "return", "output" and "inout" are recognised; anything else,
    /// such as "input" or "OUT", becomes Input.
    /// </summary>
    private ParameterDirection utilGetParameterDirection(string p) {
        m_Log.Info("CVDBCommand::utilGetParameterDirection('" + p + "') in");
        if (p.Equals("return")) {
            return ParameterDirection.ReturnValue;
        }
        else if (p.Equals("output")) {
            return ParameterDirection.Output;
        }
        else if (p.Equals("inout")) {
            return ParameterDirection.InputOutput;
        }
        else {
            return ParameterDirection.Input;
        } // end if...else
    }
    #endregion
    /// <summary>
    /// With bReturnData the reader is returned still open, and the caller must read and close it,
    /// for example through getJSONFromReader. Without it, the statement runs as a non-query and
    /// null is returned, so the affected-row count never reaches the caller.
    /// </summary>
    public DbDataReader executeSQL(bool bReturnData) {
        m_Log.Info("CVDBCommand::executeSQL('" + (bReturnData ? "true" : "false") + "') in");
        DbCommand objCommand            = null;
        DbDataReader objReader          = null;
        int nCount                      = -1;

        if (m_objConnection == null) {
            m_Log.Info("CVDBCommand::executeSQL() connection null");
            return null;
        } // end if

        // Create command object
        objCommand                      = m_objConnection.CreateCommand();
        objCommand.CommandText          = m_strSQL;
        objCommand.CommandType          = CommandType.Text;
        // CommandTimeout is in seconds; executeSP sets none, so stored procedures use the provider
        // default.
        objCommand.CommandTimeout       = Int32.Parse(m_strQueryTimeout);

        // Execute the command
        if (bReturnData) {
            try {
                m_Log.Debug("objCommand.ExecuteReader()");
                objReader               = objCommand.ExecuteReader();
            }
            catch (Exception e) {
                m_Log.Error("Exception: " + e.Message);
                throw (e);
            }
        }
        else {
            nCount                      = -1;
            m_Log.Debug("objCommand.ExecuteNonQuery()");
            nCount                      = objCommand.ExecuteNonQuery();
        } // end if...else
        m_Log.Info("CVDBCommand::executeSQL() out");
        return objReader;
    } // end executeSQL()
    /// <summary>
    /// Produces {"db_result":[...],"db_result_columns":[...],"db_outparams":{...}}. Each output
    /// value goes through Convert.ToString and then JSON quoting, so every value is a string: 42
    /// becomes "42", and null or DBNull becomes "".
    /// </summary>
    public string getJSONFromReaderSP(ref DbDataReader oReader, ref List<DbParameter> lstParams) {
        m_Log.Info("CVDBCommand::getJSONFromReaderSP() in");

        StringBuilder strDBResults       = new StringBuilder();
        StringBuilder strDBResultColumns = new StringBuilder();
        StringBuilder strInputOutputParam= new StringBuilder();

        getJSONFromReader(ref oReader, ref strDBResultColumns, ref strDBResults);

        // The reader is closed before output parameters are read, because SqlClient fills output
        // and return values only after the reader is closed.
        if( oReader != null && ! oReader.IsClosed ) {
            oReader.Close();
        }

        strInputOutputParam.Append("\"db_outparams\": {");
        // The trailing comma is trimmed only when something was appended; an empty list yields
        // "db_outparams": {}.
        if (lstParams.Count > 0) {
            foreach (DbParameter param in lstParams) {
                strInputOutputParam.Append("\"");
                string strTempColumn = param.ParameterName;
                // Strips the '@' prefix added in executeSP, so keys match the SPHelper names. The
                // first parameter, which had none, is left as is.
                if (strTempColumn.IndexOf('@') == 0) {
                    strTempColumn   = strTempColumn.Remove(0, 1);
                }
                strInputOutputParam.Append(strTempColumn);
                strInputOutputParam.Append("\"");
                strInputOutputParam.Append(":");
                strInputOutputParam.Append(JsonConvert.ToString(Convert.ToString(param.Value)));
                strInputOutputParam.Append(",");
            } // end foreach
            strInputOutputParam.Remove(strInputOutputParam.Length - 1, 1);
        } // end if
        strInputOutputParam.Append("}");
        string strJSONFromReaderSP = "{" + strDBResults + "," + strDBResultColumns + "," + strInputOutputParam + "}";

        m_Log.Info("CVDBCommand::getJSONFromReaderSP() out: " + strJSONFromReaderSP);
        return strJSONFromReaderSP;
    } // end getJSONFromReaderSP()
    /// <summary>
    /// Unlike getJSONFromReaderSP, this leaves the reader as it is and emits only the two result
    /// arrays.
    /// </summary>
    public string getJSONFromReader(ref DbDataReader oReader) {
        m_Log.Info("CVDBCommand::getJSONFromReader() in");
        StringBuilder strDBResults = new StringBuilder();
        StringBuilder strDBResultColumns = new StringBuilder();

        getJSONFromReader(ref oReader, ref strDBResultColumns, ref strDBResults);
        string strJSONFromReader = "{" + strDBResults + "," + strDBResultColumns + "}";

        m_Log.Info("CVDBCommand::getJSONFromReader() out: " + strJSONFromReader);
        return strJSONFromReader;
    } // end getJSONFromReader()
    /// <summary>
    /// Reads only the current result set of the reader. A null reader or one with no rows yields
    /// empty arrays for both rows and column names. Each row becomes an array of JSON-escaped
    /// strings in field order. For example, columns id and name with rows (1,a) and (2,b) give
    /// "db_result_columns": ["id","name"] and "db_result": [["1","a"],["2","b"]].
    /// </summary>
    public void getJSONFromReader(ref DbDataReader oReader, ref StringBuilder strDBResultColumns, ref StringBuilder strDBResults) {
        m_Log.Info("CVDBCommand::getJSONFromReader() in");
        StringBuilder strTemp        = new StringBuilder("\"db_result\": [");
        StringBuilder strTempColumns = new StringBuilder("\"db_result_columns\": [");

        if (oReader != null && oReader.HasRows) {
            for (int nCount = 0; nCount < oReader.FieldCount; nCount++) {
                strTempColumns.Append("\"").Append(oReader.GetName(nCount)).Append("\"");
                strTempColumns.Append(",");
            }
            // The EndsWith checks trim only a separator that was actually appended. With zero
            // fields the text still ends in "[", so nothing is removed.
            if (strTempColumns.ToString().EndsWith(",")) {
                strTempColumns.Remove(strTempColumns.Length - 1, 1);
            }

            while (oReader.Read()) {
                strTemp.Append("[");
                for (int nCount = 0; nCount < oReader.FieldCount; nCount++) {
                    // Convert.ToString turns DBNull into "", so nulls and empty strings look the
                    // same in the output.
                    strTemp.Append(JsonConvert.ToString(Convert.ToString(oReader[nCount])));
                    strTemp.Append(",");
                }
                if( strTemp.ToString().EndsWith(",") ) {
                    strTemp.Remove(strTemp.Length - 1, 1);
                }
                strTemp.Append("]");
                strTemp.Append(",");
            } // end while
            // Removes the comma after the last row's closing bracket.
            if (strTemp.ToString().EndsWith(",")) {
                strTemp.Remove(strTemp.Length - 1, 1);
            }
        } // end if

        strTempColumns.Append("]");
        strTemp.Append("]");

        // Assigning through ref replaces the caller's builders rather than appending to them, so
        // whatever they held before is dropped.
        strDBResultColumns  = strTempColumns;
        strDBResults        = strTemp;
        m_Log.Debug("strTempColumns: " + strTempColumns.ToString());
        m_Log.Debug("strTemp: " + strTemp.ToString());
        m_Log.Info("CVDBCommand::getJSONFromReader() out");
        return;
    } // end getJSONFromReader()
} // end CVDBCommand class

/*
 * Serves database requests for a page. handleRequest runs a SQL file or stored procedure and
 * returns the rows as JSON text, while handleUtilRequest returns a connection string or pings the
 * database. Both read parameters from the query string on GET, or by splitting the raw URL-encoded
 * form body on POST. They then use CVDBConnProfile for connection settings and CVDBCommand for
 * database work. GetAppState turns AppStateString into the dictionary that CVDBQueryFile uses to
 * fill SQL placeholders. Failures go through handleError, which writes a JSON error object and
 * ends the response.
 */
using System;
using System.Data.SqlClient;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Text;
using System.Collections.Generic;
using log4net;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Data.Common;

public class dbrequest : System.Web.UI.Page
{
    private static readonly ILog m_Log = LogManager.GetLogger("dbRequest");

    /// <summary>
    /// These values are sent to the client as the errorType field, so it can tell a timeout or a
    /// failed connection apart from other database errors.
    /// </summary>
    private static String m_strERRORTYPE_DBTIMEOUT = "timeout";
    private static String m_strERRORTYPE_CONNECTION = "connectionerror";

    /// <summary>
    /// Stays null after a GET and holds the split form body after a POST. The methods test it to
    /// decide whether values still need URL-decoding, and handleRequest also passes it to SPHelper.
    /// </summary>
    private String[] m_strTokens = null;

    protected void Page_Load(object sender, EventArgs e)
    {
    }


    // **********************************************************************************************************
    public String handleRequest (HttpRequest oRequest, HttpResponse oResponse, HttpContext ctxClient)
    {
        // Loads the log4net settings from the application configuration on every call, before
        // anything is logged.
        log4net.Config.XmlConfigurator.Configure();
        m_Log.Debug("_________________________________________________");
        m_Log.Debug("handleRequest() In");

        String strRecordset = "";

        String strQueryFile = "";
        String strConnProfile = "";
        String strQueryTimeout = "";

        String strQueryType = "";
        String strStoredProcedureParamsList = "";
        Boolean bIsStoredProcedureCall = false;
        SPHelper helper = null;

        String strAppState = "";
        String strConnString = "";
        String strConnPropString = "";

        m_Log.Debug("oRequest.RequestType: " + oRequest.RequestType);

        // Any request type other than GET, such as POST, is read from the form body instead.
        if (oRequest.RequestType.Equals ("get", StringComparison.CurrentCultureIgnoreCase))
        {
            strQueryFile = oRequest.QueryString.Get("db_query");
            strConnProfile = oRequest.QueryString.Get("db_name");
            strQueryTimeout = oRequest.QueryString.Get("db_timeout");

            strQueryType = oRequest.QueryString.Get("db_query_type");
            strStoredProcedureParamsList = oRequest.QueryString.Get("sp_param_list");
            strAppState = oRequest.QueryString.Get("AppStateString");
            strConnString = oRequest.QueryString.Get("connString");
            strConnPropString = oRequest.QueryString.Get("connPropString");
        }
        else
        {
            // Form.ToString gives the URL-encoded body, such as db_query=a.sql&db_name=prod.
            // Splitting on both '&' and '=' yields names and values in turn, so each value is the
            // token right after its name.
            m_strTokens = oRequest.Form.ToString().Split(new[] { '&', '=' }, StringSplitOptions.None);
            // A parameter missing from the body keeps the empty string set above, whereas a
            // missing GET parameter comes back as null.
            for (int i = 0; i < m_strTokens.Length; i++)
            {
                if (m_strTokens[i].Equals("db_query", StringComparison.InvariantCultureIgnoreCase))
                {
                    strQueryFile = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("db_name", StringComparison.InvariantCultureIgnoreCase))
                {
                    strConnProfile = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("db_timeout", StringComparison.InvariantCultureIgnoreCase))
                {
                    strQueryTimeout = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("db_query_type", StringComparison.InvariantCultureIgnoreCase))
                {
                    strQueryType = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("sp_param_list", StringComparison.InvariantCultureIgnoreCase))
                {
                    strStoredProcedureParamsList = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("AppStateString", StringComparison.InvariantCultureIgnoreCase))
                {
                    strAppState = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("connString", StringComparison.InvariantCultureIgnoreCase))
                {
                    strConnString = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("connPropString", StringComparison.InvariantCultureIgnoreCase))
                {
                    strConnPropString = m_strTokens[i + 1];
                }
            }
        }
        m_Log.Debug("strQueryFile: " + strQueryFile);
        m_Log.Debug("strConnProfile: " + strConnProfile);
        m_Log.Debug("strQueryTimeout: " + strQueryTimeout);
        m_Log.Debug("strQueryType: " + strQueryType);
        m_Log.Debug("strParamsList: " + strStoredProcedureParamsList);
        m_Log.Debug("strAppState: " + strAppState);
        // Only whether the connection strings were supplied is logged, never their contents.
        m_Log.Debug("strConnString supplied: " + (strConnString != null && strConnString.Length > 0));
        m_Log.Debug("strConnPropString supplied: " + (strConnPropString != null && strConnPropString.Length > 0));

        if (m_strTokens != null) // only POSTed values come still URL-encoded: QueryString has decoded the GET ones
            strAppState = HttpUtility.UrlDecode(strAppState);
        if (strConnString != null && strConnString.Length > 0) 
            strConnString = HttpUtility.UrlDecode(strConnString);
        if (m_strTokens != null && strConnPropString != null && strConnPropString.Length > 0) 
            strConnPropString = HttpUtility.UrlDecode(strConnPropString);
        m_Log.Debug("After Decoding strConnString length: " + (strConnString != null ? strConnString.Length : 0));
        m_Log.Debug("After Decoding strConnPropString length: " + (strConnPropString != null ? strConnPropString.Length : 0));

        // An empty or missing AppStateString yields an empty dictionary, so the SQL file's
        // placeholders stay as written.
        Dictionary<String, String> dictAppState = GetAppState(strAppState);
        // Only the exact, case-sensitive value StoredProcedure selects this path. The helper gets
        // the parameter list, the form tokens and the same app-state values.
        if ("StoredProcedure".Equals(strQueryType))
        {
            bIsStoredProcedureCall = true;
            helper = new SPHelper(oRequest, strStoredProcedureParamsList, ref m_strTokens, dictAppState);
        }
        
        // **************************************
        String strConnectionString = "";
        String strMessage = "";
        String strSQLToDo = "";
        String strSPName = "";
        String strDbType = "";
        CVDBCommand cmdDB = null;
        DbDataReader dbRDR = null;

        // The profile is chosen by the db_name value and also receives connPropString. The message
        // that validate fills in is never checked afterwards, so execution goes on whatever it
        // reports.
        CVDBConnProfile ConnProfile = new CVDBConnProfile(ref strConnProfile, ref strConnPropString, ref ctxClient);

        // Read Connection File
        ConnProfile.initFromPropFile();

        // Validate Connection Parameters
        ConnProfile.validate (out strMessage);

        // The connection string always comes from the profile: a connString passed in is not used
        strConnectionString = ConnProfile.getConnectionString();
        strDbType = ConnProfile.getDbType();


        // Read Query File
        CVDBQueryFile VQueryToDo = new CVDBQueryFile(ref strQueryFile, ref ctxClient, dictAppState);
        // getSQL rethrows when the query file cannot be read, and nothing in this method catches
        // that.
        strSQLToDo = VQueryToDo.getSQL();
        if(bIsStoredProcedureCall)
        {
            // The name is taken from the SQL after substitution, e.g. 'myProc' from '{call
            // myProc(?)}'.
            strSPName = VQueryToDo.getStoredProcName(strSQLToDo);
        }

        
        // Execute Query on DB
        cmdDB = new CVDBCommand(strConnectionString, strSQLToDo, strQueryTimeout, strDbType);
        // Connecting has its own try so that a failure is reported with the connection error type
        // before any query runs.
        try
        {
            cmdDB.connectToDB();
        }
        catch (Exception e)
        {
            handleError("Database error: ", m_strERRORTYPE_CONNECTION, e.Message, ref oResponse);
        }
        try
        {
            if(bIsStoredProcedureCall)
            {
                strRecordset = cmdDB.executeSP(ref helper, strSPName);
            }
            else
            {
                // The reader is kept in dbRDR so the finally block can close it even if building
                // the JSON fails.
                dbRDR = cmdDB.executeSQL(true);
                strRecordset = cmdDB.getJSONFromReader(ref dbRDR);
            }
        } catch (DbException dbe)
        {
            // A DbException whose message contains 'Timeout' in any letter case is tagged as a
            // timeout. All other database errors and other exceptions go out with no errorType.
            if (dbe.Message.IndexOf("Timeout", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                handleError("Database error: ", m_strERRORTYPE_DBTIMEOUT, dbe.Message, ref oResponse);
            } else
            {
                handleError("Database error: ", "", dbe.Message, ref oResponse);
            }
        } catch (Exception e)
        {
            handleError("Database error: ", "", e.Message, ref oResponse);
        }
        finally
        {
            // Cleanup runs whether or not execution failed: the reader is closed before the
            // command, and the other references are dropped.
            if (dbRDR != null && !dbRDR.IsClosed)
            {
                dbRDR.Close();
                dbRDR = null;
            }

            if (cmdDB != null)
            {
                cmdDB.Close();
                cmdDB = null;
            }

            if (VQueryToDo != null)
            {
                VQueryToDo = null;
            }

            if (ConnProfile != null)
            {
                ConnProfile = null;
            }
        }

        m_Log.Debug("handleRequest() Out");
        // Holds the JSON from the query or procedure, and stays empty if an error was reported
        // instead.
        return strRecordset;
    }

    // **********************************************************************************************************
    public String handleUtilRequest(HttpRequest oRequest, HttpResponse oResponse, HttpContext ctxClient)
    {
        log4net.Config.XmlConfigurator.Configure();
        m_Log.Debug("_________________________________________________");
        m_Log.Debug("handleUtilRequest() In");

        String strRecordset = "";
        String strReqType = "";    // "ping" or "connstring"
        String strMessage = "";
        String strConnectionString = "";
        String strDbType = "";
        String reqString = "";
        CVDBCommand cmdDB = null;

        m_Log.Debug("oRequest.RequestType: " + oRequest.RequestType);

        // Same GET/POST parameter reading as handleRequest, limited to the request type and the
        // connection property string.
        if (oRequest.RequestType.Equals("get", StringComparison.CurrentCultureIgnoreCase))
        {
            strReqType = oRequest.QueryString.Get("db_req_type");
            reqString = oRequest.QueryString.Get("connPropString");
        }
        else
        {
            String strAllData = oRequest.Form.ToString();
            m_Log.Debug("strAllData length: " + strAllData.Length);

            m_strTokens = strAllData.Split(new[] { '&', '=' }, StringSplitOptions.None);
            for (int i = 0; i < m_strTokens.Length; i++)
            {
                if (m_strTokens[i].Equals("db_req_type", StringComparison.InvariantCultureIgnoreCase))
                {
                    strReqType = m_strTokens[i + 1];
                }
                else if (m_strTokens[i].Equals("connPropString", StringComparison.InvariantCultureIgnoreCase))
                {
                    reqString = m_strTokens[i + 1];
                }
            }
        }
        
        // As in handleRequest, only a POSTed value is still URL-encoded at this point.
        if (m_strTokens != null && reqString != null && reqString.Length > 0) {
            reqString = HttpUtility.UrlDecode(reqString);
        }
        m_Log.Debug("strReqType: " + strReqType);
        m_Log.Debug("strReqString length: " + (reqString != null ? reqString.Length : 0));

        // This profile is built from the request string through initFromReqString, not from a
        // profile file.
        CVDBConnProfile ConnProfile = new CVDBConnProfile(ref reqString, ref ctxClient);

        // Read Passed in parameters
        ConnProfile.initFromReqString();

        // Validate Connection Parameters
        ConnProfile.validate(out strMessage);

        // 'connstring' wraps the result of getConnectionStringPassMasked in a Result object, and
        // 'ping' connects and reports true or false. Any other type returns an empty string.
        if ("connstring".Equals(strReqType)) {
            strConnectionString = ConnProfile.getConnectionStringPassMasked();
            strRecordset = "{\"Result\":\"" + strConnectionString + "\"}";
        } else if ("ping".Equals(strReqType)) {
            strConnectionString = ConnProfile.getConnectionString();
            strDbType = ConnProfile.getDbType();
            cmdDB = new CVDBCommand(strConnectionString, strDbType);
            try {
                // A connect that returns false gives Result false, while one that throws is
                // reported through handleError as a connection error.
                bool pingResult = cmdDB.connectToDB();
                if (pingResult)
                    strRecordset = "{\"Result\":\"true\"}";
                else
                    strRecordset = "{\"Result\":\"false\"}";
            } catch (Exception e) {
                handleError("Database error: ", m_strERRORTYPE_CONNECTION, e.Message, ref oResponse);
            }
        }

        // **************************************
        if (cmdDB != null)
        {
            cmdDB.Close();
            cmdDB = null;
        }

        if (ConnProfile != null)
        {
            ConnProfile = null;
        }

        m_Log.Debug("handleUtilRequest() Out");
        return strRecordset;
    }

    // **********************************************************************************************************
    private void handleError(String strErrorMessage, String strErrorType, String strExceptionMessage, ref HttpResponse oResponse)
    {
        m_Log.Debug("handleError() in");
        m_Log.Debug("strErrorMessage: " + strErrorMessage);
        m_Log.Debug("strErrorType: " + strErrorType);
        m_Log.Debug("strExceptionMessage: " + strExceptionMessage);

        StringBuilder objStrError = new StringBuilder();

        // Backslashes are doubled before quotes are escaped; in the other order, the backslash
        // added before each quote would be doubled too. For example, x"y becomes x\"y.
        strErrorMessage = strErrorMessage.Replace("\\", "\\\\").Replace("\"", "\\\"");
        strExceptionMessage = strExceptionMessage.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // JSON strings cannot hold raw line breaks, so CRLF, LF and CR each become one space.
        strErrorMessage = strErrorMessage.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
        strExceptionMessage = strExceptionMessage.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");

        objStrError.Append("{");
        objStrError.Append("\"errorMsg\"").Append(":");
        objStrError.Append("\"").Append(strErrorMessage);
        // Joins the prefix and the exception text with a space. The prefix already ends in a
        // space, so the result is e.g. {"errorMsg":"Database error:  Login
        // failed","errorType":"connectionerror"}.
        objStrError.Append(" ").Append(strExceptionMessage).Append("\"");
        // An empty type leaves out the errorType field entirely.
        if (strErrorType.Length > 0)
        {
            objStrError.Append(",");
            objStrError.Append("\"errorType\"").Append(":");
            objStrError.Append("\"").Append(strErrorType).Append("\"");
        }
        objStrError.Append("}");

        m_Log.Debug("strError: " + objStrError);

        oResponse.Write(objStrError);
        // Ending the response stops anything the page would write afterwards from reaching the
        // client.
        oResponse.End();
        m_Log.Debug("handleError() out");
    }

    // **********************************************************************************************************
    // Extracts the JSON from the APP_STATE
    // [{"BackEndSelected":"Mysql","foo":"blah"}, ...]
    // returns a dictionary
    public static Dictionary<String, String> GetAppState(String strAppState)
    {
        m_Log.Debug("GetAppState('" + strAppState + "') in");

        // ready the stringbuilder for the results
        Dictionary<String, String> mapVars = new Dictionary<String, String>();

        // check if null or empty
        if (strAppState == null || strAppState.Length <= 0)
        {
            m_Log.Debug("GetAppState() out");
            return mapVars;
        }

        // ***********
        if (strAppState.StartsWith("URS_MAP::"))
        {
            // The URS_MAP form is name:value pairs separated by '|', such as URS_MAP::a:1|b:x. It
            // is rebuilt as JSON so both formats share the parsing below.
            strAppState = strAppState.Substring("URS_MAP::".Length);
            String[] arrParams = Regex.Split(strAppState, "\\|");
            StringBuilder sb = new StringBuilder("");
            int iColonPos = 0;
            String paramName = "";
            String paramVal = "";
            foreach (String s in arrParams)
            {
                m_Log.Debug("    param: " + s);
                // Pieces without a colon are dropped. The value is everything after the first
                // colon, so a:b:c gives name a and value b:c.
                if (s.Length > 0 && s.Contains(":"))
                {
                    iColonPos = s.IndexOf(":");
                    if (iColonPos > 0)
                    {
                      paramName = s.Substring(0, iColonPos);
                      if (s.Length >= paramName.Length + 1)
                      {
                        paramVal = s.Substring(iColonPos + 1);
                      }
                      else
                      {
                        paramVal = "";
                      }
                    }

                    // JsonConvert.ToString quotes and escapes each part, so every URS_MAP value
                    // becomes a JSON string even if it looks numeric.
                    sb.Append(JsonConvert.ToString(paramName)).Append(":");
                    sb.Append(JsonConvert.ToString(paramVal));
                    sb.Append(",");
                }
            }
            if (sb.Length > 0)
            {
                // Removes the trailing comma after the last pair.
                sb.Remove(sb.Length - 1, 1);
            }
            // The extra outer braces are what the trimming below cuts off. The example becomes
            // {{"a":"1","b":"x"}} and then {"a":"1","b":"x"}.
            strAppState = "{{" + sb + "}}";
            m_Log.Debug("    strAppState: " + strAppState);
        }

        // When AppState is passed in, it comes in  like: [{"BackEndSelected":"Mysql","foo":"blah"}]. We need the {...} with the first and last characters truncated.
        String strModAppState = strAppState.Substring(1, strAppState.Length - 1); // chop off '[' and ']'
        strModAppState = strModAppState.Substring(0, strModAppState.Length - 1); // chop off '[' and ']'

        // now it looks like {"BackEndSelected":"Mysql","foo":"blah"}
        m_Log.Debug("strModAppState: " + strModAppState);

        // Throws when the trimmed text is not a single JSON object, for example when the array
        // held more than one element.
        JObject root = JObject.Parse(strModAppState);

        IEnumerable<JProperty> objAppState = root.Children<JProperty>();
        foreach (JProperty p in objAppState)
        {
            String strName = p.Name;

            String strValue = "";
            if (p != null && p.Value != null)
            {

                // String values are stored without their JSON quotes. Numbers, booleans and nested
                // objects keep their JSON text, so 5 is stored as "5".
                if (p.Value.Type.Equals(JTokenType.String))
                {
                    strValue = (String)((JValue)p.Value).Value;
                }
                else
                {
                    strValue = p.Value.ToString();
                }
                m_Log.Debug("    mapVars['" + strName + "'] = " + strValue);
                mapVars[strName] = strValue;
            }
        }
        m_Log.Debug("GetAppState() Out");
        return mapVars;
    }


}

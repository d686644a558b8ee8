/*
 * Loads a SQL text file and fills its {name} placeholders with values from the application-state
 * dictionary given to the constructor. getSQL reads the file and hands the text to replaceVars,
 * which runs each value through format so text becomes a single-quoted SQL literal while numbers
 * and already-quoted literals pass through as given. getStoredProcName is a separate step that
 * callers apply to the finished SQL to pull out the procedure name.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;
using System.Web;
using System.Collections.Generic;
using System.Globalization;


public class CVDBQueryFile
{
    private static readonly ILog m_Log = LogManager.GetLogger("dbRequest");

    private String m_strQueryFileName = null;
    private HttpContext m_ctxCurrent = null;
    private Dictionary<String, String> m_dictAppState;

    public CVDBQueryFile(ref String strQueryFileName, ref HttpContext ctxCurrent, Dictionary<String, String> dictAppState)
    {
        m_Log.Info("CVDBQueryFile constructor()");

        m_strQueryFileName = strQueryFileName;
        m_ctxCurrent = ctxCurrent;
        m_dictAppState = dictAppState;
    }

    public String getSQL()
    {
        m_Log.Info("CVDBQueryFile::getSQL() in");

        String strReadFilePath = "";
        String strOut = "";
        TextReader objRDR = null;

        try
        {
            // MapPath resolves the path relative to the current request, so the file is looked up
            // in a db folder beside the requesting page's folder.
            strReadFilePath = m_ctxCurrent.Server.MapPath("../db/" + m_strQueryFileName);
            objRDR = new StreamReader(strReadFilePath);
            strOut = objRDR.ReadToEnd();
        }
        catch (Exception e)
        {
            m_Log.Error("Exception: " + e.Message);
            throw e;
        }
        finally
        {
            if (objRDR != null)
            {
                objRDR.Close();
            }
        }

        String strSQLReplaced = "";
        m_Log.Debug("strOut: " + strOut);
        

        // If substitution fails, the error is logged and the raw file text is returned with its
        // placeholders, rather than failing the request.
        try
        {
            strSQLReplaced = replaceVars(ref strOut);
            m_Log.Info("CVDBQueryFile::getSQL() out: " + strSQLReplaced);
            return strSQLReplaced;
        }
        catch (Exception)
        {
            m_Log.Info("CVDBQueryFile::getSQL() Exception out : " + strOut);
            return strOut;
        }

    }


    public String getStoredProcName(String strSQL)
    {
        m_Log.Info("CVDBQueryFile::getStoredProcName(strSQL: '" + strSQL + "') in");

        String strSPName = "";

        int intStart = -1;
        int intEnd = -1;
        String strCall = "call ";

        // For '{call myProc(?,?)}', intStart is 1 and the '(' is found at 12, so the substring
        // starts at 6 with length 12-1-5 = 6, giving 'myProc'.
        intStart = strSQL.IndexOf(strCall);
        intEnd = strSQL.IndexOf('(', intStart + strCall.Length + 1);
        // With no '(' after the name, IndexOf returns -1, which is below intStart, so the closing
        // brace ends the name and '{call myProc}' also yields 'myProc'.
        if (intEnd < intStart)
        {
            intEnd = strSQL.IndexOf('}', intStart + strCall.Length + 1);
        }
        strSPName = strSQL.Substring(intStart + strCall.Length, intEnd - intStart - strCall.Length);

        m_Log.Info("CVDBQueryFile::getStoredProcName() out: " + strSPName);

        return strSPName;
    }

    public String replaceVars(ref String strSQL)
    {
        m_Log.Info("CVDBQueryFile::replaceVars(strSQL: '" + strSQL + "') in");
        // Text without any '{' skips the dictionary walk and comes back unchanged.
        bool replaceNeeded = (strSQL.IndexOf('{') >= 0);
        if (!replaceNeeded)
        {
            m_Log.Info("CVDBQueryFile::replaceVars() - no subs - out: " + strSQL);
            return strSQL;
        }

        String strSQLReplaced = strSQL;
        foreach (KeyValuePair<String, String> pair in m_dictAppState)
        {
            String strToReplace = "{" + pair.Key + "}";
            String strReplaceWith = format(pair.Value);
            m_Log.Info("CVDBQueryFile::replaceVars() - strToReplace: " + strToReplace + ", replace with " + strReplaceWith);
            strSQLReplaced = strSQLReplaced.Replace(strToReplace, strReplaceWith);
            // Stops as soon as no '{' remains, so later entries are neither formatted nor logged.
            if (strSQLReplaced.IndexOf('{') < 0)
            {
                break;
            }
        }
        m_Log.Info("CVDBQueryFile::replaceVars() out: " + strSQLReplaced);
        return strSQLReplaced;
    }

    private String format(String varValue)
    {
        m_Log.Info("CVDBQueryFile::format(varValue: " + varValue + ") in");

        String trimmedValue = varValue.Trim();
        // A value wrapped in single quotes whose inner quotes all come in doubled pairs counts as
        // a finished literal: 'O''Brien' is returned untrimmed, as given.
        if (trimmedValue.Length >= 2 && trimmedValue.StartsWith("\'") && trimmedValue.EndsWith("\'")
            && trimmedValue.Substring(1, trimmedValue.Length - 2).Replace("\'\'", "").IndexOf('\'') < 0)
        {
            m_Log.Info("CVDBQueryFile::format(varValue: " + varValue + ") out");
            return varValue;
        }

        double checkNumber = 0;
        // NaN and Infinity parse as doubles but are excluded, so the value NaN ends up quoted as
        // text.
        Boolean isNumber = double.TryParse(varValue, NumberStyles.Float, CultureInfo.InvariantCulture, out checkNumber)
            && !double.IsNaN(checkNumber) && !double.IsInfinity(checkNumber);
        if (isNumber)
        {
            m_Log.Info("CVDBQueryFile::format(varValue: " + varValue + ") out - number - no quotes");
            return varValue;
        }

        // Every other value has its single quotes doubled and is then wrapped, so O'Brien becomes
        // 'O''Brien'.
        String outValue = "\'" + varValue.Replace("\'", "\'\'") + "\'";
        m_Log.Info("CVDBQueryFile::format(varValue: " + outValue + ") out - not a number - added quotes");
        return outValue;
    }
}

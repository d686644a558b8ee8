using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

/// <summary>
/// One stored-procedure parameter parsed from a "direction$type$value" token.
/// </summary>
public class SPParam
{
    public String ParamName;
    public String ParamDirection;
    public String ParamType;
    public String ParamInputValue;

    public SPParam()
    {
    }
}

/// <summary>
/// Builds the stored-procedure parameter list from a space-separated name list and per-name
/// "sp_param_&lt;name&gt;" values.
/// </summary>
public class SPHelper
{
    private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger("dbRequest");

    public List<SPParam> m_paramsList = new List<SPParam>();
    /// <summary>
    /// Stays -1 unless a parameter with direction Return is found.
    /// </summary>
    public int m_nReturnValueIndex = -1;

    public SPHelper(HttpRequest oRequest, String strParamsList, ref string[] strTokens, Dictionary<string, string> dictAppState)
    {
        m_Log.Debug("SPHelper constructor() in");

        // Both percent-escapes and '+' are decoded, so "a+b" splits into the names "a" and "b".
        strParamsList = System.Uri.UnescapeDataString(strParamsList);
        strParamsList = strParamsList.Replace("+", " ");
        m_Log.Debug("strParamsList: " + strParamsList);

        //... split the parameter names using space-separated string
        String[] strEachParam = strParamsList.Split(' ');

        // Empty entries produced by repeated spaces are skipped below but still advance i.
        for (int i = 0; i < strEachParam.Length; i++)
        {
            string strMappingParam = "";

            if (strEachParam[i].Trim().Length <= 0) continue;

            //... here we create new param instance and name it
            SPParam spParam = new SPParam();
            spParam.ParamName = strEachParam[i];

            // GET reads the values from the query string. Other methods search strTokens, where
            // each value directly follows its key.
            if (oRequest.RequestType.Equals("get", System.StringComparison.CurrentCultureIgnoreCase))
            {
                strMappingParam = oRequest.QueryString.Get("sp_param_" + strEachParam[i]);
            }
            else
            {
                //... go through json array passed in to find param 

                for (int j = 0; j < strTokens.Length; j++)
                {
                    // The key match ignores letter case, e.g. SP_PARAM_x matches the name x.
                    if (strTokens[j].Equals("sp_param_" + strEachParam[i], StringComparison.InvariantCultureIgnoreCase))
                    {
                        strMappingParam = strTokens[j + 1];
                        break;
                    }
                }
            }

            strMappingParam = System.Uri.UnescapeDataString(strMappingParam);
            //.. have to handle case where actual '$' character occurs in the querystring.
            strMappingParam = strMappingParam.Replace("$$", "$");

            //... split the param properties using '$' character
            String[] arrParamTokens = strMappingParam.Split(new[] { '$' }, 3);

            // With a limit of 3, "In$Varchar$a$b" gives the direction In, the type Varchar and the
            // value "a$b".
            spParam.ParamDirection = arrParamTokens[0];     //In, Out, InOut, Return
            spParam.ParamType = arrParamTokens[1];          //Varchar, Char, Nvarchar, Nchar, Integer, Numeric, Number

            String szParamValueRaw = arrParamTokens[2];

            // if we are using placeholders to put datatabase value instead of constants as params...
            if (szParamValueRaw.StartsWith("{") && szParamValueRaw.EndsWith("}"))
            {
                // then, take value out of placeholder
                String szParamValueActual = "";
                // "{name}" is replaced by dictAppState["name"]. If that key is absent, the text
                // stays literally "{name}".
                if (dictAppState.TryGetValue(szParamValueRaw.Substring(1, szParamValueRaw.Length - 2), out szParamValueActual))
                {
                    // assuming we got it...
                    szParamValueRaw = szParamValueActual;
                }
            }

            spParam.ParamInputValue = szParamValueRaw;                //input value

            m_Log.Debug("    spToken(ParamName: '" + spParam.ParamName + "', ParamDirection: '" + spParam.ParamDirection + "', ParamType: '" + spParam.ParamType + "', ParamInputValue: '" + spParam.ParamInputValue + "')");

            if (spParam.ParamDirection.Equals("return", System.StringComparison.CurrentCultureIgnoreCase))
            {
                //When direction is 'Return' make sure to make it first in the list to avoid binding conflicts
                m_paramsList.Insert(0, spParam);
                // i is the position in strEachParam, not in m_paramsList, where the Return
                // parameter sits at index 0.
                m_nReturnValueIndex = i;
            }
            else
            {
                // Inserting at Count appends, so non-return parameters keep their listed order.
                m_paramsList.Insert(m_paramsList.Count, spParam);
            }
        }

        m_Log.Debug("SPHelper constructor() out");
    }

    public int getParamCount()
    {
        m_Log.Debug("SPHelper::getParamCount() return '" + m_paramsList.Count + "'");

        return m_paramsList.Count;
    }
}

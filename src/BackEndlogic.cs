/*
 * Handles a page request by splitting the request parameters into one JSON state string and a
 * table of every other parameter, parsing the state, handing both to the overridable PerformLogic,
 * and writing its result back as JSON text. Any exception from parsing or from PerformLogic is
 * written instead as an object with a single errorMsg field.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using Microsoft.Web.Services3;
using System.Web.Mail;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class BackEndlogic : System.Web.UI.Page
{
    String AppStateString = null;   
    Hashtable additionalParamTable = new Hashtable();
    JObject jObject = null;

    protected void Page_Load(object sender, System.EventArgs e)
    {
        foreach (string s in HttpContext.Current.Request.Params.AllKeys)
        {
            if (s == null)
            {
                continue;
            }
            // Scanning stops at the ALL_HTTP key, so no key listed after it is copied into
            // additionalParamTable.
            if (s.Trim().Equals("ALL_HTTP"))
            {
                break;
            }
            if (s.Trim().Equals("AppStateString"))
            {
                AppStateString = HttpContext.Current.Request.Params["AppStateString"];
                // A value wrapped in parentheses, such as ({"a":1}), is reduced to {"a":1} before
                // parsing.
                if (AppStateString.StartsWith("(") && AppStateString.EndsWith(")"))
                {
                    AppStateString = AppStateString.Substring(1, AppStateString.Length - 2);
                }
            }
            else
            {
                String val = HttpContext.Current.Request.Params[s];
                additionalParamTable.Add(s, val);
            }
        }
        try
        {
            if (AppStateString != null && AppStateString.Length > 0)
            {
                jObject = (JObject)JsonConvert.DeserializeObject(AppStateString);
            }

            // PerformLogic runs even when no state was sent, and then receives a null jObject.
            jObject = PerformLogic(jObject, additionalParamTable);

            string jsonString = JsonConvert.SerializeObject(jObject);
            Response.Write(jsonString);
        }
        catch (Exception exc)
        {
            // The message is JSON-quoted with HTML characters escaped, so the error output is
            // still a JSON object.
            Response.Write("{\"errorMsg\": " + JsonConvert.ToString(exc.Message, '"', StringEscapeHandling.EscapeHtml) + "}");
        }
    }

    public virtual JObject PerformLogic(JObject jsonObject, Hashtable paramTable)
    {
        // Subclasses override this; the base version returns only an errorMsg object.
        String returnStr = "{errorMsg: 'PerformLogic(): Not implemented'}";
        return (JObject)JsonConvert.DeserializeObject(returnStr);
    }
}

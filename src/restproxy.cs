/*
 * Forwards an HTTP call described by a JSON request body to a target URL and returns the outcome
 * as a JSON envelope holding status, headers and either content or error. handleRequest
 * URL-decodes and parses the body into instance fields (target URL, method, content type, timeout,
 * headers, credentials, body and query parameters) and builds ParamStr, then calls fetchURL.
 * fetchURL builds an HttpWebRequest from those fields, checks the host against the
 * restProxyAllowedHosts setting, sends it, and turns the reply into JSON through convertToJson and
 * parseResultData. handleResult and handleError assemble the envelope text by hand. The fields
 * carry state from handleRequest to fetchURL, so that order is required, while GetAppState is a
 * separate static helper that turns an app-state string into a name/value dictionary.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Text;
using Microsoft.Web.Services3;
using System.Xml;
using System.Web.Mail;
using System.Net;
using Newtonsoft.Json;
using log4net;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json.Linq;


public class restproxy : System.Web.UI.Page
{
    private JObject CustomHeaders = null;
    private JObject BodyContent = null;
    private string QueryParametersStr;
    private JObject QueryParameters = null;
    /// <summary>
    /// Timeouts in milliseconds kept as strings and parsed in fetchURL; the default 20000 is 20
    /// seconds and is replaced only by a valid Timeout value in seconds.
    /// </summary>
    private string ReadWriteTimeout = "20000";
    private string ConTimeout = "20000";

    /// <summary>
    /// Content-type constants; convertToJson compares them as lower-case prefixes of the response
    /// type, while fetchURL compares EncType to them exactly.
    /// </summary>
    private String appUrlEncoded = "application/x-www-form-urlencoded";
    private String appJson = "application/json";
    private String textXml = "text/xml";
    private string appXml = "application/xml";
    private string textPlain = "text/plain";
    private String WebUrl = "";
    private String Method = "";
    private String EncType = "";
    private String UserName = "";
    private String Password = "";
    private String Timeout = "";
    private String CustomHeadersStr = "";
    private String BodyContentStr = "";
    /// <summary>
    /// Set through Convert.ToBoolean, which accepts only true or false in any case; any other text
    /// throws and ends in a 500 envelope.
    /// </summary>
    private bool EnableAuthentication = false;
    /// <summary>
    /// Query parameters as URL-encoded name=value pairs joined by &amp;; appended to the URL for
    /// GET and DELETE, or sent as the body for form-encoded POST and PUT. It starts empty and is
    /// only ever appended to.
    /// </summary>
    private string ParamStr = "";

    private static readonly ILog m_Log =
        LogManager.GetLogger("restproxy");

    /// <summary>
    /// Does nothing; the proxy work happens only when handleRequest is called.
    /// </summary>
    protected void Page_Load(object sender, System.EventArgs e)
    {
    }

    /// <summary>
    /// Reads each top-level property of the body by case-insensitive name into a field, ignoring
    /// unknown names. String values are taken as they are, and any other token is turned into its
    /// JSON text, so a nested object for CustomHeaders arrives as text and is parsed again. Returns
    /// the envelope from fetchURL, or a 500 error envelope for an empty body or any exception.
    /// </summary>
    public String handleRequest(HttpRequest oRequest, HttpResponse oResponse, HttpContext ctxClient)
    {
        // log4net is configured again from the XML configuration on every call.
        log4net.Config.XmlConfigurator.Configure();
        m_Log.Debug("_________________________________________________");
        m_Log.Debug("getWebRequest() In");

        string strRequestBody = new System.IO.StreamReader(ctxClient.Request.InputStream).ReadToEnd();

        if (strRequestBody == null || strRequestBody.Length == 0)
        {
            // An empty body yields {"status":500,"headers":{},"error":"Input Parameters not
            // supplied"}.
            return handleError("Input Parameters not supplied", "500", "{}");
        }
        else
        {
            try
            {
                // The whole body is URL-decoded before parsing so a URL-encoded JSON body can be
                // read; as a side effect, a literal plus sign in the raw body becomes a space.
                string inputJson = System.Web.HttpUtility.UrlDecode(strRequestBody);
                JObject jobject = JObject.Parse(inputJson);
              
                IEnumerable<JProperty> propertyList = jobject.Children<JProperty>();
                foreach (var prop in propertyList)
                {
                    String name = prop.Name;
                    String value = "";
                    if (prop == null || prop.Value == null)
                    {
                        continue;
                    }
                    if (prop.Value.Type.Equals(JTokenType.String))
                    {
                        value = (String)((JValue)prop.Value).Value;
                    }
                    else
                    {
                        value = prop.Value.ToString();
                    }


                    if (name.Equals("WebUrl", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        WebUrl = value;
                        WebUrl = System.Web.HttpUtility.UrlDecode(WebUrl);
                    }
                    else if (name.Equals("Method", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        Method = value;
                    }
                    else if (name.Equals("ContentType", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        EncType = value;
                    }
                    else if (name.Equals("Timeout", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        Timeout = value;
                    }
                    else if (name.Equals("CustomHeaders", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        CustomHeadersStr = value;
                        // The value must be JSON object text; anything else throws and is reported
                        // as a 500 envelope.
                        CustomHeaders = JObject.Parse(CustomHeadersStr);
                    }
                    else if (name.Equals("UserName", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        UserName = value;
                    }
                    else if (name.Equals("Password", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        Password = value;
                    }
                    else if (name.Equals("EnableAuthentication", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        EnableAuthentication = System.Convert.ToBoolean(value); 
                    }
                    else if (name.Equals("Content", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Content is decoded a second time and must parse as a JSON object
                        // whatever ContentType says; a failed parse gives a 500 envelope.
                        BodyContentStr = System.Web.HttpUtility.UrlDecode(value);
                        BodyContent = JObject.Parse(BodyContentStr);
                    }
                    else if (name.Equals("QueryParameters", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        QueryParametersStr = System.Web.HttpUtility.UrlDecode(value);
                        QueryParameters = JObject.Parse(QueryParametersStr);
                    }
                }

                // Timeout is in seconds, so "30" becomes 30000 ms for both timeouts. The cap
                // int.MaxValue / 1000 = 2147483 keeps the multiplication from overflowing, and
                // zero, negative or larger values keep the defaults. int.Parse raises
                // OverflowException for numbers outside the int range, which the catch below does
                // not take, so those reach the outer catch.
                if (Timeout != null && Timeout.Trim().Length > 0)
                {
                    try
                    {
                        int timeoutInt = int.Parse(Timeout);
                        if (timeoutInt > 0 && timeoutInt <= int.MaxValue / 1000)
                        {
                            ReadWriteTimeout = System.Convert.ToString(timeoutInt * 1000);
                            ConTimeout = System.Convert.ToString(timeoutInt * 1000);
                        }
                    }
                    catch (FormatException)
                    {
                        //the string might be a none numeric value. Skip this
                    }
                }


                //For services deployed in this server, convert relative URL to absolute   
                string urlString = "http://localhost:";
                if (WebUrl.StartsWith("."))
                {
                    int location = WebUrl.IndexOf("/");
                    if (location != -1)
                    {
                        WebUrl = WebUrl.Substring(location + 1);
                    }
                    urlString += ctxClient.Request.ServerVariables["SERVER_PORT"];
                    urlString += ctxClient.Request.RawUrl;
                    int pos1 = urlString.IndexOf("include");
                    if (pos1 != -1)
                    {
                        urlString = urlString.Substring(0, pos1);
                    }
                    WebUrl = urlString + WebUrl;
                    m_Log.Debug("urlStr: " + WebUrl);
                }
                m_Log.Debug("WebUrl: " + WebUrl);

                // Builds ParamStr with Server.UrlEncode, which writes spaces as plus signs;
                // {"q":"a b","n":5} becomes "q=a+b&n=5".
                if (QueryParameters != null)
                {
                    IEnumerable<JProperty> queryParamList = QueryParameters.Children<JProperty>();
                    foreach (var prop in queryParamList)
                    {
                        String name = prop.Name;
                        String value = "";
                        if (prop == null || prop.Value == null)
                        {
                            continue;
                        }
                        if (prop.Value.Type.Equals(JTokenType.String))
                        {
                            value = (String)((JValue)prop.Value).Value;
                        }
                        else
                        {
                            value = prop.Value.ToString();
                        }

                        if (!ParamStr.Equals(""))
                        {
                            ParamStr += "&";
                        }
                        ParamStr += Server.UrlEncode(name) + "=" + Server.UrlEncode(value);
                    }
                }
                return fetchURL();
            }
            catch (System.Exception e)
            {
                return handleError(e.Message, "500", "{}");
            }
        }
    }

    /// <summary>
    /// Builds {"status":&lt;code&gt;,"headers":&lt;headers&gt;,"error":"&lt;message&gt;"}. The code
    /// and headers are inserted without quotes, so the code must be digits and headers must already
    /// be JSON object text, while the message is JSON-quoted. handleError("Host not allowed: x",
    /// "403", "{}") gives {"status":403,"headers":{},"error":"Host not allowed: x"}.
    /// </summary>
    private String handleError(String strErrorMessage, String strErrorCode, String headers)
    {
        m_Log.Debug("handleError() in");
        m_Log.Debug("strErrorMessage: " + strErrorMessage);
        StringBuilder strBuilderError = new StringBuilder();
        strBuilderError.Append("{");
        strBuilderError.Append("\"status\"").Append(":");
        strBuilderError.Append(strErrorCode);
        strBuilderError.Append(",\"headers\":").Append(headers);
        strBuilderError.Append(",\"error\":").Append(JsonConvert.ToString(strErrorMessage)).Append("}");
        m_Log.Debug("strError: " + strBuilderError);
        return strBuilderError.ToString();
    }

    /// <summary>
    /// Same envelope as handleError, but strData is inserted raw as the content value, so it must
    /// already be JSON text, which convertToJson supplies. Empty data leaves out the content key
    /// entirely.
    /// </summary>
    private String handleResult(String strData, String strCode, String headers)
    {
        m_Log.Debug("handleResult() in");
        m_Log.Debug("strData: " + strData);
        StringBuilder resultBuilder = new StringBuilder();
        resultBuilder.Append("{");
        resultBuilder.Append("\"status\"").Append(":");
        resultBuilder.Append(strCode);
        resultBuilder.Append(",\"headers\":").Append(headers);
        if (strData == null || strData.Length == 0)
        {
            resultBuilder.Append("}");
        }
        else
        {
            resultBuilder.Append(",\"content\":").Append(strData).Append("}");
        }
          
        return resultBuilder.ToString();
    }

    /// <summary>
    /// Accepts two forms of input. A plain string is stripped of its first and last characters and
    /// parsed as a JSON object. A "URS_MAP::" string is first rebuilt into that same wrapped form.
    /// Non-string values are stored as their JSON text.
    /// </summary>
    public static Dictionary<string, string> GetAppState(string strAppState)
    {

        m_Log.Debug("GetAppState('" + strAppState + "') in");

        Dictionary<string, string> mapVars = new Dictionary<string, string>();
        // A null or empty input returns an empty dictionary.
        if (strAppState == null || strAppState.Length <= 0)
        {
            m_Log.Debug("GetAppState() out");
            return mapVars;
        }
        // Pipe-separated name:value pairs are split at the first colon, so "URS_MAP::a:1|b:x:y"
        // yields a="1" and b="x:y". Segments with no colon are skipped.
        if (strAppState.StartsWith("URS_MAP::"))
        {
            strAppState = strAppState.Substring(("URS_MAP::").Length);
            string[] arrParams = System.Text.RegularExpressions.Regex.Split(strAppState, "\\|");
            StringBuilder URS_MAP_STR_BUILDER = new StringBuilder("");
            int index = 0;
            String name = "";
            String val = "";
            foreach (string str in arrParams)
            {
                m_Log.Debug("    param: " + str);
                if ((str.Length > 0) && (str.Contains(":")))
                {
                    index = str.IndexOf(":");
                    if (index > 0)
                    {
                        name = str.Substring(0, index);
                        if (str.Length >= (name.Length + 1))
                        {
                            val = str.Substring(index + 1);
                        }
                        else
                        {
                            val = "";
                        }
                    }

                    URS_MAP_STR_BUILDER.Append(JsonConvert.ToString(name)).Append(":");
                    URS_MAP_STR_BUILDER.Append(JsonConvert.ToString(val));
                    URS_MAP_STR_BUILDER.Append(",");
                }
            }
            if (URS_MAP_STR_BUILDER.Length > 0)
            {
                // Drops the trailing comma left by the loop.
                URS_MAP_STR_BUILDER.Remove(URS_MAP_STR_BUILDER.Length - 1, 1);
            }
            // Doubling the braces gives both forms the same shape, so the strip step below leaves
            // one JSON object: {{"a":"1"}} becomes {"a":"1"}.
            strAppState = "{{" + URS_MAP_STR_BUILDER + "}}";
            m_Log.Debug("    strAppState: " + strAppState);
        }

        // Expects at least two characters, since the first and last characters are removed.
        String strModAppState = strAppState.Substring(1, strAppState.Length - 1);
        strModAppState = strModAppState.Substring(0, strModAppState.Length - 1);
        m_Log.Debug("strModAppState: " + strModAppState);

        JObject jObject = JObject.Parse(strModAppState);
        IEnumerable<JProperty> propertyList = jObject.Children<JProperty>();
        foreach (var prop in propertyList)
        {
            String name = prop.Name;
            String value = "";
            if (prop == null || prop.Value == null)
            {
                continue;
            }
            if (prop.Value.Type.Equals(JTokenType.String))
            {
                value = (String)((JValue)prop.Value).Value;
            }
            else
            {
                value = prop.Value.ToString();
            }
            m_Log.Debug("    mapVars['" + name + "'] = " + value);
            mapVars[name] = value;
        }
        m_Log.Debug("GetAppState() Out");
        return mapVars;
    }

    /// <summary>
    /// Sends the request described by the fields that handleRequest set and returns a result or
    /// error envelope; every exception is turned into an envelope rather than thrown.
    /// </summary>
    String fetchURL()
    {
        String strResult = "";
        String userPass = UserName + ":" + Password;        
        
        try
        {
            // After upper-casing, the query string is appended only for methods ending in GET or
            // DELETE; POST and PUT carry their data in the body instead.
            Method = Method.ToUpper();
            if (Method.EndsWith("GET") || Method.EndsWith("DELETE"))
            {
                WebUrl += string.IsNullOrEmpty(ParamStr) ? "" : "?" + ParamStr;        
            }
            HttpWebRequest restRequest = (HttpWebRequest)HttpWebRequest.Create(WebUrl);
            // restProxyAllowedHosts is a comma-separated list that has its spaces removed and is
            // lower-cased before the host is compared exactly. For "api.example.com, localhost",
            // only those two hosts pass, and subdomains do not. A missing setting leaves [""], so
            // every request gets a 403. Relative URLs resolve to localhost, so it must be listed
            // for them to pass. The check runs before any header is set or anything is sent.
            String allowedHosts = System.Web.Configuration.WebConfigurationManager.AppSettings["restProxyAllowedHosts"] ?? "";
            if (Array.IndexOf(allowedHosts.Replace(" ", "").ToLower().Split(','), restRequest.RequestUri.Host) < 0)
            {
                return handleError("Host not allowed: " + restRequest.RequestUri.Host, "403", "{}");
            }

            restRequest.Method = Method;
            restRequest.ContentType = EncType;
            restRequest.Timeout = int.Parse(ConTimeout);
            restRequest.ReadWriteTimeout = int.Parse(ReadWriteTimeout);            

            if (EnableAuthentication)
            { 
                // Basic authentication is the Base64 of ASCII "user:password"; ASCIIEncoding turns
                // non-ASCII characters into '?'.
                restRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(new ASCIIEncoding().GetBytes(userPass)));
            }      

            // Restricted headers must be set through their properties because Headers.Add throws
            // ArgumentException for them. Names are matched case-sensitively after trimming, so
            // "content-type" falls through to Headers.Add and ends in a 500 envelope, as do
            // unparsable Content-Length or If-Modified-Since values. A custom Content-Type changes
            // the sent header but not the body choice below, which still uses EncType.
            if (this.CustomHeaders != null)
            {                
                IEnumerable<JProperty> headerList = this.CustomHeaders.Children<JProperty>();
                foreach (var prop in headerList)
                {
                    String name = prop.Name;
                    String value = "";
                    if (prop == null || prop.Value == null)
                    {
                        continue;
                    }
                    if (prop.Value.Type.Equals(JTokenType.String))
                    {
                        value = (String)((JValue)prop.Value).Value;
                    }
                    else
                    {
                        value = prop.Value.ToString();
                    }
                    m_Log.Debug("request key: '" + name + "' -- value: '" + value + "'");
                    if (name.Trim().Equals("Accept"))
                    {
                        restRequest.Accept = value;
                    }
                    else if (name.Trim().Equals("Connection"))
                    {
                        restRequest.Connection = value;
                    }
                    else if (name.Trim().Equals("Content-Length"))
                    {
                        restRequest.ContentLength = long.Parse(value);
                    }
                    else if (name.Trim().Equals("Content-Type"))
                    {
                        restRequest.ContentType = value;
                    }
                    else if (name.Trim().Equals("Expect"))
                    {
                        restRequest.Expect = value;
                    }
                    else if (name.Trim().Equals("If-Modified-Since"))
                    {
                        restRequest.IfModifiedSince = DateTime.Parse(value);
                    }
                    else if (name.Trim().Equals("Referer"))
                    {
                        restRequest.Referer = value;
                    }
                    else if (name.Trim().Equals("Transfer-Encoding"))
                    {
                        restRequest.TransferEncoding = value;
                    }
                    else if (name.Trim().Equals("User-Agent"))
                    {
                        restRequest.UserAgent = value;
                    }                                          
                    else
                    {
                        restRequest.Headers.Add(name, value);
                    }
                }
            }
            
            // A body is written only for exact POST or PUT after upper-casing.
            if (Method.Equals("POST") || Method.Equals("PUT"))
            {
                using (Stream reqStream = restRequest.GetRequestStream())
                {                    
                    UTF8Encoding encoding = new UTF8Encoding();
                    // The JSON body is written only when EncType equals "application/json"
                    // exactly, so a value with a charset suffix matches neither branch and sends
                    // an empty body; form encoding sends ParamStr.
                    if (EncType.Equals(this.appJson))
                    {
                        if (this.BodyContent != null)
                        {
                            // content is a json body
                            m_Log.Debug(this.EncType + " encoding JObject: " + this.BodyContent.ToString());
                            Byte[] bodyDataBytes = encoding.GetBytes(this.BodyContent.ToString());
                            reqStream.Write(bodyDataBytes, 0, bodyDataBytes.Length);
                        }
                    }     
                    else if (EncType.Equals(this.appUrlEncoded))
                    {
                        m_Log.Debug(this.EncType + " encoding parameters: " + ParamStr);
                        Byte[] bodyDataBytes = encoding.GetBytes(ParamStr);
                        reqStream.Write(bodyDataBytes, 0, bodyDataBytes.Length);
                    }
                    reqStream.Close();
                }
            }

            HttpWebResponse restResponse = null;
            strResult = "";

            String responseCode = "200";
            try
            {
                // GetResponse throws WebException for 4xx and 5xx statuses, so the code read
                // afterwards is usually a success code.
                restResponse = (HttpWebResponse)restRequest.GetResponse();
                StreamReader reader = new StreamReader(restResponse.GetResponseStream());
                // Exceptions thrown while converting the reply are not WebExceptions; they reach
                // the outer catch and give a 500 envelope.
                strResult += convertToJson(reader, restResponse.ContentType);
                reader.Close();
                responseCode = getResponseCode(restResponse.StatusCode);
            }
            catch (WebException webEx)
            {
                HttpWebResponse errorResponse = webEx.Response as HttpWebResponse;
                // Uses the remote status when the exception carries an HTTP response, and "400"
                // when there is none, such as on a timeout or a name-resolution failure.
                return handleError(webEx.Message, errorResponse != null ? getResponseCode(errorResponse.StatusCode) : "400", "{}");
            }
            m_Log.Debug("result: " + strResult);
            m_Log.Debug("fetchURL() out");
            return handleResult(strResult, responseCode, formHeadersObj(restResponse.Headers));
        }
        catch (Exception e)
        {
            return handleError(e.Message, "500", "{}");
        }
    }

    /// <summary>
    /// Builds a flat JSON object from the response headers. Values lose commas, colons and braces,
    /// and double quotes become single quotes, so "max-age=0, no-cache" becomes "max-age=0
    /// no-cache". Keys are inserted as they are.
    /// </summary>
    private String formHeadersObj(WebHeaderCollection headers)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("{");
        for (int i = 0; i < headers.Count; ++i)
        {
            string value = headers.Get(i);
            // remove characters that cause JSON errors
            value = value.Replace(",", "");
            value = value.Replace(":", "");
            value = value.Replace("\"", "'");
            value = value.Replace("}", "");
            value = value.Replace("{", "");

            builder.Append("\"").Append(headers.Keys[i]).Append("\"").Append(":");
            builder.Append("\"").Append(value).Append("\"");
            if (i + 1 < headers.Count)
            {
                builder.Append(",");
            }
        }
        builder.Append("}");
        return builder.ToString();
    }
    /// <summary>
    /// Returns the numeric status as text; each listed case gives the same text as the final
    /// fallback, which turns Accepted into "202".
    /// </summary>
    private String getResponseCode(System.Net.HttpStatusCode code)
    {
        if (code == HttpStatusCode.OK)
        {
            return "200";
        }
        else if (code == HttpStatusCode.Created)
        {
            return "201";
        }
        else if (code == HttpStatusCode.NoContent)
        {
            return "204";
        }
        else if (code == HttpStatusCode.Unauthorized)
        {
            return "401";
        }
        else if (code == HttpStatusCode.Forbidden)
        {
            return "403";
        }
        else if (code == HttpStatusCode.NotFound)
        {
            return "404";
        }
        else if (code == HttpStatusCode.InternalServerError)
        {
            return "500";
        }
        else if (code == HttpStatusCode.BadGateway)
        {
            return "502";
        }
        else if (code == HttpStatusCode.ServiceUnavailable)
        {
            return "503";
        }
        return ((int)code).ToString();
    }

    /// <summary>
    /// Fallback for a missing or unrecognised content type. It first tries JSON, then XML, and
    /// finally wraps the raw text as {"result": text}.
    /// </summary>
    private String parseResultData(StreamReader reader, JsonTextReader jsonReader, String initialData)
    {
        m_Log.Debug("parseResultData(" + initialData + ") In");
        String strResult = "";
        try
        {
            // Read checks only the first token, so data that starts like JSON is returned
            // unchanged. "hello" throws here and moves on to the XML attempt. Empty data reads
            // nothing without throwing, returns "", and handleResult then omits the content key.
            jsonReader.Read();
            strResult += initialData;
            Response.AppendToLog("ContentTypeUnkJSON");
            m_Log.Debug("parseResultData() Out");
            return strResult;
        }
        catch (JsonReaderException)
        {
            m_Log.Debug("parseResultData() JsonReaderException");
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while loading.
                doc.XmlResolver = null;
                doc.LoadXml(initialData);
                reader.Close();
                strResult = JsonConvert.SerializeXmlNode(doc.DocumentElement);
                Response.AppendToLog("ContentTypeUnkXML");
                m_Log.Debug("parseResultData() Out");
                return strResult;
            }
            catch (Exception exception)
            {
                m_Log.Debug("parseResultData() Exception: " + exception.Message);
                Response.AppendToLog("ContentTypeUnkTEXT");
                Response.AppendToLog("Exception Occured: " + exception.Message);
                Dictionary<string, string> returnInfo = new Dictionary<string, string>();
                returnInfo.Add("result", initialData);
                String returnString = JsonConvert.SerializeObject(returnInfo);
                return returnString;
            }
        }
    }

    /// <summary>
    /// Reads the whole body once and chooses a conversion by lower-cased content-type prefix, so
    /// "application/json; charset=utf-8" still counts as JSON. AppendToLog records the chosen
    /// branch in the web server log.
    /// </summary>
    private String convertToJson(StreamReader reader, String contentType)
    {
        m_Log.Debug("convertToJson(" + contentType + ") In");
        String strResult = "";
        String strData = reader.ReadToEnd();
        TextReader textReader = new StringReader(strData);
        JsonTextReader jsonReader = new JsonTextReader(textReader);
        if (contentType != null && contentType.Length > 0)
        {
            Response.AppendToLog("Content-Type:" + contentType);
            // XML is converted with SerializeXmlNode, so <a><b>1</b></a> becomes {"a":{"b":"1"}}.
            // A parse error is rethrown and ends as a 500 envelope.
            if (contentType.ToLower().StartsWith(this.textXml) || contentType.ToLower().StartsWith(this.appXml))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(strData);
                    reader.Close();
                    strResult = JsonConvert.SerializeXmlNode(doc.DocumentElement);
                    m_Log.Debug("convertToJson() Out");
                    return strResult;
                }
                catch (XmlException exception)
                {
                    Response.AppendToLog("ContentTypeXMLFalse");
                    m_Log.Error("convertToJson() Error in decoding XML: " + exception.Message);
                    throw new XmlException("Error in decoding XML: " + exception.Message, exception);
                }
            }
            else if (contentType.ToLower().StartsWith(this.appJson))
            {
                // Only the first token is checked; a bad first token throws JsonReaderException
                // and ends as a 500, and otherwise the raw text is returned.
                jsonReader.Read();
                strResult += strData;
                Response.AppendToLog("ContentTypeJSON");
                m_Log.Debug("convertToJson() ContentTypeJSON Out");
                return strResult;
            }
            else if (contentType.ToLower().StartsWith(this.textPlain))
            {
                Response.AppendToLog("ContentTypeTEXT");
                // Plain text is wrapped so the content is always JSON: "ok" becomes
                // {"result":"ok"}.
                Dictionary<string, string> returnInfo = new Dictionary<string, string>();
                returnInfo.Add("result", strData);
                String returnString = JsonConvert.SerializeObject(returnInfo);
                Response.AppendToLog("ContentTypeTEXT:" + returnString);
                m_Log.Debug("convertToJson() ContentTypeTEXT Out");
                return returnString;
            }
            else
            {
                Response.AppendToLog("unknown Content-Type:" + contentType);
                m_Log.Debug("convertToJson() unknown Content-Type Out");
                return parseResultData(reader, jsonReader, strData);
            }
        }
        else
        {
            Response.AppendToLog("Content-Type NULL");
            m_Log.Debug("convertToJson() Content-Type NULL");
            return parseResultData(reader, jsonReader, strData);
        }
    }
}

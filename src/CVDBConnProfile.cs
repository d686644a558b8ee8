/*
 * Builds a database connection string for a named profile. initFromPropFile reads the profile's
 * prefixed lines from a properties file into a fixed set of keys. It then decrypts the password if
 * asked, and applies an optional JSON override string. initFromReqString fills the same keys from
 * the JSON string alone. getConnectionString then renders either the custom connection string as
 * stored, or an MSSQL or ORACLE string followed by any extra key=value pairs. One of the init
 * methods must run after construction and before the string is read, because the constructors only
 * seed defaults.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Data.SqlTypes;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

public class CVDBConnProfile
{
    private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger("dbRequest");

    /// <summary>
    /// Each member's ordinal indexes m_arrKeys, so the order here must match the array built in
    /// initMap. For example, dbPropPasswordEncrypted is 7, which maps to "passwordEncrypt".
    /// </summary>
    enum PropertyNameENUM
    {
        dbPropType,
        dbPropHostName,
        dbPropPort,
        dbPropInstance,
        dbPropDatabase,
        dbPropUsername,
        dbPropPassword,
        dbPropPasswordEncrypted,
        dbPropEncrypted,
        dbPropAllowServerCert,
        dbPropCustomConnString
    };

    private HttpContext m_ctxCurrent = null;
    /// <summary>
    /// Standard settings keyed by the names used in the properties file and the JSON. It holds
    /// exactly the keys seeded in initMap, and nothing else is ever added.
    /// </summary>
    private Dictionary<string, string> m_mapProperties = null;
    /// <summary>
    /// Extra pairs appended as "key=value;" after the standard part of the connection string, in
    /// dictionary enumeration order.
    /// </summary>
    private Dictionary<string, string> m_mapCustomProperties = null;
	private string [] m_arrKeys;
    private string m_strProfileName = "";
    /// <summary>
    /// Both init methods drop the first and last character of this string before parsing it as
    /// JSON.
    /// </summary>
    private string m_strConnPropString = "";
    JObject m_connPropJsonObj = null;
    /// <summary>
    /// Set only when the JSON has a "customParameters" property, and never reset afterwards.
    /// </summary>
    JObject customParamJsonObj = null;

    /**
     * Constructors
     */
    public CVDBConnProfile(ref string strProfileName, ref string strConnPropString, ref HttpContext ctxCurrent)
    {
        m_Log.Info("CVDBConnProfile contructor() in");
        // The profile name selects which lines of the properties file belong to this profile, so
        // this overload is the one to use with initFromPropFile.
        m_strProfileName = strProfileName;
        m_strConnPropString = strConnPropString;
        m_ctxCurrent = ctxCurrent;
        initMap();
        m_Log.Info("CVDBConnProfile contructor() out");
    }
    public CVDBConnProfile(ref string strConnReqString, ref HttpContext ctxCurrent)
    {
        m_Log.Info("CVDBConnProfile contructor() in");
        // The profile name stays empty here, so initFromPropFile would look for lines starting
        // with "." alone.
        m_strConnPropString = strConnReqString;
        m_ctxCurrent = ctxCurrent;
        initMap();
        m_Log.Info("CVDBConnProfile contructor() out");
    }

    /// <summary>
    /// Seeds every known key with a default, so getProperty finds a value even when no source
    /// supplies one. processProperty accepts only these keys.
    /// </summary>
    private void initMap()
    {
        /**
         * Init Map
         */
        m_mapProperties = new Dictionary<string, string>();
        m_mapCustomProperties = new Dictionary<string, string>();
        m_arrKeys = new string[] { "type", "hostname", "port", "instance", "database", "username", "password", "passwordEncrypt", "encrypt", "trustServerCertificate", "customConnString" };
        m_mapProperties.Add("type", "");
        m_mapProperties.Add("hostname", "");
        m_mapProperties.Add("port", "");
        m_mapProperties.Add("instance", "");
        m_mapProperties.Add("database", "");
        m_mapProperties.Add("username", "");
        m_mapProperties.Add("password", "");
        m_mapProperties.Add("passwordEncrypt", "");
        // encrypt and trustServerCertificate default to "false" because getConnectionString passes
        // them to Boolean.Parse, which would throw on an empty string.
        m_mapProperties.Add("encrypt", "false");
        m_mapProperties.Add("trustServerCertificate", "false");
        m_mapProperties.Add("customConnString", "");
    }

    public void initFromPropFile()
    {
        m_Log.Info("CVDBConnProfile::initFromPropFile() in");

        string strPath = "";
        TextReader inputStream = null;
        try
        {
            /**
             * Open PROPERTIES file
             */
            strPath = m_ctxCurrent.Server.MapPath("../db/connection.properties");
            inputStream = new StreamReader(strPath);

            string strLine = "";
            // Only lines beginning with "<profile>." are used. The prefix match ignores case, so
            // profile "main" also matches "MAIN.port=1433", but the key after the prefix is
            // matched with case.
            string strPattern = m_strProfileName + ".";
            int nFilled = 0;
            // Reading stops at end of file or after 12 accepted lines (11 keys plus one). Repeated
            // keys count again and overwrite the earlier value, so with enough duplicates later
            // keys may never be read.
            while ((strLine = inputStream.ReadLine()) != null && nFilled < m_mapProperties.Count + 1)
            {
                if (strLine.StartsWith(strPattern, StringComparison.CurrentCultureIgnoreCase))
                {
                    nFilled += processProperty(strLine, strPattern);
                }
            }

            // Decryption runs before the JSON override. A password supplied in the override string
            // is therefore stored as given and never decrypted.
            decryptPassword();

            if (m_strConnPropString != null && m_strConnPropString.Length > 0)
            {
                // Removes the first and last character, whatever they are. A one-character string
                // makes Substring throw, which the catch below logs and rethrows.
                m_strConnPropString = m_strConnPropString.Substring(1, m_strConnPropString.Length - 2);
                m_Log.Debug("Overriden Property Sring after removing braces: " + m_strConnPropString);

                // When the profile has a custom connection string, only the user name and password
                // are substituted into it. Otherwise every recognised JSON key overrides the file
                // value.
                var customConnString = getProperty(PropertyNameENUM.dbPropCustomConnString).Trim();
                if (customConnString.Length > 0)
                {
                    // assume that whole pad of connection string is customized
                    m_Log.Debug("Conn Profile has custom connection string, performing substitutions");
                    overrideParamsCustomString();
                }
                else
                {
                    overrideParams();
                }
            }
        }
        catch (Exception e)
        {
            // The message is logged and the exception rethrown. The finally block still closes the
            // reader on both paths.
            m_Log.Error("Exception: " + e.Message);
            throw e;
        }
        finally
        {
            if (inputStream != null)
            {
                inputStream.Close();
            }
        }

        m_Log.Info("CVDBConnProfile::initFromPropFile() out");
    }

    private void decryptPassword()
    {
        bool passwordEncrypted;

        // Exits unless passwordEncrypt parses as a boolean and is true. For example, "" fails
        // TryParse and exits, "false" exits, and "TRUE" parses as true and goes on to decrypt.
        bool exit = !Boolean.TryParse(getProperty(PropertyNameENUM.dbPropPasswordEncrypted), out passwordEncrypted) ? true : !passwordEncrypted;
        if (exit)
        {
            return; // password should not be decrypted, leave it as is
        }

        // The key file is read only when a password actually needs decrypting, so profiles with
        // plain passwords do not need the key setting.
        var encKey = readEncryptionKey();
        var encPassword = getProperty(PropertyNameENUM.dbPropPassword);
        // Replaces the stored encrypted text with the plaintext that getConnectionString will
        // later use.
        setProperty(PropertyNameENUM.dbPropPassword, ComposerCryptoAES128Utils.decodeWithIVAndDecrypt(encPassword, encKey));
    }

    private string readEncryptionKey()
    {
        // The application setting holds a path to a file containing the key, not the key itself.
        var encKeyFilePath = WebConfigurationManager.AppSettings["composerEncryptionKey"];

        if (encKeyFilePath == null || encKeyFilePath.Trim().Length == 0)
        {
            throw new Exception("Key file not specified");
        }

        using (StreamReader inputStream = new StreamReader(encKeyFilePath))
        {
            string line = "";
            while ((line = inputStream.ReadLine()) != null)
            {
                // A line counts as a comment only if "#" is its very first character. A line like
                // "  #x" is taken as the key candidate.
                if (line.StartsWith("#"))
                {
                    continue; // ignore comments
                }

                // The loop ends on the first line that is neither a comment nor blank, leaving
                // that line in 'line'.
                if (line.Trim().Length > 0)
                {
                    break; // encryption key is next non-empty, non-commented line of the file
                }
            }

            // Reaching end of file leaves 'line' null. Otherwise the trimmed line must be exactly
            // 32 characters long.
            if (line == null || line.Trim().Length != 32)
            {
                throw new Exception("Key should be 32 hex digits long");
            }

            return line.Trim();
        }
    }

    public void initFromReqString()
    {
        m_Log.Info("CVDBConnProfile::initFromReqString() in");
        try
        {
            // A null or empty request string leaves every property at its initMap default. No
            // properties file is read and no decryption runs on this path.
            if (m_strConnPropString != null && m_strConnPropString.Length > 0)
            {
                m_strConnPropString = m_strConnPropString.Substring(1, m_strConnPropString.Length - 2);
                populateFromReqString();
            }
        }
        catch (Exception e)
        {
            m_Log.Error("Exception: " + e.Message);
            throw e;
        }

        m_Log.Info("CVDBConnProfile::initFromReqString() out");
    }

    private int processProperty(string strLine, string strPattern)
    {
        // Any line containing ".password=" (ignoring case) is logged as "***" so the secret stays
        // out of the log.
        m_Log.Info("CVDBConnProfile::processProperty(strLine: '" + (strLine != null && strLine.IndexOf(".password=", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : strLine) + "', strPattern: '" + strPattern + "') in");

        int nFilled = 0;
        string strKey = "";
        string strValue = "";
        int nIndexOfEqual = 0;

        // A line no longer than the prefix has no key or value, so it contributes nothing to the
        // fill count.
        if (strLine == null || strLine.Length <= strPattern.Length)
        {
            m_Log.Info("CVDBConnProfile::processProperty() out 0");
            return 0;
        }

        // The key ends at the first '=', so later '=' characters stay in the value.
        nIndexOfEqual = strLine.IndexOf('=');
        if (nIndexOfEqual > 0)
        {
            // For example, with prefix "main." and line "main.port=1433", '=' is at 9, so the key
            // is Substring(5, 4) = "port" and the value is Substring(10, 4) = "1433".
            strKey = strLine.Substring(strPattern.Length, nIndexOfEqual - strPattern.Length);
            strValue = strLine.Substring(nIndexOfEqual + 1, strLine.Length - nIndexOfEqual - 1);

            // Undoes properties-file escapes. Doubled backslashes collapse first, then the escaped
            // '=', '!', '#' and ':' lose their backslash, so "a\=b" becomes "a=b".
            strValue = strValue.Replace("\\\\", "\\");
            strValue = strValue.Replace("\\=", "=");
            strValue = strValue.Replace("\\!", "!");
            strValue = strValue.Replace("\\#", "#");
            strValue = strValue.Replace("\\:", ":");

            // "HDR=Yes;IMEX=1;" becomes the pairs HDR→Yes and IMEX→1 after the trailing ';' is
            // trimmed. A segment without '=', including an empty one from ";;", makes KeyVal[1]
            // throw.
            if (strKey.Equals("customParametersOLEDB") && strValue.Length > 0)
            {
                String[] CustParams = strValue.TrimEnd(';').Split(';');

                //loop to add customParameters (like HDR, IMEX, etc)
                foreach (String KeyValPair in CustParams)
                {
                    String[] KeyVal = KeyValPair.Split(new[] { '=' }, 2);
                    m_mapCustomProperties[KeyVal[0]] = KeyVal[1];
                }

                nFilled = 1;
            }
            else if (m_mapProperties.ContainsKey(strKey))
            {
                m_mapProperties[strKey] = strValue;
                nFilled = 1;
            }
        }

        m_Log.Info("CVDBConnProfile::processProperty() out " + nFilled);
        return nFilled;
    }

    public bool validate(out string strMessage)
    {
        m_Log.Info("CVDBConnProfile::validate()");
        strMessage = "";
        bool bResult = true;

        return bResult;
    }

    public string getConnectionString()
    {
        m_Log.Info("CVDBConnProfile::getConnectionString() in");
        // A non-empty custom string is returned as stored (trimmed). The type-specific parts and
        // m_mapCustomProperties are then not used at all.
        string customString = getProperty(PropertyNameENUM.dbPropCustomConnString).Trim();
        if (customString.Length > 0)
        {
            m_Log.Info("CVDBConnProfile::getConnectionString() - using custom connection string, out");
            return customString;
        }

        StringBuilder sbConnection = new StringBuilder();

        // The type comparison is case-sensitive. Any type other than "MSSQL" or "ORACLE" yields
        // only the custom pairs, or an empty string if there are none.
        if (getProperty(PropertyNameENUM.dbPropType) == "MSSQL")
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

            // With hostname "db1", instance "SQL1" and port "1433", DataSource is
            // "tcp:db1\SQL1,1433". Without an instance, only the hostname is used and the port is
            // ignored.
            if (getProperty(PropertyNameENUM.dbPropInstance).Length > 0)
            {
                builder.DataSource =
                    "tcp:"
                    + getProperty(PropertyNameENUM.dbPropHostName)
                    + @"\"
                    + getProperty(PropertyNameENUM.dbPropInstance)
                    + (getProperty(PropertyNameENUM.dbPropPort).Length > 0 ? "," + getProperty(PropertyNameENUM.dbPropPort) : "");
            }
            else
            {
                builder.DataSource = getProperty(PropertyNameENUM.dbPropHostName);
            }

            // Boolean.Parse accepts only true or false (ignoring case) and throws otherwise. The
            // initMap defaults of "false" cover profiles that omit these keys.
            builder.Encrypt = Boolean.Parse(getProperty(PropertyNameENUM.dbPropEncrypted).Trim());
            builder.TrustServerCertificate = Boolean.Parse(getProperty(PropertyNameENUM.dbPropAllowServerCert).Trim());
            builder.InitialCatalog = getProperty(PropertyNameENUM.dbPropDatabase);
            // Persist Security Info keeps the password readable from the connection's string after
            // the connection opens.
            builder.PersistSecurityInfo = true;
            builder.UserID = getProperty(PropertyNameENUM.dbPropUsername);
            builder.Password = getProperty(PropertyNameENUM.dbPropPassword);

            m_Log.Info("CVDBConnProfile::getSqlConnectionString() builder output ready");

            sbConnection.Append(builder.ToString()).Append(";");

        }
        else if (getProperty(PropertyNameENUM.dbPropType) == "ORACLE")
        {
            // The ORACLE form uses the database value as the OLE DB Data Source. Hostname, port
            // and instance play no part in it.
            sbConnection.Append("User ID=").Append(getProperty(PropertyNameENUM.dbPropUsername)).Append(";");
            sbConnection.Append("Password=").Append(getProperty(PropertyNameENUM.dbPropPassword)).Append(";");
            sbConnection.Append("Data Source=").Append(getProperty(PropertyNameENUM.dbPropDatabase)).Append(";");
            sbConnection.Append("Provider=").Append("ORAOLEDB.ORACLE").Append(";");
        }

        // Pairs are appended without any quoting, so a value containing ';' or '=' is written as
        // is.
        foreach (KeyValuePair<string, string> kvp in m_mapCustomProperties)
        {
            sbConnection.Append(kvp.Key).Append("=").Append(kvp.Value).Append(";");
        }

        m_Log.Info("CVDBConnProfile::getConnectionString() out");
        return sbConnection.ToString();
    }

    public string getConnectionStringPassMasked()
    {
        m_Log.Info("CVDBConnProfile::getConnectionStringPassMasked() in");

        // Mirrors getConnectionString with the password replaced by "***". It does not check for a
        // custom connection string, so it always renders the typed form.
        StringBuilder sbConnection = new StringBuilder();

        if (getProperty(PropertyNameENUM.dbPropType) == "MSSQL")
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

            if (getProperty(PropertyNameENUM.dbPropInstance).Length > 0)
            {
                builder.DataSource =
                    "tcp:"
                    + getProperty(PropertyNameENUM.dbPropHostName)
                    + @"\\"
                    + getProperty(PropertyNameENUM.dbPropInstance)
                    + (getProperty(PropertyNameENUM.dbPropPort).Length > 0 ? "," + getProperty(PropertyNameENUM.dbPropPort) : "");
            }
            else
            {
                builder.DataSource = getProperty(PropertyNameENUM.dbPropHostName);
            }
            builder.Encrypt = Boolean.Parse(getProperty(PropertyNameENUM.dbPropEncrypted).Trim());
            builder.TrustServerCertificate = Boolean.Parse(getProperty(PropertyNameENUM.dbPropAllowServerCert).Trim());
            builder.InitialCatalog = getProperty(PropertyNameENUM.dbPropDatabase);
            builder.PersistSecurityInfo = true;
            builder.UserID = getProperty(PropertyNameENUM.dbPropUsername);
            builder.Password = "***";

            m_Log.Info("CVDBConnProfile::getSqlConnectionString() builder output" + builder.ToString());

            sbConnection.Append(builder.ToString()).Append(";");

        }
        else if (getProperty(PropertyNameENUM.dbPropType) == "ORACLE")
        {
            sbConnection.Append("User ID=").Append(getProperty(PropertyNameENUM.dbPropUsername)).Append(";");
            sbConnection.Append("Password=").Append("***").Append(";");
            sbConnection.Append("Data Source=").Append(getProperty(PropertyNameENUM.dbPropDatabase)).Append(";");
            sbConnection.Append("Provider=").Append("ORAOLEDB.ORACLE").Append(";");
        }

        foreach (KeyValuePair<string, string> kvp in m_mapCustomProperties)
        {
            sbConnection.Append(kvp.Key).Append("=").Append(kvp.Value).Append(";");
        }

        m_Log.Info("CVDBConnProfile::getConnectionStringPassMasked() out " + sbConnection.ToString());
        return sbConnection.ToString();
    }

    private string getProperty(PropertyNameENUM eProperty)
    {
        // The enum ordinal picks the key name from m_arrKeys. A missing key yields "" instead of
        // an exception.
        string szKey = m_arrKeys[(int)eProperty];
        string szValue = "";
        if (! m_mapProperties.TryGetValue(szKey, out szValue))
        {
            return "";
        }

        return szValue;
    }

    /** internal use only */
    private void setProperty(PropertyNameENUM eProperty, string value)
    {
        // Writes through the same ordinal-to-key mapping as getProperty, adding the key if it is
        // absent.
        string szKey = m_arrKeys[(int)eProperty];
        m_mapProperties[szKey] = value;
    }

    private static string maskSecret(string strKey, string strValue)
    {
        // Only a key named "password" (ignoring case) is masked. All other values are logged as
        // they are.
        return strKey != null && strKey.Equals("password", StringComparison.OrdinalIgnoreCase) ? "***" : strValue;
    }

    public string getDbType()
    {
        string szValue = "";
        // Returns the raw "type" value with its original case, as read from the file or JSON.
        if (! m_mapProperties.TryGetValue("type", out szValue))
        {
            return "";
        }

        return szValue;
    }

    private void overrideParams()
    {
        // parse the whole thing
        m_connPropJsonObj = JObject.Parse(m_strConnPropString);

        foreach (JProperty jprp in m_connPropJsonObj.Children<JProperty>())
        {
            string strKey = jprp.Name;
            string strValue = "";

            if (jprp != null && jprp.Value != null)
            {
                // String tokens yield their raw text without JSON quotes. Other tokens use
                // ToString, so 1433 gives "1433" and true gives "True", which Boolean.Parse later
                // accepts.
                if (jprp.Value.Type.Equals(JTokenType.String))
                {
                    strValue = (string)((JValue)jprp.Value).Value; //to remove symbol escapes coming from json
                }
                else
                {
                    strValue = jprp.Value.ToString();
                }
                m_Log.Debug("strKey: '" + strKey + "' -- strValue: '" + maskSecret(strKey, strValue) + "'");

                // Key matching is case-sensitive, so "Password" in the JSON is treated as unknown
                // and skipped.
                if (Array.IndexOf(m_arrKeys, strKey) >= 0)
                {
                    foreach (KeyValuePair<string, string> kvp in m_mapProperties)
                    {
                        // overwrite
                        if (kvp.Key.Equals(strKey))
                        {
                            m_Log.Debug("Overriding Param: '" + strKey + "' -- Value: '" + maskSecret(strKey, strValue) + "'");
                            m_mapProperties[strKey] = strValue;
                            // Leaving the loop right after the write means the enumeration never
                            // continues over the dictionary it just changed.
                            break;
                        }
                    }
                } // means - is not the param we are interested in
                else
                {
                    if (strKey.Equals("customParameters"))
                    {
                        // attempt to create an o object on success
                        customParamJsonObj = JObject.Parse(strValue);
                    }
                }

            }
        }

        //... if customparameter JSON obj exists, parse it as well
        if (customParamJsonObj != null)
        {
            foreach (JProperty jpCustObj in customParamJsonObj.Children<JProperty>())
            {
                string strCustParamKey = jpCustObj.Name;
                string strCustParamValue = "";

                if (jpCustObj != null && jpCustObj.Value != null)
                {
                    if (jpCustObj.Value.Type.Equals(JTokenType.String))
                    {
                        strCustParamValue = (string)((JValue)jpCustObj.Value).Value;// to remove symbol escapes coming from json
                    }
                    else
                    {
                        strCustParamValue = jpCustObj.Value.ToString();
                    }
                    m_Log.Debug("custParamKey: '" + strCustParamKey + "' -- custParamValue: '" + maskSecret(strCustParamKey, strCustParamValue) + "'");

                    // Only keys already loaded from customParametersOLEDB are overwritten. For
                    // example, {"HDR":"No","X":"1"} changes HDR and drops X.
                    foreach (KeyValuePair<string, string> kvp in m_mapCustomProperties)
                    {
                        // overwrite
                        if (kvp.Key.Equals(strCustParamKey))
                        {
                            m_Log.Debug("Overriding custParam: '" + strCustParamKey + "' -- Value: '" + maskSecret(strCustParamKey, strCustParamValue) + "'");
                            m_mapCustomProperties[strCustParamKey] = strCustParamValue;
                            break;
                        }
                    }
                }
            }
        }
    }

    private void overrideParamsCustomString()
    {
        string customConnString = getProperty(PropertyNameENUM.dbPropCustomConnString).Trim();
        m_Log.Debug("overrideParamsCustomString() - custom string set");
        DbConnectionStringBuilder builder = new DbConnectionStringBuilder();

        try
        {
            // An unparsable custom string ends the override early, leaving the custom string and
            // the file password as they were.
            builder.ConnectionString = customConnString;
        }
        catch (ArgumentException e)
        {
            m_Log.Debug("overrideParamsCustomString() - string is invalid, returning - " + e.Message);
            return;
        }

        m_connPropJsonObj = JObject.Parse(m_strConnPropString);

        // Only the JSON username and password are carried into the custom string, under "User ID"
        // and "Password". All other JSON keys are ignored on this path.
        overrideConnStringValue(builder, "username", "User ID");
        overrideConnStringValue(builder, "password", "Password");

        // Stores the string rebuilt from the builder's entries, which getConnectionString then
        // returns.
        setProperty(PropertyNameENUM.dbPropCustomConnString, builder.ConnectionString);
    }

    private void overrideConnStringValue(DbConnectionStringBuilder dbcsb, string jsonKey, string connStringKey)
    {
        // Property looks up the exact JSON key name. Absent keys leave the connection string
        // untouched.
        JProperty jprop = m_connPropJsonObj.Property(jsonKey);
        if (jprop != null)
        {
            m_Log.Debug("overrideConnStringValue() - override " + connStringKey + " with " + maskSecret(jsonKey, jprop.Value == null ? null : jprop.Value.ToString()));

            // The value must be a JSON string or null. A number, for example, makes this cast
            // throw.
            string strValue = (string)((JValue)jprop.Value).Value;
            // The builder matches keys without regard to case, so an existing "user id" entry is
            // replaced rather than duplicated.
            if (dbcsb.ContainsKey(connStringKey))
            {
                dbcsb[connStringKey] = strValue;
            }
            else
            {
                dbcsb.Add(connStringKey, strValue);
            }
        }
    }

    private void populateFromReqString()
    {
        // parse the whole thing
        m_connPropJsonObj = JObject.Parse(m_strConnPropString);

        foreach (JProperty jprp in m_connPropJsonObj.Children<JProperty>())
        {
            string strKey = jprp.Name;
            string strValue = "";

            if (jprp != null && jprp.Value != null)
            {
                // Same conversion as overrideParams: raw text for strings and ToString for other
                // token types.
                if (jprp.Value.Type.Equals(JTokenType.String)) strValue = (string)((JValue)jprp.Value).Value; // remove symbol escapes coming from json
                else strValue = jprp.Value.ToString();
                m_Log.Debug("strKey: '" + strKey + "' -- strValue: '" + maskSecret(strKey, strValue) + "'");

                if (Array.IndexOf(m_arrKeys, strKey) >= 0)
                {
                    foreach (KeyValuePair<string, string> kvp in m_mapProperties)
                    {
                        // overwrite
                        if (kvp.Key.Equals(strKey))
                        {
                            m_Log.Debug("Updating Param: '" + strKey + "' -- Value: '" + maskSecret(strKey, strValue) + "'");
                            m_mapProperties[strKey] = strValue;
                            break;
                        }
                    }
                } // means - is not the param we are interested in
                else
                {
                    // "customParameters" holds a nested JSON object whose entries become the extra
                    // connection-string pairs.
                    if (strKey.Equals("customParameters"))
                    {
                        m_Log.Debug("Updating Param: '" + strKey + "' -- Value: '" + strValue + "'");
                        // attempt to create an o object on success
                        customParamJsonObj = JObject.Parse(strValue);
                    }
                }
            }
        }

        //... if customparameter JSON obj exists, parse it as well
        if (customParamJsonObj != null)
        {
            foreach (JProperty jpCustObj in customParamJsonObj.Children<JProperty>())
            {
                string strCustParamKey = jpCustObj.Name;
                string strCustParamValue = "";

                if (jpCustObj != null && jpCustObj.Value != null)
                {
                    if (jpCustObj.Value.Type.Equals(JTokenType.String)) strCustParamValue = (string)((JValue)jpCustObj.Value).Value; // remove symbol escapes coming from json
                    else strCustParamValue = jpCustObj.Value.ToString();
                    m_Log.Debug("Adding custParamKey: '" + strCustParamKey + "' -- custParamValue: '" + maskSecret(strCustParamKey, strCustParamValue) + "'");
                    // Unlike overrideParams, every nested entry is added, not just existing ones.
                    // Add throws if the key is already present, for example when this method runs
                    // a second time on the same instance.
                    m_mapCustomProperties.Add(strCustParamKey, strCustParamValue);
                }
            }
        }
    }
}

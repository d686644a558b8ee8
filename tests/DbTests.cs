using System;
using Newtonsoft.Json.Linq;
using Xunit;

// Database requests through dbrequest.aspx and dbutil.aspx, against MariaDB behind the SQL Server stand-in.
[Collection("web")]
public class DbTests
{
    /// <summary>
    /// The rows that products.sql gives for the drinks category, with every value as a string;
    /// Water's price comes back as an empty string.
    /// </summary>
    private const string Drinks = "[[\"1\",\"Tea\",\"2.50\"],[\"2\",\"Coffee\",\"3.00\"],[\"3\",\"Water\",\"\"]]";
    private readonly WebHost host;

    public DbTests(WebHost host)
    {
        this.host = host;
    }

    /// <summary>
    /// Sends products.sql by GET with the drinks app state. A non-empty connPropString carries a
    /// login from the request that replaces the one in the named profile.
    /// </summary>
    private JObject Query(string profile, string connPropString)
    {
        return host.Get("dbrequest.aspx", WebHost.Form("db_query", "products.sql", "db_name", profile, "db_timeout", "10",
            "AppStateString", "[{\"category\":\"drinks\"}]", "connPropString", connPropString));
    }

    private JObject Ping(string profile)
    {
        // The profile JSON goes in parentheses, the same form these tests use for AppStateString.
        return host.Get("dbutil.aspx", WebHost.Form("db_req_type", "ping", "connPropString", "(" + profile + ")"));
    }

    [Fact]
    public void QueryFileAnswersRowsWithTheAppStateSubstitutedByGetAndPost()
    {
        JObject get = Query("demo", "");
        Assert.Equal(Drinks, get["db_result"].ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("[\"id\",\"name\",\"price\"]", get["db_result_columns"].ToString(Newtonsoft.Json.Formatting.None));

        // Same query by POST with the food category, so the single Bread row shows that the
        // category is taken from AppStateString.
        JObject post = host.Post("dbrequest.aspx", WebHost.Form("db_query", "products.sql", "db_name", "demo", "db_timeout", "10",
            "AppStateString", "[{\"category\":\"food\"}]"));
        Assert.Equal("[[\"4\",\"Bread\",\"1.20\"]]", post["db_result"].ToString(Newtonsoft.Json.Formatting.None));

        // The misc row holds quotes, a backslash and a newline, which must survive the round trip
        // through SQL and JSON unchanged.
        JObject quoted = host.Get("dbrequest.aspx", WebHost.Form("db_query", "products.sql", "db_name", "demo", "db_timeout", "10",
            "AppStateString", "[{\"category\":\"misc\"}]"));
        Assert.Equal("Pie \"Deluxe\" C:\\oven\nhot", (string)quoted["db_result"][0][1]);
    }

    [Fact]
    public void StoredProcedureAnswersRowsAndOutputParametersByGetAndPost()
    {
        // Each sp_param_<name> is direction$type$value, in the order of sp_param_list. {category}
        // is filled from the app state, and a doubled $ in a value stands for one, as "US$$5"
        // coming back as "US$5: drinks" shows.
        Func<string, string, string> call = (category, label) => WebHost.Form("db_query", "product_report.sql", "db_name", "demo", "db_timeout", "10",
            "db_query_type", "StoredProcedure", "sp_param_list", "ret p_category p_count p_label",
            "sp_param_ret", "return$INTEGER$0", "sp_param_p_category", "in$VARCHAR${category}",
            "sp_param_p_count", "output$INTEGER$", "sp_param_p_label", "inout$VARCHAR$" + label,
            "AppStateString", "[{\"category\":\"" + category + "\"}]");

        JObject get = host.Get("dbrequest.aspx", call("drinks", "US$$5"));
        Assert.Equal(Drinks, get["db_result"].ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal("{\"ret\":\"0\",\"p_count\":\"3\",\"p_label\":\"US$5: drinks\"}", get["db_outparams"].ToString(Newtonsoft.Json.Formatting.None));

        JObject post = host.Post("dbrequest.aspx", call("food", "Say \"hi\" C:\\temp"));
        Assert.Equal("1", (string)post["db_outparams"]["p_count"]);
        Assert.Equal("Say \"hi\" C:\\temp: food", (string)post["db_outparams"]["p_label"]);
    }

    [Fact]
    public void RequestLoginOverridesTheProfileAndTheCustomConnectionString()
    {
        // The inst profile has a wrong password and custom names the user nobody, so rows come
        // back only because the request's demo login overrides both.
        Assert.Equal(Drinks, Query("inst", "({\"username\":\"demo\",\"password\":\"demo\"})")["db_result"].ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(Drinks, Query("custom", "({\"username\":\"demo\",\"password\":\"demo\"})")["db_result"].ToString(Newtonsoft.Json.Formatting.None));

        // Nothing listens on port 1, as the ping test shows, so getting rows here means the
        // connection was not made from this connString.
        JObject ownConnString = host.Get("dbrequest.aspx", WebHost.Form("db_query", "products.sql", "db_name", "demo", "db_timeout", "10",
            "AppStateString", "[{\"category\":\"drinks\"}]", "connString", "Data Source=127.0.0.1,1;User ID=demo;Password=demo"));
        Assert.Equal(Drinks, ownConnString["db_result"].ToString(Newtonsoft.Json.Formatting.None));

        JObject wrong = Query("inst", "({\"username\":\"demo\",\"password\":\"nope\"})");
        Assert.Contains("Login failed for user 'demo'", (string)wrong["errorMsg"]);
        Assert.Equal("connectionerror", (string)wrong["errorType"]);
    }

    [Fact]
    public void EncryptedProfilePasswordIsDecryptedWithTheKeyFile()
    {
        // WebHost stored the enc password encrypted with the key it wrote to test.key.
        Assert.Equal(Drinks, Query("enc", "")["db_result"].ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public void PingAnswersTrueOrAConnectionError()
    {
        Assert.Equal("true", (string)Ping("{\"type\":\"MSSQL\",\"hostname\":\"127.0.0.1\",\"database\":\"demo\",\"username\":\"demo\",\"password\":\"demo\"}")["Result"]);

        // Wrong password and no database given.
        JObject wrong = Ping("{\"type\":\"MSSQL\",\"hostname\":\"127.0.0.1\",\"username\":\"demo\",\"password\":\"nope\"}");
        Assert.StartsWith("Database error: ", (string)wrong["errorMsg"]);
        Assert.Equal("connectionerror", (string)wrong["errorType"]);

        // Port 1 has no listener, so the client fails before any login.
        JObject nobody = Ping("{\"type\":\"MSSQL\",\"hostname\":\"127.0.0.1,1\",\"username\":\"demo\",\"password\":\"demo\"}");
        Assert.Contains("SNI_ERROR_40", (string)nobody["errorMsg"]);
        Assert.Equal("connectionerror", (string)nobody["errorType"]);
    }

    [Fact]
    public void MissingTableAnswersTheDatabaseError()
    {
        JObject answer = host.Get("dbrequest.aspx", WebHost.Form("db_query", "missing.sql", "db_name", "demo", "db_timeout", "10"));
        Assert.StartsWith("Database error: ", (string)answer["errorMsg"]);
        Assert.Contains("Table 'demo.missing_table' doesn't exist", (string)answer["errorMsg"]);
        // A query failure carries the MariaDB message but no errorType, unlike connection
        // failures.
        Assert.Null(answer["errorType"]);
    }
}

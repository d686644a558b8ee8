/*
 * Checks restproxy.aspx, backendlogic.aspx and the connstring request of dbutil.aspx through the
 * shared WebHost. xUnit builds a new instance for each test, so each test starts its own
 * HttpListener on port 9301 as the proxy's remote target, and Dispose closes it afterwards. The
 * proxy wraps each reply as status, headers and content. Because the target echoes the request as
 * JSON, the tests read from content what the proxy actually sent.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("web")]
public class PageTests : IDisposable
{
    /// <summary>
    /// HttpListener prefixes must end with a slash; the paths json, xml and text are appended to
    /// this.
    /// </summary>
    private const string Target = "http://127.0.0.1:9301/";
    private readonly WebHost host;
    private readonly HttpListener listener = new HttpListener();

    public PageTests(WebHost host)
    {
        this.host = host;
        listener.Prefixes.Add(Target);
        listener.Start();
        // Serves requests on a background task so the constructor can return while the listener
        // keeps answering.
        Task.Run(() => Answer());
    }

    public void Dispose()
    {
        listener.Close();
    }

    // The REST target: /xml answers XML, /text plain text, anything else a JSON echo of the request.
    private void Answer()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose has closed the listener, which ends the loop.
            try { context = listener.GetContext(); } catch (Exception) { return; }
            HttpListenerRequest request = context.Request;
            // The body is read in full before answering, so the echo includes it.
            string body = new StreamReader(request.InputStream).ReadToEnd();
            string path = request.Url.AbsolutePath;
            string text = path == "/xml" ? "<r><method>" + request.HttpMethod + "</method></r>"
                : path == "/text" ? "hello " + request.HttpMethod
                : new JObject {
                    { "method", request.HttpMethod }, { "query", request.Url.Query },
                    { "auth", request.Headers["Authorization"] }, { "custom", request.Headers["X-Custom"] },
                    { "type", request.ContentType }, { "body", body } }.ToString();
            context.Response.ContentType = path == "/xml" ? "application/xml" : path == "/text" ? "text/plain" : "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private JObject Proxy(JObject call)
    {
        // The whole call goes as a URL-escaped JSON body, not as name=value pairs.
        return host.Post("restproxy.aspx", Uri.EscapeDataString(call.ToString()));
    }

    [Fact]
    public void RestProxyForwardsAGetWithQueryParametersHeaderAndBasicAuthentication()
    {
        JObject answer = Proxy(new JObject {
            { "WebUrl", Target + "json" }, { "Method", "GET" }, { "Timeout", "10" },
            { "QueryParameters", "{\"q\":\"a b\",\"n\":\"1\"}" }, { "CustomHeaders", "{\"X-Custom\":\"yes\"}" },
            { "EnableAuthentication", "true" }, { "UserName", "ann" }, { "Password", "pw" } });

        Assert.Equal(200, (int)answer["status"]);
        Assert.Equal("application/json", (string)answer["headers"]["Content-Type"]);
        JToken content = answer["content"];
        Assert.Equal("GET", (string)content["method"]);
        // The space in "a b" reaches the target as + and the parameter order is kept.
        Assert.Equal("?q=a+b&n=1", (string)content["query"]);
        Assert.Equal("yes", (string)content["custom"]);
        // Basic authentication is Base64 of "user:password", here "ann:pw".
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("ann:pw")), (string)content["auth"]);
    }

    [Fact]
    public void RestProxyPostsAJsonContentAndFormEncodedParameters()
    {
        JToken json = Proxy(new JObject {
            { "WebUrl", Target + "json" }, { "Method", "POST" }, { "ContentType", "application/json" },
            { "Content", "{\"k\":\"v\"}" } })["content"];
        Assert.Equal("v", (string)JObject.Parse((string)json["body"])["k"]);
        Assert.Equal("application/json", (string)json["type"]);

        // With the form content type, QueryParameters become the body "k=v+w", and the query stays
        // empty. That body is 5 bytes long, matching the Content-Length given as a custom header.
        JToken form = Proxy(new JObject {
            { "WebUrl", Target + "json" }, { "Method", "POST" }, { "ContentType", "application/x-www-form-urlencoded" },
            { "QueryParameters", "{\"k\":\"v w\"}" }, { "CustomHeaders", "{\"Content-Length\":\"5\"}" } })["content"];
        Assert.Equal("k=v+w", (string)form["body"]);
        Assert.Equal("", (string)form["query"]);
    }

    [Fact]
    public void RestProxyConvertsXmlAndWrapsText()
    {
        // XML replies are turned into JSON under their root element, and plain text is wrapped
        // under "result".
        JObject xml = Proxy(new JObject { { "WebUrl", Target + "xml" }, { "Method", "DELETE" } });
        Assert.Equal("DELETE", (string)xml["content"]["r"]["method"]);

        JObject text = Proxy(new JObject { { "WebUrl", Target + "text" }, { "Method", "PUT" } });
        Assert.Equal("hello PUT", (string)text["content"]["result"]);
    }

    [Fact]
    public void RestProxyResolvesARelativeUrlOnThisServer()
    {
        // The relative URL is resolved against this server, and backendlogic.aspx echoes the key a
        // from the app state given as a query parameter.
        JObject answer = Proxy(new JObject {
            { "WebUrl", "./include/backendlogic.aspx" }, { "Method", "GET" },
            { "QueryParameters", "{\"AppStateString\":\"({\\\"a\\\":\\\"b\\\"})\"}" } });
        Assert.Equal(200, (int)answer["status"]);
        Assert.Equal("b", (string)answer["content"]["a"]);
    }

    [Fact]
    public void RestProxyAnswersErrorsForAnEmptyBodyAnUnreachableTargetAndAnUnlistedHost()
    {
        // An empty body gets this exact reply, not a proxied call.
        Assert.Equal("{\"status\":500,\"headers\":{},\"error\":\"Input Parameters not supplied\"}",
            new WebClient().UploadString(WebHost.Url("restproxy.aspx"), ""));

        // Nothing listens on port 9, which gives 400.
        JObject down = Proxy(new JObject { { "WebUrl", "http://127.0.0.1:9/" }, { "Method", "GET" } });
        Assert.Equal(400, (int)down["status"]);

        JObject notFound = Proxy(new JObject { { "WebUrl", "./include/nothing.aspx" }, { "Method", "GET" } });
        // The 404 of a missing page on this server is passed through.
        Assert.Equal(404, (int)notFound["status"]);

        JObject otherHost = Proxy(new JObject { { "WebUrl", "http://other.invalid/" }, { "Method", "GET" } });
        // A host not on the proxy's list gets 403, not the 400 of an unreachable target.
        Assert.Equal(403, (int)otherHost["status"]);
    }

    [Fact]
    public void BackEndLogicPageAnswersItsOverrideByGetAndPost()
    {
        // The page answers the app state merged with the other request parameters, here user plus
        // x.
        JObject get = host.Get("backendlogic.aspx", "AppStateString=" + Uri.EscapeDataString("({\"user\":\"ann\"})") + "&x=1");
        Assert.Equal("ann", (string)get["user"]);
        Assert.Equal("1", (string)get["x"]);

        JObject post = host.Post("backendlogic.aspx", "AppStateString=" + Uri.EscapeDataString("({\"user\":\"bob\"})") + "&y=2");
        Assert.Equal("bob", (string)post["user"]);
        Assert.Equal("2", (string)post["y"]);

        JObject notAnObject = host.Get("backendlogic.aspx", "AppStateString=" + Uri.EscapeDataString("([1])"));
        Assert.NotNull(notAnObject["errorMsg"]);

        // The JSON text is {"path":"C:\data"}, whose \d is not a valid escape.
        JObject badEscape = host.Get("backendlogic.aspx", "AppStateString=" + Uri.EscapeDataString("({\"path\":\"C:\\data\"})"));
        Assert.StartsWith("Bad JSON escape sequence: \\d.", (string)badEscape["errorMsg"]);
    }

    [Fact]
    public void ConnStringUtilityMasksThePassword()
    {
        // Sends a profile in parentheses and returns the connection string built from it.
        Func<string, string> connString = profile => (string)host.Get("dbutil.aspx",
            "db_req_type=connstring&connPropString=" + Uri.EscapeDataString("(" + profile + ")"))["Result"];

        // The password is masked as ***, and the fixed defaults Persist Security Info, Encrypt and
        // TrustServerCertificate are added.
        Assert.Equal("Data Source=db1;Initial Catalog=demo;Persist Security Info=True;User ID=sa;Password=***;Encrypt=False;TrustServerCertificate=False;",
            connString("{\"type\":\"MSSQL\",\"hostname\":\"db1\",\"database\":\"demo\",\"username\":\"sa\",\"password\":\"secret\"}"));
        // An instance and a port give "tcp:host\instance,port" as the data source.
        Assert.StartsWith("Data Source=tcp:db1\\SQLEXPRESS,1433;",
            connString("{\"type\":\"MSSQL\",\"hostname\":\"db1\",\"instance\":\"SQLEXPRESS\",\"port\":\"1433\",\"username\":\"sa\",\"password\":\"secret\"}"));
        // For Oracle, customParameters come after the provider, here FetchSize=100.
        Assert.Equal("User ID=scott;Password=***;Data Source=ORCL;Provider=ORAOLEDB.ORACLE;FetchSize=100;",
            connString("{\"type\":\"ORACLE\",\"database\":\"ORCL\",\"username\":\"scott\",\"password\":\"tiger\",\"customParameters\":{\"FetchSize\":\"100\"}}"));
    }
}

/*
 * A fixture shared by the "web" collection: xUnit builds one WebHost before the first test of that
 * collection. It copies web/ to a temp folder and writes an AES key file, pointing web.config at
 * it. It then appends test profiles and a failing query file, and starts the site with start.sh.
 * Get and Post send form-encoded requests to pages under /include and parse each reply as JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

[CollectionDefinition("web")]
public class WebCollection : ICollectionFixture<WebHost>
{
}

// Serves a copy of web/ with the README's start command, for the tests that go through the pages;
// the copy gets the tests' own profiles, query file and encryption key.
public class WebHost
{
    public const int Port = 8181;
    /// <summary>
    /// Four levels up from the test binaries; Run works from here so that web and start.sh resolve.
    /// </summary>
    public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public readonly string WebRoot = Path.Combine(Path.GetTempPath(), "backend-tests-web");

    public WebHost()
    {
        // The fixed temp copy is removed first, so files left by an earlier run cannot carry over.
        Run("rm -rf '" + WebRoot + "' && cp -r web '" + WebRoot + "'");
        string keyFile = Path.Combine(WebRoot, "test.key");
        string encryptedPassword;
        using (Aes aes = Aes.Create())
        {
            aes.KeySize = 128;
            byte[] secret = Encoding.UTF8.GetBytes("demo");
            // The stored password is Base64 of the IV followed by the ciphertext, and the key is
            // written as hex after a comment line; the enc test checks that the site reads both.
            encryptedPassword = Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(secret, 0, secret.Length)).ToArray());
            File.WriteAllText(keyFile, "# test key\n" + BitConverter.ToString(aes.Key).Replace("-", "") + "\n");
        }
        string webConfig = Path.Combine(WebRoot, "web.config");
        // Works only if web.config holds an empty composerEncryptionKey value; otherwise Replace
        // changes nothing.
        File.WriteAllText(webConfig, File.ReadAllText(webConfig).Replace("\"composerEncryptionKey\" value=\"\"", "\"composerEncryptionKey\" value=\"" + keyFile + "\""));
        File.AppendAllText(Path.Combine(WebRoot, "db/connection.properties"), string.Join("\n",
            "inst.type=MSSQL", "inst.hostname=127.0.0.1", "inst.instance=STANDIN", "inst.port=1433", "inst.database=demo",
            "inst.username=demo", "inst.password=wrong",
            "custom.type=MSSQL", "custom.customConnString=Data Source=127.0.0.1;Initial Catalog=demo;User ID=nobody;Password=none",
            "enc.type=MSSQL", "enc.hostname=127.0.0.1", "enc.database=demo", "enc.username=demo",
            "enc.password=" + encryptedPassword, "enc.passwordEncrypt=true", ""));
        File.WriteAllText(Path.Combine(WebRoot, "db/missing.sql"), "SELECT * FROM missing_table");
        Run("./start.sh " + Port + " '" + WebRoot + "'");
    }

    // name1, value1, name2, value2, ... as a URL-encoded query or form body
    public static string Form(params string[] pairs)
    {
        // Only values are escaped, not names, and an odd last element is dropped, since
        // pairs.Length / 2 rounds down.
        return string.Join("&", Enumerable.Range(0, pairs.Length / 2).Select(i => pairs[2 * i] + "=" + Uri.EscapeDataString(pairs[2 * i + 1])));
    }

    public static void Run(string script)
    {
        // The script sits inside double quotes, so paths are quoted with single quotes and scripts
        // must not contain double quotes.
        ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"" + script + "\"");
        start.WorkingDirectory = RepoRoot;
        start.UseShellExecute = false;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            // A failing step throws and so stops the fixture.
            if (process.ExitCode != 0) throw new Exception(script + " exited with " + process.ExitCode);
        }
    }

    public JObject Get(string page, string query)
    {
        return JObject.Parse(new WebClient().DownloadString(Url(page) + "?" + query));
    }

    public JObject Post(string page, string body)
    {
        WebClient client = new WebClient();
        client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
        return JObject.Parse(client.UploadString(Url(page), body));
    }

    public static string Url(string page)
    {
        return "http://127.0.0.1:" + Port + "/include/" + page;
    }
}

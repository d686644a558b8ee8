using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

// Serves a copy of web/ with the README's start command, for the tests that go through the pages.
public class WebHost
{
    public const int Port = 8181;
    public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public readonly string WebRoot = Path.Combine(Path.GetTempPath(), "backend-tests-web");

    public WebHost()
    {
        Run("rm -rf '" + WebRoot + "' && cp -r web '" + WebRoot + "' && ./start.sh " + Port + " '" + WebRoot + "'");
    }

    public static void Run(string script)
    {
        ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"" + script + "\"");
        start.WorkingDirectory = RepoRoot;
        start.UseShellExecute = false;
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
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

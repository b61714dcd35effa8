using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

// Runs the README's start command on free loopback ports, with the site under /rollup and three more
// copies of it: /badlogin (a wrong password), /badmode (a bad AuthenticationMode) and /noreboot (its
// own database, where no computer needs a reboot and no server is the root).
public class Site : IDisposable
{
    public readonly string Repo, Url;
    readonly List<Process> processes = new List<Process>();
    readonly string temp = Directory.CreateTempSubdirectory("rollup").FullName;

    public Site()
    {
        Repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Repo, "start.sh")))
        {
            Repo = Path.GetDirectoryName(Repo);
        }
        int db = FreePort(), otherDb = FreePort(), web = FreePort();
        string apps = string.Join(",", new[] { "rollup", "badlogin", "badmode", "noreboot" }.Select(a => "/" + a + ":" + Path.Combine(temp, a)));
        Process start = Start("bash", "start.sh", "DB_PORT=" + db, "FCGI_PORT=" + FreePort(), "WEB_PORT=" + web, "APPS=" + apps);
        while (!start.StandardOutput.ReadLine().StartsWith("Dashboard:"))
        {
        }
        start.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        // The copies are made once the site is built, before the first request starts them.
        App("rollup", db, "rollup-viewer", "sa");
        App("badlogin", db, "wrong", "sa");
        App("badmode", db, "rollup-viewer", "kerberos");
        App("noreboot", otherDb, "rollup-viewer", "sa");
        string noReboot = Path.Combine(temp, "noreboot.sql");
        File.WriteAllText(noReboot, "update ComputerSummary set InstalledPendingRebootCount = 0; update Server set IsRootServer = 0;");
        Start("mono", "stubs/SqlServer/bin/SqlServer.exe", otherDb.ToString(), "rollup", "rollup-viewer",
            "db/schema.sql", "stubs/SqlServer/sample-data.sql", noReboot);
        Url = "http://127.0.0.1:" + web + "/";
        for (int i = 0; ; i++)
        {
            try
            {
                if (new Browser(Url + "rollup/").Get("WebForm1.aspx").Page.Contains("TotalUpdates"))
                {
                    break;
                }
            }
            catch (Exception) when (i < 120)
            {
            }
            System.Threading.Thread.Sleep(1000);
        }
    }

    Process Start(string file, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file) { WorkingDirectory = Repo, RedirectStandardOutput = file == "bash" };
        foreach (string a in args)
        {
            if (file == "bash" && a.Contains('='))
            {
                info.Environment[a.Split('=')[0]] = a.Substring(a.IndexOf('=') + 1);
            }
            else
            {
                info.ArgumentList.Add(a);
            }
        }
        Process p = Process.Start(info);
        processes.Add(p);
        return p;
    }

    // A copy of the web root whose web.config names these settings.
    void App(string name, int dbPort, string password, string mode)
    {
        string root = Path.Combine(temp, name);
        foreach (string f in Directory.GetFiles(Path.Combine(Repo, "web"), "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(root, Path.GetRelativePath(Path.Combine(Repo, "web"), f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        string config = Path.Combine(root, "web.config");
        File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1,14330", "127.0.0.1," + dbPort)
            .Replace("\"rollup-viewer\"", "\"" + password + "\"").Replace("\"sa\"", "\"" + mode + "\""));
    }

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // The rows that the sample data inserts into a table, each value as text.
    public List<string[]> Inserts(string table)
    {
        string data = File.ReadAllText(Path.Combine(Repo, "stubs/SqlServer/sample-data.sql"));
        return Regex.Matches(data, "insert into " + table + @" values \((.*)\);")
            .Select(m => Regex.Matches(m.Groups[1].Value, @"'((?:[^']|'')*)'|(-?\d+)")
                .Select(v => v.Groups[1].Success ? v.Groups[1].Value.Replace("''", "'") : v.Groups[2].Value).ToArray())
            .ToList();
    }

    public void Dispose()
    {
        Process.Start("kill", processes[0].Id.ToString()).WaitForExit();
        foreach (Process p in processes)
        {
            if (!p.WaitForExit(5000))
            {
                p.Kill(true);
            }
        }
        Directory.Delete(temp, true);
    }
}

// A browser's part: GET a page, then post its form back as __doPostBack does.
public class Browser
{
    readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
    Uri address;
    public string Page;

    public Browser(string application)
    {
        address = new Uri(application);
    }

    public Browser Get(string page)
    {
        address = new Uri(address, page);
        Page = http.GetAsync(address).Result.Content.ReadAsStringAsync().Result;
        return this;
    }

    // Clicks the postback link whose text (tags left out) or control ID is this.
    public Browser Click(string text)
    {
        Match link = Links().First(m => Text(m.Groups[3].Value) == text || m.Groups[1].Value == text);
        Dictionary<string, string> form = Regex.Matches(Page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        form["__EVENTTARGET"] = link.Groups[1].Value;
        form["__EVENTARGUMENT"] = link.Groups[2].Value;
        address = new Uri(address, WebUtility.HtmlDecode(Regex.Match(Page, "<form[^>]* action=\"([^\"]*)\"").Groups[1].Value));
        HttpResponseMessage response = http.PostAsync(address, new FormUrlEncodedContent(form)).Result;
        Page = response.Content.ReadAsStringAsync().Result;
        return this;
    }

    public bool HasLink(string text)
    {
        return Links().Any(m => Text(m.Groups[3].Value) == text);
    }

    IEnumerable<Match> Links()
    {
        return Regex.Matches(Page, "<a [^>]*href=\"javascript:__doPostBack\\(&#39;([^&]*)&#39;,&#39;([^&]*)&#39;\\)\"[^>]*>(.*?)</a>");
    }

    // The cells (as HTML) of a grid's rows: the header row first, the pager row left out.
    public List<string[]> Rows(string grid)
    {
        string table = Regex.Match(Page, "<table [^>]*id=\"" + grid + "\".*?</table>", RegexOptions.Singleline).Value;
        return Regex.Matches(table, "<tr>(.*?)</tr>", RegexOptions.Singleline)
            .Select(r => Regex.Matches(r.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Select(c => c.Groups[1].Value).ToArray())
            .Where(cells => !Regex.IsMatch(cells[0], "Next|Previous"))
            .ToList();
    }

    // Every data row of a grid, from this page on through Next (ten pages at most).
    public List<string[]> AllRows(string grid)
    {
        List<string[]> rows = new List<string[]>();
        for (int page = 0; page < 10; page++)
        {
            rows.AddRange(Rows(grid).Skip(1).Select(r => r.Select(Text).ToArray()));
            if (!HasLink("Next"))
            {
                break;
            }
            Click("Next");
        }
        return rows;
    }

    public static string Text(string html)
    {
        return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Replace('\u00a0', ' ').Trim();
    }
}

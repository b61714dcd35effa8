/*
 * xUnit tests that drive the running site over HTTP through one shared Site fixture. Each test
 * opens a fresh Browser on an application's WebForm1.aspx, follows postback links and compares
 * what the page shows with rows that Site.Inserts parses out of sample-data.sql. The dashboard
 * counts are written out literally, while the report and grid checks work out what they expect
 * from the parsed inserts. The badlogin, badmode and noreboot copies of the site cover a refused
 * login, a bad authentication mode and a database with no pending reboots and no root server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// IClassFixture makes xUnit build a single Site for all tests in this class and dispose it after
/// the last one, so the processes start only once.
/// </summary>
public class SiteTests : IClassFixture<Site>
{
    readonly Site site;

    public SiteTests(Site site)
    {
        this.site = site;
    }

    /// <summary>
    /// Every Browser has its own HttpClient and CookieContainer, so no test sees another test's
    /// cookies.
    /// </summary>
    Browser Dashboard(string application = "rollup")
    {
        return new Browser(site.Url + application + "/").Get("WebForm1.aspx");
    }

    [Fact]
    public void DashboardShowsTheCountsAndServersOfTheDatabase()
    {
        string page = Dashboard().Page;
        // These numbers must match sample-data.sql; if the sample data changes, they have to
        // change with it.
        var counts = new Dictionary<string, int>
        {
            ["ComputersWithError"] = 8, ["ComputerUnableToSync"] = 3, ["ComputersWithUnknownSyncStatus"] = 3,
            ["ComputersNeedingUpdates"] = 19, ["ComputersPendingReboot"] = 5, ["TotalComputers"] = 24,
            ["UpdatesWithErrors"] = 11, ["UpdatesNotInstalled"] = 11, ["UpdatesWithNoStatus"] = 8, ["TotalUpdates"] = 12,
        };
        foreach (var c in counts)
        {
            Assert.Matches("<a id=\"" + c.Key + "\" href=\"[^\"]*\">" + c.Value + "</a>", page);
        }
        Assert.Contains(">wsus-branch1 (Replica)</option>", page);
        Assert.Contains("style=\"color:red\">wsus-branch2 (Replica)</option>", page);
        Assert.Contains(">wsus-hq (Autonomous)</option>", page);
        // The servers must appear in this order in the page: branch1, then branch2, then hq.
        Assert.True(page.IndexOf("wsus-branch1") < page.IndexOf("wsus-branch2") && page.IndexOf("wsus-branch2") < page.IndexOf("wsus-hq"));
        // Exactly one server option is shown in red, and it is wsus-branch2.
        Assert.Equal(1, page.Split("color:red").Length - 1);

        string noReboot = Dashboard("noreboot").Page;
        Assert.Contains("<a id=\"ComputersPendingReboot\" class=\"aspNetDisabled\">0</a>", noReboot);
        Assert.Matches("<a id=\"ComputersNeedingUpdates\" href=\"[^\"]*\">\\d+</a>", noReboot);
    }

    [Fact]
    public void RefusedLoginLandsOnLoginFailed()
    {
        Assert.Contains("The rollup database refused the login", Dashboard("badlogin").Page);
    }

    [Fact]
    public void BadAuthenticationModeShowsTheArgumentException()
    {
        Assert.Contains("invalid authentication mode in web.config &#39;kerberos&#39;", Dashboard("badmode").Page);
    }

    // The sample data's computers: name, server URL, ID, detection result and counts.
    List<(string Name, string Url, string Id, int Detection, int[] Counts)> Computers()
    {
        // Column positions in the inserts: Server has its ID at 0 and its URL at 2;
        // ComputerSummary has the computer ID at 0 and the counts after it; Computer has ID,
        // server ID, name and detection result.
        var urls = site.Inserts("Server").ToDictionary(s => s[0], s => s[2]);
        var counts = site.Inserts("ComputerSummary").ToDictionary(s => s[0], s => s.Skip(1).Select(int.Parse).ToArray());
        return site.Inserts("Computer").Select(c => (c[2], urls[c[1]], c[0], int.Parse(c[3]), counts[c[0]])).ToList();
    }

    [Fact]
    public void EachComputerLinkReportsItsComputers()
    {
        var computers = Computers();
        // Each predicate restates a report's rule over the detection result d and the counts c: -1
        // means unknown, and any other nonzero value is a detection error.
        var reports = new (string Link, string Caption, Func<int, int[], bool> Matches)[]
        {
            ("ComputersWithError", "Computers with update errors report", (d, c) => c[0] != 0),
            ("ComputerUnableToSync", "Computers with detection errors report", (d, c) => d != 0 && d != -1),
            ("ComputersWithUnknownSyncStatus", "Computers with unknown detection status report", (d, c) => d == -1),
            ("ComputersNeedingUpdates", "Computers needing updates report", (d, c) => c[1] != 0 || c[2] != 0 || c[3] != 0),
            ("ComputersPendingReboot", "Computers needing reboot report", (d, c) => c[3] != 0),
            ("TotalComputers", "All computers report", (d, c) => true),
        };
        foreach (var report in reports)
        {
            // Starting each report from a new dashboard keeps paging and sorting from the previous
            // report out of the result.
            Browser b = Dashboard().Click(report.Link);
            Assert.Contains(report.Caption, b.Page);
            // Each matching computer once, across the pages.
            Assert.Equal(computers.Where(c => report.Matches(c.Detection, c.Counts)).Select(c => c.Name).OrderBy(n => n),
                b.AllRows("ServerComputerStatusGrid").Select(r => r[1]).OrderBy(n => n));
        }
    }

    [Fact]
    public void ComputerRowsShowDetectionResultsAndLinkToTheirServer()
    {
        Browser b = Dashboard().Click("TotalComputers");
        // Index 0 is the header row, so 1 is the first data row on the first page.
        string[] cells = b.Rows("ServerComputerStatusGrid")[1];
        var rows = b.AllRows("ServerComputerStatusGrid");
        foreach (var c in Computers())
        {
            string[] row = rows.Single(r => r[1] == c.Name);
            // Detection results appear as "Unknown" for -1, "0" for zero, and otherwise as
            // lowercase hex with a 0x prefix, so 255 appears as "0xff".
            Assert.Equal(c.Detection == -1 ? "Unknown" : c.Detection == 0 ? "0" : "0x" + c.Detection.ToString("x"), row[3]);
            Assert.Equal(c.Counts[0].ToString(), row[2]);
        }
        var first = Computers().Single(c => c.Name == Browser.Text(cells[1]));
        // &#39; is the HTML-encoded quote that ends the JavaScript string argument in the link.
        Assert.Contains(first.Url + "/DetailsDialogLauncher.aspx?computerid=" + first.Id + "&#39;", cells[1]);
    }

    [Fact]
    public void NextAndPreviousPageThroughTheComputers()
    {
        Browser b = Dashboard().Click("TotalComputers");
        var first = b.Rows("ServerComputerStatusGrid").Select(r => r[1]).ToList();
        b.Click("Next");
        // Next must show different rows and Previous must bring the first page back; across all
        // pages there are 24 distinct computers.
        Assert.NotEqual(first, b.Rows("ServerComputerStatusGrid").Select(r => r[1]).ToList());
        b.Click("Previous");
        Assert.Equal(first, b.Rows("ServerComputerStatusGrid").Select(r => r[1]).ToList());
        Assert.Equal(24, b.AllRows("ServerComputerStatusGrid").Select(r => r[1]).Distinct().Count());
    }

    [Fact]
    public void HeadersSortTheComputersBothWays()
    {
        Browser b = Dashboard().Click("TotalComputers");
        // Each header comes with the index of its cell. The inner loop relies on the first click
        // sorting ascending and the second, on the same header, sorting descending.
        foreach (var (header, cell) in new[] { ("Last sync", 5), ("Failed updates", 2) })
        {
            foreach (string icon in new[] { "UpArrow", "DownArrow" })
            {
                b.Click(header);
                string[] headers = b.Rows("ServerComputerStatusGrid")[0];
                // Only the sorted column may carry an arrow image.
                Assert.Equal(new[] { cell }, Enumerable.Range(0, headers.Length).Where(i => headers[i].Contains(".gif")));
                Assert.Contains("/rollup/" + icon + ".gif", headers[cell]);
                var rows = b.AllRows("ServerComputerStatusGrid");
                Assert.Equal(24, rows.Select(r => r[1]).Distinct().Count());
                // Last sync cells are compared as times, not as text, so that 9:00 sorts before
                // 10:00.
                var values = rows.Select(r => cell == 5 ? DateTime.Parse(r[cell], CultureInfo.InvariantCulture).Ticks : long.Parse(r[cell])).ToList();
                Assert.Equal(icon == "UpArrow" ? values.OrderBy(v => v) : values.OrderByDescending(v => v), values);
            }
        }
    }

    // The sample data's updates: ID, title and the counts summed over the servers.
    List<(string Id, string Title, int[] Counts)> Updates()
    {
        var summary = site.Inserts("UpdateSummary");
        // Range(2, 5) takes UpdateSummary columns 2 through 6, and each is summed over every
        // server's row for the update; Counts[0] is column 2.
        return site.Inserts("UpdateTitle").Select(t => (t[0], t[1],
            Enumerable.Range(2, 5).Select(i => summary.Where(s => s[0] == t[0]).Sum(s => int.Parse(s[i]))).ToArray())).ToList();
    }

    [Fact]
    public void EachUpdateLinkReportsItsUpdates()
    {
        var updates = Updates();
        var reports = new (string Link, string Caption, Func<int[], bool> Matches)[]
        {
            ("UpdatesWithErrors", "Updates with computer errors report", c => c[0] != 0),
            ("UpdatesNotInstalled", "Updates needed by computers report", c => c[2] != 0 || c[3] != 0 || c[4] != 0),
            ("UpdatesWithNoStatus", "Updates with unknown status report", c => c[1] != 0),
            ("TotalUpdates", "All updates report", c => true),
        };
        foreach (var report in reports)
        {
            Browser b = Dashboard().Click(report.Link);
            Assert.Contains(report.Caption, b.Page);
            var rows = b.AllRows("UpdateSummaryDataGrid_All");
            Assert.Equal(updates.Where(u => report.Matches(u.Counts)).Select(u => u.Title).OrderBy(t => t), rows.Select(r => r[1]).OrderBy(t => t));
            if (report.Link == "UpdatesWithErrors")
            {
                // Most failures first, and the next page goes on downwards.
                var failed = rows.Select(r => int.Parse(r[2])).ToList();
                Assert.Equal(failed.OrderByDescending(f => f), failed);
                // With more than ten rows, the descending check covers rows past the first ten as
                // well.
                Assert.True(rows.Count > 10);
            }
        }
    }

    [Fact]
    public void ATitleShowsTheUpdateOnEachServer()
    {
        var servers = site.Inserts("Server");
        var update = Updates()[0];
        Browser b = Dashboard().Click("TotalUpdates");
        string report = b.Page;
        b.Click(update.Title);
        Assert.Contains("<span id=\"UpdateId\">" + update.Id + "</span>", b.Page);
        // The root server is the one whose fourth value is "1"; the noreboot database sets this to
        // 0 for every server.
        string root = servers.Single(s => s[3] == "1")[2];
        Assert.Matches("<a id=\"UpdateName\" href=\"[^\"]*" + Regex.Escape(root + "/DetailsDialogLauncher.aspx?updateid=" + update.Id + ":0&#39;") + "[^>]*>" + Regex.Escape(update.Title), b.Page);
        var rows = b.Rows("UpdateStatusForServersGrid").Skip(1).ToList();
        var expected = site.Inserts("UpdateSummary").Where(s => s[0] == update.Id)
            .Select(s => servers.Single(v => v[0] == s[1])).OrderBy(s => s[1]).ToList();
        Assert.Equal(expected.Select(s => s[1]), rows.Select(r => Browser.Text(r[0])));
        for (int i = 0; i < rows.Count; i++)
        {
            Assert.Contains(expected[i][2] + "/DetailsDialogLauncher.aspx?updateid=" + update.Id + ":0&#39;", rows[i][0]);
            var counts = site.Inserts("UpdateSummary").Single(s => s[0] == update.Id && s[1] == expected[i][0]);
            // The page shows insert columns 2, 3 and 4, then 6 before 5.
            Assert.Equal(new[] { counts[2], counts[3], counts[4], counts[6], counts[5] }, rows[i].Skip(1).Select(Browser.Text));
        }
        // The per-server grid leaves the report's page cookies alone: back on the report, Next goes on.
        b.Page = report;
        // Restoring the saved report HTML while keeping the same cookies shows that paging the
        // report still reaches every update after the detour.
        Assert.Equal(Updates().Select(u => u.Title).OrderBy(t => t), b.AllRows("UpdateSummaryDataGrid_All").Select(r => r[1]).OrderBy(t => t));
        // With no root server the title is plain text.
        Browser noRoot = Dashboard("noreboot").Click("TotalUpdates").Click(update.Title);
        Assert.Contains("<a id=\"UpdateName\">" + update.Title + "</a>", noRoot.Page);
    }
}

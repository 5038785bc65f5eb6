/*
 * Starts a server on an empty folder and fetches the dashboard, the employee page and its manager
 * variant. It checks their status, content type and titles, and checks that the manager variant
 * links its own icons and manifest instead of the home ones. Every href and src in each page is
 * then requested and must also answer 200.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class WebPagesTests
{
    /// <summary>
    /// Serve answers the dashboard and both portal pages from the shipped Web folder, rewrites the
    /// manager page, and every file a page references is served too.
    /// </summary>
    [Fact]
    public void ServeAnswersDashboardAndPortalPages()
    {
        using (var server = new TestServer())
        {
            // key: false leaves out the key header, so these pages must be served without it.
            var dashboard = server.Send("GET", "/", key: false);
            var employee = server.Send("GET", "/employee/", key: false);
            var manager = server.Send("GET", "/employee/?manager=1", key: false);
            foreach (var page in new[] { dashboard, employee, manager })
            {
                Assert.Equal(200, page.Status);
                Assert.Equal("text/html; charset=utf-8", page.Headers["Content-Type"]);
            }
            Assert.Contains("src=\"dashboard.js\"", dashboard.Text);
            Assert.Contains("<title>BRARANIX TIME · Employee portal</title>", employee.Text);
            Assert.Contains("<title>BRARANIX TIME · Manager portal</title>", manager.Text);
            Assert.Contains("rel=\"icon\" href=\"assets/braranix-time-manager-192.png\"", manager.Text);
            Assert.Contains("href=\"assets/braranix-time-manager.webmanifest\"", manager.Text);
            Assert.Contains("href=\"assets/braranix-time-manager-180.png\"", manager.Text);
            Assert.DoesNotContain("braranix-time-home-", manager.Text);
            Assert.DoesNotContain("braranix-time.webmanifest", manager.Text);
            // The manager page is paired with /employee/ because its links resolve against that
            // folder, so assets/x.png is requested as /employee/assets/x.png.
            foreach (var page in new[] { Tuple.Create("/", dashboard), Tuple.Create("/employee/", employee), Tuple.Create("/employee/", manager) })
                foreach (Match reference in Regex.Matches(page.Item2.Text, "(?:href|src)=\"([^\"]+)\""))
                {
                    string path = page.Item1 + reference.Groups[1].Value;
                    Assert.True(server.Send("GET", path, key: false).Status == 200, path + " is not served");
                }
        }
    }
}

/*
 * Exercises the member mobile link and the Online sync against a running TestServer and a
 * VendorServices stub, and reads the results back from the stub's state endpoint. Small helpers do
 * the plumbing: Get fetches any URL and keeps error statuses, Post and StubState talk to the stub,
 * Club picks this server's tenant record, and WaitFor polls for background work.
 * OnlineBehindLicence must run before any sync or management test. It writes the licence file,
 * passes the online licence check once through the request override, provisions the stub and saves
 * Online as on. Several tests then wait for queued background sync or job handling before they
 * assert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

public class OnlineMobileTests
{
    /// <summary>
    /// Builds a member whose membership began a day ago and ends in 29 days, so the server reports
    /// it Active. Dates use a minute-precision local format, and the default empty token means the
    /// member has no mobile link yet.
    /// </summary>
    static Member NewMember(string id, string token = "") { return new Member { id = id, name = "Member " + id, start = DateTime.Now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm"), end = DateTime.Now.AddDays(29).ToString("yyyy-MM-ddTHH:mm"), mobileToken = token }; }

    static Response Get(string url)
    {
        // The proxy is cleared so that loopback requests go straight to the test listeners.
        var request = (HttpWebRequest)WebRequest.Create(url); request.Proxy = null;
        HttpWebResponse response;
        // A non-success status raises WebException. When that exception carries a response, the
        // response is read like a normal one so tests can assert 404 or 429. Without a response
        // the filter fails and the exception propagates.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException error) when (error.Response != null) { response = (HttpWebResponse)error.Response; }
        // The whole body is copied into memory before the response is disposed, so Response holds
        // only the status and the bytes and no open stream.
        using (response) using (var buffer = new MemoryStream()) { response.GetResponseStream().CopyTo(buffer); return new Response { Status = (int)response.StatusCode, Bytes = buffer.ToArray() }; }
    }

    static Dictionary<string, object> Post(VendorServices stub, string path, string json)
    {
        // Posts the JSON to the stub's base address plus the path and parses the reply as a JSON
        // object. A non-success status makes WebClient throw.
        using (var client = new WebClient()) return TestServer.Json(client.UploadString(stub.Stub.Address + path, json));
    }

    static Dictionary<string, object> StubState(VendorServices stub) { return TestServer.Json(stub.Get("/_stub/online/state")); }
    /// <summary>
    /// Indexes the stub's tenants map by the tenant id the server stored during provisioning.
    /// Before provisioning that key is absent and the indexer throws.
    /// </summary>
    static Dictionary<string, object> Club(VendorServices stub, TestServer s) { return (Dictionary<string, object>)((Dictionary<string, object>)StubState(stub)["tenants"])[s.Db.online.tenantId]; }
    /// <summary>
    /// Accepts whatever enumerable the JSON parser yields for an array and copies it into an array,
    /// so Length and indexing work.
    /// </summary>
    static object[] List(object value) { return ((IEnumerable)value).Cast<object>().ToArray(); }
    /// <summary>
    /// Gives the lowercase hex SHA-256 of the UTF-8 text, 64 characters long, to compare with the
    /// tokenHash values the server uploads.
    /// </summary>
    static string Digest(string text) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2"))); }

    static void WaitFor(Func<bool> condition, int seconds)
    {
        // Checks the condition every 100 ms until the deadline and then throws TimeoutException,
        // which fails the test. With seconds = 10 that allows about 100 checks.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > until) throw new TimeoutException(); Thread.Sleep(100); }
    }

    /// <summary>
    /// Gives the stand-in the club's provisioning file, then lets the seam stand for an online
    /// service that allows this studio licence, and switches Online on with a club admin.
    /// </summary>
    static void OnlineBehindLicence(TestServer s, VendorServices stub)
    {
        File.WriteAllText(Path.Combine(s.Data, "braranix-license.txt"), "TEST-STUDIO-LICENCE");
        // For this one call every online request gets ok with allowed true only for license-check,
        // so RequireOnlineLicense records the online licence as allowed. Clearing the override
        // afterwards sends later requests to the stub.
        s.Server.OnlineRequestOverride = (action, body) => new Dictionary<string, object> { { "ok", true }, { "allowed", action == "license-check" } };
        s.Call<object>("RequireOnlineLicense");
        s.Server.OnlineRequestOverride = null;
        // The provisioning file the server produces is posted to the stub, so the stub knows this
        // tenant before Online is saved.
        Post(stub, "/_stub/online/provision", (string)s.LicensedJson("/api/online/provision", new { })["content"]);
        // Saving enabled with an admin name and password switches Online on. The sync test shows
        // that this admin name is uploaded lower-cased.
        s.Licensed("/api/online/save", new { enabled = "true", adminName = "ClubAdmin", adminPassword = "club-password-1" });
    }

    [Fact]
    public void MemberLinkOpensOnlyThatMembersAccount()
    {
        // A freshly started console app's member listener, on the port after the app's, answers
        // 404 for a token no member holds.
        using (var app = ConsoleApp.Start())
            Assert.Equal(404, Get("http://127.0.0.1:" + (app.Port + 1) + "/member/" + new string('a', 64)).Status);
        using (var s = new TestServer())
        {
            s.Db.members.Add(NewMember("1001")); s.Db.members.Add(NewMember("1002"));
            var clerk = new Session { name = "clerk", role = "user", permissions = new[] { "accounting" }, expires = DateTime.MaxValue };
            // A clerk with only the accounting permission can still get a link. Asking again as
            // the default licensed session returns the same link, so the token is created once and
            // kept.
            string link = (string)s.LicensedJson("/api/mobile/link", new { memberId = "1001" }, clerk)["link"];
            Assert.Matches("^http://127\\.0\\.0\\.1:" + (s.Port + 1) + "/member/[0-9a-f]{64}$", link);
            Assert.Equal(link, s.LicensedJson("/api/mobile/link", new { memberId = "1001" })["link"]);

            // The link alone opens that member's account, and the status is computed from the
            // dates NewMember set.
            var account = Get(link).Json;
            Assert.Equal("1001", ((Dictionary<string, object>)account["member"])["id"]);
            Assert.Equal("Active", ((Dictionary<string, object>)account["member"])["status"]);
            Assert.NotNull(account["gym"]);

            // Member 1002 has no token yet, so an empty token must not open that account.
            string origin = "http://127.0.0.1:" + (s.Port + 1);
            // These five misses, the empty path plus four all-zero tokens, are enough for the next
            // request from this address to be refused with 429. That refusal happens even with the
            // valid link and shows no member data.
            Assert.Equal(404, Get(origin + "/member/").Status);
            for (int i = 0; i < 4; i++) Assert.Equal(404, Get(origin + "/member/" + new string('0', 64)).Status);
            var locked = Get(link);
            Assert.Equal(429, locked.Status);
            Assert.DoesNotContain("1001", locked.Text);
        }
    }

    [Fact]
    public void MemberPortalSettingsGateTheLink()
    {
        using (var s = new TestServer())
        {
            // This member already holds a 64-character token, so the link reuses it rather than
            // creating one.
            s.Db.members.Add(NewMember("1001", new string('b', 64)));
            Assert.Throws<Exception>(() => s.Licensed("/api/mobile/save", new { enabled = "true", publicOrigin = "http://192.168.1.5" }));
            // The trailing slash is trimmed from the saved public origin. The listener address
            // stays on loopback at the port after the server's.
            var config = s.LicensedJson("/api/mobile/save", new { enabled = "true", publicOrigin = "https://members.example/" });
            Assert.Equal("https://members.example", config["publicOrigin"]);
            Assert.Equal("127.0.0.1:" + (s.Port + 1), config["address"]);
            // The link is the public origin, then /member/, then the stored token.
            Assert.Equal("https://members.example/member/" + new string('b', 64), s.LicensedJson("/api/mobile/link", new { memberId = "1001" })["link"]);

            // With the portal off, link requests fail with a message asking to turn it on, and the
            // stored token no longer opens the account.
            s.Licensed("/api/mobile/save", new { enabled = "false" });
            Assert.Contains("Turn on", Assert.Throws<Exception>(() => s.Licensed("/api/mobile/link", new { memberId = "1001" })).Message);
            Assert.Equal(404, Get("http://127.0.0.1:" + (s.Port + 1) + "/member/" + new string('b', 64)).Status);
        }
    }

    [Fact]
    public void OnlineSaveAndCheckAreRefusedByTheServiceLicence()
    {
        using (var stub = new VendorServices())
        using (var s = new TestServer())
        {
            Assert.Equal(false, s.LicensedJson("/api/online/status", new { })["licensed"]);
            // With no override, both save and check reach the stub, which refuses this licence,
            // and each makes one license-check request.
            var refused = Assert.Throws<Exception>(() => s.Licensed("/api/online/save", new { enabled = "true", adminName = "clubadmin", adminPassword = "club-password-1" }));
            Assert.Contains("does not include BRARANIX Online", refused.Message);
            Assert.Throws<Exception>(() => s.Licensed("/api/online/check", new { }));
            // The refusal is recorded: Online stays off, licenseAllowed is false, and
            // licenseChecked holds a non-empty value.
            Assert.False(s.Db.online.enabled); Assert.False(s.Db.online.licenseAllowed); Assert.NotEqual("", s.Db.online.licenseChecked);
            // The stub logged exactly two requests, both license-check and both marked as carrying
            // authorization.
            var requests = List(StubState(stub)["requests"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(new[] { "license-check", "license-check" }, requests.Select(r => (string)r["action"]));
            Assert.All(requests, r => Assert.Equal(true, r["authorization"]));
            // Switching Online off needs no online licence.
            Assert.Equal(false, s.LicensedJson("/api/online/save", new { enabled = "false", adminName = "" })["enabled"]);
        }
    }

    [Fact]
    public void SyncUploadsClubAndMemberAccountDigests()
    {
        using (var stub = new VendorServices())
        using (var s = new TestServer())
        {
            s.Db.members.Add(NewMember("1001")); s.Db.members.Add(NewMember("1002", new string('c', 64)));
            OnlineBehindLicence(s, stub);
            Assert.True(s.Db.online.enabled);
            // The queued sync stops at the studio licence, which no test passes.
            WaitFor(() => s.Db.online.lastError == "BRARANIX GYM license is not active.", 10);
            // Because the queued sync stopped, the tenant has no uploads yet.
            Assert.Empty(List(Club(stub, s)["uploads"]));

            // A direct OnlineUpload call succeeds where the queued sync stopped. It produces one
            // upload at revision 1 with no management state.
            s.Call<object>("OnlineUpload");
            var upload = (Dictionary<string, object>)List(Club(stub, s)["uploads"]).Single();
            Assert.Equal(1, upload["revision"]);
            Assert.Null(upload["managementState"]);
            Assert.Equal("clubadmin", ((Dictionary<string, object>)upload["admin"])["name"]);
            // Accounts follow member order. Member 1001 had no token, so the upload created one,
            // and each tokenHash is the SHA-256 hex of the member's token.
            var accounts = List(upload["accounts"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(new[] { "1001", "1002" }, accounts.Select(a => (string)a["memberId"]));
            Assert.Equal(Digest(new string('c', 64)), accounts[1]["tokenHash"]);
            Assert.Equal(Digest(s.Db.members[0].mobileToken), accounts[0]["tokenHash"]);
            Assert.Null(((Dictionary<string, object>)accounts[0]["account"])["gym"]);
            // syncedTokens keeps the uploaded hashes in the same order, as the token set the
            // service accepted.
            Assert.Equal(accounts.Select(a => (string)a["tokenHash"]), s.Db.online.syncedTokens.Values);
            Assert.True(s.Db.online.connected); Assert.Equal("", s.Db.online.lastError);
            // pushReady is set later by background work, so the test polls for it.
            WaitFor(() => s.Db.online.pushReady, 10);

            // A refused upload leaves the last accepted token set in place.
            s.Db.members.Add(NewMember("1003")); s.Db.online.revision = 0;
            // With revision reset to 0 the stub refuses the upload, the call throws, and the two
            // hashes from the earlier upload remain without member 1003.
            Assert.Throws<Exception>(() => s.Call<object>("OnlineUpload"));
            Assert.Equal(2, s.Db.online.syncedTokens.Count);

            // A key the service does not know clears the stored online licence.
            s.Db.online.agentKey = "unknown";
            Assert.Throws<Exception>(() => s.Licensed("/api/online/check", new { }));
            // The failed check also clears licenseAllowed, and status then reports Online as
            // disabled.
            Assert.False(s.Db.online.licenseAllowed);
            Assert.Equal(false, s.LicensedJson("/api/online/status", new { })["enabled"]);
        }
    }

    [Fact]
    public void ManagementJobRunsOnceAsTheOnlineAdmin()
    {
        using (var stub = new VendorServices())
        using (var s = new TestServer())
        {
            OnlineBehindLicence(s, stub);
            // Management is switched on here, which the management job test needs before it queues
            // jobs.
            Assert.Equal(true, s.LicensedJson("/api/online/management", new { enabled = "true" })["managementEnabled"]);
            string tenant = s.Db.online.tenantId;
            // Two jobs are queued on the stub for this tenant: one allowed path and one path
            // outside the allow list.
            Post(stub, "/_stub/online/job", GymServer.Json().Serialize(new { tenantId = tenant, id = "job-1", path = "/api/state" }));
            Post(stub, "/_stub/online/job", GymServer.Json().Serialize(new { tenantId = tenant, id = "job-2", path = "/api/attendance/state" }));
            // The server picks jobs up in the background, so the test waits up to 15 seconds for
            // both results.
            WaitFor(() => List(Club(stub, s)["results"]).Length == 2, 15);
            var results = List(Club(stub, s)["results"]).Cast<Dictionary<string, object>>().ToArray();
            Assert.Equal(true, results[0]["ok"]);
            // The allowed job ran as a user named after the online admin with an online: prefix.
            Assert.Equal("online:clubadmin", ((Dictionary<string, object>)((Dictionary<string, object>)results[0]["result"])["user"])["name"]);
            // The second path gets an error result, and only job-1 is recorded in executedJobs.
            Assert.Equal(false, results[1]["ok"]);
            Assert.Contains("not available through online management", (string)results[1]["error"]);
            Assert.Equal(new[] { "job-1" }, s.Db.online.executedJobs);

            // The service offering the same job again does not run it again.
            Post(stub, "/_stub/online/job", GymServer.Json().Serialize(new { tenantId = tenant, id = "job-1", path = "/api/state" }));
            WaitFor(() => List(Club(stub, s)["results"]).Length == 3, 15);
            // The repeated id produces a third result with ok false and no result, and
            // executedJobs still holds job-1 once.
            var replay = (Dictionary<string, object>)List(Club(stub, s)["results"])[2];
            Assert.Equal(false, replay["ok"]); Assert.Null(replay["result"]);
            Assert.Equal(new[] { "job-1" }, s.Db.online.executedJobs);
        }
    }

    [Fact]
    public void ManagementPathAllowsOnlyListedPathsAndTheirSubPaths()
    {
        // ManagementPath is a non-public static method, so it is reached by reflection and invoked
        // with no instance.
        Func<string, bool> allowed = path => (bool)typeof(GymServer).GetMethod("ManagementPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { path });
        // Only exact listed paths pass. /api/state/x fails even though /api/state passes, and the
        // bare /api/member fails while /api/member/save passes.
        foreach (var path in new[] { "/api/state", "/api/member/save", "/api/online/management", "/api/mobile/link", "/api/plan/save" }) Assert.True(allowed(path), path);
        foreach (var path in new[] { "/api/state/x", "/api/member", "/api/update/install", "/api/attendance/state", "/api/plan/delete", "/api/recovery/send" }) Assert.False(allowed(path), path);
    }
}

/*
 * Runs the program's device jobs against a local terminal server process and checks both the
 * program's answers and what the terminal ends up storing. Terminal starts that process on a port,
 * reads its recorded state through /_stub/state and changes its behaviour through POSTs to
 * /_stub/... control paths. Add and AddMember put device and member records straight into the
 * TestServer database, and the tests then drive the HTTP API through Licensed and LicensedJson.
 * Each test owns its own terminal(s) and server through using blocks, so no state is shared
 * between tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Device jobs (connections, doors, member sync, reading people, enrollment, visit counting) run from
/// the program against the device stand-in, stubs/device/server.py.
/// </summary>
public class DeviceTests
{
    /// <summary>
    /// Default device secret shared by Add and the draft tests; any other value makes the terminal
    /// refuse the login.
    /// </summary>
    const string Password = "device-pass";

    /// <summary>The device stand-in with its control paths.</summary>
    internal sealed class Terminal : IDisposable
    {
        public readonly StubProcess Stub;
        /// <summary>
        /// Extra arguments go to the server script unchanged, for example "--also-port", "8000" to
        /// listen on a second port as well.
        /// </summary>
        public Terminal(params string[] args) { Stub = new StubProcess("device/server.py", args); }
        public int Port { get { return Stub.Port; } }
        /// <summary>
        /// Each read sends a new request, so two reads can differ; take one snapshot into a local
        /// when several values must come from the same moment.
        /// </summary>
        public Dictionary<string, object> State { get { return TestServer.Json(Stub.Get("/_stub/state")); } }
        public void Post(string path, object body)
        {
            // UploadString sends a POST by default, and WebClient throws on a non-success status,
            // so a rejected control request fails the test at this line.
            using (var client = new WebClient()) { client.Headers["Content-Type"] = "application/json"; client.UploadString(Stub.Address + path, GymServer.Json().Serialize(body)); }
        }
        public void Dispose() { Stub.Dispose(); }
    }

    /// <summary>
    /// Derives the record from the adapter name: the "hik-sdk" and "dahua-sdk" adapters get "tcp"
    /// transport and every other adapter gets "http". readerWebPort points at the same terminal
    /// port, so a web-port fallback reaches the same process. The record goes into the database
    /// without any API call.
    /// </summary>
    static Device Add(TestServer app, Terminal t, string adapter, string password = Password)
    {
        var d = new Device { id = Guid.NewGuid().ToString("N"), name = adapter + " gate", adapter = adapter, host = "127.0.0.1", port = t.Port, username = "admin", secret = password,
            transport = adapter == "hik-sdk" || adapter == "dahua-sdk" ? "tcp" : "http", doorCount = 2, doorRights = "1", capabilities = new[] { "card", "fingerprint" },
            manufacturer = adapter == "akuvox" ? "Akuvox" : adapter == "dahua-sdk" ? "Dahua" : "Hikvision", readerWebPort = t.Port };
        app.Db.devices.Add(d); return d;
    }

    /// <summary>
    /// Needs at least one device, because devices[0] becomes the primary deviceId; every device
    /// passed is listed in deviceIds. The member starts with card as its only method, and tests
    /// widen it when they need more.
    /// </summary>
    static Member AddMember(TestServer app, params Device[] devices)
    {
        var m = new Member { id = "17", name = "Sara Ahmadi", card = "1234567", start = "2026-01-01T00:00", end = "2037-06-30T23:59", methods = new[] { "card" },
            deviceId = devices[0].id, deviceIds = devices.Select(d => d.id).ToArray() };
        app.Db.members.Add(m); return m;
    }

    static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }
    /// <summary>
    /// Accepts any IEnumerable, so a JSON array arrives as object[] whatever collection type the
    /// deserializer used.
    /// </summary>
    static object[] List(object value) { return ((IEnumerable)value).Cast<object>().ToArray(); }

    [Fact]
    public void ConnectionTestReadsEachDeviceKindAndReportsAWrongPassword()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            foreach (var adapter in new[] { "hik-isapi", "hik-sdk" })
            {
                // A fresh record is added on each pass, so every adapter is tested against the
                // same terminal without state carried over from the previous check.
                var result = app.LicensedJson("/api/connection/test", new { deviceId = Add(app, t, adapter).id });
                Assert.Equal("DS-K1T671M", result["model"]);
                Assert.Equal("0", result["memberCount"]);
                Assert.All(List(result["checks"]), c => Assert.Equal(true, Map(c)["passed"]));
            }
            Assert.Equal("R29C", app.LicensedJson("/api/connection/test", new { deviceId = Add(app, t, "akuvox").id })["model"]);
            Assert.Contains("Dahua SDK login accepted", (string)app.LicensedJson("/api/connection/test", new { deviceId = Add(app, t, "dahua-sdk").id })["message"]);
            // A wrong password: the SDK login reports error 1, Akuvox its authentication message, ISAPI no response.
            Assert.Contains("Error 1.", Assert.Throws<HikConnectionLoginException>(() => app.Licensed("/api/connection/test", new { deviceId = Add(app, t, "hik-sdk", "wrong").id })).Message);
            Assert.Contains("authentication failed", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/connection/test", new { deviceId = Add(app, t, "akuvox", "wrong").id })).Message);
            Assert.Contains("Check authentication", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/connection/test", new { deviceId = Add(app, t, "hik-isapi", "wrong").id })).Message);
        }
    }

    /// <summary>
    /// A blank 64×64 bitmap encoded as JPEG; only a valid image is needed, not its content.
    /// </summary>
    static byte[] Jpeg()
    {
        using (var image = new System.Drawing.Bitmap(64, 64)) using (var jpeg = new MemoryStream()) { image.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg); return jpeg.ToArray(); }
    }

    /// <summary>
    /// Binding and releasing a loopback listener shows whether the port is free; a SocketException
    /// means something already holds it.
    /// </summary>
    static bool PortFree(int port)
    {
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; } catch (SocketException) { return false; }
    }

    [Fact]
    public void DraftDetectionTriesTheSdkPortThenIsapiAndAkuvoxProfilesInTurn()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            // Takes the password as a parameter so the same draft can be tried with the right and
            // the wrong secret.
            Func<string, Dictionary<string, object>> hik = password => app.LicensedJson("/api/connection/test-draft", new { adapter = "hik-auto", host = "127.0.0.1", port = t.Port.ToString(), transport = "http", username = "admin", password, doorCount = "2", doorRights = "1", planTemplate = "1", timeSection = "255" });
            // Detection tries port 8000 first, so the ISAPI expectation holds only when nothing
            // local occupies that port.
            bool sdkPort = PortFree(8000);
            if (sdkPort) { var isapi = hik(Password); Assert.Equal("hik-isapi", isapi["adapter"]); Assert.Equal(t.Port, isapi["port"]); }
            Func<Dictionary<string, object>> akuvox = () => app.LicensedJson("/api/connection/test-draft", new { adapter = "akuvox-auto", akuApiProfile = "auto", host = "127.0.0.1", port = t.Port.ToString(), transport = "http", username = "admin", password = Password, doorCount = "2", doorRights = "1" });
            // With the default terminal configuration the Akuvox profile probe settles on
            // "new_api"; the next two config posts show it stepping down to the other profiles.
            Assert.Equal("new_api", akuvox()["akuApiProfile"]);
            t.Post("/_stub/config", new { newApi = false });
            Assert.Equal("legacy-access", akuvox()["akuApiProfile"]);
            t.Post("/_stub/config", new { akuvoxModel = "X915S", akuvoxFirmware = "915.30.1.5" });
            var x915 = akuvox();
            // The X915 profile also reports how many relays the terminal has, here 2.
            Assert.Equal("x915-api", x915["akuApiProfile"]); Assert.Equal(2, x915["relayCount"]);
            // The SDK-port half needs 8000 to be bindable by the second terminal; when it is
            // taken, the test ends here.
            if (!sdkPort) return;
            using (var sdk = new Terminal("--also-port", "8000"))
            {
                var found = hik(Password); Assert.Equal("hik-sdk", found["adapter"]); Assert.Equal(8000, found["port"]);
                // A wrong password on the reachable SDK port is reported, not masked by the ISAPI try.
                Assert.Contains("Error 1.", Assert.Throws<HikConnectionLoginException>(() => hik("wrong")).Message);
            }
        }
    }

    [Fact]
    public void CertificateReadPinsTheAkuvoxTlsConnectionAndItsFaceUpload()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            // Reads the certificate over TLS without a pinned fingerprint; the result is then used
            // to pin it.
            var cert = app.LicensedJson("/api/connection/certificate", new { host = "127.0.0.1", transport = "https", port = t.Port.ToString() });
            // 64 uppercase hex characters, i.e. 32 bytes of digest.
            Assert.Matches("^[0-9A-F]{64}$", (string)cert["fingerprint"]);
            Assert.Contains("Terminal Stand-in", (string)cert["subject"]);
            // Switching the record to https with the fingerprint just read makes the next
            // connection test pin that exact certificate.
            var d = Add(app, t, "akuvox"); d.transport = "https"; d.akuTlsFingerprint = (string)cert["fingerprint"];
            Assert.Equal("R29C", app.LicensedJson("/api/connection/test", new { deviceId = d.id })["model"]);
            // An A05V2 on its legacy API over the pinned TLS takes the member and then a face through its web admin.
            t.Post("/_stub/config", new { akuvoxModel = "A05V2", akuvoxFirmware = "205.30.11.10" });
            // Both the profile and the model are set on the record so that AkuvoxFace.Supports
            // sees an A05V2 on the legacy profile.
            d.akuApiProfile = "legacy-access"; d.model = "A05V2";
            var m = AddMember(app, d);
            Assert.Equal("verified", app.LicensedJson("/api/member/sync", new { id = m.id, deviceId = d.id })["status"]);
            Assert.True(AkuvoxFace.Supports(d));
            Assert.True(new AkuvoxFace(d).Enroll(m, Jpeg(), false).enrolled);
            Assert.Equal("5001", Map(List(Map(t.State["akuvox"])["users"])[0])["FaceID"]);
            // A fingerprint of 64 'A's cannot match the terminal's certificate, so the pinned
            // connection must be refused.
            d.akuTlsFingerprint = new string('A', 64);
            Assert.Contains("certificate", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/connection/test", new { deviceId = d.id })).Message);
            // Only a private or loopback address is contacted.
            Assert.Contains("private IPv4", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/connection/certificate", new { host = "8.8.8.8", transport = "https", port = "443" })).Message);
        }
    }

    [Fact]
    public void DeviceRecordsSaveWithDetectionRemoveAndKeepTheCreationLicence()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            var draft = new Dictionary<string, object> { { "name", "Front" }, { "adapter", "akuvox-auto" }, { "akuApiProfile", "auto" }, { "host", "127.0.0.1" }, { "port", t.Port.ToString() }, { "transport", "http" },
                { "username", "admin" }, { "password", Password }, { "doorCount", "2" }, { "doorRights", "1" }, { "department", "1" }, { "levelIds", "" }, { "capabilities", new[] { "card" } } };
            // A draft with no id is refused with the licence renewal message before any device is
            // contacted.
            Assert.Contains("Activate or renew", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/device/save", draft)).Message);
            var d = Add(app, t, "hik-isapi"); var m = AddMember(app, d);
            // With the id of an existing record and model "auto", saving detects the device again
            // and overwrites that record in place.
            draft["id"] = d.id; draft["model"] = "auto";
            var saved = app.LicensedJson("/api/device/save", draft);
            Assert.Equal("Device detected and saved.", saved["message"]);
            // The hik-isapi record added just above now holds the detected Akuvox adapter, profile
            // and model.
            Assert.Equal("akuvox", d.adapter); Assert.Equal("new_api", d.akuApiProfile); Assert.Equal("R29C", d.model); Assert.Equal(Password, d.secret);
            // A changed configuration marks every assigned member pending, because what the device
            // holds may no longer match.
            Assert.Equal("Pending · configuration changed", m.sync);
            app.Licensed("/api/device/icons", new { deviceId = d.id, icons = new[] { "door", "entry" } });
            Assert.Equal(new[] { "door", "entry" }, d.icons);
            // "rocket" is outside the accepted icon names, so the whole request is rejected.
            Assert.ThrowsAny<Exception>(() => app.Licensed("/api/device/icons", new { deviceId = d.id, icons = new[] { "rocket" } }));
            app.Licensed("/api/defaults", new { plan = "6m" });
            Assert.Equal("6m", app.Db.defaultPlan);
            app.Licensed("/api/device/remove", new { id = d.id });
            Assert.DoesNotContain(app.Db.devices, x => x.id == d.id);
            // Removing a device also strips it from each member's deviceIds and marks those
            // members pending.
            Assert.Empty(m.deviceIds); Assert.Equal("Pending · device assignment removed", m.sync);
        }
    }

    [Fact]
    public void DoorsOpenAndReportTheirState()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            foreach (var adapter in new[] { "hik-sdk", "akuvox", "dahua-sdk", "hik-isapi" })
            {
                var d = Add(app, t, adapter);
                var doors = List(app.LicensedJson("/api/doors/list", new { deviceId = d.id })["doors"]);
                Assert.Equal(new[] { "Door 1", "Door 2" }, doors.Select(x => (string)Map(x)["name"]));
                // Opens door 2 for 4 seconds; confirm is sent as the string "true" like every
                // other form value.
                app.Licensed("/api/door/open", new { deviceId = d.id, doorId = "2", seconds = "4", confirm = "true" });
                Assert.Equal(true, Map(t.State["doorsOpen"])["2"]);
                // On hik-isapi, reading door state is refused as not enabled, so this adapter only
                // checks the open command and moves on.
                if (adapter == "hik-isapi") { Assert.Contains("not enabled", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/door/state", new { deviceId = d.id, doorId = "2" })).Message); continue; }
                var state = Map(app.LicensedJson("/api/door/state", new { deviceId = d.id, doorId = "2" })["state"]);
                // Each adapter reports relay state in its own words; door 2 was just opened and
                // door 1 never was.
                Assert.Equal(adapter == "akuvox" ? "Active" : adapter == "dahua-sdk" ? "OPEN" : "Open", state["relay"]);
                var closed = Map(app.LicensedJson("/api/door/state", new { deviceId = d.id, doorId = "1" })["state"]);
                Assert.Equal(adapter == "akuvox" ? "Inactive" : adapter == "dahua-sdk" ? "CLOSE" : "Closed", closed["relay"]);
            }
            var gate = Add(app, t, "akuvox");
            // Door 3 is beyond the record's doorCount of 2, so the command fails.
            Assert.ThrowsAny<Exception>(() => app.Licensed("/api/door/open", new { deviceId = gate.id, doorId = "3", seconds = "4", confirm = "true" }));
            // Either history entry is accepted, because the earlier opens may be logged as
            // accepted or as unknown depending on the adapter.
            Assert.Contains(app.Db.history, h => h.action == "Door outcome unknown" || h.action == "Door command accepted by device");
        }
    }

    [Fact]
    public void MemberSyncThenVerifyMatchesAndADeviceChangeReportsItsDifference()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            var devices = new[] { "hik-isapi", "akuvox", "hik-sdk", "dahua-sdk" }.Select(a => Add(app, t, a)).ToArray();
            var m = AddMember(app, devices);
            // Each device is sent to separately and read back; "verified" means what was read
            // matched what was sent.
            foreach (var d in devices) Assert.Equal("verified", app.LicensedJson("/api/member/sync", new { id = m.id, deviceId = d.id })["status"]);
            Assert.Equal("Device data matched · access untested", m.sync);
            // Sending to all assigned devices, and /api/sync/send, run each send through Operation, whose licence check stays in force.
            Assert.All(List(app.LicensedJson("/api/member/sync", new { id = m.id })["results"]), r => Assert.Contains("Activate a valid license", (string)Map(r)["message"]));
            // One snapshot taken before the changes below, so later lines can still read the
            // Akuvox user's generated ID.
            var state = t.State;
            Assert.Equal("Sara Ahmadi", Map(Map(Map(state["hik"])["users"])["17"])["name"]);
            Assert.Equal("17", Map(Map(Map(state["hik"])["cards"])["1234567"])["employeeNo"]);
            Assert.Equal("1234567", Map(List(Map(state["akuvox"])["users"])[0])["CardCode"]);
            Assert.Equal("Sara Ahmadi", Map(Map(Map(state["dahua"])["users"])["17"])["NameEx"]);
            // Changed on the device: verification names the difference and the delivery record shows it.
            t.Post("/_stub/hik/users", new { employeeNo = "17", name = "Someone Else" });
            // Changing only CardCode on the terminal's Akuvox user makes verification report the
            // card as the difference.
            t.Post("/_stub/akuvox/users", new { ID = Map(List(Map(state["akuvox"])["users"])[0])["ID"], CardCode = "999" });
            var hik = app.LicensedJson("/api/sync/verify", new { memberId = m.id, deviceId = devices[0].id });
            Assert.Equal("not-matched", hik["status"]); Assert.Equal("Member name", hik["message"]);
            Assert.Equal("Card number", app.LicensedJson("/api/sync/verify", new { memberId = m.id, deviceId = devices[1].id })["message"]);
            // The delivery records keep the last outcome per device, so each one is looked up by
            // deviceId.
            var records = List(app.LicensedJson("/api/state", new { })["syncDeliveries"]).Select(Map).ToArray();
            Assert.Equal("not-matched", records.Single(r => (string)r["deviceId"] == devices[0].id)["status"]);
            Assert.Equal("verified", records.Single(r => (string)r["deviceId"] == devices[2].id)["status"]);
            // An X915 on its legacy API keeps schedule ids and relays apart (Schedule, DoorNum); read back they still match.
            using (var x915 = new Terminal())
            {
                // The member's device list is extended so that a per-device sync to this record is
                // allowed.
                var legacy = Add(app, x915, "akuvox"); legacy.akuApiProfile = "x915-api"; m.deviceIds = m.deviceIds.Concat(new[] { legacy.id }).ToArray();
                Assert.Equal("verified", app.LicensedJson("/api/member/sync", new { id = m.id, deviceId = legacy.id })["status"]);
                Assert.Equal("1", Map(List(Map(x915.State["akuvox"])["users"])[0])["DoorNum"]);
            }
            // Sending again puts the member back; a card owned by someone else on the device stops the send before any write.
            Assert.Equal("verified", app.LicensedJson("/api/member/sync", new { id = m.id, deviceId = devices[0].id })["status"]);
            // Card 555 is registered on the terminal to employee 99, so it belongs to someone
            // else.
            t.Post("/_stub/hik/cards", new { cardNo = "555", employeeNo = "99" });
            m.card = "555"; m.name = "Sara A";
            Assert.Contains("belongs to another user", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/member/sync", new { id = m.id, deviceId = devices[0].id })).Message);
            // The user name on the terminal is unchanged, which shows the refused send wrote
            // nothing.
            Assert.Equal("Sara Ahmadi", Map(Map(Map(t.State["hik"])["users"])["17"])["name"]);
            // After a refused send the member's sync state asks for verification before a retry.
            Assert.Equal("Unknown · verify before retry", m.sync);
        }
    }

    [Fact]
    public void SyncSendsDeviceDatesInvariantlyUnderAnyCulture()
    {
        // The culture is saved first so the finally block can restore it; the test thread may run
        // other tests afterwards.
        var culture = Thread.CurrentThread.CurrentCulture;
        using (var t = new Terminal())
        using (var app = new TestServer())
            try
            {
                // th-TH uses the Thai Buddhist calendar by default, so a date formatted with the
                // current culture would show a year 543 higher; the assertions catch that.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
                var d = Add(app, t, "hik-isapi"); var aku = Add(app, t, "akuvox"); var m = AddMember(app, d, aku); m.start = "2026-01-01T08:30";
                foreach (var device in new[] { d, aku }) Assert.Equal("verified", app.LicensedJson("/api/member/sync", new { id = m.id, deviceId = device.id })["status"]);
                // The end time must keep the Gregorian year and the invariant layout, with seconds
                // added to the member's minute-precision value.
                Assert.Equal("2037-06-30T23:59:00", Map(Map(Map(Map(t.State["hik"])["users"])["17"])["Valid"])["endTime"]);
                var schedules = List(Map(t.State["akuvox"])["schedules"]).Select(Map).ToArray();
                // Compares the start date and time of the first three Akuvox schedules, plus the
                // end date and time of the third, in yyyyMMdd HH:mm form; the member's 08:30 start
                // shows only in the first schedule.
                Assert.Equal(new[] { "20260101 08:30", "20260102 00:00", "20370630 00:00", "20370630 23:59" }, schedules.Select(x => x["DateStart"] + " " + x["TimeStart"]).Concat(new[] { schedules[2]["DateEnd"] + " " + schedules[2]["TimeEnd"] }));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void ReadPeoplePagesThroughTheDeviceAndImportsDrafts()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            var d = Add(app, t, "hik-sdk");
            // Forty-five users numbered 101 to 145; the name suffix comes from i/26 and i%26, so
            // i=45 gives 'A'+1 and 'a'+19, "Person Bt", and i=1 gives "Person Ab".
            t.Post("/_stub/hik/users", Enumerable.Range(1, 45).Select(i => new { employeeNo = (100 + i).ToString(), name = "Person " + (char)('A' + i / 26) + (char)('a' + i % 26), Valid = new { beginTime = "2026-01-01T00:00:00", endTime = "2026-12-31T23:59:59" } }).ToArray());
            // Cards 5001 to 5045 map one to one onto the users, and one more card, 9999, also goes
            // to employee 101.
            t.Post("/_stub/hik/cards", Enumerable.Range(1, 45).Select(i => new { cardNo = (5000 + i).ToString(), employeeNo = (100 + i).ToString() }).Concat(new[] { new { cardNo = "9999", employeeNo = "101" } }).ToArray());
            // The read returns the rows and a token that a later import must present.
            var read = app.LicensedJson("/api/sync/read", new { deviceId = d.id });
            var rows = List(read["rows"]).Select(Map).ToArray();
            Assert.Equal(45, rows.Length);
            Assert.Equal("Person Bt", rows[44]["name"]); Assert.Equal("5045", rows[44]["card"]);
            Assert.Equal("", rows[0]["card"]);   // two cards on the device for 101: none is taken
            // A user's validity end time is carried into the row unchanged.
            Assert.Equal("2026-12-31T23:59:59", rows[0]["end"]);
            // A request the SDK tunnel does not carry (error 23) is read again over the terminal's web port.
            t.Post("/_stub/config", new { sdkUnsupported = new[] { "/ISAPI/AccessControl/CardInfo/Search" } });
            // The second read must return the same id and card pairs as the first, even though
            // card search now goes through the web port.
            Assert.Equal(rows.Select(r => r["id"] + ":" + r["card"]), List(app.LicensedJson("/api/sync/read", new { deviceId = d.id })["rows"]).Select(Map).Select(r => r["id"] + ":" + r["card"]));
            // Pointing the web port at a free port leaves the fallback with nothing to answer.
            d.readerWebPort = TestServer.FreePort();
            Assert.Contains("No successful Hikvision ISAPI response", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/sync/read", new { deviceId = d.id })).Message);
            // Imports only the chosen ids from the earlier read, by its token.
            var imported = app.LicensedJson("/api/sync/import", new { token = read["token"], ids = new[] { "102", "145" }, confirm = "true" });
            Assert.Equal(2, imported["added"]);
            var draft = app.Db.members.Single(x => x.id == "145");
            // Imported members are suspended drafts that have not been sent to any device.
            Assert.True(draft.suspended); Assert.Equal("5045", draft.card); Assert.Equal("Imported draft · not sent", draft.sync);
            // A second import with the same token is refused, even for a row not yet imported.
            Assert.ThrowsAny<Exception>(() => app.Licensed("/api/sync/import", new { token = read["token"], ids = new[] { "103" }, confirm = "true" }));
            // Akuvox and Dahua read their own records; a user count that moves mid-read cancels the Hikvision read.
            var aku = Add(app, t, "akuvox");
            // Only the user with Type "-1" is expected back; the Type "0" user is left out of the
            // read.
            t.Post("/_stub/akuvox/users", new[] { new { UserID = "7", Name = "Local One", Type = "-1", CardCode = "42" }, new { UserID = "8", Name = "Cloud One", Type = "0", CardCode = "" } });
            Assert.Equal(new[] { "7:Local One:42" }, List(app.LicensedJson("/api/sync/read", new { deviceId = aku.id })["rows"]).Select(Map).Select(r => r["id"] + ":" + r["name"] + ":" + r["card"]));
            // AddMember returns the new member, so its id is changed to "18" after it has been
            // added; Last() on the next line is that same member.
            var dahua = Add(app, t, "dahua-sdk"); AddMember(app, dahua).id = "18";
            app.Db.members.Last().name = "Dahua Member"; app.Licensed("/api/member/sync", new { id = "18" });
            Assert.Equal(new[] { "18:Dahua Member:1234567" }, List(app.LicensedJson("/api/sync/read", new { deviceId = dahua.id })["rows"]).Select(Map).Select(r => r["id"] + ":" + r["name"] + ":" + r["card"]));
        }
    }

    [Fact]
    public void EnrollmentReadsCardsAndEnrollsBiometricsOnce()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            // Marking the device as a reader with face capability lets the enrollment calls use
            // it.
            var d = Add(app, t, "hik-isapi"); d.isReader = true; d.capabilities = new[] { "card", "fingerprint", "face" };
            var m = AddMember(app, d); m.methods = new[] { "card", "fingerprint", "face" };
            var caps = app.LicensedJson("/api/enrollment/capabilities", new { deviceId = d.id, webPort = t.Port.ToString() });
            Assert.Equal(true, caps["card"]); Assert.Equal(true, caps["fingerprint"]); Assert.Equal(true, caps["face"]);
            // The terminal is told what to present next; collecting a card then returns it.
            t.Post("/_stub/present", new { card = "7654321" });
            Assert.Equal("7654321", app.LicensedJson("/api/enrollment/collect", new { deviceId = d.id, webPort = t.Port.ToString(), method = "card" })["card"]);
            var body = new { deviceId = d.id, webPort = t.Port.ToString(), method = "fingerprint", memberId = m.id, finger = "2" };
            // Fingerprint enrollment needs the member to exist on the device first, so the request
            // is refused until the sync below.
            Assert.Contains("Send this saved member", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/enrollment/collect", body)).Message);
            app.Licensed("/api/member/sync", new { id = m.id });
            t.Post("/_stub/present", new { fingerprint = "right index" });
            Assert.Equal(true, app.LicensedJson("/api/enrollment/collect", body)["enrolled"]);
            Assert.Single(List(Map(t.State["hik"])["fingerprints"]));
            // Enrolling the same finger again reports that it is already present, and the single
            // stored fingerprint checked above shows nothing was added.
            Assert.Equal(true, app.LicensedJson("/api/enrollment/collect", body)["alreadyPresent"]);
            // A face captured at the terminal is uploaded to its face library.
            t.Post("/_stub/present", new { face = Convert.ToBase64String(Jpeg()) });
            Assert.Equal(true, app.LicensedJson("/api/enrollment/collect", new { deviceId = d.id, webPort = t.Port.ToString(), method = "face", memberId = m.id, finger = "1" })["enrolled"]);
            Assert.Equal("17", Map(List(Map(t.State["hik"])["faces"])[0])["FPID"]);
            // Akuvox reads a card from a new door-log event.
            var aku = Add(app, t, "akuvox"); aku.isReader = true;
            Assert.Equal(true, app.LicensedJson("/api/enrollment/capabilities", new { deviceId = aku.id })["card"]);
            // The event is posted 1.5 seconds later so it arrives while collect is already
            // waiting; only an event newer than the start of collect is taken.
            var present = new Thread(() => { Thread.Sleep(1500); t.Post("/_stub/events", new { card = "24680", type = "Card", status = "Failed" }); });
            present.Start();
            Assert.Equal("24680", app.LicensedJson("/api/enrollment/collect", new { deviceId = aku.id, method = "card" })["card"]);
            // Join keeps the background post from outliving the terminal, which is disposed at the
            // end of the using block.
            present.Join();
        }
    }

    [Fact]
    public void EntryMonitoringCountsDeviceEventsAsVisitsAndSurvivesAFailingDevice()
    {
        using (var t = new Terminal())
        using (var t2 = new Terminal())
        using (var app = new TestServer())
        {
            // A port with nothing listening makes this monitored device fail on every poll.
            var broken = Add(app, t, "hik-isapi"); broken.port = TestServer.FreePort();
            var hik = Add(app, t, "hik-isapi"); var aku = Add(app, t2, "akuvox");
            // Points-based membership with 3 visits left; each counted visit takes one.
            var m = AddMember(app, hik, aku); m.isPoints = true; m.pointsRemaining = 3;
            foreach (var d in new[] { broken, hik, aku }) app.Licensed("/api/device/entry-monitor", new { deviceId = d.id, enabled = "true", readers = "1" });
            // Enabling hik with readers "1, 2" is rejected, so the monitor keeps its earlier
            // reader setting.
            Assert.ThrowsAny<Exception>(() => app.Licensed("/api/device/entry-monitor", new { deviceId = hik.id, enabled = "true", readers = "1, 2" }));
            // Each terminal's events share one time; the loop moves it ahead a second per
            // terminal, to now+2s and then now+3s.
            var soon = DateTimeOffset.Now.AddSeconds(1);
            // An entry on reader 1, an exit reader, a failed attempt and an unknown person: one visit per device.
            foreach (var terminal in new[] { t, t2 })
                terminal.Post("/_stub/events", new object[] { new { member = "17", reader = 1, time = (soon = soon.AddSeconds(1)).ToString("o") }, new { member = "17", reader = 2, time = soon.ToString("o") },
                    new { member = "17", reader = 1, minor = 9, status = "Failed", time = soon.ToString("o") }, new { member = "404", reader = 1, time = soon.ToString("o") } });
            var watch = Stopwatch.StartNew();
            while (app.Db.visits.Count < 2 && watch.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(250);
            // The extra second gives any wrongly counted event time to appear before the exact
            // count is checked.
            Thread.Sleep(1000);
            Assert.Equal(new[] { aku.id, hik.id }.OrderBy(x => x), app.Db.visits.Select(v => v.deviceId).OrderBy(x => x));
            // Two visits, one per device, take 3 down to 1.
            Assert.Equal(1, m.pointsRemaining);
            Assert.Contains(app.Db.history, h => h.action == "Verified entry" && h.detail == "Remaining visits: 1");
            // The failing device records its error while the working hik device keeps an empty
            // one, showing one failure does not stop the others.
            Assert.NotEqual("", broken.entryError);
            Assert.Equal("", hik.entryError);
        }
    }

    [Fact]
    public void DemoModeAnswersWithoutContactingADevice()
    {
        using (var app = new TestServer(demo: true))
        {
            // In demo mode an unreachable private address still answers with a demo detection
            // result.
            var draft = app.LicensedJson("/api/connection/test-draft", new { adapter = "hik-auto", host = "192.168.1.105", port = "80", transport = "http", username = "admin", password = "x", doorCount = "1", doorRights = "1", planTemplate = "1", timeSection = "255" });
            Assert.Equal("hik-sdk", draft["adapter"]); Assert.Contains("Demo connection only", (string)draft["message"]);
            Assert.Equal("Demo only. No device contacted.", app.LicensedJson("/api/member/sync", new { id = "1001", deviceId = "demo-gate" })["message"]);
            Assert.Contains("Demo command recorded", (string)app.LicensedJson("/api/door/open", new { deviceId = "demo-gate", doorId = "1", seconds = "3", confirm = "true" })["message"]);
            Assert.Equal("Demo", Map(app.LicensedJson("/api/door/state", new { deviceId = "demo-gate", doorId = "1" })["state"])["connect"]);
            // The certificate read is refused in demo mode instead of being simulated.
            Assert.Contains("live Windows", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/connection/certificate", new { host = "192.168.1.105", transport = "https", port = "443" })).Message);
        }
    }

    [Fact]
    public void SdkSelfTestWritesTheNativeCheck()
    {
        // A unique file in the temp folder keeps parallel runs from reading each other's output.
        string output = Path.Combine(Path.GetTempPath(), "sdk-" + Guid.NewGuid().ToString("N") + ".json");
        // Runs the built program under mono with the self-test flag and the output path, both
        // quoted so paths with spaces survive.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraranixTime.exe") + "\" --sdk-self-test \"" + output + "\"") { UseShellExecute = false };
        // Allows up to 60 seconds; a hung native load fails the test instead of blocking it
        // forever.
        using (var process = Process.Start(start)) Assert.True(process.WaitForExit(60000));
        // The file is read before it is deleted; if the process wrote nothing, the read throws and
        // the test fails.
        var result = TestServer.Json(File.ReadAllText(output)); File.Delete(output);
        Assert.Equal("Native SDK initialized", result["dahua"]); Assert.Equal("Native SDK initialized", result["hikvision"]);
        // A positive size shows the native login structure was actually laid out.
        Assert.True(Convert.ToInt32(result["hikLoginStructSize"]) > 0);
    }
}

/*
 * Runs end-to-end tests in which a TestServer calls Terminal instances on local ports. Each test
 * registers Device records that point at a terminal's port and drives the /api/attendance routes.
 * It then reads the terminal's State to see what the server wrote there. The first test takes one
 * employee through reader capability checks, capture tokens, enrolment and sharing to chosen and
 * restricted devices. The second restarts a server on saved data and checks that monitoring
 * records nothing, and the third turns terminal events into punches by manual sync and by a
 * monitoring round, then checks device health.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using Terminal = DeviceTests.Terminal;

/// <summary>
/// Attendance readers, biometrics, sharing and device sync against the device stand-in,
/// stubs/device/server.py.
/// </summary>
public class AttendanceDeviceTests
{
    // A past Monday, a workday under the default Friday weekend.
    static readonly DateTime Day = DateTime.Today.AddDays(-7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);

    /// <summary>
    /// Registers a two-door device with card and fingerprint capabilities aimed at the given local
    /// port. It returns the same instance that sits in Db.devices, so a test can later read fields
    /// the server sets on it, such as isReader and readerWebPort.
    /// </summary>
    static Device Add(TestServer app, int port, string id)
    {
        // Host, port, username and secret must be what the terminal on that port accepts. The
        // model matters for sharing: a later step changes another device's model, and its
        // fingerprint template is then refused.
        var d = new Device { id = id, name = "Gate " + id, adapter = "hik-isapi", model = "DS-K1T671M", host = "127.0.0.1", port = port, username = "admin", secret = "device-pass", transport = "http", doorCount = 2, capabilities = new[] { "card", "fingerprint" } };
        app.Db.devices.Add(d); return d;
    }

    /// <summary>
    /// Casts one decoded JSON object; it throws InvalidCastException when the value is not a
    /// dictionary.
    /// </summary>
    static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }
    /// <summary>
    /// Takes any decoded JSON array and turns each element into a dictionary through Map, so an
    /// empty array gives an empty result and a non-object element throws.
    /// </summary>
    static Dictionary<string, object>[] Rows(object value) { return ((IEnumerable)value).Cast<object>().Select(Map).ToArray(); }

    /// <summary>
    /// Follows one employee from reader setup through capture, enrolment and three shares, checking
    /// each terminal's stored users, cards, fingerprints and faces.
    /// </summary>
    [Fact]
    public void FingerprintCapturedAtAReaderIsEnrolledAndSharedWithTheCard()
    {
        using (var reader = new Terminal())
        using (var other = new Terminal())
        using (var blocked = new Terminal())
        using (var app = new TestServer())
        {
            // A non-expiring admin session used for the capture, enrol and share calls; the reader
            // setup calls go through the default licensed caller.
            var user = new Session { name = "admin", role = "admin", credentialScope = "admin-scope", expires = DateTime.MaxValue };
            // Three terminals: reader takes the capture role, other receives shared credentials,
            // and blocked is listed in the employee's device restrictions.
            var r = Add(app, reader.Stub.Port, "reader"); Add(app, other.Stub.Port, "other"); Add(app, blocked.Stub.Port, "blocked");
            app.Db.attendance.employees.Add(new Employee { id = "1001", name = "Ana Karimi", start = "2020-01-01" });
            // The access member has the same id as the employee, which is how sharing finds card
            // 7654321 and writes it to terminals under employeeNo 1001.
            app.Db.members.Add(new Member { id = "1001", name = "Ana Karimi", card = "7654321", start = "2020-01-01T00:00", end = "2037-12-31T23:59", methods = new[] { "card" } });
            // Restricting 1001 from blocked makes every share reach that device with a deny entry,
            // even when it is not among the chosen deviceIds.
            app.Db.attendance.deviceRestrictions["1001"] = new List<AttendanceDeviceRestriction> { new AttendanceDeviceRestriction { device = "blocked" } };
            // Capabilities come from the terminal's current config; with its full config it
            // reports all four methods.
            var caps = app.LicensedJson("/api/attendance/reader-capabilities", new { deviceId = "reader", webPort = reader.Stub.Port.ToString() });
            Assert.Equal(new[] { "card", "face", "fingerprint", "password" }, ((IEnumerable)caps["methods"]).Cast<string>());
            // The reader keeps only methods the terminal confirms.
            var full = Map(reader.State["config"])["caps"];
            // The full caps were kept in full above so they can be put back after this narrower
            // set is tried.
            reader.Post("/_stub/config", new { caps = new { isSupportCaptureFingerPrint = true, isSupportPassword = false } });
            // The enable is refused and its message names card and face, so the check uses the
            // terminal's current answer, not the four methods returned earlier.
            Assert.Contains("card, face", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/attendance/reader", new { deviceId = "reader", enabled = "true", methods = new[] { "fingerprint", "card", "face" } })).Message);
            // A refused enable leaves the device record as it was.
            Assert.False(r.isReader);
            reader.Post("/_stub/config", new { caps = full });
            // With the full caps back, fingerprint alone is accepted; webPort is sent as a string.
            app.Licensed("/api/attendance/reader", new { deviceId = "reader", enabled = "true", methods = new[] { "fingerprint" }, webPort = reader.Stub.Port.ToString() });
            // The server changed the very Device object that Add returned, storing the web port as
            // an int.
            Assert.True(r.isReader); Assert.Equal(reader.Stub.Port, r.readerWebPort);
            // Each call presents a finger at the terminal, then asks the server to capture and
            // returns the token; a new presentation is posted every time.
            Func<string> capture = () => { reader.Post("/_stub/present", new { fingerprint = "right index" }); return (string)app.LicensedJson("/api/attendance/capture-biometric", new { deviceId = "reader", method = "fingerprint" }, user)["token"]; };
            // Enrolling at the reader needs the employee there first.
            string token = capture();
            // The first token is refused because 1001 is not yet on the reader; a new capture is
            // taken after the share.
            Assert.Contains("share the employee first", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/attendance/enroll-biometric", new { token, id = "1001" }, user)).Message);
            // Share sends the card to the chosen devices and the block to the blocked one.
            var shared = Rows(app.LicensedJson("/api/attendance/share", new { id = "1001", deviceIds = new[] { "reader", "other" } }, user)["results"]).ToDictionary(x => (string)x["deviceId"]);
            // Every result reports verified, including the blocked device that was not chosen.
            Assert.All(shared.Values, x => Assert.Equal("verified", x["status"]));
            // The blocked device's result carries denied set to true.
            Assert.Equal(true, shared["blocked"]["denied"]);
            // The other terminal now holds the card keyed by its number and linked to employeeNo
            // 1001.
            Assert.Equal("1001", Map(Map(Map(other.State["hik"])["cards"])["7654321"])["employeeNo"]);
            var block = Map(blocked.State["hik"]);
            // On the blocked terminal the person exists with the blackList user type and no card
            // at all.
            Assert.Equal("blackList", Map(Map(block["users"])["1001"])["userType"]); Assert.Empty(Map(block["cards"]));
            token = capture();
            // Now that share has put 1001 on the reader, the same enrol call succeeds.
            Assert.Equal(true, app.LicensedJson("/api/attendance/enroll-biometric", new { token, id = "1001" }, user)["enrolled"]);
            // Exactly one template is stored on the reader.
            Assert.Single(Rows(Map(reader.State["hik"])["fingerprints"]));
            // A new capture goes with share to the other terminal; the reader keeps its own.
            token = capture();
            // Passing tokens makes share carry the capture as a credential to each chosen device.
            shared = Rows(app.LicensedJson("/api/attendance/share", new { id = "1001", deviceIds = new[] { "reader", "other" }, tokens = new[] { token } }, user)["results"]).ToDictionary(x => (string)x["deviceId"]);
            // The reader already holds 1001's template from enrolment and reports preserved; it
            // still has a single fingerprint below.
            Assert.Equal("preserved", Rows(shared["reader"]["credentials"]).Single()["status"]);
            Assert.Equal("enrolled", Rows(shared["other"]["credentials"]).Single()["status"]);
            // The restricted device gets no credential from this share.
            Assert.Empty(Rows(shared["blocked"]["credentials"]));
            var print = Rows(Map(other.State["hik"])["fingerprints"]).Single();
            Assert.Equal("1001", print["employeeNo"]);
            // The other terminal holds the same fingerData as the reader, so the template is
            // copied rather than captured twice.
            Assert.Equal(Rows(Map(reader.State["hik"])["fingerprints"]).Single()["fingerData"], print["fingerData"]);
            Assert.Empty(Rows(Map(blocked.State["hik"])["fingerprints"]));
            // Share used the capture up; another reader model takes no fingerprint template; a face
            // goes to a chosen blocked device only under its confirmed block.
            Assert.Contains("expired", Assert.ThrowsAny<Exception>(() => app.Licensed("/api/attendance/enroll-biometric", new { token, id = "1001" }, user)).Message);
            // Changing the model on the Db record takes effect on the next share with no other
            // call.
            app.Db.devices.Single(d => d.id == "other").model = "DS-K1T804";
            // A blank 64×64 bitmap encoded as JPEG and then base64 serves as the face photo; both
            // streams are disposed once the string is built.
            string face; using (var image = new System.Drawing.Bitmap(64, 64)) using (var jpeg = new System.IO.MemoryStream()) { image.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg); face = Convert.ToBase64String(jpeg.ToArray()); }
            // This time blocked is chosen along with other, with a fresh fingerprint token and the
            // face.
            shared = Rows(app.LicensedJson("/api/attendance/share", new { id = "1001", deviceIds = new[] { "other", "blocked" }, tokens = new[] { capture() }, facePhoto = face }, user)["results"]).ToDictionary(x => (string)x["deviceId"]);
            var credentials = Rows(shared["other"]["credentials"]).ToDictionary(x => (string)x["method"]);
            // With other's model changed, its fingerprint credential is refused with a message
            // about a matching reader model, while the face from the same share still enrols.
            Assert.Contains("matching reader model", (string)credentials["fingerprint"]["message"]);
            Assert.Equal("enrolled", credentials["face"]["status"]);
            // The blocked device, now chosen, gets exactly one credential: the face.
            Assert.Equal("enrolled", Rows(shared["blocked"]["credentials"]).Single()["status"]);
            // The face is stored with FPID equal to the employee id.
            Assert.Equal("1001", Rows(Map(blocked.State["hik"])["faces"]).Single()["FPID"]);
        }
    }

    /// <summary>
    /// Checks that a server restarted on saved data records no event from an enabled clock.
    /// </summary>
    [Fact]
    public void WithoutTheLicenceMonitoringRecordsNothing()
    {
        using (var t = new Terminal())
        {
            // This server is not in a using block because it is stopped by hand midway; its Data
            // path is reused below.
            var saved = new TestServer();
            Add(saved, t.Stub.Port, "d1");
            saved.Db.attendance.employees.Add(new Employee { id = "1001", name = "Ana", start = "2020-01-01" });
            // Enables a clock on d1 with reader 1 as entry and reader 2 as exit, so the restarted
            // server starts with an enabled clock.
            saved.Licensed("/api/attendance/clock", new { device = "d1", entry = "1", exit = "2", direction = "reader-map", enabled = "true" });
            // Stops the first server before the terminal gets an event, so only the restarted one
            // could pick it up.
            saved.Server.Dispose();
            // A reader 1 event for 1001 stamped now, which an enabled monitoring round would take
            // as an entry.
            t.Post("/_stub/events", new { member = "1001", reader = 1, time = DateTimeOffset.Now.ToString("o") });
            // The restarted server's first monitoring round runs at once.
            using (var app = new TestServer(data: saved.Data))
            {
                // Five seconds give the immediate first round time to run before the check.
                Thread.Sleep(5000);
                // No punch appears, even though the saved clock is enabled and the event is on the
                // terminal.
                Assert.Empty(app.Db.attendance.punches);
            }
        }
    }

    /// <summary>
    /// Turns the same terminal events into punches by manual sync, then by one monitoring round,
    /// then checks device health.
    /// </summary>
    [Fact]
    public void DeviceEventsBecomePunchesByManualSyncAndMonitor()
    {
        using (var t = new Terminal())
        using (var app = new TestServer())
        {
            Add(app, t.Stub.Port, "d1");
            app.Db.attendance.employees.Add(new Employee { id = "1001", name = "Ana", start = "2020-01-01" });
            app.Db.attendance.employees.Add(new Employee { id = "1002", name = "Ben", start = "2020-01-01" });
            // Builds one terminal event for a member and reader at an hour offset from Day in
            // local time; 8.9 hours is 08:54 and 17.1 is 17:06.
            Func<string, double, int, object> at = (member, hours, reader) => new { member, reader, time = new DateTimeOffset(Day.AddHours(hours)).ToString("o") };
            // Two entries, one exit, and an event for 9999, who is not an employee.
            t.Post("/_stub/events", new[] { at("1001", 8.9, 1), at("1002", 9.2, 1), at("1001", 17.1, 2), at("9999", 10, 1) });
            // The clock starts disabled, so only the manual syncs below add punches until it is
            // enabled.
            app.Licensed("/api/attendance/clock", new { device = "d1", entry = "1", exit = "2", direction = "reader-map", enabled = "false" });
            Func<Dictionary<string, object>> sync = () => {
                // Sync covers Day alone, with from and to both in yyyy-MM-dd form.
                app.Licensed("/api/attendance/sync/start", new { device = "d1", from = Day.ToString("yyyy-MM-dd"), to = Day.ToString("yyyy-MM-dd") });
                // Polls the status until final is true, through the shared Wait helper and its
                // limit of about 25 seconds.
                return AttendanceSyncTests.Wait(() => app.LicensedJson("/api/attendance/sync/status", new { device = "d1" }), s => Equals(s["final"], true));
            };
            var first = sync();
            // Four events read and three added, since 9999 is dropped; error is the empty string
            // on success.
            Assert.Equal(3, first["added"]); Assert.Equal(4, first["printed"]); Assert.Equal("", first["error"]);
            // Reader 1 gives in and reader 2 gives out; sorting the deviceTime strings orders them
            // in time because all have the same format and offset.
            Assert.Equal(new[] { "1001:in", "1002:in", "1001:out" }, app.Db.attendance.punches.OrderBy(p => p.deviceTime).Select(p => p.employee + ":" + p.kind));
            // All three fall on Day's work date.
            Assert.All(app.Db.attendance.punches, p => Assert.Equal(Day.ToString("yyyy-MM-dd"), p.workDate));
            var second = sync();
            // A second sync over the same day adds nothing and counts the three existing punches
            // as already present.
            Assert.Equal(0, second["added"]); Assert.Equal(3, second["alreadyPresent"]);
            // A monitoring round reads a late-delivered event past the clock's cursor.
            t.Post("/_stub/events", at("1002", 17.5, 2));
            var clock = app.Db.attendance.clocks.Single();
            // The cursor is set to 17:12, so only the 17:30 event lies past it; both fields change
            // under gate, so a monitoring round sees them together.
            lock (app.Server.gate) { clock.cursor = new DateTimeOffset(Day.AddHours(17.2)).ToString("o"); clock.enabled = true; }
            // Runs one monitoring round directly and blocks until it completes.
            app.Call<System.Threading.Tasks.Task>("MonitorAttendanceClocks").Wait();
            // Only the late event is new; the earlier events are not added again.
            Assert.Equal(4, app.Db.attendance.punches.Count);
            // The 17:30 event from reader 2 becomes an out punch for 1002.
            Assert.Equal("out", app.Db.attendance.punches.Single(p => p.employee == "1002" && p.deviceTime.Contains("T17:30")).kind);
            // Device health: the stand-in answers, a stopped one does not.
            var stopped = new Terminal(); stopped.Dispose();
            // The disposed terminal's port is registered as gone; nothing answers there.
            Add(app, stopped.Stub.Port, "gone");
            // Each device shows checking until its probe ends, so polling waits until no device is
            // checking.
            var state = AttendanceSyncTests.Wait(() => app.LicensedJson("/api/attendance/device-status", new { }), s => Rows(s["devices"]).All(d => (string)d["status"] != "checking"));
            // d1 answers and gone does not; devices are listed in the order they were added.
            Assert.Equal(new[] { "d1:online", "gone:offline" }, Rows(state["devices"]).Select(d => d["id"] + ":" + d["status"]));
        }
    }
}

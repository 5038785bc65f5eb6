/*
 * Drives the employee portal through TestServer in three ways: admin endpoints under the
 * attendance employee-portal prefix, server methods reached with Call, and the push and mail relay
 * stubs from VendorServices. Portal builds every fixture: it makes the health check echo the
 * server's own marker, saves and verifies the origin, and adds one employee with an assigned
 * email. The other helpers build on that fixture. Site and Invite create admin data, Activated and
 * the Password setup flow produce accounts, and Employee and Review call the employee and manager
 * actions directly. Received polls the push stub. Time-dependent steps replace the attendance
 * clock with EmployeeAttendanceNowOverride, and the recovery tests swap the tunnel restart and
 * health hooks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The employee portal, manager review, web push and portal recovery, started behind the licence
/// check with the code's own seams (health, tunnel restart and attendance clock overrides).
/// </summary>
public class PortalTests
{
    /// <summary>
    /// Origin is the public portal address every fixture saves. Admin is the prefix of the admin
    /// endpoints.
    /// </summary>
    const string Origin = "https://acme.workportal.example", Admin = "/api/attendance/employee-portal/";
    /// <summary>
    /// Dates come from Tehran's calendar day and are formatted with the invariant culture, so
    /// Day(0) is the day the attendance code treats as today.
    /// </summary>
    static string Day(int offset) { return AttendanceMath.TehranToday().AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    static Dictionary<string, object> Body(object value) { return TestServer.Body(value); }

    /// <summary>
    /// A server whose public portal answers its health check, with employee 1001 (email assigned).
    /// </summary>
    static TestServer Portal()
    {
        var t = new TestServer();
        // Answering with the server's own marker makes the origin look reachable, so the verify
        // call that follows succeeds without a network.
        t.Server.EmployeePortalHealthOverride = origin => t.Field<string>("employeePortalMarker");
        // The origin is saved before verify, because verify checks the saved origin.
        t.Licensed(Admin + "origin", new { origin = Origin });
        t.Licensed(Admin + "verify", null);
        t.Db.attendance.employees.Add(new Employee { id = "1001", name = "Sara", start = "2020-01-01" });
        // This assigned email is the address that invitation setup, recovery and the relay lookups
        // use.
        t.Db.attendance.employeePortal.assignedEmails["1001"] = "sara@example.com";
        return t;
    }

    static string Site(TestServer t, params string[] dates)
    {
        // Creates one site for employee 1001 with 09:00–17:00 shifts on the given dates and
        // returns the new site id. The clock tests position themselves near or outside these
        // coordinates.
        return (string)t.LicensedJson(Admin + "site", new { name = "Depot", latitude = 35.7, longitude = 51.4, radius = 100, employees = new[] { "1001" }, dates, start = "09:00", end = "17:00" })["site"];
    }

    /// <summary>
    /// An activated account on a linked phone, as setup leaves it.
    /// </summary>
    static EmployeePortalAccount Activated(TestServer t, string phone)
    {
        // The phone hash is the TokenDigest of the phone token, so MatchesPhone later accepts that
        // token. The password hash is set through the server's own routine before the account is
        // stored.
        var account = new EmployeePortalAccount { employee = "1001", email = "sara@example.com", phoneHash = t.Call<string>("TokenDigest", phone) };
        t.Call<object>("SetEmployeePasswordHash", account, "a long password 1");
        t.Db.attendance.employeePortal.accounts.Add(account);
        return account;
    }

    static object Employee(TestServer t, string path, object body, EmployeePortalAccount account)
    {
        // Dispatches an employee action by path, passing the employee record looked up from the
        // account's employee id.
        return t.Call<object>("EmployeePortalAction", "/employee/api/" + path, Body(body), t.Call<Employee>("PortalEmployee", account.employee), account);
    }

    static Dictionary<string, object> Subscription(VendorServices push) { return TestServer.Json(push.Get("/_stub/push/subscribe")); }

    static List<Dictionary<string, object>> Received(VendorServices push, Dictionary<string, object> subscription, int count)
    {
        // Reads the push stub's list for one endpoint up to 101 times, 100 ms apart, about ten
        // seconds in all. It returns as soon as count messages are there, or returns whatever
        // arrived by the last read.
        for (int i = 0; ; i++)
        {
            // The stub returns a bare JSON array, which is wrapped in an object so the parser
            // yields a dictionary.
            var list = TestServer.Json("{\"r\":" + push.Get("/_stub/push/received?endpoint=" + Uri.EscapeDataString((string)subscription["endpoint"])) + "}")["r"];
            var received = ((System.Collections.ArrayList)list).Cast<Dictionary<string, object>>().ToList();
            if (received.Count >= count || i == 100) return received;
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// What a licensed install's RecoverySettings gives: the relay with the stored licence code.
    /// </summary>
    static void RelayWithLicence(TestServer t)
    {
        // Replaces the non-public gymRecovery field with a recovery object whose settings enable
        // the relay, so verification codes go to the relay stub that Mailed reads.
        typeof(GymServer).GetField("gymRecovery", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(t.Server, new GymEmailRecovery(() => new GymRecoveryMailSettings { enabled = true, relay = true, license = "LICENCE-AS-STORED" }));
    }

    /// <summary>
    /// EmployeePasswordAction as ServeEmployeeApi calls it from a phone; linked is the new phone token.
    /// </summary>
    static Dictionary<string, object> Password(TestServer t, string path, object body, string phone, bool mobile, out string linked)
    {
        // The last argument slot receives the method's out value, and args[5] is read back after
        // the call. The user agent is a phone browser's, and mobile says whether the request
        // counts as coming from a phone.
        var args = new object[] { "/employee/api/" + path, Body(body), phone, "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0) Safari/604.1", mobile, null };
        var result = TestServer.Body(t.Call<object>("EmployeePasswordAction", args));
        linked = (string)args[5];
        return result;
    }

    /// <summary>
    /// The invitation link carries its token after the equals sign, and only that part is kept.
    /// </summary>
    static string Invite(TestServer t) { return ((string)t.LicensedJson(Admin + "account", new { employee = "1001", enabled = "true", action = "invite" })["link"]).Split('=')[1]; }

    /// <summary>
    /// Returns the last code the relay stub recorded for the employee's address.
    /// </summary>
    static string Mailed(VendorServices relay) { return (string)TestServer.Json(relay.Get("/_stub/relay/last?email=sara@example.com"))["code"]; }

    /// <summary>
    /// The admin's phone paired for manager notifications through a link, as the portal pairs it.
    /// </summary>
    static Dictionary<string, object> ManagerPhone(TestServer t, VendorServices push)
    {
        // An admin account must exist before a link code is issued. Pairing then takes two browser
        // actions with that code: key, then subscribe with the push stub's subscription. The
        // returned subscription identifies this phone for Received.
        t.Db.accounts.Add(t.Call<Account>("PasswordAccount", "admin", "manager-password", "admin", true));
        var code = t.LicensedJson(Admin + "link-notifications", null)["code"];
        t.Call<object>("EmployeeNotificationBrowser", Body(new { notificationAction = "key", pairingCode = code }), null, true);
        var phone = Subscription(push);
        phone["notificationAction"] = "subscribe"; phone["pairingCode"] = code;
        t.Call<object>("EmployeeNotificationBrowser", phone, null, true);
        return phone;
    }

    static Dictionary<string, object> Review(TestServer t, string action, object body)
    {
        // Calls the manager review action named by the prefix plus action, and unwraps the result
        // into a dictionary.
        return TestServer.Body(t.Call<object>("ManagerReviewPortal", "manager-review-" + action, Body(body), true, "", null));
    }

    static void SendPhoto(TestServer t, EmployeePortalAccount account, string site, string date, string kind)
    {
        string photo = Photo();
        // The start call announces the base64 length and returns an upload id, and chunks of up to
        // 7000 characters follow by offset. A 9000-character photo would be sent at offsets 0 and
        // 7000, with the second chunk 2000 long. The last reply must report complete.
        var start = TestServer.Body(Employee(t, "clock", new { photoAction = "start", kind, site, date, length = photo.Length }, account));
        object done = null;
        for (int offset = 0; offset < photo.Length; offset += 7000)
            done = Employee(t, "clock", new { photoAction = "chunk", upload = start["upload"], offset, chunk = photo.Substring(offset, Math.Min(7000, photo.Length - offset)) }, account);
        Assert.Equal(true, TestServer.Body(done)["complete"]);
    }

    static string Raw(int port, string request)
    {
        // Sends a raw HTTP request over TCP, so the listener and the Host header can be chosen
        // freely. ReadToEnd returns once the server closes the connection, giving the status line,
        // headers and body together.
        using (var client = new TcpClient("127.0.0.1", port))
        {
            var stream = client.GetStream(); var bytes = Encoding.ASCII.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    static string Photo()
    {
        // Encodes a blank 16 by 16 bitmap as JPEG and returns it as base64.
        using (var image = new Bitmap(16, 16)) using (var output = new MemoryStream()) { image.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg); return Convert.ToBase64String(output.ToArray()); }
    }

    [Fact]
    public void AdminSetsUpSiteShiftsAndInvitation()
    {
        using (var t = Portal())
        {
            // Creating the site also creates one shift for each of its dates.
            string site = Site(t, Day(1), Day(2));
            var shifts = t.Db.attendance.employeePortal.shifts;
            Assert.Equal(new[] { Day(1), Day(2) }, shifts.Select(s => s.date).OrderBy(d => d));
            // Saving an already saved date again keeps it; a new date is added beside it.
            Assert.Equal("Work dates are already saved.", t.LicensedJson(Admin + "shift", new { site, employee = "1001", dates = new[] { Day(1) }, start = "09:00", end = "17:00" })["message"]);
            Assert.Equal("Work dates saved.", t.LicensedJson(Admin + "shift", new { site, employee = "1001", dates = new[] { Day(1), Day(3) }, start = "09:00", end = "17:00" })["message"]);
            // The second save kept Day(1) only once and added Day(3), giving three shifts.
            Assert.Equal(new[] { Day(1), Day(2), Day(3) }, shifts.Select(s => s.date).OrderBy(d => d));
            // A 22:00 to 08:00 shift on Day(5) runs into Day(6), so a 07:00 start that day
            // overlaps it and is refused.
            t.Licensed(Admin + "shift", new { site, employee = "1001", dates = new[] { Day(5) }, start = "22:00", end = "08:00" });
            Assert.Equal("Site shifts for this employee cannot overlap.", Assert.ThrowsAny<Exception>(() => t.Licensed(Admin + "shift", new { site, employee = "1001", dates = new[] { Day(6) }, start = "07:00", end = "15:00" })).Message);

            Assert.Matches("^[0-9a-f]{64}$", Invite(t));
            var state = t.LicensedJson(Admin + "state", null);
            // State gives the portal URL as the origin plus /employee/ and marks the invited
            // account as pending.
            Assert.Equal(Origin + "/employee/", state["portalUrl"]);
            Assert.Equal(true, ((Dictionary<string, object>)((System.Collections.ArrayList)state["accounts"])[0])["invitationPending"]);

            // A deleted site stays deleted: site-update does not bring it back.
            t.Licensed(Admin + "site-delete", new { site });
            Assert.Equal("Choose a work site.", Assert.ThrowsAny<Exception>(() => t.Licensed(Admin + "site-update", new { site, name = "Depot", latitude = 35.7, longitude = 51.4, radius = 100 })).Message);
            // After the delete, the site list in state is empty.
            Assert.Empty((System.Collections.ArrayList)t.LicensedJson(Admin + "state", null)["sites"]);
        }
    }

    [Fact]
    public void EmployeeSetsUpByEmailedCodeClocksInAndSendsASitePhoto()
    {
        using (var t = Portal())
        using (var relay = new VendorServices())
        {
            RelayWithLicence(t); string site = Site(t, Day(1), Day(2)), invite = Invite(t), phone;
            // Setup takes two calls. setup-code mails a code and returns a challenge id, and setup
            // with that code links the phone. The first call shows that the email may differ in
            // case.
            var sent = Password(t, "setup-code", new { invite, email = "Sara@example.com" }, "", true, out phone);
            Password(t, "setup", new { invite, email = "sara@example.com", challengeId = sent["challengeId"], code = Mailed(relay) }, "", true, out phone);
            var account = t.Db.attendance.employeePortal.accounts.Single();
            // The new account must change its password and is linked to the phone token that setup
            // returned.
            Assert.True(account.mustChangePassword && t.Call<bool>("MatchesPhone", account, phone));
            // Changing the password from 12345678 with remember set returns a session token, and
            // FindEmployeeSession resolves that token to the same account.
            string remembered = t.Call<string>("ChangeEmployeePortalPassword", account, Body(new { currentPassword = "12345678", password = "a long password 1", confirmation = "a long password 1", remember = "true" }), DateTime.UtcNow);
            Assert.Same(account, t.Call<EmployeePortalAccount>("FindEmployeeSession", remembered, DateTime.UtcNow));

            DateTime now = AttendanceMath.Day(Day(1)).AddHours(9.5);
            // The lambda reads now at each call, so every later assignment to now moves the
            // attendance clock. It starts at 09:30 on Day(1), inside the shift.
            t.Server.EmployeeAttendanceNowOverride = () => now;
            var state = TestServer.Body(Employee(t, "state", new { }, account));
            Assert.Equal("09:00", ((Dictionary<string, object>)((System.Collections.ArrayList)state["shifts"]).Cast<object>().Single())["begin"]);
            var clock = Body(new { site, date = Day(1), kind = "in", latitude = 35.71, longitude = 51.4, accuracy = 10 });
            // Latitude 35.71 is about 1.1 km north of the site's 35.7 and is outside the area.
            // 35.7002, about 22 m away, is accepted.
            Assert.Equal("You are outside the allowed work site area.", Assert.ThrowsAny<Exception>(() => Employee(t, "clock", clock, account)).Message);
            clock["latitude"] = 35.7002;
            Employee(t, "clock", clock, account);
            // A GPS punch records its source as gps: followed by the site id.
            Assert.Equal("gps:" + site, t.Db.attendance.punches.Single().source);

            // Eight hours on, at 17:30, the clock-out is sent as a photo, which creates one
            // pending photo request.
            now = now.AddHours(8);
            SendPhoto(t, account, site, Day(1), "out");
            Func<object> photoStatus = () => ((Dictionary<string, object>)((System.Collections.ArrayList)TestServer.Body(Employee(t, "state", new { }, account))["photoRequests"])[0])["status"];
            Assert.Equal("pending", photoStatus());
            // The cleanup keeps a photo for 30 days.
            t.Server.PurgeSitePhotos(DateTime.UtcNow.AddDays(29));
            Assert.Equal("pending", photoStatus());
            // PurgeSitePhotos takes the time to purge at, so 29 days ahead keeps the request
            // pending and 31 days ahead expires it.
            t.Server.PurgeSitePhotos(DateTime.UtcNow.AddDays(31));
            Assert.Equal("expired", photoStatus());
            // Expired requests, ten with this one, leave room for the next photo.
            for (int i = 0; i < 9; i++) t.Db.attendance.employeePortal.photoRequests.Add(new SitePhotoRequest { id = "expired" + i, employee = "1001", status = "pending" });
            // The clock moves to 09:30 on Day(2), and the clock-in photo must still complete with
            // ten expired requests on record.
            now = AttendanceMath.Day(Day(2)).AddHours(9.5);
            SendPhoto(t, account, site, Day(2), "in");
            Employee(t, "leave", new { from = Day(3), to = Day(3), kind = "unpaid", reason = "Family" }, account);
            // A new leave request starts as pending.
            Assert.Equal("pending", t.Db.attendance.employeePortal.leave.Single().status);
            // The next day shows yesterday's shift and today's, once each, even when yesterday's is
            // indefinite; an indefinite shift stays listed on later days.
            t.Db.attendance.employeePortal.shifts.Single(s => s.date == Day(1)).recurrence = "indefinite";
            Func<IEnumerable<object>> shifts = () => ((System.Collections.ArrayList)TestServer.Body(Employee(t, "state", new { }, account))["shifts"]).Cast<Dictionary<string, object>>().Select(s => s["date"]);
            Assert.Equal(new[] { Day(1), Day(2) }, shifts());
            // Moving the clock one more day, to Day(3), still lists the same two shifts.
            now = now.AddDays(1);
            Assert.Equal(new[] { Day(1), Day(2) }, shifts());
        }
    }

    [Fact]
    public void ManagerReviewsPhotoAndLeaveOnThePhone()
    {
        using (var t = Portal())
        using (var push = new VendorServices())
        {
            var phone = ManagerPhone(t, push); var account = Activated(t, new string('c', 64)); string site = Site(t, Day(1), Day(2));
            // The employee clocks in by GPS at 09:30 and out by photo at 17:30, then asks for a
            // day of leave. That leaves one photo request and one leave request pending.
            t.Server.EmployeeAttendanceNowOverride = () => AttendanceMath.Day(Day(1)).AddHours(9.5);
            Employee(t, "clock", new { site, date = Day(1), kind = "in", latitude = 35.7, longitude = 51.4, accuracy = 10 }, account);
            t.Server.EmployeeAttendanceNowOverride = () => AttendanceMath.Day(Day(1)).AddHours(17.5);
            SendPhoto(t, account, site, Day(1), "out");
            Employee(t, "leave", new { from = Day(2), to = Day(2), kind = "unpaid", reason = "Family" }, account);

            var login = new Dictionary<string, object>(phone) { { "password", "wrong-password" } };
            // Five wrong passwords trip the limit, so the right password is refused on the sixth
            // try.
            for (int i = 0; i < 5; i++) Assert.Equal("Incorrect password.", Assert.ThrowsAny<Exception>(() => Review(t, "login", login)).Message);
            login["password"] = "manager-password";
            Assert.Equal("Too many attempts. Wait five minutes.", Assert.ThrowsAny<Exception>(() => Review(t, "login", login)).Message);
            // Clearing the server's failures map lifts the lockout without waiting.
            t.Field<Dictionary<string, Tuple<int, DateTime>>>("failures").Clear();
            var session = new { managerSession = Review(t, "login", login)["phoneSession"] };

            // The pending count covers the photo request and the leave request.
            Assert.Equal(2, Review(t, "requests", session)["pendingCount"]);
            Review(t, "photo", new { session.managerSession, request = t.Db.attendance.employeePortal.photoRequests.Single().id, action = "approved" });
            var leave = new { session.managerSession, id = t.Db.attendance.employeePortal.leave.Single().id, decision = "approved" };
            Review(t, "leave", leave);
            // Deciding the same leave again fails because it is no longer pending.
            Assert.Equal("Choose a pending request and decision.", Assert.ThrowsAny<Exception>(() => Review(t, "leave", leave)).Message);
            Assert.Equal(0, Review(t, "requests", session)["pendingCount"]);
            // The work-site view for Day(1) with an empty site filter lists the employee with both
            // punches.
            var work = (Dictionary<string, object>)((System.Collections.ArrayList)Review(t, "work-sites", new { session.managerSession, date = Day(1), site = "" })["employees"])[0];
            Assert.Equal("Sara", work["name"]);
            Assert.Equal(2, ((System.Collections.ArrayList)work["punches"]).Count);
            Review(t, "logout", session);
            // After logout the same manager session is rejected.
            Assert.Equal("Sign in with your BRARANIX TIME password.", Assert.ThrowsAny<Exception>(() => Review(t, "requests", session)).Message);
        }
    }

    [Fact]
    public void ADisabledManagerGetsNoCodeAndCannotPairAPhone()
    {
        using (var t = Portal())
        using (var relay = new VendorServices())
        {
            RelayWithLicence(t);
            t.Licensed(Admin + "manager-save", new { name = "lead", email = "lead@example.com", password = "manager-password", enabled = "false" });
            // For a disabled manager the email request sends nothing, so the relay stub has no
            // entry and its lookup throws.
            t.Call<object>("EmployeeNotificationBrowser", Body(new { notificationAction = "manager-email-send", email = "lead@example.com" }), null, true);
            Assert.Throws<WebException>(() => relay.Get("/_stub/relay/last?email=lead@example.com"));
            var code = t.Call<string>("NewManagerNotificationLink", "lead");
            // A link made directly for the disabled manager is refused as expired when used for
            // pairing.
            Assert.Contains("has expired", Assert.ThrowsAny<Exception>(() => t.Call<object>("EmployeeNotificationBrowser", Body(new { notificationAction = "key", pairingCode = code }), null, true)).Message);
        }
    }

    [Fact]
    public void PushesReachSubscribersWithTheirSection()
    {
        using (var t = Portal())
        using (var push = new VendorServices())
        {
            var manager = ManagerPhone(t, push); var account = Activated(t, new string('b', 64)); var phone = Subscription(push);
            // The employee's phone subscribes with its account, beside the manager phone paired
            // earlier.
            phone["notificationAction"] = "subscribe"; t.Call<object>("EmployeeNotificationBrowser", phone, account, true);

            // Today in Tehran is this computer's today or tomorrow, inside the arrival notices' window.
            string site = Site(t, Day(0), Day(1));
            t.Server.EmployeeAttendanceNowOverride = () => AttendanceMath.Day(Day(0)).AddHours(9.5);
            Employee(t, "clock", new { site, date = Day(0), kind = "in", latitude = 35.7, longitude = 51.4, accuracy = 10 }, account);
            // The clock-in notifies the manager under the punches section.
            Assert.Equal("punches", Received(push, manager, 1).Single()["section"]);
            Employee(t, "leave", new { from = Day(1), to = Day(1), kind = "unpaid", reason = "Family" }, account);
            // The leave request is the manager's second message and falls under requests.
            Assert.Equal("requests", Received(push, manager, 2)[1]["section"]);
            t.Licensed(Admin + "leave", new { id = t.Db.attendance.employeePortal.leave.Single().id, decision = "approved" });
            // The employee phone gets the site assignment, which names both dates, and then the
            // leave approval. The first message carries the portal origin as its subject.
            var received = Received(push, phone, 2);
            Assert.Equal(new[] { "sites", "requests" }, received.Select(r => r["section"]));
            Assert.Equal(new[] { "Depot: work-site shifts assigned for " + Day(0) + " — " + Day(1) + ".", "Your request was approved." }, received.Select(r => r["message"]));
            Assert.Equal(Origin, received[0]["subject"]);
        }
    }

    [Fact]
    public void PhoneLinkSessionAndLockoutRules()
    {
        using (var t = Portal())
        using (var relay = new VendorServices())
        {
            RelayWithLicence(t); string invite = Invite(t), phone;
            // With mobile false, the setup code is refused.
            Assert.Equal("Open the employee portal on your phone to link it.", Assert.ThrowsAny<Exception>(() => Password(t, "setup-code", new { invite, email = "sara@example.com" }, "", false, out phone)).Message);
            var sent = Password(t, "setup-code", new { invite, email = "sara@example.com" }, "", true, out phone);
            Password(t, "setup", new { invite, email = "sara@example.com", challengeId = sent["challengeId"], code = Mailed(relay) }, "", true, out phone);
            var account = t.Db.attendance.employeePortal.accounts.Single();
            // Recovery from a browser that is not the linked phone sends no mail and is refused.
            string other = new string('d', 64), code = Mailed(relay), ignored;
            var decoy = Password(t, "recovery-code", new { email = "sara@example.com" }, other, true, out ignored);
            // The decoy reply has the same 64-hex challenge id shape as a real one.
            Assert.Matches("^[0-9a-f]{64}$", (string)decoy["challengeId"]);
            Assert.Equal(code, Mailed(relay));
            Assert.Equal("Invalid or expired verification code.", Assert.ThrowsAny<Exception>(() => Password(t, "recovery", new { email = "sara@example.com", challengeId = decoy["challengeId"], code, password = "a long password 2", confirmation = "a long password 2" }, other, true, out ignored)).Message);

            // A manager pairs a phone by an emailed code; an admin without a recovery email is passed over.
            t.Db.accounts.Add(t.Call<Account>("PasswordAccount", "admin", "manager-password", "admin", true));
            var boss = t.Call<Account>("PasswordAccount", "boss", "manager-password", "admin", true); boss.recoveryEmail = "boss@example.com"; t.Db.attendance.employeePortal.managers.Add(boss);
            Func<object, Dictionary<string, object>> notify = data => TestServer.Body(t.Call<object>("EmployeeNotificationBrowser", Body(data), null, true));
            // This manager has a recovery email, so email-send returns a challenge and
            // email-verify with the relayed code returns a pairing link. The server keeps that
            // link under its TokenDigest, mapped to the manager name.
            var challenge = notify(new { notificationAction = "manager-email-send", email = "boss@example.com" })["result"];
            var link = notify(new { notificationAction = "manager-email-verify", email = "boss@example.com", challengeId = challenge, code = TestServer.Json(relay.Get("/_stub/relay/last?email=boss@example.com"))["code"] })["link"];
            Assert.Equal("boss", t.Field<Dictionary<string, Tuple<string, DateTime>>>("notificationLinks")[t.Call<string>("TokenDigest", link)].Item1);

            // Five wrong current passwords lock the email for five minutes from the last.
            DateTime now = DateTime.UtcNow;
            var wrong = Body(new { currentPassword = "not it", password = "a long password 3", confirmation = "a long password 3" });
            for (int i = 0; i < 5; i++)
            {
                // Each attempt is first checked as unlocked. All five fail at the same now, so the
                // lock holds at now plus 4 minutes and has lifted at now plus 5.
                Assert.False(t.Call<bool>("EmployeePasswordLocked", "sara@example.com", now));
                Assert.Equal("Current password is incorrect.", Assert.ThrowsAny<Exception>(() => t.Call<string>("ChangeEmployeePortalPassword", account, wrong, now)).Message);
            }
            Assert.True(t.Call<bool>("EmployeePasswordLocked", "sara@example.com", now.AddMinutes(4)));
            Assert.False(t.Call<bool>("EmployeePasswordLocked", "sara@example.com", now.AddMinutes(5)));

            // A remembered sign-in holds until its expiry and ends with a revocation.
            string token = t.Call<string>("ChangeEmployeePortalPassword", account, Body(new { currentPassword = "12345678", password = "a long password 4", confirmation = "a long password 4", remember = "true" }), now);
            // Dropping the first character breaks the token. The whole token resolves at 29 days
            // and not at 30, and after revocation it fails even at the issue time.
            Assert.Null(t.Call<EmployeePortalAccount>("FindEmployeeSession", token.Substring(1), now));
            Assert.Same(account, t.Call<EmployeePortalAccount>("FindEmployeeSession", token, now.AddDays(29)));
            Assert.Null(t.Call<EmployeePortalAccount>("FindEmployeeSession", token, now.AddDays(30)));
            t.Call<object>("RevokeEmployeeSessions", account);
            Assert.Null(t.Call<EmployeePortalAccount>("FindEmployeeSession", token, now));
        }
    }

    [Fact]
    public void PortalRecoveryRestartsTheTunnelAndServesTunnelledRequests()
    {
        using (var t = Portal())
        {
            bool up = false; EmployeePortalTunnel restarted = null;
            // Health echoes the marker only while up is true. The restart hook records the tunnel
            // and sets up, so a restart appears to bring the portal back.
            t.Server.EmployeePortalHealthOverride = origin => up ? t.Field<string>("employeePortalMarker") : "";
            var tunnel = t.Db.attendance.employeePortal.tunnel = new EmployeePortalTunnel { origin = Origin, host = "tunnel.example.net", user = "portal", remotePort = 20080 };
            t.Server.PortalTunnelRestartOverride = saved => { restarted = saved; up = true; };
            Func<object> recovery = () => ((Dictionary<string, object>)t.LicensedJson(Admin + "state", null)["recovery"])["status"];
            // The first check finds the portal down, restarts the saved tunnel and reports
            // reconnected. The next check finds it up and reports connected.
            t.Server.CheckPortalRecovery();
            Assert.Same(tunnel, restarted);
            Assert.Equal("reconnected", recovery());
            t.Server.CheckPortalRecovery();
            Assert.Equal("connected", recovery());
            // A tunnel saved for another origin is not restarted, and the portal loses verification.
            up = false; restarted = null; tunnel.origin = "https://old.workportal.example";
            t.Server.CheckPortalRecovery();
            Assert.Null(restarted);
            // With no restart, health stays empty, so the status is unreachable and publicReady
            // turns false.
            Assert.Equal("unreachable", recovery());
            Assert.Equal(false, t.LicensedJson(Admin + "state", null)["publicReady"]);

            // What the reverse tunnel delivers to the portal-only listener, public host included.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            Task.Run(() => t.Call<object>("AcceptPortalOnly", listener));
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string health = Raw(port, "GET /employee/health HTTP/1.1\r\nHost: acme.workportal.example\r\n\r\n");
            // The portal-only listener answers health with the marker and returns 404 for the
            // general API. The main port refuses the portal host with 403.
            Assert.StartsWith("HTTP/1.1 200", health);
            Assert.EndsWith(t.Field<string>("employeePortalMarker"), health);
            Assert.StartsWith("HTTP/1.1 404", Raw(port, "GET /api/info HTTP/1.1\r\nHost: acme.workportal.example\r\n\r\n"));
            Assert.StartsWith("HTTP/1.1 403", Raw(t.Port, "GET /employee/health HTTP/1.1\r\nHost: acme.workportal.example\r\n\r\n"));
            // The employee API behind the tunnel still asks for the studio licence.
            string api = Raw(port, "POST /employee/api/state HTTP/1.1\r\nHost: acme.workportal.example\r\nOrigin: " + Origin + "\r\nContent-Length: 2\r\n\r\n{}");
            Assert.StartsWith("HTTP/1.1 400", api);
            Assert.Contains("Activate a valid license", api);
            listener.Stop();

            // recovery-startup sets the startup flag that state reports, on and then off.
            t.Licensed(Admin + "recovery-startup", new { enabled = "true" });
            Assert.Equal(true, ((Dictionary<string, object>)t.LicensedJson(Admin + "state", null)["recovery"])["startup"]);
            t.Licensed(Admin + "recovery-startup", new { enabled = "false" });
            Assert.Equal(false, ((Dictionary<string, object>)t.LicensedJson(Admin + "state", null)["recovery"])["startup"]);
        }
    }

    /// <summary>
    /// The reverse tunnel to a real sshd (Debian's openssh-server, run as root as in CI) on port 22
    /// of 127.0.0.2, named tunnel.braranix.test in /etc/hosts while the test runs, with keys made
    /// here by ssh-keygen.
    /// </summary>
    [Fact]
    public void SavedTunnelCarriesThePortalThroughSsh()
    {
        // Two ed25519 key pairs are made with empty passphrases: host for sshd and id for the
        // client, whose public key becomes the authorized key. known_hosts pins the host key to
        // the test name, and the hosts line maps that name to 127.0.0.2.
        const string host = "tunnel.braranix.test", hosts = "/etc/hosts", line = "127.0.0.2 " + host + "\n";
        string dir = TestServer.NewFolder(); Directory.CreateDirectory(dir); Directory.CreateDirectory("/run/sshd");
        foreach (var key in new[] { "host", "id" }) Process.Start("ssh-keygen", "-q -t ed25519 -N \"\" -f " + dir + "/" + key).WaitForExit();
        File.Copy(dir + "/id.pub", dir + "/authorized_keys");
        File.WriteAllText(dir + "/known_hosts", host + " " + File.ReadAllText(dir + "/host.pub"));
        // PAM and strict modes are off and no pid file is written, so sshd runs from the temporary
        // folder. -D keeps it in the foreground and -e logs to stderr.
        File.WriteAllText(dir + "/sshd_config", "ListenAddress 127.0.0.2:22\nHostKey " + dir + "/host\nAuthorizedKeysFile " + dir + "/authorized_keys\nStrictModes no\nUsePAM no\nPidFile none\n");
        File.AppendAllText(hosts, line);
        var sshd = Process.Start("/usr/sbin/sshd", "-D -e -f " + dir + "/sshd_config");
        try
        {
            using (var t = Portal())
            {
                // A free local port is chosen for the remote forward. After the tunnel is saved
                // and restarted, a request to that port passes through sshd to the portal listener
                // and returns the marker.
                int remote = TestServer.FreePort();
                t.Licensed(Admin + "tunnel-save", new { host, user = Environment.UserName, remotePort = remote.ToString(), identityFile = dir + "/id", knownHostsFile = dir + "/known_hosts" });
                t.Call<object>("RestartPortalTunnel", t.Db.attendance.employeePortal.tunnel);
                string health = Raw(remote, "GET /employee/health HTTP/1.1\r\nHost: acme.workportal.example\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 200", health);
                Assert.EndsWith(t.Field<string>("employeePortalMarker"), health);
            }
        }
        finally { sshd.Kill(); sshd.WaitForExit(5000); File.WriteAllText(hosts, File.ReadAllText(hosts).Replace(line, "")); Directory.Delete(dir, true); }
    }

    [Fact]
    public void AddressLookupNeedsTheStudioLicence()
    {
        using (var t = Portal())
            Assert.Equal("Activate BRARANIX TIME with a Time Attendance license first.", Assert.ThrowsAny<Exception>(() => t.Licensed(Admin + "lookup", null)).Message);
    }
}

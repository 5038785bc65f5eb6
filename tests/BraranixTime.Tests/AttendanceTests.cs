/*
 * Drives the attendance jobs through TestServer.Licensed and checks both the stored Db and the
 * computed report rows. It covers pay sums, leave and holiday rules, overtime approval,
 * exceptions, employee and contract setup, the day board, backups, people import, no-show scans
 * and role checks. Employee, Punch and Report wrap the most used routes. Their defaults fix the
 * sums: a 09:00–17:00 shift, penalty 2 and salary 105600, so a missed workday costs 4800. User
 * builds sessions with a role and page list for the permission tests, and time-dependent jobs get
 * a fixed now through overrides or Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// The /api/attendance/* jobs, run behind the licence check through AttendanceOperation.
/// November 2026 starts on a Sunday; with Friday and Saturday off it has 22 workdays.
/// </summary>
public class AttendanceTests
{
    // 22 workdays × 480 minutes × 10: a day is 4800 and a minute 10.
    const decimal Salary = 105600m;

    /// <summary>
    /// Creates or updates an employee whose contract starts on the first of the test month with no
    /// end; penalty is always 2, and the route's result is returned as is.
    /// </summary>
    static object Employee(TestServer s, string id, string name, string shift = "09:00", string finish = "17:00", string weekends = "5,6", decimal salary = Salary, int paidLeaveDays = 1, string department = "")
    {
        return s.Licensed("/api/attendance/employee", new { id, name, start = "2026-11-01", end = "", shift, finish, weekends, salary, penalty = 2, paidLeaveDays, department });
    }

    static void Punch(TestServer s, string employee, string time, string kind)
    {
        // Records one manual punch with a fixed reason; time is local, in yyyy-MM-ddTHH:mm form.
        s.Licensed("/api/attendance/punch", new { employee, time, kind, reason = "manual entry" });
    }

    static List<AttendanceDay> Report(TestServer s, string from, string to, string employee = "")
    {
        // An empty employee reports everyone; the route's result is cast straight to a list of
        // AttendanceDay rows.
        return (List<AttendanceDay>)s.Licensed("/api/attendance/report", new { from, to, employee });
    }

    /// <summary>
    /// name and role get the same string, and permissions lists the pages the session may use.
    /// </summary>
    static Session User(string role, params string[] pages) { return new Session { name = role, role = role, permissions = pages, expires = DateTime.MaxValue }; }

    [Fact]
    public void ReportAndStateFollowThePunches()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi"); Employee(s, "1002", "Omid Karimi");
            // A full 09:00–17:00 day for 1001 only; 1002 has no punch that day.
            Punch(s, "1001", "2026-11-02T09:00", "in"); Punch(s, "1001", "2026-11-02T17:00", "out");
            var rows = Report(s, "2026-11-02", "2026-11-02");
            var sara = rows.Single(r => r.employee == "1001"); var omid = rows.Single(r => r.employee == "1002");
            // 480 minutes worked and nothing deducted; net 3520 is 105600 / 30, the salary spread
            // over the month's 30 days rather than its 22 workdays.
            Assert.Equal(new object[] { "present", "09:00", "17:00", 480, 0m, 3520m }, new object[] { sara.presence, sara.first, sara.last, sara.worked, sara.deduction, sara.net });
            // An absent workday deducts a full day, 480 × 10 = 4800.
            Assert.Equal(new object[] { "absent", 4800m }, new object[] { omid.presence, omid.deduction });
            var state = s.LicensedJson("/api/attendance/state", new { });
            Assert.Equal(2, ((System.Collections.ArrayList)state["employees"]).Count);
            Assert.Equal(2, ((System.Collections.ArrayList)state["punches"]).Count);
            // The next id follows the highest one used, 1002 + 1.
            Assert.Equal("1003", state["nextEmployeeId"]);
        }
    }

    [Fact]
    public void PayrollChargesLateAndEarlyMinutesAndOvernightShifts()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi");
            // 30 days × 480 minutes: a minute of the night shift is 1.
            Employee(s, "1002", "Omid Karimi", "22:00", "06:00", "", 14400m);
            // The multiplier is sent as a string with a dot; a comma form is refused further down.
            s.Licensed("/api/attendance/late-arrival/settings", new { multiplier = "1.5" });
            // In at 09:20 against a 09:00 start gives 20 late minutes.
            Punch(s, "1001", "2026-11-03T09:20", "in"); Punch(s, "1001", "2026-11-03T17:00", "out");
            // Out at 16:30 against a 17:00 finish gives 30 early minutes.
            Punch(s, "1001", "2026-11-04T09:00", "in"); Punch(s, "1001", "2026-11-04T16:30", "out");
            // The night shift's out punch falls on the next calendar day.
            Punch(s, "1002", "2026-11-02T22:10", "in"); Punch(s, "1002", "2026-11-03T06:00", "out");
            // Under a culture with another calendar the date keys stay Gregorian.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, which changes the year in
            // culture-sensitive date formatting.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            List<AttendanceDay> rows;
            // The culture is restored in finally, so a failing report does not leave it on the
            // test thread.
            try { rows = Report(s, "2026-11-02", "2026-11-04"); } finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            // Picks the single row for one employee and one yyyy-MM-dd date; it throws when there
            // is none or more than one.
            Func<string, string, AttendanceDay> row = (id, date) => rows.Single(r => r.employee == id && r.date == date);
            // Late minutes use the late-arrival multiplier 1.5: 20 × 1.5 × 10.
            Assert.Equal(new object[] { 20, 0, 20, 300m }, new object[] { row("1001", "2026-11-03").late, row("1001", "2026-11-03").early, row("1001", "2026-11-03").missing, row("1001", "2026-11-03").deduction });
            // 30 minutes early, 5 excused by the grace, the rest at the employee penalty 2.
            Assert.Equal(new object[] { 0, 25, 25, 500m }, new object[] { row("1001", "2026-11-04").late, row("1001", "2026-11-04").early, row("1001", "2026-11-04").missing, row("1001", "2026-11-04").deduction });
            // The night shift keeps its morning punch on the day it started.
            var night = row("1002", "2026-11-02");
            // 22:10 in and 06:00 out give 470 minutes worked and 10 late; at multiplier 1.5 and 1
            // per minute the deduction is 10 × 1.5 × 1 = 15.
            Assert.Equal(new object[] { "present", "22:10", "06:00", 470, 10, 15m }, new object[] { night.presence, night.first, night.last, night.worked, night.late, night.deduction });
            // The next day's row has no first punch, since the 06:00 out was placed on the day the
            // shift began.
            Assert.Equal("", row("1002", "2026-11-03").first);
        }
    }

    [Fact]
    public void PaidLeaveQuotaHolidaysAndApprovedOvertime()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi");
            // Two paid dates in one request, against a quota of one paid day a month.
            s.Licensed("/api/attendance/assign-leave", new { employee = "1001", kind = "paid", reason = "family", dates = new[] { "2026-11-05", "2026-11-08" } });
            // Unpaid leave costs a full day.
            s.Licensed("/api/attendance/assign-leave", new { employee = "1001", kind = "unpaid", reason = "", dates = new[] { "2026-11-09" } });
            // The same holiday date given twice creates one holiday entry.
            s.Licensed("/api/attendance/holidays", new { dates = new[] { "2026-11-10", "2026-11-10" }, reason = "National day" });
            // Ten hours at work, two past the 17:00 finish.
            Punch(s, "1001", "2026-11-12T09:00", "in"); Punch(s, "1001", "2026-11-12T19:00", "out");
            // The approval window is 90 minutes, but maxMinutes caps it at 60.
            s.Licensed("/api/attendance/approve-overtime", new { employee = "1001", from = "2026-11-12T17:00", to = "2026-11-12T18:30", maxMinutes = 60, reason = "stock count" });
            var rows = Report(s, "2026-11-05", "2026-11-12").ToDictionary(r => r.date);
            // One paid day a month: the second is over the quota and is deducted like unpaid leave.
            Assert.Equal(new object[] { "leave", 0m, 1, 0 }, new object[] { rows["2026-11-05"].presence, rows["2026-11-05"].deduction, rows["2026-11-05"].paidLeaveUsed, rows["2026-11-05"].paidLeaveRemaining });
            // The second paid day counts once in paidLeaveOverQuota.
            Assert.Equal(new object[] { "leave", 4800m, 1 }, new object[] { rows["2026-11-08"].presence, rows["2026-11-08"].deduction, rows["2026-11-08"].paidLeaveOverQuota });
            Assert.Equal(4800m, rows["2026-11-09"].deduction);
            // A holiday on a workday is off and costs nothing.
            Assert.Equal(new object[] { "off", 0m }, new object[] { rows["2026-11-10"].presence, rows["2026-11-10"].deduction });
            Assert.Single(s.Db.attendance.exceptions, x => x.kind == "holiday");
            // 120 minutes after the shift, 60 approved at 1.5.
            Assert.Equal(new object[] { 60, 60, 900m }, new object[] { rows["2026-11-12"].extra, rows["2026-11-12"].unapproved, rows["2026-11-12"].overtimePay });
            // A second approval that overlaps the first window is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/approve-overtime", new { employee = "1001", from = "2026-11-12T18:00", to = "2026-11-12T19:00", maxMinutes = 60, reason = "overlap" }));
            s.Licensed("/api/attendance/revoke-overtime", new { id = s.Db.attendance.approvals[0].id, reason = "mistake" });
            // With the approval revoked, the same two hours past the finish give no extra at all.
            Assert.Equal(0, Report(s, "2026-11-12", "2026-11-12")[0].extra);
            // Leave only on workdays inside the contract, and never over another entry.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/assign-leave", new { employee = "1001", kind = "paid", reason = "", dates = new[] { "2026-11-06" } }));
            // The second already carries paid leave.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/assign-leave", new { employee = "1001", kind = "paid", reason = "", dates = new[] { "2026-11-05" } }));
        }
    }

    /// <summary>
    /// Checks that a fine and a leave can share a day, a second leave cannot, and removing the
    /// leave restores the day.
    /// </summary>
    [Fact]
    public void ExceptionsAreAddedOnceAndRemoved()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi");
            // A fine and a paid leave may share one day.
            s.Licensed("/api/attendance/exception", new { employee = "1001", date = "2026-11-02", kind = "fine", amount = 1000, reason = "broken key" });
            s.Licensed("/api/attendance/exception", new { employee = "1001", date = "2026-11-02", kind = "paid", amount = 0, reason = "doctor" });
            // A second leave kind on the same day is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/exception", new { employee = "1001", date = "2026-11-02", kind = "unpaid", amount = 0, reason = "twice" }));
            // An exception with an empty employee is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/exception", new { employee = "", date = "2026-11-02", kind = "fine", amount = 1, reason = "nobody" }));
            var day = Report(s, "2026-11-02", "2026-11-02")[0];
            // The paid leave keeps the day's 3520 net and the fine is taken from it: 3520 − 1000 =
            // 2520.
            Assert.Equal(new object[] { "leave", 1000m, 3520m - 1000m }, new object[] { day.presence, day.fine, day.net });
            s.Licensed("/api/attendance/remove-exception", new { id = s.Db.attendance.exceptions.Single(x => x.kind == "paid").id });
            // With the leave removed and no punches, the day is absent again.
            Assert.Equal("absent", Report(s, "2026-11-02", "2026-11-02")[0].presence);
        }
    }

    [Fact]
    public void EmployeeSetupWithDepartmentShiftAndPhoto()
    {
        using (var s = new TestServer())
        {
            s.Licensed("/api/attendance/department", new { name = "Sales" });
            // Department names must differ in more than letter case.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/department", new { name = "SALES" }));
            // The employee's department is accepted in another case.
            Employee(s, "1001", "Sara Ahmadi", department: "sales");
            // A door device that the new member can be assigned to.
            s.Db.devices.Add(new Device { id = "door1", name = "Door" });
            string png;
            // A blank 64×64 PNG in base64 serves as the profile photo.
            using (var image = new System.Drawing.Bitmap(64, 64)) using (var buffer = new MemoryStream()) { image.Save(buffer, System.Drawing.Imaging.ImageFormat.Png); png = Convert.ToBase64String(buffer.ToArray()); }
            // One save also sets up the access member: card, generated access code, device, portal
            // email and photo.
            s.Licensed("/api/attendance/employee", new { id = "1002", name = "Omid Karimi", start = "2026-11-01", end = "", card = "123456", generateAccessCode = "true", deviceIds = new[] { "door1" }, portalEmail = "omid@example.com", profilePhoto = png });
            var member = s.Db.members.Single(m => m.id == "1002");
            Assert.Equal(new object[] { "123456", "door1", "omid@example.com" }, new object[] { member.card, member.deviceId, s.Db.attendance.employeePortal.assignedEmails["1002"] });
            // The generated access code is six digits.
            Assert.Matches("^[0-9]{6}$", member.accessPassword);
            // The photo is stored as a JPEG.
            Assert.StartsWith("data:image/jpeg;base64,/9j/", (string)s.LicensedJson("/api/attendance/employee-photo", new { id = "1002" })["photo"]);
            // An empty id creates a new shift template.
            s.Licensed("/api/attendance/shift", new { id = "", name = "Evening", shift = "14:00", finish = "22:00", weekends = "5" });
            var shift = s.Db.attendance.shifts.Single(x => x.name == "Evening");
            // Assigning shiftId copies the template's times and weekends onto the employee.
            s.Licensed("/api/attendance/employee", new { id = "1002", name = "Omid Karimi", start = "2026-11-01", end = "", shiftId = shift.id });
            Assert.Equal(new[] { "14:00", "22:00", "5" }, new[] { s.Db.attendance.employees[1].shift, s.Db.attendance.employees[1].finish, s.Db.attendance.employees[1].weekends });
            // Removing "SALES" removes "Sales" and clears the employee's "sales".
            s.Licensed("/api/attendance/department/remove", new { name = "SALES" });
            Assert.Empty(s.Db.attendance.departments); Assert.Equal("", s.Db.attendance.employees[0].department);
            // Saving a location renames the gym record.
            s.Licensed("/api/attendance/location", new { name = "Main office", address = "Erbil", phone = "" });
            Assert.Equal("Main office", s.Db.gym.name);
            // An employee without a photo gets an empty string; an unknown id throws.
            Assert.Equal("", s.LicensedJson("/api/attendance/employee-photo", new { id = "1001" })["photo"]);
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/employee-photo", new { id = "9999" }));
            // A comma as decimal separator is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/late-arrival/settings", new { multiplier = "1,5" }));
        }
    }

    /// <summary>
    /// Checks the day board's punch list, roster statuses and no-shows, plus who may read it and
    /// for which dates.
    /// </summary>
    [Fact]
    public void DayBoardListsThatDaysLivePunchesAndRoster()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi"); Employee(s, "1002", "Omid Karimi");
            // Fixes now at noon on the day after the board date, so that date is past and the date
            // two days later is in the future.
            s.Server.EmployeeAttendanceNowOverride = () => new DateTime(2026, 11, 3, 12, 0, 0);
            // One request punches both employees at the same time.
            var saved = s.LicensedJson("/api/attendance/punch", new { employees = new[] { "1001", "1002" }, time = "2026-11-02T09:10", kind = "in", reason = "paper sheet" });
            Assert.Equal(2, saved["saved"]);
            // Repeating the identical batch saves nothing.
            Assert.Equal(0, s.LicensedJson("/api/attendance/punch", new { employees = new[] { "1001", "1002" }, time = "2026-11-02T09:10", kind = "in", reason = "paper sheet" })["saved"]);
            // A 17:00 in that should have been out, and a punch on the next day.
            Punch(s, "1001", "2026-11-02T17:00", "in"); Punch(s, "1001", "2026-11-03T09:00", "in");
            var wrong = s.Db.attendance.punches.Single(p => p.time == "2026-11-02T17:00");
            // previous must match the punch's current kind; the correction flips in to out.
            s.Licensed("/api/attendance/correct-direction", new { id = wrong.id, previous = "in" });
            Assert.Equal("out", wrong.kind);
            // Repeating with previous set to in now fails, because the kind is out.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/correct-direction", new { id = wrong.id, previous = "in" }));
            // Voiding 1002's only punch leaves 1002 with no attendance that day.
            s.Licensed("/api/attendance/void", new { id = s.Db.attendance.punches.Single(p => p.employee == "1002").id, reason = "wrong person" });
            // A pending absence request for 1002 on the board date is added directly to the store.
            s.Db.attendance.employeePortal.leave.Add(new EmployeeLeaveRequest { id = "a1", employee = "1002", from = "2026-11-02", to = "2026-11-02", kind = "absence" });
            var board = s.LicensedJson("/api/attendance/punches/day", new { date = "2026-11-02" });
            // Only that date's live punches are listed, newest first; the voided punch and the
            // next-day punch are left out.
            Assert.Equal(new[] { "2026-11-02T17:00", "2026-11-02T09:10" }, ((System.Collections.ArrayList)board["punches"]).Cast<Dictionary<string, object>>().Select(p => (string)p["time"]));
            var roster = ((System.Collections.ArrayList)board["rows"]).Cast<Dictionary<string, object>>().ToDictionary(r => (string)r["id"]);
            // A first punch at 09:10 against a 09:00 shift makes 1001 late; the shift is shown
            // with an en dash.
            Assert.Equal(new object[] { "late", "1001", "09:00–17:00", "09:10", "17:00" }, new[] { "status", "code", "shift", "first", "last" }.Select(k => roster["1001"][k]));
            Assert.Equal("absent", roster["1002"]["status"]);
            // One no-show is listed.
            Assert.Single((System.Collections.ArrayList)board["noShows"]);
            // Accounting reads the board without the no-shows; the future is refused.
            var accounting = s.LicensedJson("/api/attendance/punches/day", new { date = "2026-11-02" }, User("staff", "accounting"));
            // An accounting session gets the board with no no-shows.
            Assert.Empty((System.Collections.ArrayList)accounting["noShows"]);
            // Two days after the board date lies after now and is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/punches/day", new { date = "2026-11-04" }));
            // A session with only the add page may not read the board.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/punches/day", new { date = "2026-11-02" }, User("staff", "add")));
        }
    }

    /// <summary>
    /// Checks saving, reading and attaching a contract, and which roles may do each.
    /// </summary>
    [Fact]
    public void ContractDetailsAndPdf()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi");
            s.Licensed("/api/attendance/contract/save", new { id = "1001", reference = "C-7", employer = "Braranix", jobTitle = "Trainer", workplace = "Erbil", template = "employment", terms = "Works five days a week." });
            // A minimal file that starts with the PDF header, in base64.
            var pdf = Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<<>>\nendobj\n%%EOF\n"));
            s.Licensed("/api/attendance/contract/attachment/save", new { id = "1001", fileName = "contract.pdf", base64 = pdf });
            // Accounting may read the contract.
            var read = s.LicensedJson("/api/attendance/contract", new { id = "1001" }, User("staff", "accounting"));
            Assert.Equal(true, read["hasContract"]);
            Assert.Equal(new object[] { "C-7", "Trainer", "contract.pdf" }, new[] { "reference", "jobTitle", "pdfName" }.Select(k => ((Dictionary<string, object>)read["contract"])[k]));
            // The attachment comes back as the same base64 string.
            Assert.Equal(pdf, s.LicensedJson("/api/attendance/contract/attachment", new { id = "1001" })["base64"]);
            // portrait.photo is empty because 1001 has no profile photo.
            Assert.Equal("", ((Dictionary<string, object>)s.LicensedJson("/api/attendance/contract", new { id = "1001" })["portrait"])["photo"]);
            // Content without the PDF header is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/contract/attachment/save", new { id = "1001", fileName = "contract.pdf", base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("not a pdf at all, no header")) }));
            // Empty employer, job title and workplace under the other template are refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/contract/save", new { id = "1001", reference = "C-7", employer = "", jobTitle = "", workplace = "", template = "other", terms = "x" }));
            // Accounting may read but not save.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/contract/save", new { id = "1001" }, User("staff", "accounting")));
        }
    }

    [Fact]
    public void ContractTermsMarkupIsSavedAndReadBack()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi");
            // The terms markup may hold the EmployeeName placeholder element.
            const string markup = "<div>Employee: <EmployeeName /></div>";
            Func<string, object> save = termsMarkup => s.Licensed("/api/attendance/contract/save", new { id = "1001", reference = "C-7", employer = "Braranix", jobTitle = "Trainer", workplace = "Erbil", template = "employment", terms = "Employee: Sara Ahmadi", termsMarkup });
            save(markup);
            // The markup is read back unchanged.
            Assert.Equal(markup, ((Dictionary<string, object>)s.LicensedJson("/api/attendance/contract", new { id = "1001" })["contract"])["termsMarkup"]);
            // A script element is refused with exactly this message.
            Assert.Equal("The contract text contains unsupported formatting.", Assert.Throws<Exception>(() => save("<div><script /></div>")).Message);
        }
    }

    [Fact]
    public void BackupTicketDownloadsTheStoreOnce()
    {
        using (var s = new TestServer())
        {
            // Setup with an admin name and password must succeed before the backup route is used.
            Assert.Equal(200, s.Post("/api/setup", new { name = "admin", password = "correct horse", confirmation = "correct horse", skipRecovery = "true" }).Status);
            Employee(s, "1001", "Sara Ahmadi");
            // The backup job returns a download URL.
            var url = (string)s.LicensedJson("/api/attendance/backup", new { })["url"];
            // Fetched with key set to false; the body is the whole gym.bin store file from the
            // data folder.
            var first = s.Send("GET", url, key: false);
            Assert.Equal(200, first.Status);
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Data, "gym.bin")), first.Bytes);
            // What TimeDashboardWindow.SaveAttendanceBackup accepts: octet-stream with its exact length.
            Assert.Equal(new[] { "application/octet-stream", first.Bytes.Length.ToString() }, new[] { first.Headers["Content-Type"], first.Headers["Content-Length"] });
            // A second fetch of the same URL is refused with 403.
            Assert.Equal(403, s.Send("GET", url, key: false).Status);
        }
    }

    /// <summary>
    /// Checks that a device's people list is previewed against existing employees and that its
    /// token can be used for one import only.
    /// </summary>
    [Fact]
    public void PeopleFromADeviceArePreviewedAndImportedOnce()
    {
        using (var s = new TestServer())
        {
            s.Db.devices.Add(new Device { id = "door1", name = "Door" });
            Employee(s, "1001", "Sara Ahmadi");
            // The device reports three people: one already an employee, one new, and one whose id
            // is not numeric.
            s.Server.AttendancePeopleOverride = device => new List<ImportCandidate> { new ImportCandidate { id = "1001", name = "Sara Ahmadi" }, new ImportCandidate { id = "2040", name = "Rawa Aziz" }, new ImportCandidate { id = "x9", name = "Bad Id" } };
            var preview = s.LicensedJson("/api/attendance/people/preview", new { device = "door1" });
            var rows = ((System.Collections.ArrayList)preview["rows"]).Cast<Dictionary<string, object>>().ToArray();
            // The preview lists 1001 as existing and 2040 as new, and leaves x9 out.
            Assert.Equal(new object[] { "1001", true, "2040", false }, rows.SelectMany(r => new[] { r["id"], r["exists"] }));
            var result = s.LicensedJson("/api/attendance/people/import", new { token = preview["token"], ids = new[] { "1001", "2040" } });
            // 1001 is skipped and 2040 added.
            Assert.Equal(new object[] { 1, 1 }, new[] { result["added"], result["skipped"] });
            var imported = s.Db.attendance.employees.Single(e => e.id == "2040");
            // Imported employees start inactive, and nextEmployeeId moves past the imported id, to
            // 2040 + 1.
            Assert.Equal(new object[] { "Rawa Aziz", false, 2041L }, new object[] { imported.name, imported.active, s.Db.attendance.nextEmployeeId });
            // The imported employee's default shift is reported like any other.
            Assert.Single(Report(s, DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.ToString("yyyy-MM-dd"), "2040"));
            // The preview token works once; a second import with it is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/people/import", new { token = preview["token"], ids = new[] { "2040" } }));
        }
    }

    /// <summary>
    /// Checks that the absence scan raises one pending absence after the finish, and that a
    /// reviewed one is neither decided again nor raised again.
    /// </summary>
    [Fact]
    public void NoShowRaisesOneAbsenceThatStaysPendingUntilReviewed()
    {
        using (var s = new TestServer())
        {
            // No weekends, so the scan date is a workday for both.
            Employee(s, "1001", "Sara Ahmadi", weekends: "");
            Employee(s, "1002", "Omid Karimi", weekends: "");
            // Only 1002 punches in.
            Punch(s, "1002", "2026-11-01T09:00", "in");
            // At 16:00, before the 17:00 finish, no absence is raised.
            s.Call<object>("ScanAttendanceAbsences", new DateTime(2026, 11, 1, 16, 0, 0));
            Assert.Empty(s.Db.attendance.employeePortal.leave);
            // At 17:30 1001's absence is raised, and the 17:45 scan does not raise it again.
            s.Call<object>("ScanAttendanceAbsences", new DateTime(2026, 11, 1, 17, 30, 0));
            s.Call<object>("ScanAttendanceAbsences", new DateTime(2026, 11, 1, 17, 45, 0));
            var alert = Assert.Single(s.Db.attendance.employeePortal.leave);
            // The absence is a pending request for 1001 on that day.
            Assert.Equal(new[] { "1001", "2026-11-01", "absence", "pending" }, new[] { alert.employee, alert.from, alert.kind, alert.status });
            var count = s.LicensedJson("/api/attendance/employee-portal/pending-count", new { });
            Assert.Equal(1, count["pending"]);
            Assert.Equal("Sara Ahmadi", ((Dictionary<string, object>)count["absence"])["name"]);
            // Approving turns it into a paid leave exception that uses the monthly day.
            var review = s.LicensedJson("/api/attendance/employee-portal/leave", new { id = alert.id, decision = "approved" });
            Assert.Equal("Approved. One day of paid leave was used.", review["message"]);
            Assert.Equal("approved", alert.status);
            Assert.Single(s.Db.attendance.exceptions, x => x.employee == "1001" && x.kind == "paid" && x.date == "2026-11-01");
            // A reviewed request cannot be decided again.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/employee-portal/leave", new { id = alert.id, decision = "rejected" }));
            s.Call<object>("ScanAttendanceAbsences", new DateTime(2026, 11, 1, 18, 0, 0));
            // A later scan leaves the reviewed request as the only one.
            Assert.Equal("approved", Assert.Single(s.Db.attendance.employeePortal.leave).status);
        }
    }

    /// <summary>
    /// Checks that an event after the finish of an overnight shift joins the shift still open from
    /// the evening before.
    /// </summary>
    [Fact]
    public void AnAlternatePunchJoinsTheOpenOvernightShift()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi", "20:00", "04:00", "");
            var employee = s.Db.attendance.employees[0];
            // An open in punch at 20:00 from door1.
            var open = new[] { new Punch { employee = "1001", time = "2026-11-02T20:00", kind = "in", source = "door1" } };
            // Places an event at 04:30 the next morning, half an hour past the 04:00 finish, given
            // the open punch.
            var shift = s.Call<EmployeeSiteShift>("DeviceAttendanceShift", employee, null, (int?)null, 0, new DateTimeOffset(new DateTime(2026, 11, 3, 4, 30, 0)), "", open);
            // It joins the shift that began the evening before.
            Assert.Equal("2026-11-02", shift.date);
        }
    }

    /// <summary>
    /// Checks that roles limit which routes and fields a session gets, that bad input is refused
    /// before anything is stored, and that HTTP calls need an active licence.
    /// </summary>
    [Fact]
    public void RolesAndTheLicenceGuardTheRouter()
    {
        using (var s = new TestServer())
        {
            Employee(s, "1001", "Sara Ahmadi");
            // Archive reads cut-down report rows; it may not write.
            var archive = User("staff", "archive");
            // The archive rows are serialised and parsed back to see which fields reach the
            // client.
            var cut = TestServer.Json(GymServer.Json().Serialize(new { rows = s.Licensed("/api/attendance/report", new { from = "2026-11-02", to = "2026-11-02", employee = "" }, archive) }));
            // deduction is not among them.
            Assert.False(((Dictionary<string, object>)((System.Collections.ArrayList)cut["rows"])[0]).ContainsKey("deduction"));
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/contract", new { id = "1001" }, archive));
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/holidays", new { dates = new[] { "2026-11-10" }, reason = "National day" }, User("staff", "accounting")));
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/state", new { }, User("staff", "add")));
            // One date is not in yyyy-MM-dd form, so the whole request fails.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/holidays", new { dates = new[] { "2026-11-10", "11/10/2026" }, reason = "National day" }));
            // Nothing was stored, not even the valid date.
            Assert.Empty(s.Db.attendance.exceptions);
            // A range of just over a year is refused.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/report", new { from = "2026-01-01", to = "2027-01-02", employee = "" }));
            // An unknown route throws.
            Assert.Throws<Exception>(() => s.Licensed("/api/attendance/nothing", new { }));
            // Over HTTP, a signed-in admin without an active licence is refused.
            s.Post("/api/setup", new { name = "admin", password = "correct horse", confirmation = "correct horse", skipRecovery = "true" });
            // A plain HTTP post after setup, without going through Licensed.
            var refused = s.Post("/api/attendance/report", new { from = "2026-11-02", to = "2026-11-02", employee = "" });
            // The refusal is a 400 with activationRequired set to true.
            Assert.Equal(400, refused.Status); Assert.Equal(true, refused.Json["activationRequired"]);
        }
    }
}

/*
 * Serves the employee portal's JSON API over a raw network stream. ServeEmployeeApi checks the
 * Origin header and body size, parses the JSON body, and routes it to one of several handlers:
 * manager-review and notification handlers, the setup/recovery flow in EmployeePasswordAction,
 * sign-in, or, for a live session, logout, password change or EmployeePortalAction. Sessions live
 * in the shared employeeSessions dictionary, keyed by the session cookie's token. Every
 * authenticated path also needs a phone cookie whose digest matches the account's phoneHash. The
 * remaining helpers read and write cookies and decide whether the configured portal address may be
 * shown.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

partial class GymServer : IDisposable
{
    /// <summary>
    /// Runs after the session, phone and must-change-password checks in ServeEmployeeApi. It
    /// returns an anonymous object for the caller to serialize, and it reports user errors by
    /// throwing exceptions whose messages are meant for the employee.
    /// </summary>
    object EmployeePortalAction(string path, Dictionary<string, object> body, Employee employee,
        EmployeePortalAccount account)
    {
        // Uses local time unless EmployeeAttendanceNowOverride is set. Every date check in this
        // method uses this single instant, unlike ServeEmployeeApi, which works in UTC.
        DateTime now = EmployeeAttendanceNowOverride == null ?
            DateTime.Now : EmployeeAttendanceNowOverride();
        if (path == "/employee/api/state")
        {
            if (S(body, "action") == "read-notices")
                return ReadEmployeeNotices(account, S(body, "section"), S(body, "sequence"));
            if (S(body, "action") == "monthly-payslip")
                return EmployeeMonthlyPayslip(employee, S(body, "month"), now);
            // A one-day Calculate range yields at most one AttendanceDay. It is null when the
            // employee is not employed today, and then the balance sent back is null as well.
            AttendanceDay today = Employed(employee, now) ? AttendanceMath.Calculate(
                db.attendance, now.Date, now.Date, employee.id, now).SingleOrDefault() : null;
            string currentDate = DateKey(now.Date), yesterdayDate = DateKey(now.Date.AddDays(-1));
            // Collects the shifts that are dated today or yesterday, plus indefinite recurring
            // shifts that began before today. Each shift is kept only if the employee is employed
            // on that shift's own date. Dates are compared as DateKey strings.
            EmployeeSiteShift[] portalShifts = EmployeePortal.shifts.Where(s =>
                s.employee == employee.id && Employed(employee, AttendanceMath.Day(s.date)) &&
                (s.date == yesterdayDate || s.date == currentDate ||
                    (s.recurrence == "indefinite" && s.date.CompareTo(currentDate) < 0))).ToArray();
            // Shows today's and yesterday's shifts, then at most three of the oldest indefinite
            // shifts. The strict "< yesterdayDate" test keeps an indefinite shift dated yesterday
            // from appearing twice, because the first Where already includes it.
            IEnumerable<EmployeeSiteShift> shifts = portalShifts.Where(s =>
                    s.date == currentDate || s.date == yesterdayDate).Concat(
                portalShifts.Where(s => s.recurrence == "indefinite" &&
                        s.date.CompareTo(yesterdayDate) < 0)
                    .OrderBy(s => s.date).Take(3));
            var profile = new { id = employee.id, name = employee.name };
            string currentMonth = now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            object notices = EmployeeNoticeState(account);
            var paidLeave = today == null ? null :
                new { period = today.paidLeavePeriod, allowance = today.paidLeaveDays,
                    used = today.paidLeaveUsed, remaining = today.paidLeaveRemaining,
                    carried = today.paidLeaveCarriedIn };
            // Leave requests are appended with Add, so Reverse puts the newest first before the
            // cap of 100 is applied.
            var requests = EmployeePortal.leave
                .Where(r => r.employee == employee.id).AsEnumerable().Reverse().Take(100);
            var photoRequests = EmployeePortal.photoRequests
                .Where(r => r.employee == employee.id).AsEnumerable().Reverse().Take(100)
                .Select(PhotoRequestView);
            // Assignment periods come from the same filtered shift set, and only periods covering
            // today are kept.
            var sites = WorkSitePeriods(portalShifts).Where(p =>
                    p.begin <= now.Date && p.end >= now.Date).Take(100);
            // Null optional fields become "" or false, so the client always gets a concrete value.
            // A photo that fails ValidSitePhotoBase64 is sent as an empty string rather than
            // rejected.
            var dailyShifts = shifts.OrderBy(ShiftBegin).Select(s => new {
                id = s.id, site = s.site, date = s.date, night = s.night,
                restrictionDetail = s.restrictionDetail ?? "",
                photo = ValidSitePhotoBase64(s.photo) ? s.photo : "",
                begin = ShiftPortalTime(s.start), end = ShiftPortalTime(s.end),
                attendanceRequired = s.attendanceRequired,
                clockInRequiresManager = s.clockInRequiresManager ?? false,
                clockOutRequiresManager = s.clockOutRequiresManager ?? false,
                activeStart = s.activeStart ?? "", activeEnd = s.activeEnd ?? "" });
            // Punch times use the "yyyy-MM-ddTHH:mm" format, so ordering them as strings matches
            // chronological order. This yields the 30 most recent punches.
            var punches = db.attendance.punches.Where(p => p.employee == employee.id)
                .OrderByDescending(p => p.time).Take(30).Select(p => new {
                kind = p.kind, time = p.time, siteName = p.siteName, source = p.source });
            return new { employee = profile, payrollMonth = currentMonth, notices,
                balance = paidLeave, leave = requests, photoRequests,
                assignmentPeriods = sites, shifts = dailyShifts, punches };
        }
        if (path == "/employee/api/leave")
        {
            DateTime from = AttendanceMath.Day(S(body, "from"));
            DateTime until = AttendanceMath.Day(S(body, "to"));
            string kind = S(body, "kind"), reason = S(body, "reason").Trim();
            bool hourly = kind == "hourly";
            string begin = hourly ? S(body, "startTime") : "", finish = hourly ? S(body, "endTime") : "";
            TimeSpan startTime, endTime;
            // Rejects the request if any of these fail: the start date is in the past, the end is
            // before the start, the day difference is 366 or more, the employee is not employed on
            // both end dates, the kind is not paid, unpaid or hourly, or the trimmed reason is not
            // 1 to 300 characters. Control characters are also refused, except CR and LF.
            if (from < now.Date || until < from || (until - from).Days >= 366 ||
                !Employed(employee, from) || !Employed(employee, until) ||
                (kind != "paid" && kind != "unpaid" && !hourly) ||
                reason.Length < 1 || reason.Length > 300 ||
                reason.Any(ch => char.IsControl(ch) && ch != '\r' && ch != '\n'))
                throw new Exception("Choose valid upcoming leave dates and enter a reason.");
            // An hourly request must cover a single day, with two-digit 24-hour "hh:mm" times
            // where start < end. The end must still be ahead: at 10:30 a request for today
            // 09:00–11:00 passes, but at 11:00 it fails, because today plus 11:00 is no longer
            // after now.
            if (hourly && (from != until ||
                !TimeSpan.TryParseExact(begin, @"hh\:mm", CultureInfo.InvariantCulture, out startTime) ||
                !TimeSpan.TryParseExact(finish, @"hh\:mm", CultureInfo.InvariantCulture, out endTime) ||
                startTime >= endTime || from.Add(endTime) <= now))
                throw new Exception("Choose an upcoming time range on one workday.");
            if (!Enumerable.Range(0, (until - from).Days + 1).Any(offset =>
                Employed(employee, from.AddDays(offset))))
                throw new Exception("There are no workdays in the request.");
            // Compares the ranges as inclusive DateKey strings. Two ranges overlap when each
            // starts on or before the other's end, so an hourly request on a day already inside a
            // non-rejected request is refused too.
            if (EmployeePortal.leave.Any(r =>
                r.employee == employee.id && r.status != "rejected" &&
                DateKey(from).CompareTo(r.to) <= 0 && r.from.CompareTo(DateKey(until)) <= 0))
                throw new Exception("This request overlaps another leave request.");
            // Caps pending requests per employee at 30.
            if (EmployeePortal.leave.Count(r =>
                r.employee == employee.id && r.status == "pending") >= 30)
                throw new Exception("Wait for your pending requests to be reviewed before submitting another.");
            // Day-based kinds store empty start and end times, because begin and finish are only
            // read for hourly requests.
            var request = new EmployeeLeaveRequest { id = Random(12), employee = employee.id,
                from = DateKey(from), to = DateKey(until), startTime = begin, endTime = finish, kind = kind, reason = reason };
            // The request and the sequence bump are applied before Save so that both are written.
            // If Save throws, both are reverted so memory matches the last saved state, and the
            // error is rethrown.
            EmployeePortal.leave.Add(request);
            EmployeePortal.requestSequence++;
            try { Save(); } catch {
                EmployeePortal.leave.Remove(request);
                EmployeePortal.requestSequence--;
                throw;
            }
            // The notification is sent only after the save has succeeded.
            NotifyEmployeeRequest(request, true);
            return new { message = hourly
                ? "Hourly permission request submitted for approval."
                : "Leave request submitted for approval." };
        }
        // Any other path is rejected here, so everything below handles only the clock path.
        if (path != "/employee/api/clock") throw new Exception("Unknown employee portal action.");
        // The mere presence of the photoAction key sends the request to the photo flow, whatever
        // its value.
        if (body.ContainsKey("photoAction"))
            return SubmitSitePhoto(body, employee, now);
        string siteId = S(body, "site"), date = S(body, "date");
        string kindValue = S(body, "kind");
        if (kindValue != "in" && kindValue != "out") throw new Exception("Choose clock in or clock out.");
        // SingleOrDefault throws if more than one shift matches the same site, employee and date.
        EmployeeSiteShift shift = EmployeePortal.shifts.SingleOrDefault(s =>
            s.site == siteId && s.employee == employee.id && s.date == date);
        if (shift == null || !Employed(employee, AttendanceMath.Day(shift.date)))
            throw new Exception("You have no active shift at this work site.");
        // An empty string means the punch is allowed; any other value is the message shown to the
        // employee.
        string shiftRestriction = SitePunchRestriction(employee, shift, now,
            kindValue, SiteDayPunches(employee, date), false);
        if (shiftRestriction != "") throw new Exception(shiftRestriction);
        EmployeeWorkSite site = EmployeePortal.sites.Single(s => s.id == siteId);
        // PortalNumber reads each coordinate within the given bounds. Accuracy must be at least
        // 0.01, so it can never be zero.
        double latitude = PortalNumber(body, "latitude", -90, 90);
        double longitude = PortalNumber(body, "longitude", -180, 180);
        double accuracy = PortalNumber(body, "accuracy", 0.01, 5000);
        // The first test rejects only when even the most favourable reading, distance minus
        // accuracy, lies outside the radius. The second test rejects when the reported point
        // itself is outside, or when the uncertainty circle crosses the edge and accuracy is worse
        // than min(radius, 100). With radius 200 and distance 150, accuracy 80 passes, while
        // accuracy 120 fails because 270 > 200 and 120 > 100. With distance 250 and accuracy 60,
        // the first test passes (190 ≤ 200) but the second fails.
        double distance = SiteDistance(latitude, longitude, site.latitude, site.longitude);
        if (distance - accuracy > site.radius)
            throw new Exception("You are outside the allowed work site area.");
        if (distance > site.radius || distance + accuracy > site.radius && accuracy > Math.Min(site.radius, 100))
            throw new Exception("GPS accuracy is too low. Enable precise location or move closer to the work site and try again.");
        // The time is kept to the minute. workDate is the shift's date from the request, which may
        // be yesterday's shift rather than today.
        var punch = new Punch { employee = employee.id, kind = kindValue,
            time = now.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture), source = "gps:" + siteId, siteName = site.name,
            workDate = date };
        db.attendance.punches.Add(punch);
        // The punch is added to memory first, then removed again if saving throws, so a failed
        // punch is not kept.
        try { SaveAttendanceArrivals(new[] { punch }); } catch { db.attendance.punches.Remove(punch); throw; }
        return new { message = "Attendance recorded at " + site.name + "." };
    }

    static bool ValidPhoneToken(string token)
    {
        // Accepts only lowercase hex of length 64.
        return token.Length == 64 &&
            token.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
    }

    /// <summary>
    /// An account with no phone hash never matches, and neither does a token that is not 64
    /// lowercase hex characters. Only tokens that pass both checks are digested and compared.
    /// </summary>
    static bool MatchesPhone(EmployeePortalAccount account, string token)
    {
        return !string.IsNullOrEmpty(account.phoneHash) && ValidPhoneToken(token) &&
            Equal(account.phoneHash, TokenDigest(token));
    }

    static string PortalCookie(string cookies, string prefix)
    {
        // Takes the first cookie starting with the prefix. Callers include '=' in the prefix, so
        // "braranix_employee=" does not match the phone cookie.
        return (cookies ?? "").Split(';').Select(p => p.Trim()).Where(
            p => p.StartsWith(prefix, StringComparison.Ordinal)).Select(
            p => p.Substring(prefix.Length)).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Builds one header line ending in CRLF, so several can be joined together. With 0 seconds it
    /// sets Max-Age=0 and an Expires at the Unix epoch, which deletes the cookie. The "R" format
    /// does not convert time zones, so now must be UTC, as every caller here passes.
    /// </summary>
    static string PortalSignInCookie(string prefix, string token, int seconds,
        bool secure, DateTime now)
    {
        return "Set-Cookie: " + prefix + token + "; Path=/employee/; HttpOnly" +
            (secure ? "; Secure" : "") + "; SameSite=" +
            "Strict" + "; Max-Age=" + seconds.ToString(CultureInfo.InvariantCulture) +
            "; Expires=" + (seconds == 0 ?
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToString(
                "R", CultureInfo.InvariantCulture) : now.AddSeconds(seconds).ToString(
                "R", CultureInfo.InvariantCulture)) + "\r\n";
    }

    /// <summary>
    /// Handles both invitation setup and password recovery, each as a code-request step followed by
    /// a confirm step. linkedPhone returns a newly issued raw phone token, or "" when no phone was
    /// linked.
    /// </summary>
    object EmployeePasswordAction(string path, Dictionary<string, object> body,
        string phone, string agent, bool mobile, out string linkedPhone)
    {
        linkedPhone = "";
        DateTime now = DateTime.UtcNow;
        string email = GymEmailRecovery.Email(S(body, "email"));
        bool invitation = path == "/employee/api/setup-code" || path == "/employee/api/setup";
        string purpose = invitation ? "employee-setup" : "employee-reset";
        EmployeePortalAccount account = null;
        if (invitation)
        {
            string invite = S(body, "invite");
            string digest = invite.Length == 64 ? TokenDigest(invite) : "";
            // Invitations are found by the digest of the 64-character invite token, never by the
            // raw token.
            account = EmployeePortal.accounts.Find(a => Equal(a.inviteHash, digest));
            Employee employee = account == null ? null : PortalEmployee(account.employee);
            if (employee == null || !employee.active) throw new Exception(
                "This invitation is invalid or expired. Ask your administrator for a new link.");
            // The typed email must equal the one the administrator assigned, and no other account
            // may already hold it.
            string assigned = AssignedEmployeeEmail(account.employee);
            if (assigned == "" || !Equal(assigned, email))
                throw new Exception("Enter the email registered for you by your administrator.");
            if (EmployeePortal.accounts.Any(a => a != account && a.email != "" && Equal(a.email, email)))
                throw new Exception("This email is already in use.");
        }
        else account = EmployeePortal.accounts.Find(a => Equal(a.email, email));
        // An account with no phone yet links the current browser as part of this flow, which is
        // why a mobile browser is required.
        bool phoneLink = account != null && string.IsNullOrEmpty(account.phoneHash);
        if (phoneLink && !mobile)
            throw new Exception("Open the employee portal on your phone to link it.");
        // The same context string goes to both Send and Consume. It joins the employee id, the
        // invite digest (setup) or password hash (recovery), and the phone hash, all of which this
        // method later changes.
        string context = account == null ? "invalid" : account.employee + "|" +
            (invitation ? account.inviteHash : account.hash) + "|" + account.phoneHash;
        bool knownPhone = account != null && (phoneLink || MatchesPhone(account, phone));
        if (path.EndsWith("-code"))
        {
            // When an account exists but this phone is not known, no code is sent. A random id
            // comes back with the same message, so the response looks just like a real send. A
            // missing account still goes through Send with the "invalid" context.
            string sent = account != null && !knownPhone ? Random(32) : GymRecovery.Send(
                email, purpose, context, knownPhone, now);
            return new {
                challengeId = sent,
                message = invitation ? "Verification code sent." :
                    "If the account and email match, a recovery code has been sent." };
        }
        // Setup always sets the fixed initial password and later marks it as needing a change.
        // Recovery validates the new password from the body before the phone and code checks.
        string password = invitation ? EmployeeInitialPassword : ValidNewEmployeePassword(body);
        // knownPhone is false whenever account is null, so every account access after this line
        // has a real account.
        if (!knownPhone) throw new Exception("Invalid or expired verification code.");
        // A phone token that already matches another account cannot be linked a second time.
        if (phoneLink && EmployeePortal.accounts.Any(a => a != account && MatchesPhone(a, phone)))
            throw new Exception("This mobile browser is already linked to another employee.");
        // Consume runs after every check and before any change to the account.
        GymRecovery.Consume(S(body, "challengeId"), email, purpose, context,
            S(body, "code"), now);
        if (phoneLink)
        {
            // Only the digest of the new phone token is stored. The raw token goes back through
            // linkedPhone so the caller can set it as a cookie.
            linkedPhone = Random(32);
            account.phoneHash = TokenDigest(linkedPhone);
            DescribeEmployeePhone(account, agent);
            account.phoneLinkedAtUtc = now;
        }
        SetEmployeePasswordHash(account, password);
        // Clears the invitation, revokes the account's sessions and resets the per-email failure
        // counter before logging and saving. Save is not rolled back if it throws.
        account.mustChangePassword = invitation;
        account.email = email;
        account.inviteHash = "";
        account.inviteExpires = DateTime.MinValue;
        RevokeEmployeeSessions(account);
        employeeLoginFailures.Remove(email);
        Log(account.employee, invitation ? "Activate employee account" : "Reset employee password",
            account.employee, "Verified email");
        Save();
        return new {
            message = invitation
                ? "Phone linked. Sign in with the initial password 12345678."
                : "Password reset. Sign in with your new password." };
    }

    void RejectEmployeeLogin(NetworkStream stream, DateTime now)
    {
        // One counter in a 5-minute window covers every unrecognised sign-in. Beyond
        // 30 rejections in the window, callers get 429 instead of 401.
        if (unknownEmployeeLoginWindow <= now)
        {
            unknownEmployeeLoginWindow = now.AddMinutes(5);
            unknownEmployeeLogins = 0;
        }
        // The counter keeps rising past 30 until the window expires, so every later rejection in
        // that window gets 429.
        if (++unknownEmployeeLogins > 30)
            Reply(stream, 429, "application/json", "{\"error\":\"Too many attempts. Try again later.\"}");
        else Reply(stream, 401, "application/json",
            "{\"error\":\"Incorrect employee email or password.\"}");
    }

    /// <summary>
    /// Replies on the stream itself and returns nothing. portalOnly turns off the same-host case,
    /// so only the configured portal origin is accepted.
    /// </summary>
    void ServeEmployeeApi(NetworkStream stream, string path, string host, Dictionary<string, string> headers, byte[] body, bool portalOnly = false)
    {
        string origin;
        bool sameHost = !portalOnly && headers.TryGetValue("Origin", out origin) && origin == "http://" + host;
        // secure is true only for the configured portal origin. It later decides whether cookies
        // carry the Secure flag.
        bool secure = !sameHost && EmployeePortal.origin != "" &&
            headers.TryGetValue("Origin", out origin) && origin == EmployeePortal.origin;
        if (!sameHost && !secure) Reply(stream, 403, "application/json", "{\"error\":\"Use the configured HTTPS employee portal.\"}");
        else
        {
            // The license is checked before the body is read at all.
            RequireStudioLicense();
            if (body.Length > 8192) Reply(stream, 400, "application/json", "{\"error\":\"Request is too large.\"}");
            else
            {
                DateTime now = DateTime.UtcNow;
                // Expired sessions are swept on every request. The keys are copied with ToArray
                // first, because removing from a Dictionary while enumerating it throws.
                foreach (string expired in employeeSessions.Where(x => x.Value.Item2 <= now).Select(x => x.Key).ToArray()) employeeSessions.Remove(expired);
                JavaScriptSerializer json = Json();
                // Malformed JSON throws out of this method, and the method does not catch it.
                Dictionary<string, object> request = json.Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(body));
                bool notificationAction = path == "/employee/api/state" &&
                    request.ContainsKey("notificationAction");
                string notificationType = notificationAction ?
                    S(request, "notificationAction") : "";
                // Manager-review actions are served before any employee cookie is read. They use
                // their own remembered cookie, which may be set in the reply.
                if (notificationType.StartsWith("manager-review-", StringComparison.Ordinal))
                {
                    string cookies;
                    headers.TryGetValue("Cookie", out cookies);
                    string rememberedCookie;
                    object reviewResult = ManagerReviewPortal(notificationType, request, secure,
                        PortalCookie(cookies, ManagerRememberedCookie), out rememberedCookie);
                    Reply(stream, 200, "application/json; charset=utf-8",
                        json.Serialize(reviewResult), rememberedCookie);
                }
                else if (notificationAction &&
                    (S(request, "pairingCode") != "" ||
                        notificationType == "manager-status" ||
                        notificationType == "manager-email-send" ||
                        notificationType == "manager-email-verify"))
                {
                    // Pairing codes and the manager status and email steps run without an employee
                    // account, which is why null is passed.
                    Reply(stream, 200, "application/json; charset=utf-8",
                        json.Serialize(EmployeeNotificationBrowser(request, null, secure)));
                }
                else
                {
                string cookie;
                headers.TryGetValue("Cookie", out cookie);
                string userAgent;
                headers.TryGetValue("User-Agent", out userAgent);
                string token = PortalCookie(cookie, "braranix_employee=");
                string phoneToken = PortalCookie(cookie, "braranix_employee_phone=");
                // Formats the phone cookie with a lifetime of 157,680,000 seconds (5 × 365 days).
                // An empty token gives "", so the result can always be appended to the headers.
                Func<string, string> phoneLink = next => next == "" ? "" :
                    "Set-Cookie: braranix_employee_phone=" + next + "; Path=/employee/; HttpOnly" +
                    (secure ? "; Secure" : "") + "; SameSite=Strict; Max-Age=157680000; Expires=" +
                    now.AddSeconds(157680000).ToString("R", CultureInfo.InvariantCulture) + "\r\n";
                if (new[] { "/employee/api/setup-code", "/employee/api/setup",
                    "/employee/api/recovery-code", "/employee/api/recovery" }.Contains(path))
                {
                    // A same-host request counts as mobile; otherwise the User-Agent must name an
                    // Android or iOS device.
                    bool mobile = sameHost || Regex.IsMatch(userAgent ?? "", "Android|iPhone|iPad|iPod", RegexOptions.IgnoreCase);
                    string linkedPhone;
                    object result = EmployeePasswordAction(path, request, phoneToken,
                        userAgent, mobile, out linkedPhone);
                    // The phone cookie is set only when EmployeePasswordAction has just linked a
                    // phone.
                    Reply(stream, 200, "application/json; charset=utf-8", json.Serialize(result),
                        linkedPhone == "" ? "" : phoneLink(linkedPhone));
                }
                else if (path == "/employee/api/login")
                {
                    string email = S(request, "email").Trim().ToLowerInvariant();
                    string password = S(request, "password");
                    EmployeePortalAccount account = EmployeePortal.accounts.Find(a => Equal(a.email, email));
                    Employee employee = account == null ? null : PortalEmployee(account.employee);
                    bool knownPhone = account != null && MatchesPhone(account, phoneToken);
                    // Checks that are failed before any hash is computed go to the shared
                    // unknown-login counter. An account waiting for a password change accepts only
                    // the initial password, and only from its linked phone. Other accounts need 12
                    // to 128 characters.
                    if (employee == null || employee.active == false || account.hash == "" || account.email == "" ||
                        password.Length > 128 || (account.mustChangePassword ? !knownPhone ||
                        password != EmployeeInitialPassword : password.Length < 12))
                        RejectEmployeeLogin(stream, now);
                    else if (knownPhone && EmployeePasswordLocked(email, now))
                        Reply(stream, 429, "application/json", "{\"error\":\"Too many attempts. Try again later.\"}");
                    else if (!Equal(account.hash, Hash(password, account.salt)))
                    {
                        // A wrong password from an unknown phone counts against the shared window,
                        // while one from the linked phone counts against this email.
                        if (!knownPhone) RejectEmployeeLogin(stream, now);
                        else
                        {
                            RecordEmployeePasswordFailure(email, now);
                            Reply(stream, 401, "application/json",
                                "{\"error\":\"Incorrect employee email or password.\"}");
                        }
                    }
                    else if (!knownPhone)
                    {
                        // The password was right, but the browser is not the linked phone. The
                        // message depends on whether any phone is linked yet.
                        string phoneMessage = string.IsNullOrEmpty(account.phoneHash) ?
                            "Use Forgot password on your phone to verify your email and link this mobile browser." :
                            "This account is linked to another mobile browser. Ask your administrator to release the old phone.";
                        Reply(stream, 403, "application/json",
                            json.Serialize(new { message = phoneMessage }));
                    }
                    else
                    {
                        employeeLoginFailures.Remove(email);
                        // The phone platform is recorded once, the first time a mobile browser
                        // signs in to an account that has none.
                        if (account.phonePlatform == "" &&
                            Regex.IsMatch(userAgent ?? "", "Android|iPhone|iPad|iPod", RegexOptions.IgnoreCase))
                        {
                            DescribeEmployeePhone(account, userAgent);
                            Save();
                        }
                        // The cap of 1,000 is checked after the expired sessions have been swept.
                        if (employeeSessions.Count >= 1000)
                            Reply(stream, 429, "application/json", "{\"error\":\"Too many active sessions.\"}");
                        else
                        {
                            // The token from the incoming cookie is dropped and a fresh one is
                            // issued, so a session never keeps a token the client had before
                            // sign-in.
                            employeeSessions.Remove(token);
                            token = Random(32);
                            // Accounts that must change their password are never remembered. Their
                            // session and cookie both last 900 seconds (15 minutes), against
                            // 43,200 seconds (12 hours) normally.
                            bool remember = !account.mustChangePassword && RememberPortalSignIn(request);
                            UpdateEmployeeRememberedSignIn(account, token, remember, now);
                            employeeSessions[token] = Tuple.Create(account,
                                account.mustChangePassword ? now.AddMinutes(15) : now.AddHours(12));
                            int age = account.mustChangePassword ? 900 :
                                remember ? PortalRememberedSeconds : 12 * 60 * 60;
                            // The phone cookie is sent again, which restarts its five-year expiry.
                            Reply(stream, 200, "application/json", "{}", PortalSignInCookie(
                                "braranix_employee=", token, age, secure, now) + phoneLink(phoneToken));
                        }
                    }
                }
                else
                {
                    // A session counts only if the account is enabled, the phone cookie matches,
                    // and the employee exists and is active.
                    EmployeePortalAccount account = FindEmployeeSession(token, now);
                    Employee employee = account != null && account.enabled &&
                        MatchesPhone(account, phoneToken) ? PortalEmployee(account.employee) : null;
                    if (employee == null || !employee.active)
                        Reply(stream, 401, "application/json", "{\"error\":\"Sign in to the employee portal.\"}");
                    else if (path == "/employee/api/logout")
                    {
                        // The flag is read before RevokeEmployeeSessions, so Save runs only if the
                        // account had a remembered sign-in before revocation.
                        bool remembered = account.rememberedHash != "";
                        RevokeEmployeeSessions(account);
                        if (remembered) Save();
                        // An empty value with age 0 deletes the session cookie.
                        Reply(stream, 200, "application/json", "{}", PortalSignInCookie(
                            "braranix_employee=", "", 0, secure, now));
                    }
                    else if (path == "/employee/api/state" && S(request, "action") == "change-password" &&
                        !notificationAction)
                    {
                        if (EmployeePasswordLocked(account.email, now))
                            Reply(stream, 429, "application/json", "{\"error\":\"Too many attempts. Try again later.\"}");
                        else
                        {
                            // An empty session token means the account was not kept signed in, so
                            // the reply deletes the session cookie. A token keeps the user signed
                            // in and refreshes the phone cookie.
                            string session = ChangeEmployeePortalPassword(account, request, now);
                            bool remembered = session != "";
                            string message = remembered ? "Password changed."
                                : "Password changed. Sign in with your new password.";
                            Reply(stream, 200, "application/json", json.Serialize(new { message, remembered }),
                                PortalSignInCookie("braranix_employee=", session,
                                    remembered ? PortalRememberedSeconds : 0, secure, now) +
                                (remembered ? phoneLink(phoneToken) : ""));
                        }
                    }
                    else if (account.mustChangePassword)
                    {
                        // Until the password is changed, the state call returns only the flag, and
                        // every other action gets 403.
                        if (path == "/employee/api/state" && !notificationAction)
                            Reply(stream, 200, "application/json", "{\"mustChangePassword\":true}");
                        else Reply(stream, 403, "application/json", json.Serialize(
                            new { message = EmployeePasswordChangeRequired }));
                    }
                    else if (notificationAction)
                    {
                        Reply(stream, 200, "application/json; charset=utf-8",
                            json.Serialize(EmployeeNotificationBrowser(request, account, secure)));
                    }
                    else
                    {
                        // Exceptions thrown by EmployeePortalAction are not caught here.
                        Reply(stream, 200, "application/json; charset=utf-8",
                            json.Serialize(EmployeePortalAction(path, request, employee, account)));
                    }
                }
                }
            }
        }
    }

    /// <summary>
    /// Returns the normalized license file text, or "" if the file is missing. Read errors
    /// propagate to the caller.
    /// </summary>
    string EmployeeAddressLicense()
    {
        string file = Path.Combine(folder, "braranix-license.txt");
        return File.Exists(file) ? BraranixShortLicense.Normalize(File.ReadAllText(file)) : "";
    }

    bool PortalAddressLicenseCurrent()
    {
        // An empty stored hash means the portal address is not bound to a license, so it always
        // counts as current.
        if (EmployeePortal.originLicenseHash == "") return true;
        // An unreadable license file counts as not current rather than as an error.
        try { return Equal(EmployeePortal.originLicenseHash, TokenDigest(EmployeeAddressLicense())); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns "" unless an origin is set and the license binding is current. With no assigned
    /// origin, EmployeePortalReady decides. Otherwise the assigned domain must be verified, must
    /// equal the origin, and must have a license hash.
    /// </summary>
    string EmployeePortalUrl()
    {
        string origin = EmployeePortal.origin;
        if (origin == "" || !PortalAddressLicenseCurrent()) return "";
        return (EmployeePortal.assignedOrigin == "" ? EmployeePortalReady :
            EmployeePortal.assignedDomainVerified && origin == EmployeePortal.assignedOrigin &&
            EmployeePortal.originLicenseHash != "") ? origin + "/employee/" : "";
    }
}

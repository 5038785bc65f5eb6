/*
 * Handles web push enrollment and delivery for the employee and manager portal, per-account unread
 * notice counters, public portal reachability checks, the public asset allow-list, and the rules
 * for assigning and punching work-site shifts. Most state changes follow one pattern: mutate the
 * in-memory portal data, call Save, and on failure restore the prior values and rethrow. A manager
 * first verifies a recovery email to get a pairing link, and the subscribe step then consumes that
 * link's digest. Delivery picks subscriptions by role, origin and phone hash, then sends on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

partial class GymServer : IDisposable
{
    /// <summary>
    /// Reads through db on every access, so it always reflects the currently loaded attendance data
    /// rather than a reference captured earlier.
    /// </summary>
    EmployeePortalData EmployeePortal { get { return db.attendance.employeePortal; } }

    /// <summary>
    /// Serves both steps of manager email verification: the send step always calls GymRecovery.Send
    /// with a flag saying whether a unique account matched, and the verify step consumes the
    /// challenge and returns a fresh pairing link for that account.
    /// </summary>
    object ManagerNotificationEmail(Dictionary<string, object> data, string action)
    {
        string email = GymEmailRecovery.Email(S(data, "email"));
        // Take(2) is enough to tell one match from several: exactly one match yields an account,
        // while zero or two or more leave it null.
        var accounts = MobileManagerAccounts().Where(a => a.enabled && a.recoveryEmail != "" && GymEmailRecovery.Email(a.recoveryEmail) == email).Take(2).ToArray();
        var account = accounts.Length == 1 ? accounts[0] : null;
        // The binding joins the account's recovery binding with the current portal origin, so a
        // code issued under one account and origin is bound to a different string than one checked
        // after either changes.
        string purpose = "manager-notifications", binding = RecoveryBinding(account) + "|" + EmployeePortal.origin;
        DateTime now = DateTime.UtcNow;
        if (action == "manager-email-send")
            return new { result = GymRecovery.Send(email, purpose, binding, account != null, now) };
        // Uses the same wording as a bad code, so the reply does not reveal that the address
        // matched no single account.
        if (account == null) throw new Exception("Invalid or expired verification code.");
        GymRecovery.Consume(S(data, "challengeId"), email, purpose, binding, S(data, "code"), now);
        return new { link = NewManagerNotificationLink(account.name) };
    }

    /// <summary>
    /// Dispatches on notificationAction after the HTTPS and license checks. A null account means
    /// the caller is a manager, who must present a live pairing code; an employee is identified by
    /// the account. Email and status actions are handled before the pairing check, then "key",
    /// "disable" and "subscribe" run against the resolved owner.
    /// </summary>
    object EmployeeNotificationBrowser(Dictionary<string, object> data, EmployeePortalAccount account, bool secure)
    {
        if (!secure) throw new Exception("Open the public HTTPS employee portal for notifications.");
        // Checked at each public browser action, not just when the Web app shows this page: a device access grant may end
        // while its portal page is still displaying.
        if (!PortalAddressLicenseCurrent()) throw new Exception(PortalLicenseReconnect);
        string notificationAction = S(data, "notificationAction"), pairingCode = S(data, "pairingCode");
        // Manager mailing is only for a manager already using the portal. For a device that is not paired yet,
        // "this browser" is the later employee's personal phone, not a receiver for another person's account.
        if (notificationAction == "manager-email-send" || notificationAction == "manager-email-verify")
            return ManagerNotificationEmail(data, notificationAction);
        if (notificationAction == "manager-status")
        {
            string endpointKey = S(data, "endpoint"), receiverKey = S(data, "receiver"), authKey = S(data, "auth");
            // All three browser values must be non-empty, and the match is limited to manager
            // records on the current origin.
            bool receives = endpointKey != "" && receiverKey != "" && authKey != ""
                && EmployeePortal.pushSubscriptions.Any(s => s.manager && s.origin == EmployeePortal.origin && s.endpoint == endpointKey
                    && Equal(s.receiver, receiverKey) && Equal(s.auth, authKey));
            return new { enabled = receives };
        }
        // Manager receivers need one active personally shared pairing link above. Employees may use their own portal PIN.
        bool manager = account == null;
        // Only a 32-character lowercase hex code is hashed; any other input leaves the digest
        // empty.
        string pairingDigest = manager && Regex.IsMatch(pairingCode, "\\A[a-f0-9]{32}\\z") ? TokenDigest(pairingCode) : "";
        string owner;
        if (manager)
        {
            Tuple<string, DateTime> link;
            // A link holds the manager name and its expiry; it is refused when missing, expired,
            // or when that manager is no longer active.
            if (!notificationLinks.TryGetValue(pairingDigest, out link) || link.Item2 <= DateTime.UtcNow
                || !NotificationManagerActive(link.Item1)) throw new Exception("The manager notification link has expired. Create a new one in BRARANIX TIME.");
            owner = link.Item1;
        }
        else owner = account.employee;

        // The push key pair is created lazily on first request and kept afterward; if saving
        // fails, both halves are cleared so the next request generates a new pair.
        if (notificationAction == "key")
        {
            if (EmployeePortal.pushPublicKey == "")
            {
                string[] keys = AttendanceWebPush.NewKeys();
                EmployeePortal.pushPublicKey = keys[0]; EmployeePortal.pushPrivateKey = keys[1];
                try { Save(); } catch { EmployeePortal.pushPublicKey = EmployeePortal.pushPrivateKey = ""; throw; }
            }
            return new { key = EmployeePortal.pushPublicKey };
        }

        string endpoint = S(data, "endpoint");
        // The endpoint goes through AttendanceWebPush.Endpoint before it is used to look up stored
        // subscriptions.
        AttendanceWebPush.Endpoint(endpoint);
        var sameEndpoint = EmployeePortal.pushSubscriptions.Where(s => s.endpoint == endpoint).ToArray();
        // The record for this endpoint with the same role and owner, which a repeat subscribe
        // replaces rather than duplicates.
        var existing = sameEndpoint.FirstOrDefault(s => s.manager == manager && s.owner == owner);
        // A manager sending "disable" skips this block and is rejected by the subscribe check
        // below.
        if (notificationAction == "disable"
            // This portal endpoint cannot remove the manager's BRARANIX Firebase device token.
            // A manager portal using the same origin/owner endpoint must not be silenced here.
            && !manager)
        {
            // Removal also requires the stored phone hash to equal the account's current one, so a
            // record made under a different phone number is left in place.
            if (existing != null && existing.owner == owner && existing.phone == account.phoneHash)
            {
                EmployeePortal.pushSubscriptions.Remove(existing);
                try { Save(); } catch { EmployeePortal.pushSubscriptions.Add(existing); throw; }
            }
            // keepSubscription tells the browser whether another employee record still uses this
            // endpoint, in which case the browser subscription itself is still needed.
            return new { enabled = false, keepSubscription = EmployeePortal.pushSubscriptions.Any(s => !s.manager && s.endpoint == endpoint) };
        }
        // Every action other than "subscribe" ends here, as does subscribing before a push key
        // exists.
        if (notificationAction != "subscribe" || EmployeePortal.pushPublicKey == "")
            throw new Exception("Enable notifications from the portal.");
        string receiver = S(data, "receiver"), authCode = S(data, "auth"), language = S(data, "language");
        AttendanceWebPush.ValidateKeys(receiver, authCode);
        // A browser endpoint is unique. Never silently move a private subscription to another person,
        // even when an older record belongs to a different account.
        if ((existing != null && existing.owner != owner) || sameEndpoint.Any(s => s.manager != manager || s.owner != owner))
            throw new Exception("This browser already receives notifications for another account.");
        // Limits apply only to new records: five devices per owner, role and origin, and 2000
        // records overall. Re-subscribing an existing endpoint bypasses both.
        int deviceCount = EmployeePortal.pushSubscriptions.Count(s => s.manager == manager && s.owner == owner && s.origin == EmployeePortal.origin);
        if (existing == null && (deviceCount >= 5 || EmployeePortal.pushSubscriptions.Count >= 2000)) throw new Exception("The number of linked notification devices has reached its limit.");
        if (existing != null) EmployeePortal.pushSubscriptions.Remove(existing);
        // Employee records store the account's phone hash, which delivery later requires to match;
        // manager records store an empty phone.
        var next = new AttendancePushSubscription { owner = owner, manager = manager, endpoint = endpoint,
            receiver = receiver, auth = authCode, origin = EmployeePortal.origin, language = language, phone = account == null ? "" : account.phoneHash };
        // The manager's old rememberable desktop grant is tied to its public key, not to this phone:
        // as device state, it moves to another desktop subscription.
        if (manager && existing != null) { next.managerRememberedHash = existing.managerRememberedHash;
            next.managerRememberedCredential = existing.managerRememberedCredential; next.managerRememberedUntil = existing.managerRememberedUntil; }
        EmployeePortal.pushSubscriptions.Add(next);
        // On a failed save the new record is dropped and the replaced one restored, leaving the
        // list as it was.
        try { Save(); } catch { EmployeePortal.pushSubscriptions.Remove(next); if (existing != null) EmployeePortal.pushSubscriptions.Add(existing); throw; }
        // The pairing link is single-use and is removed only after the subscription is saved.
        if (manager) notificationLinks.Remove(pairingDigest);
        return new { enabled = true };
    }

    /// <summary>
    /// Persian is checked first with its own manager and decision texts; Kurdish and Arabic follow,
    /// and any other language falls back to English. Any decision other than "approved" produces
    /// the rejection text.
    /// </summary>
    static string NotificationMessage(bool manager, string decision, string language)
    {
        if (language == "fa") return manager ? "یک درخواست جدید از کارکنان در انتظار بررسی است." : decision == "approved" ? "درخواست شما تأیید شد." : "درخواست شما رد شد.";
        if (manager) return language == "ckb" ? "داواکارییەکی نوێی کارمەند چاوەڕێی پشکنینە." : language == "ar" ? "يوجد طلب موظف جديد ينتظر المراجعة." : "A new employee request is waiting for review.";
        bool ok = decision == "approved";
        if (language == "ckb") return ok ? "داواکارییەکەت پەسەند کرا." : "داواکارییەکەت ڕەت کرایەوە.";
        if (language == "ar") return ok ? "تمت الموافقة على طلبك." : "تم رفض طلبك.";
        return ok ? "Your request was approved." : "Your request was rejected.";
    }

    /// <summary>
    /// Forwards to the string overload with the employee and the request's status as the decision.
    /// </summary>
    void NotifyEmployeeRequest(EmployeeLeaveRequest request, bool manager)
    {
        // Requests and approvals are the same signed-in Requests section. Delivery must return the
        // employee to Requests, not leave a matching Sites notification pending.
        NotifyEmployeeRequest(request.employee, request.status, manager, "requests");
    }

    /// <summary>
    /// Bumps the site or request notice counter once per enabled account with a non-empty hash; the
    /// HashSet collapses repeated employee ids. A supplied punch is saved through
    /// SaveAttendanceArrivals instead of a full Save, and on failure every increment is undone
    /// before rethrowing.
    /// </summary>
    void SaveWithEmployeeNotices(IEnumerable<string> employees, bool workSite, Punch punch = null)
    {
        var ids = new HashSet<string>(employees);
        var accounts = EmployeePortal.accounts.Where(a => ids.Contains(a.employee) && a.hash != "" && a.enabled).ToArray();
        foreach (var account in accounts) if (workSite) account.siteNotice++; else account.requestNotice++;
        try { if (punch == null) Save(); else SaveAttendanceArrivals(new[] { punch }); }
        catch { foreach (var account in accounts) if (workSite) account.siteNotice--; else account.requestNotice--; throw; }
    }

    static object EmployeeNoticeState(EmployeePortalAccount account)
    {
        // Unread is the sequence minus the seen mark; for example requestNotice 7 and requestSeen
        // 4 report 3 unread requests.
        return new { requests = new { sequence = account.requestNotice, unread = account.requestNotice - account.requestSeen }, sites = new { sequence = account.siteNotice, unread = account.siteNotice - account.siteSeen } };
    }

    /// <summary>
    /// Moves the seen mark forward to the selected sequence, clamped to the current notice count,
    /// and never backward. With siteNotice 7 and siteSeen 4, selecting 10 sets siteSeen to 7, while
    /// selecting 3 changes nothing and skips the save.
    /// </summary>
    object ReadEmployeeNotices(EmployeePortalAccount account, string section, string sequence)
    {
        long selected;
        if ((section != "sites" && section != "requests") || !long.TryParse(sequence, out selected) || selected < 0)
            throw new Exception("Invalid notification selection.");
        bool sites = section == "sites";
        long old = sites ? account.siteSeen : account.requestSeen;
        long next = Math.Min(selected, sites ? account.siteNotice : account.requestNotice);
        if (next <= old) return EmployeeNoticeState(account);
        if (sites) account.siteSeen = next; else account.requestSeen = next;
        try { Save(); } catch { if (sites) account.siteSeen = old; else account.requestSeen = old; throw; }
        return EmployeeNoticeState(account);
    }
    /// <summary>
    /// The message is built per subscription language by NotificationMessage.
    /// </summary>
    void NotifyEmployeeRequest(string employee, string decision, bool manager, string section = "requests")
    {
        SendAttendanceNotification(employee, manager, language => NotificationMessage(manager, decision, language), section);
    }

    /// <summary>
    /// Describes the assignment by its first and last date. selectedDates is true when the dates do
    /// not fill every day of that span; for example three dates over a five-day span give 5 != 3.
    /// An empty array makes First throw.
    /// </summary>
    void NotifyWorkSiteAssignment(string employee, string name, string[] dates)
    {
        string start = dates.First(), end = dates.Last();
        string range = start == end ? start : start + " — " + end;
        bool selectedDates = (AttendanceMath.Day(end) - AttendanceMath.Day(start)).Days + 1 != dates.Length;
        SendAttendanceNotification(employee, false, language => NotificationTemplates.WorkSite(language, selectedDates).Replace("{name}", name).Replace("{range}", range), "sites");
    }

    /// <summary>
    /// Returns without sending when no push key exists or the portal license is not current.
    /// Managers reach every manager record on the current origin; an employee needs an enabled
    /// account with a hash, and only records carrying that account's current phone hash. Keys are
    /// copied before Task.Run, and each send failure is ignored so one bad endpoint does not stop
    /// the rest.
    /// </summary>
    void SendAttendanceNotification(string employee, bool manager, Func<string, string> format, string section = "")
    {
        if (EmployeePortal.pushPublicKey == "" || !PortalAddressLicenseCurrent()) return;
        var account = manager ? null : EmployeePortal.accounts.Find(a => a.employee == employee && a.hash != "" && a.enabled);
        var destinations = EmployeePortal.pushSubscriptions.Where(s => s.manager == manager && (manager || s.owner == employee)
            && s.origin == EmployeePortal.origin && (manager || account != null && s.phone == account.phoneHash)).ToArray();
        if (destinations.Length == 0) return;
        string publicKey = EmployeePortal.pushPublicKey, privateKey = EmployeePortal.pushPrivateKey;
        Task.Run(delegate
        {
            foreach (var subscription in destinations)
            {
                try { AttendanceWebPush.Send(subscription, publicKey, privateKey, format(subscription.language), section ?? ""); }
                catch { }
            }
        });
    }

    /// <summary>
    /// Ready only with a saved origin, a reachability check newer than its 15-minute window, and a
    /// current portal license.
    /// </summary>
    bool EmployeePortalReady { get { return EmployeePortal.origin != "" && DateTime.UtcNow < employeePortalVerifiedUntil && PortalAddressLicenseCurrent(); } }

    /// <summary>
    /// The expiry is cleared before checking, so a failed check leaves the portal not ready instead
    /// of keeping an earlier window.
    /// </summary>
    object VerifyPublicEmployeePortal()
    {
        employeePortalVerifiedUntil = DateTime.MinValue;
        EnsureEmployeePortalReachable(EmployeePortal.origin);
        employeePortalVerifiedUntil = DateTime.UtcNow.AddMinutes(15);
        return new { message = "Public employee portal verified. You can now create invitations." };
    }

    /// <summary>
    /// Fetches origin + "/employee/health" directly, or calls EmployeePortalHealthOverride when it
    /// is set, and requires the body to equal employeePortalMarker. Web and I/O failures, including
    /// timeouts after 5000 ms, are turned into one reachability message.
    /// </summary>
    void EnsureEmployeePortalReachable(string origin)
    {
        if (origin == "") throw new Exception("Save your BRARANIX HTTPS portal address first.");
        string observed;
        try
        {
            if (EmployeePortalHealthOverride != null) { observed = EmployeePortalHealthOverride(origin); }
            else
            {
                var request = (HttpWebRequest)WebRequest.Create(origin + "/employee/health");
                request.Proxy = null;            // direct public HTTPS only; no local/system proxy escape
                request.AllowAutoRedirect = false; // any redirect away from health means this is not ours
                request.Timeout = 5000; request.ReadWriteTimeout = 5000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.ASCII))
                { var buffer = new char[64]; int count = reader.ReadBlock(buffer, 0, buffer.Length); observed = new string(buffer, 0, count); }
            }
        }
        catch (WebException) { throw new Exception("The BRARANIX HTTPS address did not reach this computer. Check DNS, HTTPS and the /employee/ route."); }
        catch (IOException) { throw new Exception("The BRARANIX HTTPS address did not reach this computer. Check DNS, HTTPS and the /employee/ route."); }
        if (!Equal(employeePortalMarker, observed))
            throw new Exception("This address does not reach this BRARANIX TIME installation.");
    }

    /// <summary>
    /// Each replacement needs an exact text match; markup that differs in any character passes
    /// through unchanged.
    /// </summary>
    static string ManagerPortalDocument(string html)
    {
        return html.Replace("<title>BRARANIX TIME · Employee portal</title>", "<title>BRARANIX TIME · Manager portal</title>")
            .Replace("rel=\"icon\" href=\"assets/braranix-time-home-192.png\"", "rel=\"icon\" href=\"assets/braranix-time-manager-192.png\"")
            .Replace("href=\"assets/braranix-time.webmanifest\"", "href=\"assets/braranix-time-manager.webmanifest\"")
            .Replace("href=\"assets/braranix-time-home-180.png\"", "href=\"assets/braranix-time-manager-180.png\"");
    }

    /// <summary>
    /// Maps a request path to a file relative to the web root, or null. "/employee/portal.js"
    /// becomes "employee/portal.js", while "/employee/assets/attendance.css" becomes just
    /// "attendance.css". Asset names must equal a listed entry exactly, so subfolders or "../"
    /// segments give null.
    /// </summary>
    static string EmployeePublicAsset(string path)
    {
        // Strict allow-list; never serve manager.html or arbitrary WebRoot child.
        if (path == "/employee/") return "employee/index.html";
        if (path == "/employee/portal.js" || path == "/employee/portal.css") return path.TrimStart('/');
        if (!path.StartsWith("/employee/assets/", StringComparison.Ordinal)) return null;
        string name = path.Substring("/employee/assets/".Length);
        return Array.Exists(new[] { "attendance.css", "attendance-glass.css", "attendance-liquid.css", "attendance-i18n.js", "braranix-time-icon.png", "braranix-time.webmanifest", "braranix-time-manager.webmanifest", "braranix-time-home-180.png", "braranix-time-home-192.png", "braranix-time-home-512.png", "braranix-time-manager-180.png", "braranix-time-manager-192.png", "braranix-time-manager-512.png" }, x => x == name) ? name : null;
    }

    // Manager-created invitations carry WGS84 coordinates; the browser separately supplies actual GPS accuracy at
    // clock-in time. Never accept non-finite or locale-specific decimal text, and avoid impossible coordinate values.
    static string DateKey(DateTime value) { return value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// SingleOrDefault returns null for an unknown id and throws when two employees share it.
    /// </summary>
    Employee PortalEmployee(string id) { return db.attendance.employees.SingleOrDefault(e => e.id == id); }
    /// <summary>
    /// Both contract bounds are inclusive, and an empty end date leaves the contract open-ended.
    /// </summary>
    static bool Employed(Employee e, DateTime day) { return day.Date >= AttendanceMath.Day(e.start) && (e.end == "" || day.Date <= AttendanceMath.Day(e.end)); }
    // Holidays and approved leave were already materialized as day exceptions before the portal call.
    bool IsWorkday(Employee e, DateTime day) { string date = DateKey(day); return Employed(e, day) && (db.attendance.employeePortal.shifts.Any(s => s.employee == e.id && s.date == date) || !AttendanceMath.Off(e, day, AttendanceMath.AssignedShift(db.attendance, e))) && !db.attendance.exceptions.Any(x => x.employee == e.id && x.date == date); }

    /// <summary>
    /// Parses with invariant culture and NumberStyles.Float, which permits no thousands separator,
    /// so "35,7" fails. Missing, null, NaN, infinite or out-of-range values all raise the same
    /// message; both bounds are inclusive.
    /// </summary>
    static double PortalNumber(Dictionary<string, object> body, string key, double min, double max)
    {
        object value; double number;
        if (!body.TryGetValue(key, out value) || value == null || !double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number) || number < min || number > max)
            throw new Exception("Enter valid coordinates, radius or GPS accuracy.");
        return number;
    }

    /// <summary>
    /// Validates employees, dates and shift length, keeps only date slots that are new or move to a
    /// different site, refuses slots with recorded site attendance, checks for overlaps against the
    /// remaining stored shifts, then replaces the stored shifts and logs one entry per employee.
    /// Save is not called here.
    /// </summary>
    EmployeeSiteShift[] AssignSiteShifts(string site, Dictionary<string, object> body, string[] employeeIds, string user)
    {
        var employees = employeeIds.Select(PortalEmployee).ToArray();
        // One unknown or inactive id rejects the whole request.
        if (employees.Length == 0 || employees.Any(e => e == null || !e.active)) throw new Exception("Choose active employees and a work site.");
        if (!body.ContainsKey("dates") || !(body["dates"] is System.Collections.IList)) throw new Exception("Select work dates on the calendar.");
        var dates = A(body, "dates").Select(AttendanceMath.Day).ToArray();
        // Between 1 and 366 dates, none earlier than today in Tehran time.
        if (dates.Length < 1 || dates.Length > 366 || dates.Any(d => d < AttendanceMath.TehranToday())) throw new Exception("Select up to 366 current or future dates within every selected employee's contract.");
        // The long cast keeps the product from overflowing int before it is compared with 10000.
        if ((long)dates.Length * employees.Length > 10000) throw new Exception("Select fewer employees or work dates.");
        string start = S(body, "start"), end = S(body, "end");
        // An end at or before the start counts as overnight: 22:00 to 06:00 gives -16 h + 24 h = 8
        // h, while equal times give 24 h and fail the 16-hour limit.
        TimeSpan span = AttendanceMath.Clock(end) - AttendanceMath.Clock(start); if (span <= TimeSpan.Zero) span += TimeSpan.FromDays(1);
        if (span.TotalHours < 1 || span.TotalHours > 16) throw new Exception("A shift must last 1–16 hours.");
        var dateKeys = new HashSet<string>(dates.Select(DateKey)); var ids = new HashSet<string>(employeeIds);
        var candidates = employeeIds.SelectMany(id => dates.Select(date => new EmployeeSiteShift {
            employee = id, site = site, date = DateKey(date), start = start, end = end, createdBy = user, createdAt = DateTime.UtcNow.ToString("o") })).ToArray();
        var previous = db.attendance.employeePortal.shifts.Where(x => ids.Contains(x.employee) && dateKeys.Contains(x.date)).ToDictionary(x => x.employee + "|" + x.date);
        // A saved date's coordinates are its assignment. Editing only its times cannot replace the selected
        // company site; change the site on a different (future) date, or remove the site shift first.
        var changed = candidates.Where(x => !previous.ContainsKey(x.employee + "|" + x.date)
            || previous[x.employee + "|" + x.date].site != x.site).ToArray();
        if (changed.Length == 0) return changed;
        var changedKeys = new HashSet<string>(changed.Select(shift => shift.employee + "|" + shift.date));
        // Same guard as PUT shift-request: a staged data file cannot rewrite a site day that
        // already carries site attendance, and reassignment may not overlap away from that work.
        foreach (var punch in db.attendance.punches.Where(x => ids.Contains(x.employee) && changedKeys.Contains(x.employee + "|" + x.workDate)))
            if (changedKeys.Contains(punch.employee + "|" + punch.workDate)
                && (previous.ContainsKey(punch.employee + "|" + punch.workDate) || IsWorkSitePunch(punch)))
                throw new Exception("A work date with recorded site attendance cannot be changed.");
        // New shifts are merged with each employee's untouched stored shifts and sorted by start;
        // every start must be at or after the preceding shift's end. A 22:00–06:00 shift ends at
        // 06:00 the next day, so a shift beginning 05:00 that day overlaps.
        foreach (var group in changed.Concat(db.attendance.employeePortal.shifts.Where(x => ids.Contains(x.employee) && !changedKeys.Contains(x.employee + "|" + x.date))).GroupBy(x => x.employee))
        {
            DateTime previousEnd = DateTime.MinValue;
            foreach (var shift in group.OrderBy(ShiftBegin)) { if (ShiftBegin(shift) < previousEnd) throw new Exception("Site shifts for this employee cannot overlap."); previousEnd = ShiftEnd(shift); }
        }
        // Removing before adding means a slot never holds both its old and new shift.
        db.attendance.employeePortal.shifts.RemoveAll(x => changedKeys.Contains(x.employee + "|" + x.date));
        db.attendance.employeePortal.shifts.AddRange(changed);
        foreach (var group in changed.GroupBy(shift => shift.employee)) Log(user, "Assign work site shifts", group.Key, group.Count().ToString(System.Globalization.CultureInfo.InvariantCulture));
        return changed;
    }

    static DateTime ShiftBegin(EmployeeSiteShift shift) { return AttendanceMath.Day(shift.date).Add(AttendanceMath.Clock(shift.start)); }
    /// <summary>
    /// An end time at or before the start moves to the next day, so 22:00–06:00 ends at 06:00 the
    /// following morning.
    /// </summary>
    static DateTime ShiftEnd(EmployeeSiteShift shift) { DateTime begin = ShiftBegin(shift), end = begin.Date.Add(AttendanceMath.Clock(shift.end)); return end <= begin ? end.AddDays(1) : end; }
    /// <summary>
    /// Rounds the shift end up to the next midnight: a shift ending 06:00 the next day stays open
    /// until midnight after that day, while one ending exactly at midnight closes at that same
    /// midnight because the one-tick step stays on the earlier date.
    /// </summary>
    static DateTime SiteAssignmentEnd(EmployeeSiteShift shift)
    {
        // The same wall-clock shift may finish after every portal/device clock has crossed midnight.
        // Keep the system's existing exclusive-day assignment rule while measuring in Iran time.
        return ShiftEnd(shift).AddTicks(-1).Date.AddDays(1);
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a manual punch counts only when it also has a site
    /// name.
    /// </summary>
    static bool IsWorkSitePunch(Punch punch)
    {
        return punch.source.StartsWith("gps:", StringComparison.Ordinal) || punch.source == "manual" && !string.IsNullOrEmpty(punch.siteName);
    }
    /// <summary>
    /// The shift lookup holds at most this date's assignment, letting PunchWorkDate place an
    /// after-midnight departure on the assigned date.
    /// </summary>
    Punch[] SiteDayPunches(Employee employee, string date)
    {
        // Match the portal's assigned work day, including overnight shifts; raw punch bounds would
        // miss a departure after an overnight shift crosses its wall-date boundary.
        var shifts = db.attendance.employeePortal.shifts.Where(s => s.employee == employee.id && s.date == date).ToDictionary(s => s.date);
        return db.attendance.punches.Where(p => p.employee == employee.id && IsWorkSitePunch(p) && AttendanceMath.PunchWorkDate(p, Date(p.time), shifts) == date).ToArray();
    }
    /// <summary>
    /// Returns an empty string when the punch is allowed, otherwise the first failing reason: an
    /// inactive or archived site, a non-workday or exception, a duplicate kind, a date not yet
    /// reached or already ended, then the clock-out rules. pendingEntry lets a clock-out pass when
    /// the matching clock-in is not stored yet.
    /// </summary>
    string SitePunchRestriction(Employee employee, EmployeeSiteShift shift, DateTime now, string kind, Punch[] punches, bool pendingEntry = false)
    {
        if (!db.attendance.employeePortal.sites.Any(s => !s.archived && s.id == shift.site)) return "You have no active shift at this work site.";
        if (!IsWorkday(employee, AttendanceMath.Day(shift.date)) || db.attendance.exceptions.Any(x => x.employee == employee.id && x.date == shift.date)) return "The selected shift is a holiday or has approved leave.";
        if (punches.Any(p => p.kind == kind)) return kind == "in" ? "Clock in is already recorded." : "Clock out is already recorded.";
        // Work-site punches live on the company-chosen assigned date. A future selected date must not be callable from an
        // earlier local wall date, while replacements intentionally remain available until the selected assignment has ended.
        if (now.Date < AttendanceMath.Day(shift.date)) return "This work site is assigned for a later date.";
        if (now >= SiteAssignmentEnd(shift)) return "This work site assignment date has passed.";
        if (kind == "out") { if (!pendingEntry && !punches.Any(p => p.kind == "in")) return "Clock in is required first."; if (punches.Any(p => p.kind == "out" && Date(p.time) > now.AddMinutes(-1))) return "Wait until the next minute before clocking out."; }
        return "";
    }
    /// <summary>
    /// Haversine distance in metres; dividing degrees by 360 instead of 180 gives the half angle,
    /// and 12742000 is twice the mean Earth radius of 6371 km. A 0.001° latitude difference comes
    /// to about 111 m.
    /// </summary>
    internal static double SiteDistance(double lat, double lon, double siteLat, double siteLon)
    {
        // Great-circle distance; enough resolution for the configured 10m–1km work-site accuracy.
        double h = Math.Pow(Math.Sin((siteLat-lat)*Math.PI/360),2) + Math.Cos(lat*Math.PI/180)*Math.Cos(siteLat*Math.PI/180)*Math.Pow(Math.Sin((siteLon-lon)*Math.PI/360),2);
        // Clamping h to 1 keeps rounding error from passing a value above 1 to Asin, which would
        // return NaN.
        return 12742000*Math.Asin(Math.Sqrt(Math.Min(1,h)));
    }
}

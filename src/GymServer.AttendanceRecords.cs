/*
 * Records and reports staff attendance: manual and device punches, department removal, leave days,
 * no-show alerts and their review, and the daily roster and punch views. Each write changes the
 * in-memory db.attendance, db.history or EmployeePortal.leave, logs, then calls Save; if saving
 * throws, it undoes its own changes and any history entries added since it started, then rethrows.
 * Two counters number notices: clockInSequence for first clock-ins and requestSequence for absence
 * alerts. The punch-day and request-count views return these counters so a polling client can ask
 * only for newer items.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class GymServer : IDisposable {
    /// <summary>
    /// Adds manual punches for one employee or, when the body has an "employees" key, for a list of
    /// employees. Every id must be a known employee and the rules below must pass before anything
    /// is stored. Returns how many punches were saved and how many were skipped.
    /// </summary>
    object SaveManualAttendancePunches(Dictionary<string, object> body, Session user) {
        // Serializing and then deserializing the body copies its matching keys into a typed Punch,
        // used for validation and as the single-employee record.
        var draft = Json().Deserialize<Punch>(Json().Serialize(body));
        object selectedEmployees;
        // The key's presence alone selects bulk mode, so an empty or non-string list is an error
        // rather than a fallback to the single employee field.
        var bulk = body.TryGetValue("employees", out selectedEmployees);
        string[] ids;
        if (bulk) {
            var values = selectedEmployees as System.Collections.IList;
            if (values == null || values.Count == 0 || values.Cast<object>().Any(item => !(item is string))) throw new Exception("Select at least one employee.");
            ids = A(body, "employees");
        } else ids = new[] { draft.employee };
        var employees = new HashSet<string>(db.attendance.employees.Select(e => e.id));
        // The reason must be 3 to 300 characters; the lower bound applies to the trimmed text and
        // the upper bound to the raw text.
        if (!ids.All(employees.Contains)
            || new[] { "in", "out" }.Contains(draft.kind) == false
            || string.IsNullOrWhiteSpace(draft.reason)
            || draft.reason.Trim().Length < 3
            || draft.reason.Length > 300)
            throw new Exception("کارمند، نوع تردد و دلیل لازم است.");
        // Allows two minutes of clock drift; a time three minutes ahead is refused.
        if (Date(draft.time) > DateTime.Now.AddMinutes(2)) throw new Exception("تردد آینده مجاز نیست.");
        var added = new List<Punch>();
        if (bulk) {
            // In bulk mode, an employee who already has a live manual punch of the same kind at
            // exactly the same time string is skipped, so resubmitting the same form adds nothing.
            var recorded = new HashSet<string>(db.attendance.punches.Where(p => p.source == "manual" && p.deleted == false
                    && p.kind == draft.kind && p.time == draft.time)
                .Select(p => p.employee));
            added.AddRange(ids.Where(id => recorded.Contains(id) == false).Select(id => {
                // Each punch is deserialized from the body again so every employee gets a separate
                // object rather than sharing one.
                var punch = Json().Deserialize<Punch>(Json().Serialize(body));
                punch.employee = id;
                punch.id = Guid.NewGuid().ToString("N");
                punch.source = "manual";
                punch.deleted = false;
                punch.clockInNotice = 0;
                return punch;
            }));
        } else {
            draft.id = Guid.NewGuid().ToString("N");
            draft.source = "manual";
            draft.deleted = false;
            draft.clockInNotice = 0;
            added.Add(draft);
        }
        // When every employee was skipped, nothing is stored or saved.
        if (added.Count > 0) {
            var punchCount = db.attendance.punches.Count;
            var historyCount = db.history.Count;
            // Counts are taken first so a failure can cut the list and the history back to their
            // earlier length.
            try {
                db.attendance.punches.AddRange(added);
                foreach (var punch in added) Log(user.name, "Manual attendance", punch.employee, Json().Serialize(punch));
                // Saves the whole database and numbers any first clock-ins among the new punches;
                // on failure it resets its own numbering itself.
                SaveAttendanceArrivals(added);
            } catch {
                db.attendance.punches.RemoveRange(punchCount, db.attendance.punches.Count - punchCount);
                db.history.RemoveRange(historyCount, db.history.Count - historyCount);
                throw;
            }
        }
        return new { message = "تردد ثبت شد.", saved = added.Count, skipped = ids.Length - added.Count };
    }
    object RemoveAttendanceDepartment(string name, Session admin) {
        // The match ignores case, and the stored spelling is used from here on.
        var department = AttendanceDepartments().FirstOrDefault(value => string.Equals(value, name, StringComparison.OrdinalIgnoreCase));
        if (department == null) throw new Exception("Choose an existing department.");
        // The previous value is kept per employee because it may differ in case from the stored
        // department name and must be restored exactly.
        var assigned = db.attendance.employees.Where(employee => string.Equals(employee.department, department, StringComparison.OrdinalIgnoreCase))
            .Select(employee => new { employee, previous = employee.department }).ToArray();
        // A full copy of the list lets a failed save rebuild it in its original order.
        var previousDepartments = db.attendance.departments.ToArray();
        var historyCount = db.history.Count;
        // Removes every entry equal to the name ignoring case, including duplicate spellings;
        // affected employees are left with an empty department.
        db.attendance.departments.RemoveAll(value => string.Equals(value, department, StringComparison.OrdinalIgnoreCase));
        foreach (var entry in assigned) entry.employee.department = "";
        Log(admin.name, "Remove attendance department", department, Json().Serialize(assigned.Select(entry => entry.employee.id)));
        try {
            Save();
        } catch {
            db.attendance.departments.Clear();
            db.attendance.departments.AddRange(previousDepartments);
            foreach (var entry in assigned) entry.employee.department = entry.previous;
            db.history.RemoveRange(historyCount, db.history.Count - historyCount);
            throw;
        }
        return new { message = "Department deleted." };
    }
    /// <summary>
    /// Stores one paid or unpaid leave day per selected date for one employee after checking the
    /// dates as a whole set.
    /// </summary>
    object AssignAttendanceLeave(Dictionary<string, object> body, Session admin) {
        var employee = PortalEmployee(S(body, "employee"));
        var kind = S(body, "kind");
        var reason = S(body, "reason").Trim();
        if (employee == null || (kind != "paid" && kind != "unpaid") || reason.Length > 300)
            throw new Exception("Choose an employee and a valid leave type.");
        // The dates must arrive as a JSON array; a single string is refused before A reads it.
        if (!body.ContainsKey("dates") || !(body["dates"] is System.Collections.IList)) throw new Exception("Select leave dates on the calendar.");
        var dates = A(body, "dates");
        if (dates.Length < 1 || dates.Length > 366) throw new Exception("Select 1 to 366 leave days.");
        // Every date must be a workday inside the employee's contract; one bad date rejects the
        // whole request.
        if (dates.Any(date => AttendanceMath.IsWorkingDayInContract(employee, AttendanceMath.Day(date)) == false)) throw new Exception("All selected dates must be workdays within the employee's contract.");
        var selected = new HashSet<string>(dates);
        // Any existing leave or adjustment on a selected date blocks the request, so one date
        // holds at most one exception from this path.
        if (db.attendance.exceptions.Any(item => item.employee == employee.id && selected.Contains(item.date))) throw new Exception("One or more selected dates already have leave or an adjustment.");
        var added = dates.Select(date => new DayException { employee = employee.id, date = date, kind = kind, reason = reason }).ToArray();
        var exceptionCount = db.attendance.exceptions.Count;
        var historyCount = db.history.Count;
        db.attendance.exceptions.AddRange(added);
        Log(admin.name, "Assign employee leave", employee.id, Json().Serialize(new { dates, kind, reason }));
        try {
            Save();
        } catch {
            // New exceptions were appended at the end, so removing added.Length items from the old
            // count removes exactly those.
            db.attendance.exceptions.RemoveRange(exceptionCount, added.Length);
            db.history.RemoveRange(historyCount, db.history.Count - historyCount);
            throw;
        }
        return new { message = "Leave assigned." };
    }
    /// <summary>
    /// Turns one device event into an attendance punch and returns true only when a punch was added
    /// to memory; nothing is saved here. Events are refused when authentication failed, the serial
    /// is empty or "0", the member is unknown, the time is outside the window, or access is
    /// restricted.
    /// </summary>
    internal bool RecordAttendanceEvent(ClockConnection c, EntryEvent e, DateTimeOffset from, DateTimeOffset until, string sourceName = "") {
        if (!SuccessfulAuthentication(e) || string.IsNullOrWhiteSpace(e.serial) || e.serial == "0") return false;
        var employee = db.attendance.employees.Find(person => person.id == e.member);
        if (employee == null) return false;
        DateTimeOffset time;
        // Accepts events from five seconds before from up to until, so a 10:00:00 window start
        // still takes a 09:59:56 event.
        if (!DateTimeOffset.TryParse(e.time, out time) || time > until || time < from.AddSeconds(-5)) return false;
        if (IsAttendanceRestricted(e.member, c.device, time)) return false;
        // The id combines device, serial and exact timestamp, so reading the same event again
        // finds the existing id and adds nothing.
        var id = "device:" + c.device + ":" + e.serial + ":" + time.ToString("o");
        if (db.attendance.punches.Any(p => p.id == id)) return false;
        var alternate = c.direction == "alternate";
        var reader = e.reader.ToString();
        // A fixed in or out direction wins; otherwise the reader number is matched against the
        // comma-separated entry and exit reader lists.
        var kind = c.direction == "in" ? "in" : c.direction == "out" ? "out"
            : c.entry.Split(',').Contains(reader) ? "in"
            : c.exit.Split(',').Contains(reader) ? "out" : "";
        // Only an alternate device may continue without a kind, because its kind is derived below
        // from the punches already recorded.
        if (!alternate && kind == "") return false;
        var local = time.LocalDateTime;
        // Live punches of this employee within a day either side of the event, excluding those at
        // or before 04:30. The query is lazy and is run again each time it is used below.
        var recorded = db.attendance.punches.Where(p => p.deleted == false && p.employee == e.member
            && Date(p.time).Date >= local.Date.AddDays(-1)
            && (Date(p.time).Hour > 4 || Date(p.time).Hour == 4 && Date(p.time).Minute > 30)
            && local.Date <= Date(p.time).Date.AddDays(1));
        var assignedShift = AttendanceMath.AssignedShift(db.attendance, employee);
        // The assigned shift's early-window settings override the employee's own; a missing early
        // check-out becomes 0.
        var earlyCheckIn = assignedShift == null ? employee.earlyCheckIn : assignedShift.earlyCheckIn;
        var earlyCheckOut = (assignedShift == null ? employee.earlyCheckOut : assignedShift.earlyCheckOut).GetValueOrDefault();
        // Only device punches, shown by a device time or a "device:" id, decide which work day an
        // event belongs to, so manual punches do not shift it.
        var hardwareEvidence = recorded.Where(p => p.deviceTime != "" || p.id.StartsWith("device:", StringComparison.Ordinal));
        var shift = DeviceAttendanceShift(employee, assignedShift, earlyCheckIn, earlyCheckOut, time, alternate ? "" : kind, hardwareEvidence);
        // The stored time is local and kept to the minute; the exact offset time goes into
        // deviceTime.
        var stored = local.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        var day = shift.date;
        var existingPunches = hardwareEvidence.Where(p => SameDeviceWorkDay(p, shift, day)).ToArray();
        // When the shift has a site, any punch on the calendar day after the work date counts as a
        // departure of that shift.
        var existingDepartures = shift.site == "" ? new Punch[0]
            : recorded.Where(p => Date(p.time).Date == AttendanceMath.Day(day).AddDays(1)).ToArray();
        // Once an out is recorded for the work day, further outs are refused.
        if (existingPunches.Any(p => p.kind == "out") && (alternate || kind == "out")) return false;
        // Alternate devices toggle: an earlier open in makes this event an out, otherwise it is an
        // in. For example, an in at 08:00 makes a 17:00 event an out, while an in at 08:00 makes a
        // 07:50 event a refusal.
        if (alternate) {
            var open = existingPunches.Concat(existingDepartures).Where(p => p.kind == "in");
            if (open.Any(p => AttendanceDeviceTime(p) > time)) return false;
            kind = open.Any(p => AttendanceDeviceTime(p) < time) ? "out" : "in";
        }
        // A second in on the same work day is refused.
        if (kind == "in" && existingPunches.Any(p => p.kind == "in")) return false;
        if (existingDepartures.Any(p => p.kind == "out")) return false;
        // The event must also fall inside the shift's punch window for its kind, widened by the
        // early settings.
        if (!DevicePunchWindowOpen(shift, earlyCheckIn, earlyCheckOut, kind, local)) return false;
        db.attendance.punches.Add(new Punch { id = id, employee = e.member, kind = kind, time = stored,
            source = c.device, sourceName = sourceName, deviceTime = time.ToString("o"), workDate = day });
        return true;
    }

    /// <summary>
    /// Prefers the exact device timestamp; manual punches without one fall back to the stored
    /// minute-precision time, so their seconds are lost.
    /// </summary>
    static DateTimeOffset AttendanceDeviceTime(Punch punch) {
        return punch.deviceTime == "" ? new DateTimeOffset(Date(punch.time)) : DateTimeOffset.Parse(punch.deviceTime);
    }

    /// <summary>
    /// Runs in the background until the server stops: the next scan is due 15 seconds after the last
    /// one started, or 30 seconds after a failure. Each scan runs under gate and only while the
    /// licence is active. Demo mode never starts it.
    /// </summary>
    internal void StartAttendanceAbsenceMonitoring() {
        if (demo) return;
        Task.Run(async () => {
            var nextScan = DateTimeOffset.UtcNow;
            // A stop set during the wait is seen only after the delay ends; the check inside the
            // lock then skips that last scan.
            while (!stop) {
                try {
                    var delay = nextScan - DateTimeOffset.UtcNow;
                    if (delay > TimeSpan.Zero) await Task.Delay(delay);
                    nextScan = DateTimeOffset.UtcNow.AddSeconds(15);
                    // Holding gate keeps the scan from changing data while other code holding the
                    // same lock works on it.
                    lock (gate) if (!stop && StudioLicenseAvailable()) ScanAttendanceAbsences(DateTime.Now);
                } catch {
                    nextScan = DateTimeOffset.UtcNow.AddSeconds(30);
                }
            }
        });
    }

    /// <summary>
    /// Only paid and unpaid requests count, so an absence alert never covers its own day. A request
    /// with an empty to covers only its from day; otherwise the range check compares date keys as
    /// ordinal strings, so the keys must sort in date order.
    /// </summary>
    bool HasEmployeeLeaveRequest(string employee, string date) {
        return EmployeePortal.leave.Any(request => request.employee == employee && (request.kind == "paid" || request.kind == "unpaid")
            && (request.to != "" ? string.CompareOrdinal(request.from, date) <= 0 && string.CompareOrdinal(date, request.to) <= 0 : request.from == date));
    }

    /// <summary>
    /// Raises and clears no-show alerts for yesterday and today. Alerts are EmployeeLeaveRequest
    /// entries of kind absence, one per employee and day.
    /// </summary>
    internal void ScanAttendanceAbsences(DateTime now) {
        var active = new HashSet<string>(db.attendance.employees.Where(employee => employee.active).Select(employee => employee.id));
        if (active.Count == 0) return;
        var today = DateKey(now.Date);
        // Keyed by employee and date so each row finds its existing alert, whatever its status.
        var existing = EmployeePortal.leave.Where(request => request.kind == "absence")
            .ToLookup(request => request.employee + "|" + request.from);
        var added = new List<EmployeeLeaveRequest>();
        var resolved = new List<EmployeeLeaveRequest>();
        var nextNotice = EmployeePortal.requestSequence;
        // All employees are calculated for yesterday and today in one call.
        var days = AttendanceMath.Calculate(db.attendance, now.Date.AddDays(-1), now.Date, "", now);
        foreach (var row in days.Where(value => value.date == today || AttendanceMath.Day(value.date) == now.Date.AddDays(-1))) {
            var request = existing[row.employee + "|" + row.date].FirstOrDefault();
            // Absent means active, a scheduled workday, no leave, no first punch and no paid or
            // unpaid request covering the day.
            var absent = active.Contains(row.employee) && !row.dayOff
                && row.presence != "leave" && row.first == "" && !HasEmployeeLeaveRequest(row.employee, row.date);
            if (!absent) {
                // A pending alert whose employee has since punched in or been given leave is
                // marked resolved; reviewed alerts are left as they are.
                if (request != null && request.status == "pending") resolved.Add(request);
                continue;
            }
            // An existing alert of any status blocks a new one, and no alert is raised before the
            // shift ends. For example, with a 17:00 shift end, a scan at 16:59 waits and one at
            // 17:00:10 raises the alert.
            if (request != null || now < row.shiftEnd) continue;
            // Notice numbers continue from requestSequence but are only committed together with
            // the save below.
            added.Add(new EmployeeLeaveRequest { id = Random(12), employee = row.employee, from = row.date, to = row.date,
                kind = "absence", reason = NoShowReason, absenceNotice = ++nextNotice });
        }
        // When nothing changed, nothing is saved.
        if (added.Count == 0 && resolved.Count == 0) return;
        var noticeBefore = EmployeePortal.requestSequence;
        foreach (var request in resolved) request.status = "resolved";
        EmployeePortal.leave.AddRange(added);
        EmployeePortal.requestSequence = nextNotice;
        try {
            Save();
        } catch {
            foreach (var request in resolved) request.status = "pending";
            // New alerts were appended, so the last added.Count entries are exactly those to
            // remove.
            EmployeePortal.leave.RemoveRange(EmployeePortal.leave.Count - added.Count, added.Count);
            EmployeePortal.requestSequence = noticeBefore;
            throw;
        }
        // Notifications go out only after a successful save, one per new alert.
        foreach (var request in added) {
            var name = ManagerEmployeeName(request.employee);
            SendAttendanceNotification("", true, language => NoShowMessage(language, name), "requests");
        }
    }

    /// <summary>
    /// Returns the pending-request count, the current request sequence and the newest pending
    /// absence alert, which is the one with the highest notice number, so a client can show it
    /// once.
    /// </summary>
    object EmployeeRequestCountView() {
        var latest = VisibleEmployeeLeaveRequests().Where(request => request.kind == "absence" && request.status == "pending")
            .OrderByDescending(request => request.absenceNotice).FirstOrDefault();
        return new { pending = PendingEmployeeRequests(), sequence = EmployeePortal.requestSequence,
            absence = latest == null ? null : new { sequence = latest.absenceNotice, name = ManagerEmployeeName(latest.employee), date = latest.from } };
    }

    /// <summary>
    /// Applies a manager's decision to a pending absence alert after checking again whether the
    /// employee is still absent.
    /// </summary>
    object ReviewAttendanceAbsence(EmployeeLeaveRequest request, string decision, string reason, Session admin) {
        // A reviewed or resolved alert is not reviewed again.
        if (request.status != "pending") throw new Exception("Choose a pending request and decision.");
        var day = AttendanceMath.Day(request.from);
        // The clock can be replaced through EmployeeAttendanceNowOverride, which is also used by
        // the punch-day view.
        var now = EmployeeAttendanceNowOverride == null ? DateTime.Now : EmployeeAttendanceNowOverride();
        var employee = PortalEmployee(request.employee);
        var current = AttendanceMath.Calculate(db.attendance, day, day, request.employee, now).SingleOrDefault();
        // A shift that has not ended yet cannot be reviewed.
        if (current != null && now < current.shiftEnd) throw new Exception("Review this absence after the shift ends.");
        // An inactive employee is still treated as absent for days before today, so alerts from
        // before deactivation can be reviewed.
        var still = employee != null && current != null && (employee.active || day < now.Date)
            && !current.dayOff && current.presence != "leave"
            && current.first == "" && !HasEmployeeLeaveRequest(request.employee, request.from);
        DayException paid = null;
        // An approval uses one day of paid leave only when the balance is positive at the end of
        // the leave period. For an absence in a 30-day month, the balance is read on the month's
        // last day, or on the contract end day if that comes first.
        if (still && decision == "approved") {
            var period = employee.paidLeavePeriod == "annual" ? new DateTime(day.Year, 12, 31)
                : new DateTime(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month));
            if (employee.end != "" && AttendanceMath.Day(employee.end) < period) period = AttendanceMath.Day(employee.end);
            var leaveDay = AttendanceMath.Calculate(db.attendance, period, period, employee.id, now).SingleOrDefault();
            if (leaveDay != null && leaveDay.paidLeaveRemaining.GetValueOrDefault() > 0)
                paid = new DayException { employee = request.employee, date = request.from, kind = "paid", reason = "Manager approved absence" };
        }
        // Status order: resolved if no longer absent, then rejected, then approved when paid leave
        // was booked; otherwise absent, which also covers an approval with no balance left.
        request.status = !still ? "resolved" : decision == "rejected" ? "rejected" : paid == null ? "absent" : "approved";
        request.rejectionReason = request.status == "rejected" ? reason : "";
        if (paid != null) db.attendance.exceptions.Add(paid);
        var historyCount = db.history.Count;
        Log(admin.name, "Review attendance absence", request.employee, request.from + " / " + request.status);
        try {
            // A booked paid day is saved through SaveWithEmployeeNotices for that employee; other
            // outcomes use a plain Save.
            if (paid == null) Save();
            else SaveWithEmployeeNotices(new[] { request.employee }, false);
        } catch {
            request.status = "pending";
            request.rejectionReason = "";
            if (paid != null) db.attendance.exceptions.Remove(paid);
            db.history.RemoveRange(historyCount, db.history.Count - historyCount);
            throw;
        }
        // The employee is notified only when paid leave was booked.
        if (paid != null) NotifyEmployeeRequest(request, false);
        return new { message = !still ? "The absence alert was already resolved."
            : paid != null ? "Approved. One day of paid leave was used."
            : decision == "approved" ? "No paid leave remaining. The employee is marked absent."
            : "The employee is marked absent." };
    }

    /// <summary>
    /// Builds the no-show line as name · reason, with texts for ckb, ar and fa and NoShowReason for
    /// any other language code.
    /// </summary>
    static string NoShowMessage(string language, string name) {
        var reason = language == "ckb" ? "تا کۆتایی شەفت هاتن تۆمار نەکراوە."
            : language == "ar" ? "لم يُسجَّل الحضور حتى نهاية الدوام."
            : language == "fa" ? "تا پایان شیفت، ورود ثبت نشده است."
            : NoShowReason;
        return name + " · " + reason;
    }

    AttendanceRosterEntry[] ReadAttendanceRoster(DateTime day, string employee, DateTime now) {
        // Keyed by employee, so the calculation must give at most one row per employee for the
        // day, or ToDictionary throws.
        var attendance = AttendanceMath.Calculate(db.attendance, day, day, employee, now).ToDictionary(row => row.employee);
        // Every matching employee is listed; without a calculated row the day fields are empty and
        // dayOff is null. status is checked in order: not employed that day, leave, arrived (late or
        // on time), day off, inactive (today only), absent once the shift has ended, else waiting.
        return db.attendance.employees.Where(person => employee == "" || person.id == employee).OrderBy(person => person.name)
            .Select(person => {
                AttendanceDay row;
                attendance.TryGetValue(person.id, out row);
                // The shift end itself already counts as absent, matching the scan, which raises
                // alerts from that same moment.
                var status = row == null ? "not-employed" : row.presence == "leave" ? "leave" : row.first != "" ? (row.arrivalLate > 0 ? "late" : "on-time")
                    : row.dayOff ? "off" : day == now.Date && !person.active ? "inactive" : row.shiftEnd <= now ? "absent" : "waiting";
                return new AttendanceRosterEntry { id = person.id, name = person.name, department = person.department, status = status,
                    code = person.id, shift = row == null ? "" : row.shiftText, first = row == null ? "" : row.first,
                    last = row == null ? "" : row.last, presence = row == null ? "" : row.presence,
                    dayOff = row == null ? (bool?)null : row.dayOff };
            }).ToArray();
    }

    /// <summary>
    /// Returns the roster, the punches and the pending no-shows for one day, plus the newest
    /// clock-in notice and those numbered after the caller's after value.
    /// </summary>
    object ReadAttendancePunchDay(Dictionary<string, object> body, bool admin) {
        var now = EmployeeAttendanceNowOverride == null ? DateTime.Now : EmployeeAttendanceNowOverride();
        var requested = S(body, "date");
        var today = DateKey(now.Date);
        var day = requested == "" ? now.Date : AttendanceMath.Day(requested);
        // Future dates are refused; an empty date means today on the possibly overridden clock.
        if (day > now.Date) throw new Exception("Choose today or an earlier date.");
        var date = DateKey(day);
        var employee = S(body, "employee");
        var roster = ReadAttendanceRoster(day, employee, now);
        // Live punches timed on the requested date; "T" makes the prefix match the whole date part.
        var punches = db.attendance.punches.Where(p => !p.deleted && p.time.StartsWith(date + "T", StringComparison.Ordinal) && (employee == "" || p.employee == employee))
            .OrderByDescending(p => p.time).Take(2001).ToArray();
        // Reading 2001 punches shows whether more than the 2000 returned exist, which sets
        // truncated.
        var sequence = db.attendance.clockInSequence;
        Punch[] arrivals;
        long after;
        var pending = db.attendance.punches.Where(p => p.deleted == false && p.kind == "in" && p.clockInNotice > 0);
        var badge = pending.Where(p => employee == "" || p.employee == employee)
            .OrderByDescending(p => p.clockInNotice).FirstOrDefault();
        // New arrivals are returned only when 0 ≤ after < sequence, across all employees and at
        // most 50. For example, after 9 with sequence 12 returns notices 10 to 12; a missing or
        // current value returns none.
        if (long.TryParse(S(body, "after"), out after) && after >= 0 && after < sequence) {
            arrivals = pending.Where(p => p.clockInNotice > after).OrderByDescending(p => p.clockInNotice).Take(50).ToArray();
        } else arrivals = new Punch[0];
        return new { date, today, rows = roster, punches = punches.Take(2000), truncated = punches.Length > 2000,
            // Only admins see the pending no-shows of this date.
            sequence, noShows = VisibleEmployeeLeaveRequests().Where(item => admin && item.kind == "absence" && item.status == "pending" && item.from == date && (employee == "" || item.employee == employee))
                .Select(item => new { id = item.id, name = ManagerEmployeeName(item.employee) }),
            latest = badge == null ? null : AttendanceArrivalView(badge), arrivals = arrivals.Select(AttendanceArrivalView).ToArray() };
    }

    /// <summary>
    /// Shapes a clock-in notice as the manager-facing employee name and stored punch time.
    /// </summary>
    object AttendanceArrivalView(Punch punch) {
        return new { name = ManagerEmployeeName(punch.employee), time = punch.time };
    }

    /// <summary>
    /// Saves the database and gives each employee's first clock-in of a calendar date the next
    /// clockInSequence number, then sends one notification. It always saves, even when nothing
    /// qualifies.
    /// </summary>
    internal void SaveAttendanceArrivals(IEnumerable<Punch> recorded) {
        var now = DateTime.Now;
        // Only live in punches from 04:30 up to the end of the day, dated from yesterday to
        // tomorrow, can get a notice.
        var arrivals = recorded.Where(p => p.kind == "in" && !p.deleted)
            .Select(p => new { p, time = Date(p.time) })
            .Where(item => item.time.TimeOfDay <= new TimeSpan(23, 59, 59) && item.time.TimeOfDay >= new TimeSpan(4, 30, 0)
                && item.time.Date <= now.Date.AddDays(1) && item.time.Date >= now.Date.AddDays(-1)).ToArray();
        if (arrivals.Length == 0) {
            Save();
            return;
        }
        // Built before any numbering, so it includes the new punches themselves; p != punch below
        // stops a punch from counting against itself.
        var existing = db.attendance.punches.Where(p => p.deleted == false).ToLookup(p => p.employee);
        var queued = new List<Punch>();
        var sequenceBefore = db.attendance.clockInSequence;
        // A punch gets a notice only when no other live clock-in of that employee falls on the
        // same calendar date, counting both stored punches and those numbered earlier in this
        // call.
        foreach (var item in arrivals) {
            var punch = item.p;
            // One notice per employee shift.
            if (existing[punch.employee].Concat(queued.Where(other => other.employee == punch.employee)).Any(p =>
                p != punch && p.kind == "in" && Date(p.time).Date == item.time.Date) == false) { punch.clockInNotice = ++db.attendance.clockInSequence; queued.Add(punch); }
        }
        // A failed save restores the counter and clears the notices given here before rethrowing.
        try { Save(); } catch { db.attendance.clockInSequence = sequenceBefore; foreach (var punch in queued) punch.clockInNotice = 0; throw; }
        if (queued.Count == 0) return;
        // The message names the first numbered punch; with several it only states the count.
        var first = queued[0];
        var name = ManagerEmployeeName(first.employee);
        var time = Date(first.time).ToString("HH:mm", CultureInfo.InvariantCulture);
        // Notification errors are ignored because the punches are already saved.
        try { SendAttendanceNotification("", true, language => ClockInNotificationText(language, name, time, queued.Count), "punches"); } catch (Exception) {}
    }

    /// <summary>
    /// With more than one clock-in the text gives only the count; otherwise action · name · time,
    /// each localized for ckb, ar and fa, with English for any other code.
    /// </summary>
    static string ClockInNotificationText(string language, string name, string time, int count) {
        if (count > 1) return language == "ckb" ? count + " تۆماری نوێی هاتن تۆمار کران."
            : language == "ar" ? "تم تسجيل " + count + " حركات دخول جديدة."
            : language == "fa" ? count + " ورود جدید ثبت شد." : count + " new clock-ins were recorded.";
        var action = language == "ckb" ? "هاتن تۆمار کرا" : language == "ar" ? "تم تسجيل الدخول"
            : language == "fa" ? "ورود ثبت شد" : "Clock-in recorded";
        return action + " · " + name + " · " + time;
    }
}

/*
 * Routes attendance API calls by request path to inline logic or to helper methods, checking the
 * caller's role first. The read routes (punch day, state, report, contract and its attachment)
 * need archive or accounting page permission, and the fields they return shrink to match what the
 * caller may see. Every route after the admin gate needs the admin role. Routes that change data
 * check their input, change the in-memory `db` and shared portal state, then call `Log` and
 * `Save`. Several take snapshots first, so that if `Log` or `Save` throws they can restore those
 * values and remove the history entries just added. A path that matches no route throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Timers;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;

    partial class GymServer : IDisposable
{
        /// <summary>
        /// Returns an anonymous object for the caller to serialize, or throws an Exception whose
        /// message is the user-facing error; the routes are tried in order and the first match
        /// returns.
        /// </summary>
        object AttendanceOperation(string path, Dictionary<string, object> body, Session user)
        {
            // Admin implies both page permissions, so only non-admin users are checked against
            // `GymPagePermissions`.
            bool admin = user.role == "admin", accounting = admin || GymPagePermissions.Has(user, "accounting"), archive = admin || GymPagePermissions.Has(user, "archive");
            if (path == "/api/attendance/punches/day") { if (!archive && !accounting) throw new Exception("دسترسی مجاز نیست."); return ReadAttendancePunchDay(body, admin); }
            // Each block the caller may not see is sent as null rather than left out. `people` is
            // always sent with only id, name, department and active, so archive-only users can
            // still name punches. `punches` holds at most the 2000 newest punches that are not
            // voided. `employeeConnections` covers only members whose id equals an employee id. A
            // device is `online` only if its health entry exists and has status "online".
            if (path == "/api/attendance/state") { if (!archive && !accounting) throw new Exception("دسترسی مجاز نیست."); var license = admin ? GymLicenseStatus() : null; var profile = db.gym ?? new GymProfile(); var departments = accounting ? AttendanceDepartments() : null; decimal? penalty = admin ? db.attendance.lateArrivalPenaltyMultiplier : null; var nextId = accounting ? NextAttendanceEmployeeId() : null; var employees = accounting ? db.attendance.employees : null; var shifts = accounting ? db.attendance.shifts : null; var names = db.attendance.employees.Select(e => new { id = e.id, name = e.name, department = e.department, active = e.active }); var punches = db.attendance.punches.Where(p => !p.deleted).OrderByDescending(p => p.time).Take(2000); var exceptions = accounting ? db.attendance.exceptions : null; var approvals = accounting ? db.attendance.approvals : null; var clocks = admin ? db.attendance.clocks : null; var emails = admin ? EmployeeEmails() : null; var contracts = admin ? EmployeeContractDetails() : null; var memberCards = admin ? db.members.Where(m => db.attendance.employees.Any(e => e.id == m.id)).ToDictionary(m => m.id, m => new { card=m.card, targets=MemberDevices(m), blocked=BlockedAttendanceDevices(m.id), hasAccessCode=!string.IsNullOrEmpty(m.accessPassword) }) : null; var devices = db.devices.Select(d => new { id = d.id, name = string.IsNullOrEmpty(d.name) ? d.id : d.name, adapter = d.adapter, online = attendanceDeviceHealth.ContainsKey(d.id) && attendanceDeviceHealth[d.id].status == "online", isReader = d.isReader, readerMethods = d.readerMethods ?? new string[0] }); return new { license, location=profile, departments, lateArrivalPenaltyMultiplier=penalty, nextEmployeeId=nextId, employees, shifts, people=names, punches, exceptions, approvals, clocks, employeeEmails=emails, contractDetails=contracts, employeeConnections=memberCards, devices, canFinance=accounting, admin, user=user.name }; }
            // The report is worked out up to `DateTime.Now`, so the current day can differ between
            // calls. Callers without accounting get each row cut down to the listed attendance
            // fields, and any other row fields are dropped.
            if (path == "/api/attendance/report") { if (!accounting && !archive) throw new Exception("دسترسی مجاز نیست."); var rows = AttendanceMath.Calculate(db.attendance, AttendanceMath.Day(S(body,"from")), AttendanceMath.Day(S(body,"to")), S(body,"employee"), DateTime.Now); if (!accounting) return rows.Select(r => new { employee = r.employee, name = r.name, date = r.date, status = r.status, presence = r.presence, worked = r.worked, late = r.late, early = r.early, extra = r.extra, unapproved = r.unapproved, first = r.first, last = r.last }); return rows; }
            // Contract routes accept accounting permission only; archive permission alone is not
            // enough here.
            if (path == "/api/attendance/contract") { if (!accounting) throw new Exception("Your account does not have permission for this action."); return ReadEmployeeContract(S(body,"id"), admin); }
            if (path == "/api/attendance/contract/attachment") { if (!accounting) throw new Exception("Your account does not have permission for this action."); return ReadContractPdf(S(body,"id")); }
            // Gate: every route below this line is for admins only, non-admins get this error, and
            // any path not matched above also ends here for them.
            if (!admin) throw new Exception("تغییر اطلاعات فقط برای مدیر مجاز است.");
            if (path == "/api/attendance/device-status") return ReadAttendanceDeviceHealth();
            if (path == "/api/attendance/contract/save") return SaveEmployeeContract(body);
            if (path == "/api/attendance/contract/attachment/save") return SaveContractPdf(body);
            if (path == "/api/attendance/backup") return PrepareAttendanceBackup(user);
            if (path == "/api/attendance/reset") return ResetAttendanceData(body, user);
            if (path.StartsWith("/api/attendance/employee-portal/")) return EmployeePortalAdmin(path, body, user);
            if (path == "/api/attendance/location") return SaveLocationProfile(body, user, true);
            // The `multiplier` key must be present. A blank value clears the setting to null;
            // otherwise it must parse with the invariant culture and lie in 0–10, so "1.5" gives
            // 1.5 while "1,5" fails because thousands separators are not allowed. If `Log` or
            // `Save` throws, the old value comes back and the history entries added since the
            // saved count are removed.
            if (path == "/api/attendance/late-arrival/settings") { string raw=S(body,"multiplier").Trim(); decimal value=0m; if(!body.ContainsKey("multiplier") || (raw!="" && (!decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value<0m || value>10m))) throw new Exception("Enter a multiplier from 0 to 10, or leave it blank."); var oldValue=db.attendance.lateArrivalPenaltyMultiplier; var history=db.history.Count; db.attendance.lateArrivalPenaltyMultiplier=raw==""?(decimal?)null:value; try{Log(user.name,"Update late arrival deduction","",raw==""?"Employee shortfall multiplier":value.ToString(CultureInfo.InvariantCulture)); Save();}catch{db.attendance.lateArrivalPenaltyMultiplier=oldValue;db.history.RemoveRange(history,db.history.Count-history); throw;} return new { message="Late arrival deduction saved." }; }
            // Names are trimmed, must be 1–60 characters long with no control characters, and are
            // compared without regard to case, so "Sales" is refused when "sales" exists.
            if (path == "/api/attendance/department") { string name = S(body, "name").Trim(); if (name.Length < 1 || name.Length > 60 || name.Any(char.IsControl)) throw new Exception("Enter a department name of 1–60 characters."); if (AttendanceDepartments().Contains(name, StringComparer.OrdinalIgnoreCase)) throw new Exception("This department already exists."); db.attendance.departments.Add(name); Log(user.name,"Create attendance department",name,""); Save(); return new { message="Department created." }; }
            if (path == "/api/attendance/department/remove") return RemoveAttendanceDepartment(S(body,"name").Trim(), user);
            if (path == "/api/attendance/approve-overtime")
            {
                // The request body is turned into an `OvertimeApproval` by serializing it back to
                // JSON and deserializing it.
                var a = Json().Deserialize<OvertimeApproval>(Json().Serialize(body)); var from = Date(a.from); var to = Date(a.to);
                // The window must be positive and at most 16 hours long, and `maxMinutes` must be
                // from 1 up to the window length; for 18:00–22:00 the cap may be 1 to 240. The
                // reason must be 3–300 characters.
                if (!db.attendance.employees.Any(e => e.id == a.employee) || to <= from || (to - from).TotalHours > 16 || a.maxMinutes < 1 || a.maxMinutes > (to - from).TotalMinutes || string.IsNullOrWhiteSpace(a.reason) || a.reason.Length < 3 || a.reason.Length > 300) throw new Exception("کارمند، بازه حداکثر ۱۶ ساعته، سقف دقیقه و دلیل معتبر لازم است.");
                var employee = db.attendance.employees.Find(e => e.id == a.employee);
                // The approval is tied to one shift's work day, starting from the schedule for the
                // date of `from`.
                var begin = ShiftBegin(PayrollAttendanceSchedule(employee, from.Date));
                // If `from` is more than 4 hours before that day's shift start, the previous day's
                // schedule is used instead. For a 22:00 shift, an approval from 02:00 to 05:00
                // falls before 18:00 on its own date, so it is tied to the shift that began at
                // 22:00 the day before.
                if (from < begin.AddHours(-4)) begin = ShiftBegin(PayrollAttendanceSchedule(employee, from.Date.AddDays(-1)));
                // The window must fit inside the range from 4 hours before the chosen shift start
                // to 20 hours after it.
                if (from < begin.AddHours(-4) || to > begin.AddHours(20)) throw new Exception("مجوز باید داخل بازه یک روز کاری شیفت باشد؛ برای روز دیگر مجوز جدا ثبت کنید.");
                // Only approvals for the same employee that are not revoked are checked. The
                // intervals are half-open, so one approval may end exactly when the next begins.
                if (db.attendance.approvals.Any(o => !o.revoked && o.employee == a.employee && Date(o.from) < to && Date(o.to) > from)) throw new Exception("بازه این مجوز با مجوز دیگری همپوشانی دارد.");
                // The server always sets the id, work date, approver, approval time and revoked
                // flag, replacing any values the client sent.
                a.id = Guid.NewGuid().ToString("N"); a.workDate = begin.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); a.approvedBy = user.name; a.approvedAt = DateTime.Now.ToString("s"); a.revoked = false;
                db.attendance.approvals.Add(a); Log(user.name, "Approve overtime", a.employee, Json().Serialize(a)); Save();
                return new { message = "مجوز اضافه\u200Cکاری ثبت شد؛ فقط حضور واقعی در بازه و تا سقف مجاز محاسبه می\u200Cشود." };
            }
            // Revoking only sets a flag, so the approval stays in the list and punches are not
            // touched. There is no rollback if `Save` throws.
            if (path == "/api/attendance/revoke-overtime") { var approval = db.attendance.approvals.Find(o => o.id == S(body, "id")); string reason = S(body, "reason"); if (approval == null || reason.Length < 3 || reason.Length > 300) throw new Exception("مجوز و دلیل لغو لازم است."); approval.revoked = true; Log(user.name, "Revoke overtime", approval.id, reason); Save(); return new { message = "مجوز لغو شد؛ تردد واقعی محفوظ است." }; }
            if (path == "/api/attendance/reader-capabilities") { var device = FindDevice(S(body, "deviceId")); return CheckAttendanceReader(device, AttendanceReaderPort(device, S(body, "webPort")), true); }
            if (path == "/api/attendance/reader")
            {
                // `enabled` must be the text "true" or "false", in any letter case, or the request
                // fails before anything changes.
                var device = FindDevice(S(body, "deviceId")); bool enabled;
                if (!bool.TryParse(S(body, "enabled"), out enabled)) throw new Exception("Choose whether to use this device as a reader.");
                // Methods are checked and replaced only when enabling with a `methods` key.
                // Disabling, or enabling without that key, keeps the stored methods and web port.
                if (enabled && body.ContainsKey("methods"))
                {
                    // This rejects a scalar or an object, so `A` only runs on a JSON array.
                    if (!(body["methods"] is System.Collections.IList)) throw new Exception("Choose valid reader methods.");
                    string[] methods = A(body, "methods");
                    // At least one method is needed, and each must be one of the four listed
                    // names.
                    if (methods.Length == 0 || methods.Any(method => !new[] { "card", "password", "fingerprint", "face" }.Contains(method))) throw new Exception("Choose at least one valid reader method.");
                    int port = AttendanceReaderPort(device, S(body, "webPort"));
                    AttendanceReaderProfile profile = CheckAttendanceReader(device, port, false);
                    // Each requested method must be one the device itself reported. Missing ones
                    // are named in the error, with "password" shown as "Access code".
                    string[] missing = methods.Except(profile.methods).ToArray();
                    if (missing.Length > 0) throw new Exception("The device did not confirm support for: " + string.Join(", ", missing.Select(method => method == "password" ? "Access code" : method)) + ".");
                    device.readerMethods = methods; device.readerWebPort = port;
                }
                // The reader flag is set whether or not the methods were changed.
                device.isReader = enabled; Log(user.name, "Attendance reader setting", device.id, enabled.ToString()); Save();
                return new { message = "Reader setting saved." };
            }
            if (path == "/api/attendance/capture-biometric") return CaptureAttendanceBiometric(body, user);
            if (path == "/api/attendance/enroll-biometric") return EnrollAttendanceBiometric(body, user);
            if (path == "/api/attendance/share") return ShareAttendanceEmployee(body, user);
            if (path == "/api/attendance/employee-photo") return EmployeeProfilePhoto(S(body, "id"));
            if (path == "/api/attendance/shift") return SaveAttendanceShift(body, user);
            if (path == "/api/attendance/employee")
            {
                // A new id is generated when `autoId` is "true" (in any letter case) or when no id
                // is given.
                bool autoId = S(body, "autoId").Equals("true", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(S(body, "id"));
                var employee = Json().Deserialize<Employee>(Json().Serialize(body));
                // A supplied id is passed through `AsciiCardDigits` before the digit check below.
                employee.id = autoId ? NextAttendanceEmployeeId() : AsciiCardDigits(employee.id);
                // Ids must be 1–14 digits, which keeps the `long.Parse` used later for
                // `nextEmployeeId` inside range.
                if (!Regex.IsMatch(employee.id, "^[0-9]{1,14}$") || !ValidMemberName(employee.name)) throw new Exception("کد عددی و نام معتبر وارد کنید.");
                // `previous` is looked up only for a supplied id, so an auto-id save never
                // inherits values from an existing record.
                var previous = autoId ? null : db.attendance.employees.Find(x => x.id == employee.id);
                string oldEmail; EmployeePortal.assignedEmails.TryGetValue(employee.id, out oldEmail);
                bool emailGiven = body.ContainsKey("portalEmail");
                var account = EmployeePortal.accounts.Find(x => x.employee == employee.id);
                // The portal email is checked and changed only when the `portalEmail` key is
                // present; otherwise the assigned email stays as it was.
                string newEmail = emailGiven ? ValidateEmployeeEmail(employee.id, S(body, "portalEmail"), account) : oldEmail;
                // A pending invite is dropped when the portal account's `hash` is empty and an
                // existing assigned email is being changed. The invite hash and expiry are kept
                // here for rollback.
                bool dropInvite = account != null && account.hash == "" && !string.IsNullOrEmpty(oldEmail) && newEmail != oldEmail;
                string oldInviteHash = dropInvite ? account.inviteHash : ""; DateTime oldInviteExpires = dropInvite ? account.inviteExpires : DateTime.MinValue;
                // From here on, a field whose key is missing from the body takes its value from
                // `previous`, so a partial update keeps stored settings.
                if (!body.ContainsKey("breakMinutes") && previous != null) employee.breakMinutes = previous.breakMinutes;
                ApplyAttendanceShift(employee, previous, body);
                if (!body.ContainsKey("carryPaidLeave") && previous != null) employee.carryPaidLeave = previous.carryPaidLeave;
                int days;
                // A missing `paidLeaveDays` inherits the old value, or 0 for a new employee. An
                // explicit null keeps whatever was deserialized. Any other value must be an
                // integer from 0 to 31.
                if (!body.ContainsKey("paidLeaveDays")) employee.paidLeaveDays = previous == null ? 0 : previous.paidLeaveDays; else if (body["paidLeaveDays"] != null) { if (!int.TryParse(S(body, "paidLeaveDays"), out days) || days < 0 || days > 31) throw new Exception("Enter a monthly paid leave allowance from 0 to 31 days."); employee.paidLeaveDays = days; }
                if (!body.ContainsKey("paidLeavePeriod") && previous != null) employee.paidLeavePeriod = previous.paidLeavePeriod;
                // The period must be exactly "monthly" or "annual", inherited or not.
                if (employee.paidLeavePeriod != "monthly" && employee.paidLeavePeriod != "annual") throw new Exception("Choose monthly or annual paid leave.");
                // Same pattern as monthly leave but with a range of 0–366. When the key is missing
                // and there is no previous record, the deserialized value is kept.
                if (!body.ContainsKey("annualPaidLeaveDays") && previous != null) employee.annualPaidLeaveDays = previous.annualPaidLeaveDays; else if (body.ContainsKey("annualPaidLeaveDays") && body["annualPaidLeaveDays"] != null) { if (!int.TryParse(S(body, "annualPaidLeaveDays"), out days) || days < 0 || days > 366) throw new Exception("Enter an annual paid leave allowance from 0 to 366 days."); employee.annualPaidLeaveDays = days; }
                // An annual period without an annual allowance is refused, even if monthly days
                // are set.
                if (employee.paidLeavePeriod == "annual" && !employee.annualPaidLeaveDays.HasValue) throw new Exception("Enter an annual paid leave allowance from 0 to 366 days.");
                employee.department = (employee.department ?? "").Trim();
                // Only existing departments may be used, matched without regard to case, and an
                // empty department is allowed.
                if (employee.department != "" && !AttendanceDepartments().Contains(employee.department, StringComparer.OrdinalIgnoreCase)) throw new Exception("Choose an existing department. Only the administrator may create departments.");
                // The result is thrown away; the call is here only to run `Day`'s handling of the
                // start value before anything is saved.
                AttendanceMath.Day(employee.start);
                // An empty end date means the employment has no end.
                if (employee.end != "" && AttendanceMath.Day(employee.end) < AttendanceMath.Day(employee.start)) throw new Exception("تاریخ پایان قبل از شروع است.");
                // A missing arrival or departure grace falls back to the shared `grace`. Salary
                // must be 0–999999999999, overtime and penalty factors must be 0–10, and currency
                // must be "IQD" or "USD".
                if (!ValidAttendanceSchedule(employee.shift, employee.finish, employee.weekends, employee.arrivalGrace ?? employee.grace, employee.departureGrace ?? employee.grace, employee.breakMinutes) || employee.salary < 0m || employee.salary > 999999999999m || employee.overtime < 0m || employee.overtime > 10m || employee.penalty < 0m || employee.penalty > 10m || !new[] { "IQD", "USD" }.Contains(employee.currency)) throw new Exception("تنظیمات حقوق یا شیفت نامعتبر است؛ شیفت باید ۱ تا ۱۶ ساعت باشد.");
                ValidateAttendanceWindow(employee.shift, employee.finish, employee.earlyCheckIn, employee.earlyCheckOut);
                EmployeeContract oldContract; db.attendance.employeeContracts.TryGetValue(employee.id, out oldContract);
                // When `contractDetails` is present it must be a JSON object; null or any other
                // shape is refused.
                var details = body.ContainsKey("contractDetails") ? body["contractDetails"] as Dictionary<string, object> : null;
                if (body.ContainsKey("contractDetails") && details == null) throw new Exception("Enter valid contract details.");
                var contract = details == null ? null : ContractDetails(details, oldContract);
                // All input is checked before any shared state changes, so a failure up to here
                // leaves `db` as it was.
                string[] deviceIds = AttendanceDeviceSelection(body, "deviceIds");
                var restrictions = PrepareAttendanceRestrictions(employee.id, body);
                List<AttendanceDeviceRestriction> oldRestrictions; db.attendance.deviceRestrictions.TryGetValue(employee.id, out oldRestrictions);
                string card = null;
                if (body.ContainsKey("card"))
                {
                    // Card digits are normalized and then trimmed. An empty card is allowed and
                    // clears the member's card.
                    card = AsciiCardDigits(S(body, "card").Trim());
                    if (card != "" && !Regex.IsMatch(card, "^[0-9]{1,20}$")) throw new Exception("Enter a card number with up to 20 digits.");
                    // A card may not belong to any other member record, employee or not; reusing
                    // this employee's own card is fine.
                    if (card != "" && db.members.Any(m => m.card == card && m.id != employee.id)) throw new Exception("This card number is already assigned.");
                }
                string generatedCode = "";
                // A code is made only if the member record is missing or has no access password,
                // so an existing code is never replaced.
                if (S(body, "generateAccessCode").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    var holder = db.members.Find(m => m.id == employee.id);
                    if (holder == null || string.IsNullOrEmpty(holder.accessPassword))
                    {
                        using (var random = RandomNumberGenerator.Create())
                        {
                            var bytes = new byte[4];
                            // This always gives six digits: for example 1234567 % 900000 = 334567,
                            // plus 100000 is 434567. It repeats until no member already has the
                            // code.
                            do { random.GetBytes(bytes); generatedCode = (100000u + BitConverter.ToUInt32(bytes, 0) % 900000u).ToString(CultureInfo.InvariantCulture); }
                            while (db.members.Any(m => m.accessPassword == generatedCode));
                        }
                    }
                }
                // An empty string means remove the photo, null means leave it alone, and other
                // values are normalized before being saved.
                string photo = body.ContainsKey("profilePhoto") ? NormalizeEmployeePhoto(S(body, "profilePhoto")) : null;
                // A new photo sent without a `photoFrame` key still counts as a frame change, and
                // since `frame` is then null the old frame is removed.
                bool frameGiven = body.ContainsKey("photoFrame") || photo != null;
                EmployeePhotoFrame frame = body.ContainsKey("photoFrame") ? EmployeePhotoFrame.Read(body["photoFrame"]) : null;
                string oldPhoto; db.attendance.employeePhotos.TryGetValue(employee.id, out oldPhoto);
                // A frame needs either the uploaded photo or one already stored.
                if (frame != null && string.IsNullOrEmpty(photo ?? oldPhoto)) throw new Exception("Choose a photo before adjusting its frame.");
                int employeeIndex = db.attendance.employees.FindIndex(x => x.id == employee.id), memberIndex = db.members.FindIndex(m => m.id == employee.id);
                // A new employee gets a member record with card as its only access method.
                Member member = memberIndex >= 0 ? db.members[memberIndex] : new Member { id = employee.id, methods = new[] { "card" } };
                // These are the member fields overwritten below, captured so a failed save can
                // restore them on an existing record.
                var snapshot = new { name = member.name, suspended = member.suspended, start = member.start, end = member.end, deviceIds = member.deviceIds, deviceId = member.deviceId, card = member.card, accessPassword = member.accessPassword, methods = member.methods };
                // Member access follows the employee: an inactive employee is suspended, and an
                // open-ended employment runs until 2037-12-31T23:59.
                member.name = employee.name; member.suspended = !employee.active; member.start = employee.start + "T00:00"; member.end = (employee.end == "" ? "2037-12-31" : employee.end) + "T23:59";
                // When device ids are given, the single `deviceId` becomes the first of them, or
                // empty if the list is empty.
                if (deviceIds != null) { member.deviceIds = deviceIds; member.deviceId = deviceIds.FirstOrDefault() ?? ""; }
                if (card != null) member.card = card;
                // The "password" method is appended and duplicates are removed, so methods that
                // are already set remain.
                if (generatedCode != "") { member.accessPassword = generatedCode; member.methods = (member.methods ?? new string[0]).Concat(new[] { "password" }).Distinct().ToArray(); }
                long oldNextId = db.attendance.nextEmployeeId; int history = db.history.Count;
                EmployeePhotoFrame oldFrame; db.attendance.employeePhotoFrames.TryGetValue(employee.id, out oldFrame);
                // Only auto ids move the counter forward, to the new id plus one; for example id
                // 1042 sets it to 1043.
                if (autoId) db.attendance.nextEmployeeId = long.Parse(employee.id, CultureInfo.InvariantCulture) + 1;
                // Mutation starts here, and every change below is undone in the catch block if
                // `Log` or `Save` throws.
                if (employeeIndex < 0) db.attendance.employees.Add(employee); else db.attendance.employees[employeeIndex] = employee;
                if (memberIndex < 0) db.members.Add(member);
                if (photo == "") db.attendance.employeePhotos.Remove(employee.id); else if (photo != null) db.attendance.employeePhotos[employee.id] = photo;
                if (frameGiven) { if (frame == null) db.attendance.employeePhotoFrames.Remove(employee.id); else db.attendance.employeePhotoFrames[employee.id] = frame; }
                // A null restriction result leaves stored restrictions as they are.
                if (restrictions != null) db.attendance.deviceRestrictions[employee.id] = restrictions;
                if (contract != null) db.attendance.employeeContracts[employee.id] = contract;
                if (emailGiven) SetAssignedEmployeeEmail(employee.id, newEmail);
                if (dropInvite) { account.inviteHash = ""; account.inviteExpires = DateTime.MinValue; }
                // `Log` adds to `db.history` before `Save`, so a failure in either one rolls back
                // everything along with the new history entries.
                try { Log(user.name, "Attendance employee / current contract", employee.id, Json().Serialize(employee)); Save(); }
                catch
                {
                    // A new employee is removed by reference; an existing one is swapped back for
                    // the record it replaced.
                    if (employeeIndex < 0) db.attendance.employees.Remove(employee); else db.attendance.employees[employeeIndex] = previous;
                    // A member added for a new employee is removed; an existing member gets back
                    // the fields from the snapshot.
                    if (memberIndex < 0) db.members.Remove(member); else { member.name = snapshot.name; member.suspended = snapshot.suspended; member.start = snapshot.start; member.end = snapshot.end; member.deviceIds = snapshot.deviceIds; member.deviceId = snapshot.deviceId; member.card = snapshot.card; member.accessPassword = snapshot.accessPassword; member.methods = snapshot.methods; }
                    if (oldPhoto == null) db.attendance.employeePhotos.Remove(employee.id); else db.attendance.employeePhotos[employee.id] = oldPhoto;
                    if (oldFrame == null) db.attendance.employeePhotoFrames.Remove(employee.id); else db.attendance.employeePhotoFrames[employee.id] = oldFrame;
                    if (oldRestrictions == null) db.attendance.deviceRestrictions.Remove(employee.id); else db.attendance.deviceRestrictions[employee.id] = oldRestrictions;
                    // Contracts are restored only when one was written, so a save that did not
                    // touch the contract leaves it as it was.
                    if (contract != null) { if (oldContract == null) db.attendance.employeeContracts.Remove(employee.id); else db.attendance.employeeContracts[employee.id] = oldContract; }
                    if (emailGiven) SetAssignedEmployeeEmail(employee.id, oldEmail);
                    if (dropInvite) { account.inviteHash = oldInviteHash; account.inviteExpires = oldInviteExpires; }
                    // The counter is restored every time, which is harmless when it was not moved.
                    db.attendance.nextEmployeeId = oldNextId;
                    db.history.RemoveRange(history, db.history.Count - history);
                    throw;
                }
                // A generated access code is returned in this response so it can be shown; it is
                // empty when none was made.
                return new { employeeId = employee.id, accessCode = generatedCode, message = "کارمند ذخیره شد. تغییر قرارداد، گزارش\u200Cهای قبلی را نیز دوباره محاسبه می\u200Cکند." };
            }
            if (path == "/api/attendance/punch") return SaveManualAttendancePunches(body, user);
            // Voiding only sets `deleted`, so the punch and its history remain, and the state
            // route hides it. The reason must be at least 3 characters.
            if (path == "/api/attendance/void") { var punch = db.attendance.punches.Find(p => p.id == S(body, "id")); if (punch == null || S(body, "reason").Length < 3) throw new Exception("تردد و دلیل اصلاح لازم است."); punch.deleted = true; Log(user.name, "Void attendance", punch.id, S(body, "reason")); Save(); return new { message = "تردد با حفظ سابقه باطل شد." }; }
            if (path == "/api/attendance/correct-direction")
            {
                // The client sends the direction it last saw. If the punch has changed since then,
                // or the value is not "in" or "out", the request is refused so a stale flip cannot
                // be applied twice.
                var punch = db.attendance.punches.Find(p => p.id == S(body, "id")); string previous = S(body, "previous");
                if (punch == null || punch.kind != previous || previous != "in" && previous != "out") throw new Exception("This punch changed. Refresh and try again.");
                // The direction is swapped, and the history count is kept so the log entry can be
                // removed if `Save` fails.
                punch.kind = previous == "in" ? "out" : "in"; int history = db.history.Count;
                Log(user.name, "Correct attendance direction", punch.id, previous + " → " + punch.kind);
                try { Save(); } catch { punch.kind = previous; db.history.RemoveRange(history, db.history.Count - history); throw; }
                return new { message = "Punch direction corrected." };
            }
            if (path == "/api/attendance/holidays")
            {
                string[] dates = A(body, "dates"); string reason = S(body, "reason").Trim();
                // Between 1 and 366 dates are allowed, with a title of 3–300 characters after
                // trimming.
                if (dates.Length < 1 || dates.Length > 366 || reason.Length < 3 || reason.Length > 300) throw new Exception("۱ تا ۳۶۶ روز و عنوان تعطیلی را انتخاب کنید.");
                // Every date is checked before any is added, so one bad date means none of the
                // batch is stored.
                foreach (var date in dates) AttendanceMath.Day(date);
                int added = 0;
                // Dates that already have a holiday for all staff (no employee) are skipped. For
                // example, three dates with one already present give `added` = 2.
                foreach (var date in dates) { if (db.attendance.exceptions.Any(x => x.kind == "holiday" && x.date == date && string.IsNullOrEmpty(x.employee))) continue; db.attendance.exceptions.Add(new DayException { date = date, kind = "holiday", reason = reason }); added++; }
                Log(user.name, "Official holidays from calendar", "all", Json().Serialize(new { dates = dates, reason = reason, added = added })); Save();
                return new { message = added + " روز تعطیلی رسمی ثبت شد؛ موارد تکراری دوباره ثبت نشدند." };
            }
            if (path == "/api/attendance/assign-leave") return AssignAttendanceLeave(body, user);
            if (path == "/api/attendance/exception")
            {
                // The body is turned into a `DayException` by the same JSON round trip, and its
                // date is checked first.
                var x = Json().Deserialize<DayException>(Json().Serialize(body)); AttendanceMath.Day(x.date);
                // Only holidays may have an empty employee, which makes them apply to everyone.
                // Any other kind must name an existing employee, and amounts must be
                // 0–999999999999.
                if (!new[] { "holiday", "paid", "unpaid", "fine" }.Contains(x.kind) || x.amount < 0m || x.amount > 999999999999m || x.reason.Length < 3 || x.reason.Length > 300 || x.employee == "" && x.kind != "holiday" || x.employee != "" && !db.attendance.employees.Any(e => e.id == x.employee)) throw new Exception("اطلاعات تعطیلی، مرخصی یا جریمه معتبر نیست.");
                // Each date and employee may have only one status that is not a fine, while fines
                // may be added as many times as needed.
                if (x.kind != "fine" && db.attendance.exceptions.Any(o => o.kind != "fine" && o.date == x.date && o.employee == x.employee)) throw new Exception("برای این روز قبلاً وضعیت ثبت شده است؛ ابتدا آن را حذف کنید.");
                x.id = Guid.NewGuid().ToString("N"); db.attendance.exceptions.Add(x); Log(user.name, "Attendance exception", x.employee, Json().Serialize(x)); Save();
                return new { message = "ثبت شد." };
            }
            // The exception is removed from the list, but its full JSON is written to the log
            // first.
            if (path == "/api/attendance/remove-exception") { var x = db.attendance.exceptions.Find(o => o.id == S(body, "id")); if (x == null) throw new Exception("یافت نشد."); db.attendance.exceptions.Remove(x); Log(user.name, "Remove attendance exception", x.id, Json().Serialize(x)); Save(); return new { message = "حذف شد؛ سابقه تغییر محفوظ است." }; }
            if (path == "/api/attendance/sync/start" || path == "/api/attendance/sync/status") return AttendanceSyncAction(path, body);
            if (path == "/api/attendance/sync/start-all" || path == "/api/attendance/sync/status-all") return AttendanceSyncBatchAction(path, body);
            if (path == "/api/attendance/people/preview") return PreviewAttendancePeople(body, user);
            if (path == "/api/attendance/people/import") return ImportAttendancePeople(body, user);
            if (path == "/api/attendance/clock")
            {
                string id = S(body, "device"); var device = FindDevice(id);
                // With no `direction` key the mode defaults to "reader-map".
                string direction = body.ContainsKey("direction") ? S(body, "direction") : "reader-map";
                if (!new[] { "reader-map", "alternate", "in", "out" }.Contains(direction)) throw new Exception("Select a valid device direction mode.");
                // This limit on the legacy Akuvox API applies only when the clock is being enabled
                // with reader-map mode.
                if (direction == "reader-map" && device.adapter == "akuvox" && AkuvoxApi.Legacy(device) && S(body, "enabled").ToLowerInvariant() == "true") throw new Exception("This legacy Akuvox API requires a single-reader, entry or exit direction.");
                string entry = S(body, "entry"), exit = S(body, "exit");
                // Entry and exit must each be comma-separated reader numbers from 1 to 99 with no
                // spaces, and the two lists may not share a number. "1,2" with "3" is accepted,
                // while "1" with "1,2" is refused.
                if (!Regex.IsMatch(entry, "^[1-9][0-9]?(,[1-9][0-9]?)*$") || !Regex.IsMatch(exit, "^[1-9][0-9]?(,[1-9][0-9]?)*$") || entry.Split(',').Intersect(exit.Split(',')).Any()) throw new Exception("شماره خواننده ورود و خروج باید مشخص و متفاوت باشد.");
                var clock = db.attendance.clocks.Find(c => c.device == id);
                // A new clock's cursor starts at the current time in round-trip format, so records
                // are fetched from now onward. An existing clock keeps its cursor.
                if (clock == null) { clock = new ClockConnection { device = id, cursor = DateTimeOffset.Now.ToString("o") }; db.attendance.clocks.Add(clock); }
                // Anything other than "true" (in any letter case) saves the clock as disabled.
                clock.entry = entry; clock.exit = exit; clock.direction = direction; clock.enabled = S(body, "enabled").ToLowerInvariant() == "true";
                Log(user.name, "Attendance clock settings", id, Json().Serialize(clock)); Save();
                return new { message = "تنظیمات ذخیره شد؛ دریافت خودکار از این لحظه انجام می\u200Cشود." };
            }
            // Reached only by admins, because non-admin callers are stopped at the gate above.
            throw new Exception("عملیات ناشناخته است.");
        }
    }

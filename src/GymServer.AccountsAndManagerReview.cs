/*
 * Serves four admin and portal areas: the update endpoints, email-based Admin password recovery,
 * saving staff accounts with page permissions, and the manager review portal used from linked
 * phones. Operation gates each request on the studio license, then page permissions, and sets the
 * session's pagePermissionAuthorized flag only while OperationCore runs. Recovery codes and
 * remembered manager sign-ins are tied to RecoveryBinding, a digest of the account's name, hash,
 * salt and emails, so a password or email change makes older values stop matching. Where a Save
 * follows an in-memory change, the changed fields are restored if the Save throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
internal partial class GymServer : IDisposable
{
    /// <summary>
    /// Admin only. Saving preferences needs the studio license and a bool in "automatic". It acts
    /// only when the value changes: it updates the flag, logs, saves, and on a failed Save rolls
    /// back both the flag and the new history entries.
    /// </summary>
    private object GymUpdateAction(string path, Dictionary<string, object> b, Session u)
    {
        Require(u, "admin");
        if (path == "/api/update/preferences")
        {
            if (S(b, "save") == "yes")
            {
                RequireStudioLicense();
                if (!bool.TryParse(S(b, "automatic"), out var automatic)) throw new Exception("Choose ON or OFF for automatic updates.");
                if (automatic != db.automaticUpdates)
                {
                    // The history count is captured so that any entries appended after this point,
                    // such as by Log, can be cut off again if Save fails.
                    var previousAutomatic = db.automaticUpdates; var historyStart = db.history.Count;
                    db.automaticUpdates = automatic;
                    Log(u.name, "Change update preferences", "Windows", automatic ? "Automatic check enabled" : "Automatic check disabled");
                    // Rethrows after the rollback, so the caller sees the disk error and memory
                    // matches what is on disk.
                    try { Save(); } catch { db.automaticUpdates = previousAutomatic; db.history.RemoveRange(historyStart, db.history.Count - historyStart); throw; }
                    // Only switching to ON triggers an immediate check, and demo mode skips it.
                    if (automatic && !demo) GymUpdates.Check(true);
                }
            }
            return new { automatic = db.automaticUpdates, feed = "https://updates.example/downloads/time/latest.json" };
        }
        if (path == "/api/update/status") return GymUpdates.Status();
        // A manual check passes the current automatic setting through to GymUpdates.Check.
        if (path == "/api/update/check") { GymUpdates.Check(db.automaticUpdates); return GymUpdates.Status(); }
        if (path == "/api/update/download") { GymUpdates.Download(); return GymUpdates.Status(); }
        if (path == "/api/update/install")
        {
            if (demo) throw new Exception("Install updates from the live Windows application.");
            // Sessions whose name starts with "online:" are refused, so installing needs a sign-in
            // on the local computer.
            if (u.name.StartsWith("online:", StringComparison.Ordinal)) throw new Exception("Install updates from the Windows computer running BRARANIX TIME.");
            // The confirmation counts only when the value is exactly "yes".
            return GymUpdates.Install(S(b, "confirmed") == "yes", true);
        }
        throw new Exception("Unknown update action.");
    }
    /// <summary>
    /// Stored mail settings are used only when enabled and given a non-empty host. Otherwise relay
    /// settings are built, carrying the license key from the license file when the license is
    /// active.
    /// </summary>
    GymRecoveryMailSettings RecoverySettings
    {
        get
        {
            if (db.recoveryMail != null && db.recoveryMail.enabled && db.recoveryMail.host != "") return db.recoveryMail;
            var license = "";
            // Any failure in the status check or the file read is swallowed, and the key stays
            // empty.
            try { if ((bool)GymLicenseStatus()["active"]) license = File.ReadAllText(Path.Combine(folder, "braranix-license.txt")).Trim().ToUpperInvariant(); } catch { }
            return new GymRecoveryMailSettings { enabled = true, relay = true, license = license };
        }
    }
    /// <summary>
    /// Created once. The lambda evaluates RecoverySettings each time it is invoked instead of
    /// capturing one snapshot.
    /// </summary>
    GymEmailRecovery GymRecovery { get { return gymRecovery ?? (gymRecovery = new GymEmailRecovery(() => RecoverySettings)); } }
    /// <summary>
    /// Case-sensitive exact match; returns null when no account has this name.
    /// </summary>
    Account RecoveryAccount(string name) { return db.accounts.Find(a => a.name == name); }
    /// <summary>
    /// Prefers the verified recoveryEmail and falls back to the pending address only when the
    /// verified one is null or empty. A null account gives an empty string.
    /// </summary>
    static string RecoveryDestination(Account account) { return account == null ? "" : string.IsNullOrEmpty(account.recoveryEmail) ? account.pendingRecoveryEmail ?? "" : account.recoveryEmail; }
    /// <summary>
    /// Any change to the password hash, salt or either email produces a different digest, so
    /// challenges issued under the old binding no longer correspond to the account.
    /// </summary>
    string RecoveryBinding(Account account) { return account == null ? "" : GymEmailRecovery.Digest(account.name + "|" + account.hash + "|" + account.salt + "|" + account.recoveryEmail + "|" + account.pendingRecoveryEmail); }
    object GymRecoveryAction(string path, Dictionary<string, object> b, Session u)
    {
        if (path == "/api/recovery/profile")
        {
            Require(u, "admin"); var account = RecoveryAccount(u.name);
            return new { ready = GymRecovery.ReadyFor("enroll"), pendingEmail = account == null ? "" : account.pendingRecoveryEmail ?? "", email = account == null ? "" : account.recoveryEmail ?? "" };
        }
        if (path == "/api/recovery/settings") throw new Exception("Mail delivery is managed by BRARANIX.");
        if (path == "/api/recovery/status") return new { ready = GymRecovery.ReadyFor("reset") };
        // For enroll with a session, the account is the signed-in user; in every other case it is
        // looked up by the "name" in the body.
        var purpose = S(b, "purpose"); string email = GymEmailRecovery.Email(S(b, "email"));
        Account signed = RecoveryAccount(purpose == "enroll" && u != null ? u.name : S(b, "name"));
        if (path == "/api/recovery/send")
        {
            if (purpose != "enroll" && purpose != "reset") throw new Exception("Choose verification or password recovery.");
            // Enrollment needs an Admin session with a matching stored account, and the email must
            // not already belong to a portal manager.
            if (purpose == "enroll") { Require(u, "admin"); if (signed == null) throw new Exception("Verify recovery email from your Windows Admin account."); EnsureManagerEmailAvailable(email, signed); }
            // For reset, a code is delivered only if the email matches the account's destination,
            // ignoring case. A challengeId and the same message are returned either way, so the
            // response never reveals whether name and email matched.
            bool deliver = purpose == "enroll" || string.Equals(email, RecoveryDestination(signed), StringComparison.OrdinalIgnoreCase);
            return new
            {
                challengeId = GymRecovery.Send(email, purpose, RecoveryBinding(signed), deliver, DateTime.UtcNow),
                message = purpose == "reset" ? "If the account and email match, a recovery code has been sent." : "Verification code sent. It expires in 10 minutes."
            };
        }
        if (path == "/api/recovery/enroll")
        {
            // The account is resolved again from the session, so a name in the body cannot
            // redirect enrollment.
            Require(u, "admin"); signed = RecoveryAccount(u.name); if (signed == null) throw new Exception("Sign in with your Windows Admin account."); EnsureManagerEmailAvailable(email, signed);
            var verified = GymRecovery.Consume(S(b, "challengeId"), email, "enroll", RecoveryBinding(signed), S(b, "code"), DateTime.UtcNow);
            // The verified address replaces the pending one and GymRecovery.Clear runs before the
            // log and save.
            signed.recoveryEmail = verified; signed.pendingRecoveryEmail = ""; GymRecovery.Clear();
            Log(u.name, "Verify recovery email", signed.name, ""); Save();
            return new { email = verified, message = "Recovery email verified." };
        }
        if (path == "/api/recovery/verify-reset")
        {
            // Gives the same message as a bad code, so a wrong email is not told apart from a
            // wrong code.
            if (!string.Equals(email, RecoveryDestination(signed), StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid or expired verification code.");
            return new { resetToken = GymRecovery.VerifyResetCode(S(b, "challengeId"), email, RecoveryBinding(signed), S(b, "code"), DateTime.UtcNow) };
        }
        if (path == "/api/recovery/reset")
        {
            var newPassword = S(b, "password"); var confirmation = S(b, "confirmation");
            // Example: "abc" fails the 8-character minimum, and a 129-character password fails the
            // maximum, even when the confirmation matches.
            if (newPassword.Length < 8 || newPassword.Length > 128 || newPassword != confirmation) throw new Exception("Passwords must match and contain 8 to 128 characters.");
            if (!string.Equals(email, RecoveryDestination(signed), StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid or expired verification code.");
            var resetBinding = RecoveryBinding(signed);
            // The mere presence of the resetToken key picks the grant path, even if its value is
            // empty. Without it, a raw code is consumed directly.
            if (b.ContainsKey("resetToken")) GymRecovery.ConsumeResetGrant(S(b, "resetToken"), email, resetBinding, DateTime.UtcNow);
            else GymRecovery.Consume(S(b, "challengeId"), email, "reset", resetBinding, S(b, "code"), DateTime.UtcNow);
            // PasswordAccount only produces a fresh salt and hash, which are copied onto the
            // existing account so its other fields stay in place. Once copied, the binding changes
            // and any remembered manager sign-in stored under the old one stops validating.
            var updated = PasswordAccount(signed.name, newPassword, signed.role, signed.enabled);
            RevokeLocalSignIns(signed.name);
            signed.salt = updated.salt; signed.hash = updated.hash; signed.recoveryEmail = email; signed.pendingRecoveryEmail = "";
            // Clearing the failure entry ends any manager-portal lockout for this name
            // immediately.
            failures.Remove(signed.name); GymRecovery.Clear(); Log(signed.name, "Reset Admin password", signed.name, "Verified recovery email"); Save();
            return new { message = "Password reset. Sign in with your new password." };
        }
        throw new Exception("Unknown recovery action.");
    }
    private static string[] AccountPermissions(Account account) { return GymPagePermissions.Effective(account.role, account.permissions); }
    /// <summary>
    /// permissionsExplicit records whether the account has its own list (non-null) rather than only
    /// role defaults.
    /// </summary>
    private static Session AccountSession(Account account, DateTime expires, string credentialScope = null) { return new Session { name = account.name, role = account.role, permissions = AccountPermissions(account), permissionsExplicit = account.permissions != null, expires = expires, credentialScope = credentialScope }; }
    private static void RequirePage(Session user, string page) { if (user == null) throw new Exception("Sign in to continue."); if (!GymPagePermissions.Has(user, page)) throw new Exception("Your account does not have permission for this page."); }
    /// <summary>
    /// Without a "permissions" key, a new "user" gets search and archive, any other new role gets
    /// null, and an existing account keeps a copy of its list. A supplied list is filtered through
    /// GymPagePermissions.Pages, so the result follows that order with duplicates dropped.
    /// </summary>
    private static string[] RequestedPermissions(Dictionary<string, object> body, Account old, string role)
    {
        if (!body.ContainsKey("permissions")) return old == null ? role == "user" ? new[] { "search", "archive" } : null : old.permissions == null ? null : old.permissions.ToArray();
        // A string is itself enumerable as characters, so it is rejected explicitly.
        var raw = body["permissions"]; if (raw == null || raw is string || !(raw is System.Collections.IEnumerable)) throw new Exception("Page permissions must be a list.");
        var values = ((System.Collections.IEnumerable)raw).Cast<object>().ToArray();
        // Rejects lists longer than the built-in page count and any entry that is not an exact
        // built-in page name.
        if (values.Length > GymPagePermissions.Pages.Length || values.Any(x => !(x is string) || !GymPagePermissions.Pages.Contains((string)x, StringComparer.Ordinal))) throw new Exception("Select page permissions from the built-in list.");
        var selected = values.Cast<string>().ToArray(); return GymPagePermissions.Pages.Where(selected.Contains).ToArray();
    }
    /// <summary>
    /// Throws for non-admin users on unlisted paths. Returns false for admins and /api/state, true
    /// for receipt links, and otherwise whether the user's permissions are explicit.
    /// </summary>
    private static bool AuthorizePageOperation(string path, Session user)
    {
        if (user == null) throw new Exception("Sign in to continue."); if (user.role == "admin" || path == "/api/state") return false;
        if (path == "/api/member/save" || path == "/api/enrollment/capabilities" || path == "/api/enrollment/collect") RequirePage(user, "add");
        else if (path == "/api/member/suspend") { if (!GymPagePermissions.CanSuspend(user)) throw new Exception("Your account does not have permission to suspend members."); }
        else if (path == "/api/doors/list" || path == "/api/door/open" || path == "/api/door/state") RequirePage(user, "doors");
        else if (path == "/api/archive") RequirePage(user, "archive");
        else if (path == "/api/mobile/link") { if (!GymPagePermissions.Any(user, "add", "accounting")) throw new Exception("Your account does not have permission to issue receipt account links."); return true; }
        else throw new Exception("Your account does not have permission for this action.");
        return user.permissionsExplicit;
    }
    private object Operation(string path, Dictionary<string, object> body, Session user)
    {
        if (user == null) throw new Exception("Sign in to continue.");
        // Without the license, state requests get a locked view instead of an error.
        if (path == "/api/attendance/state" && !StudioLicenseAvailable()) return LockedAttendanceState(user);
        if (path == "/api/state" && !StudioLicenseAvailable()) return LockedStudioState(user);
        // License, update and backup paths are exempt from the license check so they stay
        // reachable while unlicensed.
        if (path != "/api/license" && !path.StartsWith("/api/update/", StringComparison.Ordinal) && path != "/api/maintenance/backup") RequireStudioLicense();
        // Attendance paths skip page authorization and never touch the flag.
        if (path.StartsWith("/api/attendance/")) return AttendanceOperation(path, body, user);
        // The flag is reset before and after, so a value left on a reused Session cannot carry
        // over to another request.
        user.pagePermissionAuthorized = false;
        try { user.pagePermissionAuthorized = AuthorizePageOperation(path, user); return OperationCore(path, body, user); } finally { user.pagePermissionAuthorized = false; }
    }
    private object SaveStaffAccount(Dictionary<string, object> body, Session user)
    {
        // Usernames must be 3–32 of the listed characters. A name already used by a portal manager
        // is refused, ignoring case.
        Require(user, "admin"); var requested = S(body, "name").Trim(); if (!System.Text.RegularExpressions.Regex.IsMatch(requested, "^[A-Za-z0-9._-]{3,32}$")) throw new Exception("Username must contain 3–32 English letters, digits, dots or dashes."); if (EmployeePortal.managers.Any(m => string.Equals(m.name, requested, StringComparison.OrdinalIgnoreCase))) throw new Exception("This username is already in use.");
        // Matching ignores case. New names are stored lowercased, for example "Alice" becomes
        // "alice", while existing accounts keep their stored spelling.
        var old = db.accounts.Find(a => string.Equals(a.name, requested, StringComparison.OrdinalIgnoreCase)); var name = old == null ? requested.ToLowerInvariant() : old.name;
        var role = body.ContainsKey("role") ? S(body, "role") : (old == null ? "user" : old.role); if (new[] { "admin", "operator", "supervisor", "reading", "user" }.Contains(role) == false) throw new Exception("Choose a valid role.");
        var enabledText = S(body, "enabled"); if (enabledText != "true" && enabledText != "false") throw new Exception("Choose Enabled or Disabled."); var enabled = enabledText == "true";
        // Example: if the only enabled Admin is being disabled or given another role, the save is
        // refused.
        if (old != null && old.role == "admin" && old.enabled && (!enabled || role != "admin") && db.accounts.Count(a => a.role == "admin" && a.enabled) == 1) throw new Exception("Keep at least one enabled Admin.");
        var permissions = RequestedPermissions(body, old, role); Account replacement;
        // An empty password keeps an existing account's hash and salt, but for a new account it
        // goes to PasswordAccount.
        if (S(body, "password") == "" && old != null) replacement = new Account { name = name, role = role, enabled = enabled, hash = old.hash, salt = old.salt };
        else replacement = PasswordAccount(name, S(body, "password"), role, enabled);
        replacement.permissions = permissions;
        // The account is replaced, not edited. Its sign-ins are revoked and recoveryEmail is
        // carried over, but pendingRecoveryEmail is not.
        if (old != null) { RevokeLocalSignIns(name); replacement.recoveryEmail = old.recoveryEmail; db.accounts.Remove(old); }
        db.accounts.Add(replacement); Log(user.name, "Save user", name, role + " / pages: " + string.Join(",", AccountPermissions(replacement))); Save();
        return new { message = "User saved. Updated accounts must sign in again.", permissions = AccountPermissions(replacement), permissionPages = GymPagePermissions.Pages.ToArray() };
    }
    /// <summary>
    /// All three push-subscription fields must match exactly.
    /// </summary>
    AttendancePushSubscription ManagerReviewLink(string endpoint, string receiver, string auth) { return EmployeePortal.pushSubscriptions.Find(s => s.endpoint == endpoint && s.receiver == receiver && s.auth == auth); }
    // Save the authentication binding and remembered digest atomically. A
    // failed disk write can never remove a still-valid remembered sign-in.
    void UpdateManagerRememberedSignIn(AttendancePushSubscription link, string hash, string credential, DateTime until)
    {
        var oldHash = link.managerRememberedHash; var oldCredential = link.managerRememberedCredential; var oldUntil = link.managerRememberedUntil;
        link.managerRememberedHash = hash; link.managerRememberedCredential = credential; link.managerRememberedUntil = until;
        try { Save(); } catch { link.managerRememberedHash = oldHash; link.managerRememberedCredential = oldCredential; link.managerRememberedUntil = oldUntil; throw; }
    }
    /// <summary>
    /// Requires HTTPS and a current portal license, then purges expired pairing sessions before
    /// handling any action.
    /// </summary>
    object ManagerReviewPortal(string action, Dictionary<string, object> body, bool secure, string rememberedToken, out string cookie)
    {
        cookie = ""; if (!secure) throw new Exception("Open the public HTTPS employee portal for notifications."); if (!PortalAddressLicenseCurrent()) throw new Exception(PortalLicenseReconnect); var now = DateTime.UtcNow;
        // Expired pairing sessions contain no employee data. Remove them
        // regardless of which link opens review.
        foreach (var expired in managerReviewSessions.Where(item => item.Value.expires <= now).Select(item => item.Key).ToArray()) managerReviewSessions.Remove(expired);
        if (action == "manager-review-login")
        {
            // The phone's push subscription identifies the link, and the account is the link's
            // owner.
            var password = S(body, "password"); var link = ManagerReviewLink(S(body, "endpoint"), S(body, "receiver"), S(body, "auth")); var account = link == null ? null : ManagerReviewAccount(link.owner); if (account == null) throw new Exception("Link this phone for manager notifications first.");
            // Five failures lock the name until the stored window passes. Each failure extends the
            // window to five minutes from now, and counting restarts at 1 once the window has
            // lapsed. A password over 128 characters counts as a failure.
            failures.TryGetValue(account.name, out var attempt); if (attempt != null && attempt.Item1 >= 5 && attempt.Item2 > now) throw new Exception("Too many attempts. Wait five minutes."); if (password.Length > 128 || !Equal(account.hash, Hash(password, account.salt))) { failures[account.name] = Tuple.Create(attempt != null && attempt.Item2 > now ? attempt.Item1 + 1 : 1, now.AddMinutes(5)); throw new Exception("Incorrect password."); }
            failures.Remove(account.name);
            // Starting a fresh secure link cannot consume the pairing created
            // by another phone; the original link just reconnects.
            var resumable = managerReviewSessions.Where(item => item.Value.endpoint == link.endpoint && item.Value.receiver == link.receiver && item.Value.auth == link.auth).Select(item => item.Key).ToArray();
            foreach (var oldSession in resumable) managerReviewSessions.Remove(oldSession);
            // The cap is checked after this link's own old sessions are removed.
            if (managerReviewSessions.Count >= 1000) throw new Exception("Too many active sessions.");
            // Only the token's digest is ever stored; the raw token goes only to the phone.
            var phoneToken = Random(32); var binding = RecoveryBinding(account);
            // A remembered sign-in is persisted on the link with a 30-day cookie and creates no
            // in-memory session.
            if (RememberPortalSignIn(body)) { UpdateManagerRememberedSignIn(link, TokenDigest(phoneToken), binding, now.AddSeconds(PortalRememberedSeconds)); cookie = PortalSignInCookie(ManagerRememberedCookie, phoneToken, PortalRememberedSeconds, true, now); return new { remembered = true }; }
            // A session-only sign-in clears any remembered state left on this link and expires the
            // cookie.
            if (!string.IsNullOrEmpty(link.managerRememberedHash)) UpdateManagerRememberedSignIn(link, "", "", DateTime.MinValue);
            cookie = PortalSignInCookie(ManagerRememberedCookie, "", 0, true, now);
            // Keyed by the token digest, with a fixed 30-minute lifetime.
            managerReviewSessions.Add(TokenDigest(phoneToken), new ManagerReviewSession { owner = account.name, origin = link.origin, endpoint = link.endpoint, receiver = link.receiver, auth = link.auth, credential = binding, expires = now.AddMinutes(30) });
            return new { phoneSession = phoneToken };
        }
        // Resume must verify that the locked browser belongs to the same
        // user, portal origin and Push Link before the lock screen opens.
        var session = S(body, "managerSession"); var digest = ValidPhoneToken(session) ? TokenDigest(session) : ""; managerReviewSessions.TryGetValue(digest, out var active);
        // An active session uses its own stored link, so the body's link values are ignored then.
        var pairing = active == null ? ManagerReviewLink(S(body, "endpoint"), S(body, "receiver"), S(body, "auth")) : ManagerReviewLink(active.endpoint, active.receiver, active.auth);
        var user = pairing == null ? null : ManagerReviewAccount(pairing.owner);
        // Remembered access needs no active session, an unexpired time, a matching token digest
        // and an unchanged account binding. A password reset therefore ends it.
        var remembered = active == null && user != null && ValidPhoneToken(rememberedToken) && pairing.managerRememberedUntil > now && Equal(pairing.managerRememberedHash, TokenDigest(rememberedToken)) && Equal(RecoveryBinding(user), pairing.managerRememberedCredential);
        // An active session also requires that the link owner is unchanged, that the origin equals
        // the current portal origin, and that the binding still matches.
        bool valid = remembered || active != null && user != null && active.owner == user.name && active.origin == EmployeePortal.origin && Equal(RecoveryBinding(user), active.credential);
        if (action == "manager-review-logout") {
            // Persisted remembered state is cleared only when this request was validated through
            // it.
            if (remembered) UpdateManagerRememberedSignIn(pairing, "", "", DateTime.MinValue);
            managerReviewSessions.Remove(digest);
            cookie = PortalSignInCookie(ManagerRememberedCookie, "", 0, true, now);
            return new { loggedOut = true };
        }
        // Resume reports validity without throwing or removing anything.
        if (action == "manager-review-resume") return new { loggedIn = valid };
        // An invalid session is dropped before refusing.
        if (!valid) { managerReviewSessions.Remove(digest); throw new Exception(ManagerReviewSignIn); }
        // Remembered access expires 30 days after password sign-in; the fixed
        // 30-minute pairing window still only applies to session-only sign-in.
        // Permissions are refreshed for each request so role changes take effect.
        var managerSession = new Session { name = user.name, role = user.role, expires = remembered ? pairing.managerRememberedUntil : active.expires };
        switch (action)
        {
            case "manager-review-requests":
                // Each list returns at most 100 pending items, newest first.
                return new
                {
                    pendingCount = PendingEmployeeRequests(),
                    requests = VisibleEmployeeLeaveRequests().Where(item => item.status == "pending").Reverse().Take(100).Select(item => new { id = item.id, from = item.from, to = item.to, startTime = item.startTime, endTime = item.endTime, kind = item.kind, reason = item.reason, employee = ManagerEmployeeName(item.employee) }),
                    photos = EmployeePortal.photoRequests.AsEnumerable().Reverse().Where(item => PhotoRequestStatus(item) == "pending").Take(100).Select(item => new { id = item.id, time = item.time, kind = item.kind, siteName = item.siteName, employee = ManagerEmployeeName(item.employee) })
                };
            case "manager-review-leave":
                return EmployeePortalAdmin("/leave", body, managerSession);
            case "manager-review-photo":
                return ReviewSitePhoto(body, managerSession);
            case "manager-review-punches":
                {
                    // Punches are matched by time text that starts with the day key followed by
                    // "T". Up to 200 are returned, newest first, optionally for one employee.
                    var reviewedDate = AttendanceMath.Day(S(body, "date"));
                    // The override clock, when set, replaces the local time.
                    var reviewNow = EmployeeAttendanceNowOverride == null ? DateTime.Now : EmployeeAttendanceNowOverride();
                    var date = DateKey(reviewedDate);
                    var employee = S(body, "employee");
                    return new
                    {
                        employees = db.attendance.employees.OrderBy(item => item.name).Select(item => new { item.id, item.name }),
                        attendance = ReadAttendanceRoster(reviewedDate, employee, reviewNow).Select(row => new { employee = row.id, row.name, row.presence, row.status, row.first, row.last }),
                        punches = db.attendance.punches.Where(punch => punch.time.StartsWith(date + "T", StringComparison.Ordinal) && (employee == "" || punch.employee == employee)).OrderByDescending(punch => punch.time).Take(200).Select(punch => new { punch.time, punch.kind, employee = ManagerEmployeeName(punch.employee), punch.source, punch.siteName, deviceName = punch.sourceName != "" ? punch.sourceName : db.devices.Where(device => device.id == punch.source).Select(device => device.name).FirstOrDefault() })
                    };
                }
            case "manager-review-work-sites":
                return ManagerWorkSiteAttendance(S(body, "date"), S(body, "site"));
            default:
                throw new Exception("Unknown employee portal action.");
        }
    }
    /// <summary>
    /// The day is parsed once and used as both the start and end of the range, so the rows cover
    /// that single day.
    /// </summary>
    List<AttendanceDay> ManagerAttendanceRows(string date, string employee = "")
    {
        var day = AttendanceMath.Day(date);
        var now = EmployeeAttendanceNowOverride == null ? DateTime.Now : EmployeeAttendanceNowOverride();
        return AttendanceMath.Calculate(db.attendance, day, day, employee, now);
    }
}

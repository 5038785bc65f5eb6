/*
 * Handles person import from attendance devices, administrator accounts, data resets,
 * attendance-device syncs and member delivery tracking. People read from a device go into a
 * short-lived, per-user preview keyed by a random token, and are then imported by id into
 * db.attendance.employees. Account setup, sign-in lockout and the fresh-account flow change
 * db.accounts, while the fresh-account and reset flows replace db and clear in-memory session and
 * portal state. Attendance syncs claim a device in runningAttendanceSyncs, run vendor work under
 * deviceOperationGate on a background task, and report through AttendanceSyncResult objects that
 * status requests poll. Delivery records pair a member with a device and keep a fingerprint of
 * their data from the last write or verification.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
internal partial class GymServer : IDisposable {
    /// <summary>
    /// Validates a base64 PNG/JPEG data URL and re-encodes it as a PNG data URL. Without attendance
    /// the limits are 512,000 decoded bytes, 2000 px and 512,000 output bytes; with attendance they
    /// are 5,242,880 bytes, 4096 px and 2,097,152 output bytes. Every caught decode or GDI+ failure
    /// ends in the one user-facing exception at the bottom, whose text states the limits.
    /// </summary>
    static string NormalizeLocationLogo(string logo, bool attendance) {
        var maxBytes = attendance ? 5242880 : 512000;
        var maxDimension = attendance ? 4096 : 2000;
        var maxOutput = attendance ? 2097152 : maxBytes;
        try {
            // Rejects oversized text before decoding. 23 is the length of the
            // "data:image/jpeg;base64," prefix, and 4*((n+2)/3) is the base64 length of n bytes,
            // so for 512,000 bytes the cap is 682,668 + 23 = 682,691 characters. The regex checks
            // only the prefix.
            if (logo.Length > 4 * ((maxBytes + 2) / 3) + 23 || !System.Text.RegularExpressions.Regex.IsMatch(logo, @"\Adata:image/(png|jpeg);base64,")) throw new InvalidDataException();
            // Decodes everything after the first comma; invalid base64 raises FormatException,
            // which is caught below.
            var bytes = Convert.FromBase64String(logo.Substring(logo.IndexOf(',') + 1));
            if (bytes.Length > maxBytes) throw new InvalidDataException();
            // The image is opened with validateImageData set to true, so GDI+ checks the data here
            // and a corrupt image fails now rather than when drawn.
            using (var input = new MemoryStream(bytes))
            using (var original = System.Drawing.Image.FromStream(input, true, true)) {
                // The decoded format itself must be PNG or JPEG, whatever type the data URL
                // declared.
                if (original.Width > maxDimension || original.Height > maxDimension || 
                    (original.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid && 
                    original.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid)) throw new InvalidDataException();
                // The starting scale fits the longer side into 2000 px: 4000 x 3000 gives 0.5, so
                // 2000 x 1500. A non-attendance logo is at most 2000 px, so its scale starts at 1.
                double scale = Math.Min(1, 2000.0 / Math.Max(original.Width, original.Height));
                // Attendance logos get up to six tries, shrinking by 0.7 each time (0.5, 0.35,
                // 0.245, …) until the PNG fits the output limit; other logos get one try because
                // of the break below.
                for (int attempt = 0; attempt < 6; attempt++, scale *= 0.7) {
                    // Math.Max keeps each side at least 1 px when a very thin image is scaled
                    // down.
                    int width = Math.Max(1, (int)(original.Width * scale)), height = Math.Max(1, (int)(original.Height * scale));
                    using (var optimised = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    using (var encoded = new MemoryStream()) {
                        using (var graphics = System.Drawing.Graphics.FromImage(optimised)) {
                            // SourceCopy writes pixels, alpha included, as they are instead of
                            // blending them onto the blank bitmap, so PNG transparency is kept.
                            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            graphics.DrawImage(original, new System.Drawing.Rectangle(0, 0, width, height));
                        }
                        // The output is always PNG, even for JPEG input, which is why the returned
                        // prefix is always image/png.
                        optimised.Save(encoded, System.Drawing.Imaging.ImageFormat.Png);
                        if (encoded.Length <= maxOutput) return "data:image/png;base64," + Convert.ToBase64String(encoded.ToArray());
                    }
                    // A non-attendance PNG over the limit is not retried smaller; control falls
                    // through to the error below.
                    if (!attendance) break;
                }
            }
        } catch (ArgumentException) {
        } catch (FormatException) {
        } catch (InvalidDataException) {
        } catch (System.Runtime.InteropServices.ExternalException) {
        } catch (OutOfMemoryException) {
        }
        // Reached when no size attempt fits or one of the caught exceptions occurs; other
        // exception types propagate unchanged.
        throw new Exception(attendance ? "Choose a valid PNG/JPG logo up to 5 MB and 4096 × 4096 pixels." : "Choose a valid PNG/JPG logo, up to 500 KB and 2000 x 2000 pixels.");
    }
    /// <summary>
    /// An id is taken if an attendance employee or a member already uses it, so imported ids never
    /// collide with member ids.
    /// </summary>
    bool AttendanceIdExists(string id) {
        return db.attendance.employees.Any(row => row.id == id) || db.members.Any(row => row.id == id);
    }
    /// <summary>
    /// Reads people from the device and stores the valid rows as a 15-minute preview that
    /// ImportAttendancePeople later consumes by token. Each returned row carries an exists flag, so
    /// the caller can show which ids the import would skip.
    /// </summary>
    object PreviewAttendancePeople(Dictionary<string, object> body, Session user) {
        var device = FindDevice(S(body, "device"));
        // Demo mode works only when a test override supplies the people list.
        if (demo && AttendancePeopleOverride == null) throw new Exception("Read device people from the live Windows application.");
        // Refuses while a sync has claimed this device id in runningAttendanceSyncs.
        if (runningAttendanceSyncs.Contains(device.id)) throw new Exception("This device is already syncing. Try again shortly.");
        var now = DateTime.UtcNow;
        // Only this user's expired previews are purged here, but the cap of 10 counts active
        // previews of all users.
        foreach (var expiredToken in attendancePeoplePreviews.Where(pair => pair.Value.user == user.name && pair.Value.expires <= now).Select(pair => pair.Key).ToArray()) attendancePeoplePreviews.Remove(expiredToken);
        if (attendancePeoplePreviews.Count >= 10) throw new Exception("Too many active previews. Wait for an earlier preview to expire.");
        var people = AttendancePeopleOverride ?? VendorSdk.ReadPeople;
        // Keeps rows whose id is 1–14 digits and whose name passes ValidMemberName, then groups
        // them by id. An id survives only if all its rows share one trimmed name: "12" read as
        // "Ann" and " Ann" becomes a single candidate, while "12" read as "Ann" and "Bob" is
        // dropped.
        var rows = people(device).Where(row => row != null && System.Text.RegularExpressions.Regex.IsMatch(row.id ?? "", @"\A[0-9]{1,14}\z") && ValidMemberName(row.name ?? "")).GroupBy(row => row.id).Where(group => group.Select(row => row.name.Trim()).Distinct().Count() == 1).Select(group => new ImportCandidate {
            id = group.Key, name = group.First().name.Trim() }).ToList();
        var token = Random(24);
        // The preview records the user and the device, so the import can check both; its rows are
        // the only candidates the import accepts.
        attendancePeoplePreviews[token] = new ImportPreview { user = user.name, device = device.id, rows = rows, expires = DateTime.UtcNow.AddMinutes(15) };
        return new { token, rows = rows.Select(row => new {
            id = row.id, name = row.name, exists = AttendanceIdExists(row.id) }) };
    }
    /// <summary>
    /// Imports selected preview ids as new attendance employees. The token must exist, belong to
    /// the caller, be unexpired and name a device that still exists. Ids already used by an
    /// employee or member are counted as skipped rather than added.
    /// </summary>
    object ImportAttendancePeople(Dictionary<string, object> body, Session user) {
        var token = S(body, "token");
        ImportPreview preview;
        if (!attendancePeoplePreviews.TryGetValue(token, out preview) || preview.user != user.name || preview.expires <= DateTime.UtcNow || !db.devices.Any(row => row.id == preview.device)) throw new Exception("Import preview expired. Read the device again.");
        // ids must be a JSON list; a missing key or a single value is rejected before A() reads
        // it.
        if (!body.ContainsKey("ids") || !(body["ids"] is System.Collections.IList)) throw new Exception("Select 1–500 people from the preview.");
        // Duplicates in the request are collapsed before the 1–500 range check.
        var ids = A(body, "ids").Distinct().ToArray();
        if (ids.Length < 1 || ids.Length > 500) throw new Exception("Select 1–500 people from the preview.");
        // Every requested id must appear in this preview; one id from another or older preview
        // fails the whole request.
        var selected = ids.Select(id => preview.rows.FirstOrDefault(row => row.id == id)).ToArray();
        if (selected.Any(row => row == null)) throw new Exception("Select people from the current device preview.");
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // New employees start inactive, dated today in yyyy-MM-dd, with zero paid leave days.
        var additions = selected.Where(row => !AttendanceIdExists(row.id)).Select(row => new Employee {
            id = row.id, name = row.name, start = today, active = false, paidLeaveDays = 0 }).ToArray();
        var nextEmployeeId = db.attendance.nextEmployeeId;
        var beforeCount = db.attendance.employees.Count;
        db.attendance.employees.AddRange(additions);
        // Moves the employee counter past the largest imported id. With the counter at 100 and
        // imported ids 42 and 250 it becomes 251; with only 42 it stays at 100. Preview ids are
        // 1–14 digits, so long.Parse always fits.
        if (additions.Length > 0) db.attendance.nextEmployeeId = Math.Max(nextEmployeeId, additions.Max(row => long.Parse(row.id, CultureInfo.InvariantCulture)) + 1);
        // If saving fails, the appended employees are cut from the end of the list and the counter
        // is restored, so memory matches the state before the call.
        try { Save(); } catch { db.attendance.employees.RemoveRange(beforeCount, additions.Length);
            db.attendance.nextEmployeeId = nextEmployeeId; throw; }
        // The preview is removed only after a successful save, so a failed import can be retried
        // with the same token.
        attendancePeoplePreviews.Remove(token);
        return new { added = additions.Length, skipped = ids.Length - additions.Length };
    }
    /// <summary>
    /// Creates the first administrator while no accounts exist. An empty name becomes "admin".
    /// Exactly one of a recovery email or skipRecovery=true must be given, and the email is stored
    /// as pending rather than active.
    /// </summary>
    Account CreateInitialAdministrator(Dictionary<string, object> body) {
        if (db.accounts.Count > 0) throw new Exception("Admin already exists.");
        string name = S(body, "name").Trim().ToLowerInvariant();
        if (name == "") name = "admin";
        string password = S(body, "password");
        if (password != S(body, "confirmation")) throw new Exception("Passwords do not match.");
        string recovery = S(body, "recoveryEmail").Trim();
        bool skipRecovery = S(body, "skipRecovery") == "true";
        if (recovery == "" && !skipRecovery) throw new Exception("Enter a recovery email or explicitly choose Skip for now.");
        if (recovery != "" && skipRecovery) throw new Exception("Choose a recovery email or Skip for now, not both.");
        var account = PasswordAccount(name, password, "admin", true);
        account.pendingRecoveryEmail = recovery == "" ? "" : GymEmailRecovery.Email(recovery);
        // The history length is recorded so the Log entry below can be rolled back together with
        // the account if Save fails.
        int historyStart = db.history.Count;
        db.accounts.Add(account);
        Log(account.name, "Create Admin", account.name, "");
        try { Save(); } catch { db.accounts.Remove(account); db.history.RemoveRange(historyStart, db.history.Count - historyStart); throw; }
        return account;
    }
    /// <summary>
    /// Checks a local sign-in with a per-name lockout. Each failure stores a count and a window
    /// ending five minutes after that failure; a failure inside the window adds one to the count,
    /// otherwise the count restarts at 1.
    /// </summary>
    Account AuthenticateLocalAccount(string name, string password) {
        var now = DateTime.UtcNow;
        Tuple<int, DateTime> failure;
        failures.TryGetValue(name, out failure);
        // At five failures inside the window, the request is refused before the password is
        // checked, so even the correct password must wait. For example, five wrong tries in a row
        // block the name until five minutes after the fifth.
        if (failure != null && failure.Item1 >= 5 && failure.Item2 > now) throw new Exception("Too many attempts. Wait five minutes.");
        var account = db.accounts.Find(row => row.enabled && row.name == name);
        // Unknown, disabled and wrong-password cases share one message, and all count as failures
        // for the name as given.
        if (account == null || !Equal(account.hash, Hash(password, account.salt))) {
            int attempts = failure != null && failure.Item2 > now ? failure.Item1 + 1 : 1;
            failures[name] = Tuple.Create(attempts, now.AddMinutes(5));
            throw new Exception("Incorrect username or password.");
        }
        // A successful sign-in clears the failure count for this name.
        failures.Remove(name);
        return account;
    }
    /// <summary>
    /// Finds the account that uses an email, ignoring case: a match on RecoveryDestination wins
    /// over a match on the stored recoveryEmail.
    /// </summary>
    Account ExistingAdministratorEmail(string email) {
        return db.accounts.FirstOrDefault(row => string.Equals(RecoveryDestination(row), email, StringComparison.OrdinalIgnoreCase))
            ?? db.accounts.FirstOrDefault(row => string.Equals(row.recoveryEmail, email, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// First step of replacing all local data with a new administrator. If the email already
    /// belongs to an account, no code is sent, and the reply says whether that account can use
    /// normal recovery instead. Otherwise a code is sent and its challenge id is returned for
    /// StartFreshAccount.
    /// </summary>
    object RequestFreshAccountCode(Dictionary<string, object> body) {
        if (demo || db.accounts.Count == 0) throw new Exception("Use first-time setup to create the administrator account.");
        var email = GymEmailRecovery.Email(S(body, "email"));
        var account = ExistingAdministratorEmail(email);
        if (account != null) return new { alreadyUsed = true, name = account.name, email, canRecover = account.enabled &&
            string.Equals(RecoveryDestination(account), email, StringComparison.OrdinalIgnoreCase) };
        var challengeId = GymRecovery.Send(email, FreshAccountPurpose, FreshAccountPurpose, true, DateTime.UtcNow);
        return new { alreadyUsed = false, email, challengeId };
    }
    /// <summary>
    /// Second step: once the emailed code is consumed, archives the whole data folder and puts a
    /// new store holding one administrator in its place. All the checks above Consume run first, so
    /// their failures happen before the code is consumed.
    /// </summary>
    object StartFreshAccount(Dictionary<string, object> body) {
        if (demo || db.accounts.Count == 0) throw new Exception("Use first-time setup to create the administrator account.");
        object confirmed;
        // confirmed must be the boolean true; a string such as "true" fails Equals.
        if (!body.TryGetValue("confirmed", out confirmed) || !Equals(confirmed, true)) throw new Exception("Check the box to confirm the reset.");
        string emailText = GymEmailRecovery.Email(S(body, "email"));
        if (ExistingAdministratorEmail(emailText) != null) throw new Exception("This email is already registered. Use Forgot password to request a recovery code.");
        var password = S(body, "password");
        if (password != S(body, "confirmation")) throw new Exception("Passwords do not match.");
        var account = PasswordAccount(S(body, "name").Trim().ToLowerInvariant(), password, "admin", true);
        string current = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Before the live folder is moved aside, it must have a parent directory, contain gym.bin
        // and not be a reparse point.
        if (Path.GetDirectoryName(current)==null || !File.Exists(Path.Combine(current, "gym.bin")) || (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new IOException("The current data folder could not be safely backed up.");
        GymRecovery.Consume(S(body,"challengeId"), emailText, FreshAccountPurpose, FreshAccountPurpose, S(body,"code"), DateTime.UtcNow);
        account.recoveryEmail = emailText;
        var replacement = new Store();
        replacement.accounts.Add(account);
        replacement.history.Add(new Audit { user=account.name, action="Create Admin", target=account.name, detail="Verified recovery email" });
        // The archive sits beside the live folder, named with a UTC timestamp and 8 hex characters
        // of a new GUID, so two resets in the same second get different names.
        string archive = current + "-backup-" + DateTime.UtcNow.ToString("yyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The new store is first written to a staging folder, so the live path is swapped only
        // once the replacement is complete on disk.
        string staged = archive + "-pending";
        string bundleFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRARANIX Attendance", "data");
        // Saves the current store first so the archive holds its latest state.
        Save();
        Directory.CreateDirectory(staged);
        try {
            SaveStore(staged, replacement);
            // The startup registry key is opened for writing only when the live folder is this
            // per-user local application data folder; otherwise startup is null and the registry
            // is left alone.
            using (var startup = string.Equals(current, bundleFolder, StringComparison.OrdinalIgnoreCase)
                ? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PortalStartupKey, true) : null) {
                // The raw value and its kind are kept so that an unexpanded string can be written
                // back exactly on rollback.
                var registeredStartup = startup == null ? null : startup.GetValue(PortalStartupName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                var startupKind = registeredStartup == null ? Microsoft.Win32.RegistryValueKind.Unknown : startup.GetValueKind(PortalStartupName);
                // The order matters. The live folder moves to the archive, then the startup value
                // is removed and staging takes the live path. Any failure in that second part
                // moves the archive back and restores a missing startup value.
                Directory.Move(current, archive);
                try {
                    if (registeredStartup != null) startup.DeleteValue(PortalStartupName, false);
                    Directory.Move(staged, current);
                } catch {
                    Directory.Move(archive, current); // restore the original live folder
                    if (registeredStartup != null && startup.GetValue(PortalStartupName) == null) startup.SetValue(PortalStartupName, registeredStartup, startupKind);
                    throw;
                }
            }
        } finally {
            // Staging still exists only if it was not moved into place, that is, after a failure.
            // Its store file and temporary file are deleted, then the emptied folder.
            if (Directory.Exists(staged)) { File.Delete(Path.Combine(staged, "gym.bin.tmp")); File.Delete(Path.Combine(staged, "gym.bin")); Directory.Delete(staged); }
        }
        // Memory is switched only after the disk swap has succeeded: sessions, remembered sign-ins
        // and lockout counts from the old data are dropped.
        db = replacement; sessions.Clear(); rememberedSignIns = null; failures.Clear();
        // A fresh account is a fresh attendance setup.
        gymRecovery = null;
        ClearAttendanceResetState();
        // The portal tunnel is closed under its own gate, and a recovery check is then queued
        // against the new store.
        lock (portalTunnelGate) ClosePortalTunnel();
        QueuePortalRecoveryCheck();
        // backupName is only the archive folder's name, not its full path.
        return new { name = account.name, backupName = Path.GetFileName(archive) };
    }
    /// <summary>
    /// Clears working attendance data while keeping accounts and online setup. It requires an
    /// administrator and the exact typed phrase.
    /// </summary>
    object ResetAttendanceData(Dictionary<string, object> body, Session user) {
        if (user.role != "admin") throw new Exception("Only an administrator can reset local data.");
        if (S(body, "confirmation") != "RESET BRARANIX TIME") throw new Exception("Type RESET BRARANIX TIME to confirm.");
        string safetyFolder = Path.Combine(folder, "reset-safety");
        Directory.CreateDirectory(safetyFolder);
        // The backup name uses a UTC timestamp and Random(6), and the file is stored under
        // reset-safety inside the data folder.
        string backup = "BRARANIX-TIME-before-reset-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Random(6) + ".adtgym";
        // Save runs before the copy so the backup reflects the current in-memory store.
        Save();
        File.Copy(Path.Combine(folder, "gym.bin"), Path.Combine(safetyFolder, backup));
        // Keep the administrator and local online setup, but remove every working attendance record.
        Store previous = db;
        // Accounts, mail, update, online and mobile settings carry over; every other field starts
        // from Store's defaults.
        db = new Store { accounts = previous.accounts, recoveryMail = previous.recoveryMail, automaticUpdates = previous.automaticUpdates, online = previous.online, mobile = previous.mobile };
        // The employee counter is kept, so ids handed out after the reset continue past the
        // earlier ones.
        db.attendance.nextEmployeeId = previous.attendance.nextEmployeeId;
        db.attendance.employeePortal.origin = previous.attendance.employeePortal.origin;
        db.attendance.employeePortal.assignedOrigin = previous.attendance.employeePortal.assignedOrigin;
        db.attendance.employeePortal.originLicenseHash = previous.attendance.employeePortal.originLicenseHash;
        db.attendance.employeePortal.assignedDomainVerified = previous.attendance.employeePortal.assignedDomainVerified;
        db.attendance.employeePortal.managers = previous.attendance.employeePortal.managers;
        db.attendance.employeePortal.tunnel = previous.attendance.employeePortal.tunnel;
        // The reset is logged into the new store; if Log or Save fails, the previous store object
        // is put back.
        try { Log(user.name, "Reset local attendance data", "local", "Encrypted backup: " + backup); Save(); }
        catch { db = previous; throw; }
        // A reset is a fresh attendance setup. Clear employee-portal sessions,
        // links and previews so no older session is accepted.
        ClearAttendanceResetState();
        return new { message = "Local data reset. An encrypted backup was saved.", backupName = backup };
    }

    /// <summary>
    /// Drops in-memory attendance and employee-portal state tied to the previous data: sessions,
    /// links, login failures, previews, sync status and backup tickets. Biometric entries are
    /// removed one at a time through RemoveAttendanceBiometric, over a copy of the keys, so the
    /// loop stays valid if that call removes entries.
    /// </summary>
    void ClearAttendanceResetState() {
        employeeSessions.Clear();
        managerReviewSessions.Clear();
        notificationLinks.Clear();
        employeeLoginFailures.Clear();
        importPreviews.Clear();
        attendancePeoplePreviews.Clear();
        manualAttendanceSyncs.Clear();
        attendanceSyncBatch = null;
        attendanceBackupTickets.Clear();
        foreach (var id in attendanceBiometrics.Keys.ToArray()) RemoveAttendanceBiometric(id);
    }

    /// <summary>
    /// Starts or reports a manual sync for one device. The status path returns the device's latest
    /// result, or an idle result if there is none.
    /// </summary>
    object AttendanceSyncAction(string path, Dictionary<string, object> body) {
        var device = FindDevice(S(body, "device"));
        if (path == "/api/attendance/sync/status") return manualAttendanceSyncs.TryGetValue(device.id, out var running) ? running : new AttendanceSyncResult { busy = false };
        if (demo && AttendanceEventsOverride == null) throw new Exception("Sync attendance from the live Windows application.");
        var from = AttendanceMath.Day(S(body, "from")); var to = AttendanceMath.Day(S(body, "to"));
        // From and to are whole days at most 30 days apart, so 1 March to 31 March passes and 1
        // March to 1 April fails; the end cannot be after today.
        if (to < from || (to - from).Days >= 31 || to > DateTime.Today) throw new Exception("Choose up to 31 days ending today or earlier.");
        var clock = ManualAttendanceClock(device); var now = DateTimeOffset.Now;
        // For today the window ends now; for an earlier day it ends at 23:59:59 of that day.
        var until = to == DateTime.Today ? now : new DateTimeOffset(to.AddDays(1).AddSeconds(-1));
        var result = new AttendanceSyncResult();
        // HashSet.Add claims the device; StartAttendanceSync releases the claim in its finally
        // block. The result is stored before the task starts, so a status request can find it at
        // once.
        if (!runningAttendanceSyncs.Add(device.id)) throw new Exception("This device is already syncing. Try again shortly.");
        manualAttendanceSyncs[device.id] = result;
        StartAttendanceSync(device, clock, new DateTimeOffset(from), until, result);
        return result;
    }

    /// <summary>
    /// Returns the saved clock mapping for a device. If none exists and this is the only device, an
    /// alternate-direction mapping with its cursor at the current time is created and saved, and
    /// removed again if saving fails.
    /// </summary>
    ClockConnection ManualAttendanceClock(Device device) {
        var clock = db.attendance.clocks.Find(row => row.device == device.id);
        if (clock == null && db.devices.Count == 1) {
            clock = new ClockConnection { device = device.id, direction = "alternate", cursor = DateTimeOffset.Now.ToString("o") };
            db.attendance.clocks.Add(clock);
            try { Save(); } catch { db.attendance.clocks.Remove(clock); throw; }
        }
        if (clock == null) throw new Exception("Save the device's entry and exit settings first.");
        // reader-map is refused for an Akuvox device that AkuvoxApi.Legacy reports as legacy.
        if (clock.direction == "reader-map" && device.adapter == "akuvox" && AkuvoxApi.Legacy(device)) throw new Exception("This legacy Akuvox API requires a single-reader, entry or exit direction.");
        return clock;
    }

    /// <summary>
    /// Starts a one-day sync on every device, or returns the current batch status. While a batch is
    /// busy, a new request returns that batch instead of starting another.
    /// </summary>
    object AttendanceSyncBatchAction(string path, Dictionary<string, object> body) {
        if (path == "/api/attendance/sync/status-all") return attendanceSyncBatch;
        if (demo && AttendanceEventsOverride == null) throw new Exception("Sync attendance from the live Windows application.");
        if (db.devices.Count == 0) throw new Exception("Add an attendance device first.");
        var now = DateTimeOffset.Now; var chosen = AttendanceMath.Day(S(body, "date"));
        // Only a future date is refused; the window covers the chosen day alone.
        if (chosen > now.Date) throw new Exception("Choose up to 31 days ending today or earlier.");
        if (attendanceSyncBatch != null && attendanceSyncBatch.busy) return attendanceSyncBatch;
        var devices = db.devices.ToArray();
        attendanceSyncBatch = new AttendanceSyncBatch {
            date = S(body, "date"), devices = devices.Select(device => new AttendanceSyncDevice {
                id = device.id, name = device.name }).ToArray() };
        // The batch and the store are captured in locals, so the queued tasks keep writing to them
        // even if attendanceSyncBatch or db is replaced later.
        var batch = attendanceSyncBatch;
        var store = db;
        var from = new DateTimeOffset(chosen); var until = chosen == now.Date
            ? now : new DateTimeOffset(chosen.AddDays(1).AddSeconds(-1));
        // batch.devices was built from the same array, so index i pairs each device with its own
        // result.
        for (int i = 0; i < devices.Length; i++) QueueAttendanceBatchDevice(store, devices[i], from, until, batch.devices[i].result);
        return batch;
    }

    /// <summary>
    /// Runs one device's share of a batch on the thread pool and fills result as it goes. The
    /// device claim is taken under gate and released in finally only if this task took it, so a
    /// refused task never frees another task's claim; result always ends final and not busy.
    /// </summary>
    void QueueAttendanceBatchDevice(Store store, Device device, DateTimeOffset from, DateTimeOffset until, AttendanceSyncResult result) {
        Task.Run(async () => {
            bool claimed = false;
            try {
                lock (gate) claimed = runningAttendanceSyncs.Add(device.id);
                if (!claimed) throw new Exception("Another attendance transfer is already running for this device.");
                var clock = store.attendance.clocks.Find(row => row.device == device.id);
                if (clock == null) { result.error = "Save this device's entry and exit settings first."; result.busy = false; result.final = true; return; }
                // A device that AkuvoxApi.Legacy reports as legacy falls back from reader-map to
                // alternate instead of failing.
                var activeDirection = clock.direction == "reader-map" && AkuvoxApi.Legacy(device) ? "alternate" : clock.direction;
                // In demo mode with an events override, the returned events are recorded directly
                // and the vendor sync is skipped.
                if (demo && AttendanceEventsOverride != null) {
                    var events = await Task.Run(() => AttendanceEventsOverride(device, from, until, false));
                    result.printed = events.Count;
                    result.added = RecordAttendanceEvents(clock, events, from, until, device.name);
                    result.busy = false; result.final = true;
                    var syncedAt = DateTime.Now.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
                    result.message = "Synced at " + syncedAt + " — " + result.added + " new record" + (result.added == 1 ? "" : "s") + " saved";
                    if (result.added == 0) result.message += AttendanceScheduleNote(store, result.recorded);
                    return;
                }
                // The clock counters are read before the sync, so the printed fields report only
                // this run's change, clamped at zero.
                long beforeOriginal = clock.originalEvents, beforeRepaired = clock.repairedEvents,
                    beforeRejected = clock.rejectedEvents, beforeGaps = clock.unrepairedGaps,
                    beforeSyncKeys = clock.syncKeys == null ? 0 : clock.syncKeys.LongCount(row => row.seen);
                // The vendor sync runs under deviceOperationGate, so it waits for any other device
                // operation to finish first.
                var sync = await Task.Run(() => { lock (deviceOperationGate) return AttendanceService.SyncDevice(store, device, clock, activeDirection, from, until, true); });
                // recorded is computed only if db is still the store the batch started with; after
                // a reset or fresh account it is 0.
                result.recorded = db == store && clock.transfers != null ? clock.transfers.Sum(row => row.inserted + row.updated) : 0;
                result.printed = (int) Math.Max(0, clock.originalEvents - beforeOriginal);
                result.printedRepaired = (int) Math.Max(0, clock.repairedEvents - beforeRepaired);
                result.printedRejected = (int) Math.Max(0, clock.rejectedEvents - beforeRejected);
                result.printedGaps = (int) Math.Max(0, clock.unrepairedGaps - beforeGaps);
                result.printedSynced = (int) Math.Max(0, (clock.syncKeys == null ? 0 : clock.syncKeys.LongCount(row => row.seen)) - beforeSyncKeys);
                result.included = sync.uploaded;
                // Example: saved 8 and uploaded 5 mean 3 records kept locally without resending;
                // with 2 alreadyPresent, added is 8 + 2 = 10.
                int historicalKept = Math.Max(0, sync.saved - sync.uploaded);
                result.added = Math.Max(0, sync.saved) + sync.alreadyPresent;
                result.skipped = sync.skippedById + sync.skippedByTenantPortal;
                result.failed = sync.failed + sync.uploadErrors.Count;
                result.skippedByTenantPortal = sync.skippedByTenantPortal;
                result.unknownMembers = sync.unknownMembers; result.alreadyPresent = sync.alreadyPresent; result.pendingCloudProbe = sync.pendingCloudProbe;
                // Records read but not saved count as duplicates for the period: 12 printed with
                // 10 saved gives 2.
                result.periodDuplicates = Math.Max(0, sync.printed.Count - sync.saved);
                var when = DateTime.Now.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
                // The cloud text is picked in this order: sent now, not confirmed if anything
                // failed, already sent if records were saved, otherwise up to date. It is empty
                // when cloud is not configured.
                result.cloudMessage = sync.cloudConfigured
                    ? (sync.uploaded > 0 ? "Sent to BRARANIX TIME at " + when
                        : (sync.failed > 0 || sync.uploadErrors.Count > 0 ? "BRARANIX TIME did not confirm pending records"
                            : (sync.saved > 0 ? "Already sent to BRARANIX TIME" : "BRARANIX TIME is up to date")) + " at " + when)
                    : "";
                result.message = "Synced at " + when + " — " + result.added + " confirmed by BRARANIX TIME and kept on this device";
                if (historicalKept > 0) result.message += "; " + historicalKept + " earlier record" + (historicalKept == 1 ? "" : "s") +
                    " were confirmed and kept locally without being resent";
                // The pending count uses sync.failed when it is above zero and otherwise the
                // number of upload errors.
                if (sync.failed > 0 || sync.uploadErrors.Count > 0) result.message += "; " + (sync.failed > 0 ? sync.failed : sync.uploadErrors.Count) + " still pending";
                if (!sync.cloudConfigured) result.message += sync.saved > 0 ? "; cloud online not connected, records saved here" : "; cloud online not connected";
                else if (result.added == 0 && sync.printed.Count == 0) result.message += AttendanceScheduleNote(store, result.recorded);
            } catch (Exception ex) {
                var message = ex.Message ?? "";
                // Three families of device errors are replaced with guidance text, and the first
                // test that matches wins. A held device claim becomes a retry message; any other
                // error keeps its own message.
                result.error = message.StartsWith("Enroll&&DelUser", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("admin directory") || message.Contains("rejected the request") ||
                    message.Contains("rejected the username or password")
                    ? "This device only supports read-only programming. Enter the device administrator password and save setup once. Attendance will then read automatically; this website cannot enter it on the device's behalf."
                    : message.StartsWith("Another attendance transfer", StringComparison.OrdinalIgnoreCase)
                    ? "Another attendance transfer is already running. Try again shortly."
                    : message.StartsWith("This device needs the site administrator password", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("not authorised") || message.Contains("HTTP 401")
                    ? "This device rejected the saved administrator password. Save the device password once, then sync again. This website cannot enter the device's password for you."
                    : ex.Message;
            } finally {
                if (claimed) lock (gate) runningAttendanceSyncs.Remove(device.id);
                result.final = true; result.busy = false;
            }
        });
    }

    /// <summary>
    /// Runs a manual or background sync for one device on the thread pool; manual is null for a
    /// background run, whose errors are swallowed and which builds no message. The caller must
    /// already have claimed the device in runningAttendanceSyncs, since the finally block removes
    /// the claim.
    /// </summary>
    Task StartAttendanceSync(Device device, ClockConnection clock, DateTimeOffset from, DateTimeOffset until, AttendanceSyncResult manual) {
        // Snapshot the persisted setup. Vendor SDK calls run only against these
        // isolated copies.
        var store = db;
        // The mapping copy carries only device, entry, exit and direction; other clock fields,
        // such as the cursor, keep their defaults in the copy.
        var deviceCopy = Json().Deserialize<Device>(Json().Serialize(device));
        var mapping = new ClockConnection { device = clock.device, entry = clock.entry, exit = clock.exit, direction = clock.direction };
        return Task.Run(() => {
            var result = manual ?? new AttendanceSyncResult();
            // Only one hardware vendor operation may use a device/driver at a time.
            lock (deviceOperationGate) {
                try {
                    // added grows by the increase in saved clock records for the window, measured
                    // around the sync.
                    var recordsBefore = ClockRecordCount(device.id, from, until);
                    var sync = AttendanceService.SyncDevice(store, deviceCopy, mapping, clock.direction, from, until, false);
                    var recordedAfter = ClockRecordCount(device.id, from, until);
                    result.added += Math.Max(0, recordedAfter - recordsBefore);
                    // recorded counts the transfers that inserted or updated anything across this
                    // device's clocks, and only while db is still the captured store.
                    if (manual != null) result.recorded = db == store && store.attendance.clocks != null ? store.attendance.clocks.Where(item => item.device == device.id && item.transfers != null).Sum(row => row.transfers.Count(transfer => transfer.inserted + transfer.updated > 0)) : 0;
                    result.printed = sync.printed.Count; result.alreadyPresent = sync.alreadyPresent;
                    if (manual != null) { result.message = "Synced at " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
                        // Duplicates are printed events not accounted for by new records: printed
                        // 10, added 6 and alreadyPresent 2 give 10 − (6 − 2) = 6.
                        int duplicates = Math.Max(0, sync.printed.Count - (result.added - sync.alreadyPresent));
                        // The headline prefers updated transfers, then new records, then "no new
                        // records"; further lines are separated by CRLF.
                        if (result.recorded>0) result.message += " — " + result.recorded + " record" + (result.recorded==1?"":"s") + " updated";
                        else if (result.added > 0) result.message += " — " + result.added + " new record" + (result.added==1?"":"s") + " saved";
                        else result.message += " — no new records";
                        if (duplicates>0) result.message += "\r\nAlready saved on this computer: " + duplicates + " duplicate";
                        // A non-empty cloudUploadError replaces the cloud status line.
                        if (cloudUploadError!="") result.message += "\r\nCloud status not checked: " + cloudUploadError;
                        else if (sync.cloudConfigured) result.message += "\r\nCloud status: confirmed for current records; failures alert on the dashboard and by email";
                        else result.message += "\r\nCloud status: not connected on this computer"; }
                }
                catch (Exception ex) { if (manual != null) result.error = ex.Message; }
                // The device is released before the status turns final, as in a batch, so a sync
                // started once the status is final is not refused.
                finally { lock (gate) runningAttendanceSyncs.Remove(device.id); result.busy = false; result.final = true; }
            }
        });
    }

    /// <summary>
    /// Hashes, with SHA-256 to Base64, the member fields and device connection settings a write
    /// depends on, plus a marker when the member is blocked on that device. A change to any of them
    /// gives a different fingerprint and makes DeliveryCurrent false.
    /// </summary>
    string DeliveryFingerprint(Member m, Device d) {
        var text = Json().Serialize(new {
            id = m.id, name = m.name, card = m.card, accessPassword = m.accessPassword, start = m.start, end = m.end, methods = m.methods, suspended = m.suspended,
            deviceId = d.id, adapter = d.adapter, akuApiProfile = d.akuApiProfile, akuCardFormat = d.akuCardFormat, host = d.host, port = d.port, url = d.url,
            username = d.username, secret = d.secret, token = d.token, doorRights = d.doorRights, planTemplate = d.planTemplate, timeSection = d.timeSection,
            levelIds = d.levelIds, department = d.department, capabilities = d.capabilities });
        if (BlockedAttendanceDevices(m.id).Contains(d.id)) text += "|attendance-blocked";
        using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }
    /// <summary>
    /// Gets or creates the single record for a member/device pair, creating the list first if it is
    /// null. It does not save; callers save after updating the record.
    /// </summary>
    DeliveryRecord Delivery(Member m, Device d) {
        if (db.deliveries == null) db.deliveries = new List<DeliveryRecord>();
        var record = db.deliveries.Find(row => row.memberId == m.id && row.deviceId == d.id);
        if (record == null) {
            record = new DeliveryRecord { memberId = m.id, deviceId = d.id };
            db.deliveries.Add(record);
        }
        return record;
    }
    /// <summary>
    /// A record is current only while both its member and its device still exist and their
    /// fingerprint equals the stored one.
    /// </summary>
    bool DeliveryCurrent(DeliveryRecord record) {
        var member = db.members.Find(row => row.id == record.memberId);
        var device = db.devices.Find(row => row.id == record.deviceId);
        return member != null && device != null && record.fingerprint == DeliveryFingerprint(member, device);
    }
    /// <summary>
    /// Marks a write as started before it happens and saves at once, so if the process stops before
    /// an outcome is recorded, the record stays outcome-unknown with an empty checkedAt.
    /// </summary>
    void BeginDelivery(Member m, Device d) {
        var record = Delivery(m, d);
        record.sentAt = DateTime.Now.ToString("s");
        record.checkedAt = "";
        record.status = "outcome-unknown";
        record.message = "Write started; result has not been confirmed.";
        record.fingerprint = DeliveryFingerprint(m, d);
        Save();
    }
    /// <summary>
    /// Only the status and message change; sentAt and the fingerprint from BeginDelivery stay as
    /// they were.
    /// </summary>
    void UnknownDelivery(Member m, Device d) {
        var record = Delivery(m, d);
        record.status = "outcome-unknown";
        record.message = "Write was not confirmed. Read device state before retrying.";
        Save();
    }
    /// <summary>
    /// Reads the member back from the device and records the outcome. expected and connection let
    /// the caller compare against other member data or use another connection, but the fingerprint
    /// is always taken from m and d.
    /// </summary>
    SyncOutcome CompleteDelivery(Member m, Device d, Session u, bool wasSent = true, Member expected = null, Device connection = null) {
        var record = Delivery(m, d);
        VerificationResult verification;
        try {
            verification = VendorSdk.VerifyMember(connection ?? d, expected ?? m);
        } catch (Exception ex) {
            // A failed read-back becomes a result with one difference, leaving supported and
            // matched at their defaults.
            verification = new VerificationResult { differences = new[] { "Read-back failed: " + ex.Message } };
        }
        record.checkedAt = DateTime.Now.ToString("s");
        // verified needs both supported and matched. Otherwise a sent write is accepted-unverified
        // and a plain check, such as the one from VerifySelectedMember, is not-matched.
        record.status = verification.supported && verification.matched ? "verified" : wasSent ? "accepted-unverified" : "not-matched";
        record.message = record.status == "verified" ? "Member data matched on device. Biometric enrollment and physical access remain untested." : string.Join("; ", verification.differences);
        record.fingerprint = DeliveryFingerprint(m, d);
        // The member's sync text changes only on a verified result.
        if (record.status == "verified") m.sync = "Device data matched · access untested";
        Log(u.name, "Verify member data", m.id, d.name + " / " + record.status);
        Save();
        return new SyncOutcome { memberId = m.id, deviceId = d.id, status = record.status, message = record.message, verification = verification };
    }
    /// <summary>
    /// Admin-only check of one member on one device, refused in demo mode; it passes wasSent as
    /// false.
    /// </summary>
    object VerifySelectedMember(Dictionary<string, object> b, Session u) {
        Require(u, "admin");
        if (demo) throw new Exception("Demo mode cannot verify physical-device data.");
        var member = FindMember(S(b, "memberId")); var device = FindDevice(S(b, "deviceId"));
        return CompleteDelivery(member, device, u, false, null, null);
    }
    string SitePhotoFolder { get { return Path.Combine(folder, "attendance-photos"); } }
    string SitePhotoPath(string id) { return Path.Combine(SitePhotoFolder, id + ".bin"); }
    /// <summary>
    /// Purges site photos once at start and then every five minutes, under gate. Nothing runs after
    /// stop is set, and a failing purge is ignored so its exception does not leave the timer
    /// callback.
    /// </summary>
    void StartSitePhotoCleanup() {
        sitePhotoCleanup = new System.Threading.Timer(delegate {
            lock (gate) { if (stop) return; try { PurgeSitePhotos(DateTime.UtcNow); } catch (Exception) { } }
        }, null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
    }
}

/*
 * Runs two workflows: attendance photos for employees and contract records for administrators. A
 * photo is sent as a chunked upload. A "start" call checks the shift and punch rules and opens a
 * session for that employee. Each "chunk" call appends base64 text at an exact offset. The last
 * chunk rechecks the rules, re-encodes the JPEG, writes it to a file encrypted with DPAPI and
 * records a pending request, which an administrator can view, approve (adding a manual punch) or
 * reject. Contract methods validate plain fields, restricted XHTML and PDF uploads, and store them
 * through StoreEmployeeContract, which puts back the previous entry if Save fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal partial class GymServer : IDisposable {
    /// <summary>
    /// Drops upload sessions whose expiry has passed, then deletes each .bin file that has no
    /// request with a matching "&lt;id&gt;.bin" name (compared case-insensitively) or whose request
    /// is 30 or more days old. For a request created on day 1 at 00:00 UTC, the file goes at day 31
    /// 00:00, because created.AddDays(30) &lt;= now. The request rows themselves stay in place.
    /// </summary>
    internal void PurgeSitePhotos(DateTime now) {
        // ToArray snapshots the keys first, because removing entries from a Dictionary while
        // enumerating it throws.
        foreach (var stale in sitePhotoUploads.Where(x => x.Value.expiresUtc <= now).Select(x => x.Key).ToArray()) sitePhotoUploads.Remove(stale);
        if (!Directory.Exists(SitePhotoFolder)) return;
        var requests = EmployeePortal.photoRequests.ToDictionary(x => x.id + ".bin", x => x.createdUtc, StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(SitePhotoFolder, "*.bin")) {
            DateTime created;
            if (!requests.TryGetValue(Path.GetFileName(path), out created) || created.AddDays(30) <= now) File.Delete(path);
        }
    }

    /// <summary>
    /// Uses the same 30-day window as PurgeSitePhotos, so a photo past the window counts as gone
    /// even before the purge deletes its file.
    /// </summary>
    private bool HasSitePhoto(SitePhotoRequest request) {
        return request.createdUtc.AddDays(30) > DateTime.UtcNow && File.Exists(SitePhotoPath(request.id));
    }

    /// <summary>
    /// A pending request whose photo is gone is reported as "expired" without changing its stored
    /// status. Approved and rejected requests report their status as stored.
    /// </summary>
    private string PhotoRequestStatus(SitePhotoRequest request) {
        return request.status == "pending" && !HasSitePhoto(request) ? "expired" : request.status;
    }

    /// <summary>
    /// This is the client-facing shape. Status and hasPhoto are computed on each call rather than
    /// stored.
    /// </summary>
    private object PhotoRequestView(SitePhotoRequest row) {
        return new { row.id, row.employee, row.siteName, row.date, row.kind, row.time, status = PhotoRequestStatus(row), hasPhoto = HasSitePhoto(row) };
    }

    /// <summary>
    /// Photo requests are counted for every employee with no filter, while leave requests pass
    /// through VisibleEmployeeLeaveRequests.
    /// </summary>
    private int PendingEmployeeRequests() {
        return VisibleEmployeeLeaveRequests().Count(x => x.status == "pending") +
            EmployeePortal.photoRequests.Count(x => PhotoRequestStatus(x) == "pending");
    }

    /// <summary>
    /// Returns "" when the punch may go ahead, otherwise a message for the user. Matching rows
    /// share employee, site, date and kind. The pending test reads the raw stored status, so a
    /// pending row blocks here even after its photo has expired. An approved row is passed on as
    /// punched=true.
    /// </summary>
    private string SitePhotoRestriction(Employee employee, EmployeeSiteShift shift, DateTime now, string kind, Punch[] punches) {
        var rows = EmployeePortal.photoRequests.Where(x => x.employee == employee.id && x.site == shift.site && x.date == shift.date && x.kind == kind).ToArray();
        if (rows.Any(x => x.status == "pending")) return "A photo request for this punch is already pending.";
        bool punched = rows.Any(x => x.status == "approved");
        return SitePunchRestriction(employee, shift, now, kind, punches, punched);
    }

    /// <summary>
    /// Any action other than "start" must be a valid "chunk" call. Errors are thrown as Exceptions
    /// whose messages are meant for the user.
    /// </summary>
    private object SubmitSitePhoto(Dictionary<string, object> body, Employee employee, DateTime now) {
        var action = S(body, "photoAction");
        if (action == "start") {
            var kind = S(body, "kind");
            var date = S(body, "date");
            var site = S(body, "site");
            // SingleOrDefault yields null when no shift matches and throws when more than one
            // matches.
            var shift = EmployeePortal.shifts.SingleOrDefault(x => x.employee == employee.id && x.site == site && x.date == date);
            if (shift == null || !Employed(employee, AttendanceMath.Day(shift.date))) throw new Exception("You have no active shift at this work site.");
            if (kind != "in" && kind != "out") throw new Exception("Choose clock in or clock out.");
            int length;
            // length is the number of base64 characters. NumberStyles.None allows digits only,
            // with no sign or whitespace. Base64 writes every 3 bytes as 4 characters, so the
            // count must be a multiple of 4.
            if (!int.TryParse(S(body, "length"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out length) || length < 4 || length > SitePhotoEncodedLimit || length % 4 != 0) throw new Exception("Choose a valid attendance photo.");
            string restriction = SitePhotoRestriction(employee, shift, now, kind, SiteDayPunches(employee, date));
            if (restriction != "") throw new Exception(restriction);
            // The cap of 10 counts pending requests from all employees, not only this one.
            if (EmployeePortal.photoRequests.Count(x => PhotoRequestStatus(x) == "pending") >= 10) throw new Exception("Wait for your pending requests to be reviewed before submitting another.");
            // now is kept so the final checks and the recorded punch time use the moment the
            // upload started. The session expires five minutes after start, and chunks do not
            // extend it.
            var started = new SitePhotoUpload { id = Random(16), site = site, date = date, kind = kind, length = length, now = now, expiresUtc = DateTime.UtcNow.AddMinutes(5) };
            // Each employee has one session, so a new start replaces any unfinished upload.
            sitePhotoUploads[employee.id] = started;
            return new { upload = started.id, chunkSize = SitePhotoChunkSize };
        }
        SitePhotoUpload upload;
        // An unknown action, a wrong upload id or a lapsed session all get the same "expired"
        // message.
        if (action != "chunk" || !sitePhotoUploads.TryGetValue(employee.id, out upload) || upload.id != S(body, "upload") || upload.expiresUtc <= DateTime.UtcNow) throw new Exception("The photo upload expired. Please try again.");
        string chunk = S(body, "chunk");
        // The offset must equal the characters received so far. Every chunk must be full size
        // except the last, which carries the remainder. With a length of 10000 and a chunk size of
        // 4096, chunks of 4096, 4096 and 1808 arrive at offsets 0, 4096 and 8192.
        if (S(body, "offset") != upload.data.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) || chunk.Length != Math.Min(SitePhotoChunkSize, upload.length - upload.data.Length)) throw new Exception("The photo upload was interrupted. Please try again.");
        upload.data.Append(chunk);
        if (upload.data.Length < upload.length) return new { complete = false };
        // The session is removed before the final checks, so any failure below needs a fresh
        // start.
        sitePhotoUploads.Remove(employee.id);
        var shiftFinal = EmployeePortal.shifts.SingleOrDefault(x => x.employee == employee.id && x.site == upload.site && x.date == upload.date);
        if (shiftFinal == null || !Employed(employee, AttendanceMath.Day(shiftFinal.date))) throw new Exception("You have no active shift at this work site.");
        // The shift and punch rules are checked again, because punches or requests may have
        // changed during the upload. They are evaluated at the start time.
        string finalRestriction = SitePhotoRestriction(employee, shiftFinal, upload.now, upload.kind, SiteDayPunches(employee, upload.date));
        if (finalRestriction != "") throw new Exception(finalRestriction);
        var image = NormalizeSitePhoto(upload.data.ToString());
        var request = new SitePhotoRequest { id = upload.id, employee = employee.id, site = upload.site, kind = upload.kind, date = upload.date, siteName = EmployeePortal.sites.Single(x => x.id == upload.site).name, time = Stamp(upload.now), createdUtc = DateTime.UtcNow };
        Directory.CreateDirectory(SitePhotoFolder);
        var path = SitePhotoPath(request.id);
        // The encrypted file is written first, then the request is added and the sequence bumped,
        // then Save runs. If Save fails, the inner catch undoes the in-memory changes and the
        // outer catch deletes the file. A failure at any step therefore leaves neither file nor
        // request behind. CurrentUser scope means the data can be decrypted only under the same
        // Windows account.
        try { File.WriteAllBytes(path, ProtectedData.Protect(image, null, DataProtectionScope.CurrentUser)); EmployeePortal.photoRequests.Add(request); EmployeePortal.requestSequence++; try { Save(); } catch { EmployeePortal.photoRequests.Remove(request); EmployeePortal.requestSequence--; throw; } }
        catch { File.Delete(path); throw; }
        NotifyEmployeeRequest(employee.id, request.status, true, "requests");
        return new { complete = true, message = "Attendance photo sent for administrator approval." };
    }

    /// <summary>
    /// Decodes the base64 and requires a JPEG of 1 to 1280 pixels on each side. It then draws it
    /// onto a new Bitmap and saves that as a fresh JPEG, so the uploaded bytes themselves are never
    /// stored. ArgumentException covers the explicit rejection and unreadable image data,
    /// FormatException covers bad base64, and OutOfMemoryException is how GDI+ reports some
    /// unsupported images.
    /// </summary>
    private static byte[] NormalizeSitePhoto(string encoded) {
        try {
            using (var input = new MemoryStream(Convert.FromBase64String(encoded)))
            using (var source = Image.FromStream(input, false, true)) {
                if (source.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid || source.Width < 1 || source.Height < 1 || source.Width > 1280 || source.Height > 1280) throw new ArgumentException();
                using (var normalized = new Bitmap(source.Width, source.Height))
                using (var graphics = Graphics.FromImage(normalized))
                using (var output = new MemoryStream()) {
                    graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                    normalized.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return output.ToArray();
                }
            }
        } catch (ArgumentException) { throw new Exception("Choose a valid attendance photo."); }
        catch (FormatException) { throw new Exception("Choose a valid attendance photo."); }
        catch (OutOfMemoryException) { throw new Exception("Choose a valid attendance photo."); }
    }

    /// <summary>
    /// "view" returns the decrypted JPEG as a data URL and changes nothing. "approved" and
    /// "rejected" apply only to pending requests. An expired photo blocks viewing and reviewing
    /// alike.
    /// </summary>
    private object ReviewSitePhoto(Dictionary<string, object> body, Session admin) {
        var request = EmployeePortal.photoRequests.Find(x => x.id == S(body, "request"));
        if (request == null || !HasSitePhoto(request)) throw new Exception("This attendance photo has expired.");
        var action = S(body, "action");
        if (action == "view") return new { dataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(ProtectedData.Unprotect(File.ReadAllBytes(SitePhotoPath(request.id)), null, DataProtectionScope.CurrentUser)) };
        if ((action != "approved" && action != "rejected") || request.status != "pending") throw new Exception("This attendance request has already been reviewed.");
        Punch punch = null;
        if (action == "approved") {
            var employee = PortalEmployee(request.employee);
            if (employee == null) throw new Exception("Employee not found.");
            var existing = SiteDayPunches(employee, request.date);
            // Punch ordering is enforced again: no second punch of the same kind, clock out only
            // after an existing clock in, and no clock in once a clock out exists.
            if (existing.Any(x => x.kind == request.kind)) throw new Exception(request.kind == "in" ? "Clock in is already recorded." : "Clock out is already recorded.");
            if (!(request.kind != "out" || existing.Any(x => x.kind == "in"))) throw new Exception("Clock in is required first.");
            if (!(request.kind != "in" || !existing.Any(x => x.kind == "out"))) throw new Exception("Clock in must precede clock out.");
            // The punch takes the time stamped when the upload started, not the approval time.
            punch = new Punch { employee = request.employee, kind = request.kind, time = request.time, source = "manual", siteName = request.siteName, workDate = request.date, reason = "Photo attendance approved" };
            db.attendance.punches.Add(punch);
        }
        // The history count and old status are kept so that a failed save can undo the status
        // change, the added punch and the history rows that Log appends.
        var oldHistory = db.history.Count; var oldStatus = request.status; request.status = action;
        Log(admin.name, "Review attendance photo", request.employee, action + " / " + request.id);
        try { SaveWithEmployeeNotices(new string[] { request.employee }, true, punch); }
        catch { request.status = oldStatus; if (punch != null) db.attendance.punches.Remove(punch); db.history.RemoveRange(oldHistory, db.history.Count - oldHistory); throw; }
        // The employee is notified only after the save succeeds.
        NotifyEmployeeRequest(request.employee, request.status, false, "sites");
        return new { message = action == "approved" ? "Approved. Manual attendance recorded." : "Saved." };
    }

    /// <summary>
    /// When admin is false, fonts, portrait, email and phone details are left out, and the stored
    /// PDF content is never included. With no stored contract, the defaults of a new
    /// EmployeeContract are returned. An invitation is available when an email is assigned, the
    /// employee is active, and there is either no account or an enabled account with an empty hash.
    /// </summary>
    private object ReadEmployeeContract(string id, bool admin) {
        var employee = FindContractEmployee(id);
        EmployeeContract value; if (!db.attendance.employeeContracts.TryGetValue(id, out value)) value = new EmployeeContract();
        var portal = EmployeePortal.accounts.Find(x => x.employee == id);
        var accountEmail = AssignedEmployeeEmail(id);
        var assigned = accountEmail != "";
        return new {
            contract = new { reference = value.reference, employer = value.employer, jobTitle = value.jobTitle, workplace = value.workplace, terms = value.terms, termsMarkup = value.termsMarkup, template = value.template, pdfName = value.pdfName },
            fonts = admin ? ContractFontFamilies() : new string[0],
            hasContract = !string.IsNullOrEmpty(value.terms),
            portrait = admin ? EmployeeProfilePhoto(id) : null,
            employeeEmail = admin ? accountEmail : "",
            portalUrl = EmployeePortalUrl(),
            invitationNeedsEmail = admin && !assigned,
            invitationAvailable = assigned && employee.active && (portal == null || (portal.enabled && portal.hash == "")),
            invitationPending = portal != null && portal.enabled && portal.inviteHash != "" && portal.inviteExpires > DateTime.UtcNow,
            phoneLinked = portal != null && !string.IsNullOrEmpty(portal.phoneHash),
            phone = admin ? EmployeePhoneDetails(portal) : null
        };
    }

    private Employee FindContractEmployee(string id) {
        var employee = db.attendance.employees.Find(x => x.id == id);
        if (employee == null) throw new Exception("Choose an existing employee.");
        return employee;
    }

    /// <summary>
    /// The value must be a string, and its length is checked after trimming. NUL is always
    /// rejected. Other control characters, such as newlines and tabs, are allowed only when
    /// multiline is true.
    /// </summary>
    private static string ContractField(Dictionary<string, object> body, string key, int limit, bool multiline = false) {
        object value; if (!body.TryGetValue(key, out value) || !(value is string)) throw new Exception("Enter valid contract details.");
        var result = ((string)value).Trim(); if (result.Length > limit || result.Any(c => c == '\0' || (!multiline && char.IsControl(c)))) throw new Exception("Enter valid contract details.");
        return result;
    }

    /// <summary>
    /// Takes the four short fields from the request and carries over terms, markup, template and
    /// PDF from the previous record. A new record starts with "employment" and empty values.
    /// </summary>
    private static EmployeeContract ContractDetails(Dictionary<string, object> body, EmployeeContract previous) {
        return new EmployeeContract { reference = ContractField(body, "reference", 80), employer = ContractField(body, "employer", 120), jobTitle = ContractField(body, "jobTitle", 100), workplace = ContractField(body, "workplace", 160), terms = previous == null ? "" : previous.terms, termsMarkup = previous == null ? "" : previous.termsMarkup, template = previous == null ? "employment" : previous.template, pdfName = previous == null ? "" : previous.pdfName, pdf = previous == null ? "" : previous.pdf };
    }

    /// <summary>
    /// Lists the short fields for each employee, without terms or PDF.
    /// </summary>
    private object EmployeeContractDetails() {
        return db.attendance.employeeContracts.ToDictionary(item => item.Key, item => new { item.Value.reference, item.Value.employer, item.Value.jobTitle, item.Value.workplace });
    }

    /// <summary>
    /// Sent markup is validated and replaces the stored markup. When no markup is sent and the
    /// terms text has changed, the markup is cleared so old formatting is not shown with new text.
    /// </summary>
    private object SaveEmployeeContract(Dictionary<string, object> body) {
        var id = FindContractEmployee(S(body, "id")).id;
        EmployeeContract previous; db.attendance.employeeContracts.TryGetValue(id, out previous);
        var value = ContractDetails(body, previous);
        value.template = ContractField(body, "template", 32);
        value.terms = ContractField(body, "terms", 24000, true);
        if (body.ContainsKey("termsMarkup")) value.termsMarkup = ValidateContractMarkup(ContractField(body, "termsMarkup", 180000, true));
        else if (previous != null && previous.terms != value.terms) value.termsMarkup = "";
        if (value.template != "employment" && value.template != "technical-staffing") throw new Exception("Choose a contract template.");
        StoreEmployeeContract(id, value, previous); return new { message = "Employee contract saved." };
    }

    /// <summary>
    /// Offers only installed font names that pass the font-family rule, with case-insensitive
    /// duplicates removed.
    /// </summary>
    private static string[] ContractFontFamilies() {
        using (var catalog = new System.Drawing.Text.InstalledFontCollection()) return catalog.Families.Select(family => family.Name).Where(name => ContractStyleValue("font-family", name)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Accepts "" or one XML document rooted at div. DTDs are prohibited and the resolver is null,
    /// so no entities are expanded or fetched. Elements must have no namespace and appear in
    /// ContractElements. Only element and text nodes may appear, so comments, CDATA and processing
    /// instructions fail, and the text is capped at 24000 characters to match the terms limit. The
    /// result is re-serialized without formatting.
    /// </summary>
    private static string ValidateContractMarkup(string markup) {
        if (markup == "") return "";
        System.Xml.Linq.XElement root;
        try {
            using (var reader = System.Xml.XmlReader.Create(new StringReader(markup), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 180000 })) root = System.Xml.Linq.XElement.Load(reader, System.Xml.Linq.LoadOptions.PreserveWhitespace);
        } catch (System.Xml.XmlException) { throw new Exception("The contract text contains unsupported formatting."); }
        if (root.Name != "div") throw new Exception("The contract text contains unsupported formatting.");
        foreach (var element in root.DescendantsAndSelf()) {
            // An element with 25 or more ancestors is rejected. The root has 0, so nesting is
            // limited to 24 levels below it.
            if (element.Name.NamespaceName != "" || !ContractElements.Contains(element.Name.LocalName) || element.Ancestors().Take(25).Count() == 25) throw new Exception("The contract text contains unsupported formatting.");
            foreach (var attribute in element.Attributes()) {
                if (attribute.Name == "dir" && (attribute.Value == "ltr" || attribute.Value == "rtl" || attribute.Value == "auto")) continue;
                // Dropping empty entries lets a trailing semicolon pass. Splitting on the first
                // colon only lets values contain colons. An empty style has no declarations, so
                // All returns true and it passes.
                if (attribute.Name == "style" && attribute.Value.Split(new []{ ';' }, StringSplitOptions.RemoveEmptyEntries).All(declaration => { var pair = declaration.Split(new []{ ':' }, 2); return pair.Length == 2 && ContractStyleValue(pair[0].Trim(), pair[1].Trim()); })) continue;
                throw new Exception("The contract text contains unsupported formatting.");
            }
        }
        if (root.DescendantNodes().Any(node => node.NodeType != System.Xml.XmlNodeType.Element && node.NodeType != System.Xml.XmlNodeType.Text) || root.Value.Length > 24000) throw new Exception("The contract text contains unsupported formatting.");
        return root.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Only the listed properties are allowed. font-size takes whole points from 8 to 96: "12pt"
    /// matches [1-8][0-9] and "97pt" fails. font-weight takes normal, bold or 100 to 900. Colors
    /// take #rrggbb, or rgb/rgba with components of up to three digits and an alpha of 0, 1 or a
    /// short decimal.
    /// </summary>
    private static bool ContractStyleValue(string property, string value) {
        switch (property) {
            case "font-family": return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[\p{L}\p{M}\p{N} ._,'""()\-]{1,160}\z");
            case "font-size": return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A(?:[8-9]|[1-8][0-9]|9[0-6])pt\z");
            case "font-weight": return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A(?:normal|bold|[1-9]00)\z");
            case "font-style": return value == "normal" || value == "italic"; case "text-decoration-line": return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A(?:none|underline|line-through|underline line-through|line-through underline)\z");
            case "text-align": return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A(?:left|right|center|justify|start|end)\z");
            case "line-height": return value == "1" || value == "1.15" || value == "1.5" || value == "1.75" || value == "2";
            case "color": case "background-color": return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A(?:#[0-9a-fA-F]{6}|rgba?\(\d{1,3}, ?\d{1,3}, ?\d{1,3}(?:, ?(?:0|1|0?\.\d{1,4}))?\))\z");
            default: return false;
        }
    }

    private object ReadContractPdf(string id) { FindContractEmployee(id); EmployeeContract value; if (!db.attendance.employeeContracts.TryGetValue(id, out value) || String.IsNullOrEmpty(value.pdf)) throw new Exception("This employee has no uploaded contract PDF."); return new { fileName = value.pdfName, base64 = value.pdf }; }
    /// <summary>
    /// 2796204 is 4 × ceil(2097152 / 3), the base64 length of 2 MiB. Decoded data must be 16 bytes
    /// to 2 MiB, begin with "%PDF-" and contain "%%EOF" in its last 1024 bytes, and the name must
    /// end in .pdf with no invalid file name characters. The decoded buffer is cleared afterwards,
    /// and the encoded text is what gets stored.
    /// </summary>
    private object SaveContractPdf(Dictionary<string, object> body) {
        var id = FindContractEmployee(S(body, "id")).id;
        var fileName = ContractField(body, "fileName", 180); var encoded = ContractField(body, "base64", 2796204); byte[] data;
        try { data = Convert.FromBase64String(encoded); } catch (FormatException) { throw new Exception("Choose a valid PDF file up to 2 MB."); }
        try { if (data.Length < 16 || data.Length > 2097152 || !fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Encoding.ASCII.GetString(data, 0, 5) != "%PDF-" || !Encoding.ASCII.GetString(data, Math.Max(0, data.Length - 1024), Math.Min(1024, data.Length)).Contains("%%EOF")) throw new Exception("Choose a valid PDF file up to 2 MB."); }
        finally { Array.Clear(data, 0, data.Length); }
        // Base64 text stored for other employees plus the new upload may not exceed 16777216
        // characters. This employee's old PDF is left out of the sum because it will be replaced.
        if (db.attendance.employeeContracts.Where(item => item.Key != id).Sum(item => (long)item.Value.pdf.Length) + encoded.Length > 16777216) throw new Exception("The contract PDF storage limit has been reached.");
        EmployeeContract previous; db.attendance.employeeContracts.TryGetValue(id, out previous);
        // A JSON round-trip copies the previous record, so the edit does not touch the object kept
        // for rollback.
        var updated = previous == null ? new EmployeeContract() : Json().Deserialize<EmployeeContract>(Json().Serialize(previous)); updated.pdfName = fileName; updated.pdf = encoded; StoreEmployeeContract(id, updated, previous);
        return new { message = "Contract PDF saved." };
    }

    /// <summary>
    /// If Save fails, the previous entry is put back, or the new one is removed when there was
    /// none.
    /// </summary>
    private void StoreEmployeeContract(string id, EmployeeContract value, EmployeeContract previous) { db.attendance.employeeContracts[id] = value; try { Save(); } catch { if (previous != null) db.attendance.employeeContracts[id] = previous; else db.attendance.employeeContracts.Remove(id); throw; } }
    private bool NotificationManagerActive(string name) {
        return ManagerReviewAccount(name) != null;
    }

    /// <summary>
    /// The unlink path removes this manager's push subscriptions and outstanding links, invalidates
    /// the recovery purpose and saves. Otherwise the portal must be reachable and pass its address
    /// check before a link is issued. The token travels in the URL fragment.
    /// </summary>
    private object EmployeeNotificationAdmin(string path, Session admin) {
        if (path.EndsWith("/unlink-notifications")) {
            EmployeePortal.pushSubscriptions.RemoveAll(item => item.manager && item.owner == admin.name);
            foreach (var stale in notificationLinks.Where(item => item.Value.Item1 == admin.name).Select(item => item.Key).ToArray()) notificationLinks.Remove(stale);
            var manager = db.accounts.Find(item => item.name == admin.name);
            if (manager != null) GymRecovery.Invalidate(manager.recoveryEmail, "manager-notifications");
            Save();
            return new { message = "Manager mobile notifications disconnected." };
        }
        EnsureEmployeePortalReachable(EmployeePortal.origin);
        if (!PortalAddressLicenseCurrent()) throw new Exception("Verify the public employee portal first.");
        var token = NewManagerNotificationLink(admin.name);
        return new { url = EmployeePortal.origin + "/employee/#notify=" + token, code = token, managerUrl = EmployeePortal.origin + "/employee/?manager=1", emailReady = db.accounts.Any(item => item.name == admin.name && item.recoveryEmail != "") && GymRecovery.Ready };
    }

    /// <summary>
    /// Expired links are pruned first. Only the token's digest is kept, as the key for the owner
    /// and an expiry 15 minutes ahead, while the raw token goes back to the caller.
    /// </summary>
    private string NewManagerNotificationLink(string owner) {
        var now = DateTime.UtcNow;
        foreach (var stale in notificationLinks.Where(item => item.Value.Item2 <= now).Select(item => item.Key).ToArray()) notificationLinks.Remove(stale);
        var token = Random(16);
        notificationLinks[TokenDigest(token)] = System.Tuple.Create(owner, now.AddMinutes(15));
        return token;
    }
}

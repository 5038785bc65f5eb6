/*
 * Uploads an employee's face photo to one Akuvox terminal model through its web interface, and
 * pins that device's HTTPS certificate; the remaining classes are plain attendance records. Enroll
 * checks the model and firmware first, then logs in. Login stores a session token in the cookie
 * container, and every later Request on the same instance sends it. Upload locates the employee
 * row and resends that row's settings together with the JPEG. It then reads the row again to
 * confirm the settings were kept and a face ID was assigned. AkuvoxTls applies a SHA-256
 * certificate fingerprint to each request, and can read a device's certificate to obtain that
 * fingerprint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

sealed class AkuvoxFace {
    /// <summary>
    /// A directory row must contain every one of these keys before upload. After upload, the same
    /// keys except faceID are compared against the re-read row.
    /// </summary>
    static readonly string[] PersonFields = new[] { "userID", "name", "privatePIN", "card", "Floor", "webRelay", "id", "faceID", "Phone", "Group", "Priority", "DialAccount", "Schedule", "Schedule_SRelay", "sources" };
    /// <summary>
    /// Requires all three conditions: HTTPS transport, the legacy-access profile, and model A05V2
    /// compared case-insensitively.
    /// </summary>
    public static bool Supports(Device device) { return device.transport == "https" && device.akuApiProfile == "legacy-access" && string.Equals(device.model, "A05V2", StringComparison.OrdinalIgnoreCase); }
    private readonly Device device;
    private readonly Uri origin;
    /// <summary>
    /// Holds the session token set by Login, so an instance serves one login session and Request
    /// needs Login to have run first.
    /// </summary>
    private readonly CookieContainer cookies = new CookieContainer();
    /// <summary>
    /// Relative paths passed to Request are resolved against this scheme/host/port origin.
    /// </summary>
    public AkuvoxFace(Device device) { this.device = device; this.origin = new UriBuilder(device.transport, device.host, device.port).Uri; }
    /// <summary>
    /// Uses a two-step handshake: fetch the "encrypt" challenge, then send Base64 of the UTF-8
    /// bytes of challenge plus secret as the password. For example, challenge "ab" with secret "x"
    /// sends "YWJ4". Empty or oversized challenge and token values are rejected.
    /// </summary>
    public void Login() {
        var challenge = AkuvoxApi.Text(Request("web", new { target = "login", action = "set", web = "1" }), "encrypt");
        if (challenge.Length == 0 || challenge.Length > 256) throw new Exception("The Akuvox web login did not provide a valid challenge.");
        var value = Convert.ToBase64String(Encoding.UTF8.GetBytes(challenge + device.secret));
        var session = AkuvoxApi.Text(Request("web", new { target = "login", action = "login", web = "1", data = new { userName = device.username, password = value } }), "token");
        if (session.Length == 0 || session.Length > 512) throw new Exception("The Akuvox web login did not provide a valid session.");
        // Path "/" makes the token cookie accompany every request to the origin.
        cookies.Add(origin, new Cookie("token", Uri.EscapeDataString(session), "/") { Secure = true });
    }
    /// <summary>
    /// Searches only page 1, so "sum" must equal the rows returned or a match could be missed.
    /// Returns the row whose userID equals id exactly, or null if there is none; SingleOrDefault
    /// throws if two rows share that ID.
    /// </summary>
    public Dictionary<string, object> FindPerson(string id) {
        var path = "web/user/get?page=1&search=" + Uri.EscapeDataString(id) + "&type=0&facestatus=0&web=1";
        var response = Request(path);
        int total;
        object userList;
        if (!int.TryParse(AkuvoxApi.Text(response, "sum"), out total) || !response.TryGetValue("userList", out userList) || !(userList is IList)) throw new Exception("The Akuvox web directory returned an unsupported format.");
        // Entries that are not dictionaries are dropped here, which makes the count check below
        // fail.
        var rows = ((IList)userList).Cast<object>().OfType<Dictionary<string, object>>().ToArray();
        if (total != rows.Length) throw new Exception("The Akuvox web directory did not return all matching employees.");
        return rows.SingleOrDefault(candidate => AkuvoxApi.Text(candidate, "userID") == id);
    }
    static string Value(Dictionary<string, object> row, string key) { return AkuvoxApi.Text(row, key); }
    /// <summary>
    /// Model and firmware are checked before any login. Logout runs whether Upload succeeds or
    /// throws, and logout errors are swallowed so they cannot replace Upload's result or exception.
    /// </summary>
    public TerminalBiometricResult Enroll(Member member, byte[] image, bool requireBlocked) {
        object status;
        var info = AkuvoxApi.Request(device, "system", "info", null, false, 4000);
        var deviceStatus = info.TryGetValue("Status", out status) ? status as Dictionary<string, object> : null;
        // Only this exact firmware string is accepted.
        if (Value(deviceStatus, "Model") != "A05V2" || Value(deviceStatus, "FirmwareVersion") != "205.30.11.10") throw new Exception("This Akuvox firmware does not support face upload from BRARANIX TIME.");
        Login(); try { return Upload(member, image, requireBlocked); } finally { try { Request("web", new { target = "login", action = "logout", web = "1" }); } catch (Exception) { } }
    }
    TerminalBiometricResult Upload(Member member, byte[] image, bool requireBlocked) {
        var row = FindPerson(member.id);
        // The row must exist, carry all PersonFields, match the local name, have sources "0" and
        // have a purely numeric internal id.
        if (row == null || PersonFields.Any(key => !row.ContainsKey(key)) || Value(row, "name") != member.name || Value(row, "sources") != "0" || !Regex.IsMatch(Value(row, "id"), @"\A[0-9]+\z")) throw new Exception("The Akuvox web directory did not confirm the matching local employee.");
        var faceId = Value(row, "faceID");
        // A faceID other than "0" means a face already exists. A positive integer returns
        // alreadyPresent without uploading; any other value throws.
        if (faceId != "0") {
            if (!Regex.IsMatch(faceId, @"\A[1-9][0-9]*\z")) throw new Exception("Akuvox did not confirm the existing face credential.");
            return new TerminalBiometricResult { alreadyPresent = true, message = "Already registered on this device. Existing credential kept." };
        }
        // The schedule must be comma-separated "number-relays" links whose relay digits are only 1
        // or 2, e.g. "3-1,4-12".
        var schedule = Value(row, "Schedule");
        if (!Regex.IsMatch(schedule, @"\A[0-9]+-[12]+(,[0-9]+-[12]+)*\z") || Value(row, "Schedule_SRelay") != "" || Value(row, "webRelay") != "0") throw new Exception("Akuvox face upload requires a verified BRARANIX schedule and no extra relays.");
        // The edit resends the current row values so they are kept. Leading and trailing ';' are
        // trimmed from the PIN and ',' from the card. The relay value is the distinct relay digits
        // joined, so "3-1,4-12,5-1" gives "12".
        var payload = new Dictionary<string, string> {
            { "id", Value(row, "id") }, { "UserID", member.id }, { "name", member.name }, { "faceID", "0" }, { "FaceStatus", "1" }, { "faceupload", "1" },
            { "Schedule", schedule }, { "Schedule1", schedule }, { "Schedule_SRelay", "" }, { "relay", string.Concat(schedule.Split(',').SelectMany(link => link.Split('-')[1]).Distinct()) },
            { "PrivatePIN", Value(row, "privatePIN").Trim(';') }, { "RFcard", Value(row, "card").Trim(',') }, { "Floor", Value(row, "Floor") }, { "WebRelay", "0" },
            { "Phone", Value(row, "Phone") }, { "Group", Value(row, "Group") }, { "Priority", Value(row, "Priority") }, { "DialAccount", Value(row, "DialAccount") }, { "web", "1" }
        };
        // HttpUrl1 to HttpUrl10 are copied from the row so the edit keeps them, and they join the
        // post-upload comparison.
        for (var i = 1; i <= 10; i++) { var key = "HttpUrl" + i.ToString(CultureInfo.InvariantCulture); payload[key] = Value(row, key); }
        // Only values are escaped; the keys are fixed ASCII names.
        var query = string.Join("&", payload.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
        // The "N" GUID format adds 32 hex digits, giving a fresh boundary for each upload.
        var boundary = "BRARANIX" + Guid.NewGuid().ToString("N");
        // FaceJpeg yields null when the image is not a complete JPEG.
        var jpeg = TerminalEnrollment.FaceJpeg(image);
        if (jpeg == null) throw new Exception("The face photo is not a complete JPEG.");
        Dictionary<string, object> saved = null;
        // Settings travel in the query string and the photo in the multipart body.
        try { Request("web/user/edit?" + query, null, jpeg, boundary); }
        finally {
            // The photo copy is wiped whatever the outcome.
            Array.Clear(jpeg, 0, jpeg.Length);
            // The row is re-read even when the edit threw. If this check passes, the edit's
            // exception still propagates; if it fails, its exception replaces the edit's. With
            // requireBlocked, the failure is wrapped as TerminalAccessVerificationException.
            try {
                saved = FindPerson(member.id);
                // Compares the pre-upload row with the saved row on the HttpUrl keys plus
                // PersonFields, excluding faceID, which is expected to change.
                if (saved == null || payload.Keys.Where(key => key.StartsWith("HttpUrl", StringComparison.Ordinal)).Concat(PersonFields).Where(key => key != "faceID").Any(key => Value(row, key) != Value(saved, key))) throw new Exception("Akuvox did not confirm that the employee settings were preserved after face upload.");
            } catch (Exception error) { if (requireBlocked) throw new TerminalAccessVerificationException(error); throw; }
        }
        // Counts as enrolled only for a positive integer without leading zeros; "0" or blank
        // reports not enrolled without throwing.
        var enrolled = Regex.IsMatch(Value(saved, "faceID"), @"\A[1-9][0-9]*\z");
        return new TerminalBiometricResult { enrolled = enrolled, message = enrolled ? "Face enrollment confirmed by the destination." : "Akuvox did not confirm face enrollment." };
    }
    /// <summary>
    /// Chooses the method from its arguments: an image makes a multipart POST, json makes a JSON
    /// POST, and otherwise the request keeps the default GET. Returns the response's "data" object,
    /// or null when it is absent or not an object.
    /// </summary>
    Dictionary<string, object> Request(string path, object json = null, byte[] image = null, string boundary = null) {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
        request.Proxy = null;
        request.CookieContainer = cookies;
        request.AllowAutoRedirect = false;
        request.Accept = "application/json";
        request.Timeout = request.ReadWriteTimeout = 12000;
        // Sends the body immediately instead of waiting for a 100 Continue reply.
        request.ServicePoint.Expect100Continue = false;
        // Applies the certificate pin when the device has one; Configure throws first for an
        // invalid fingerprint or a non-private host.
        AkuvoxTls.Configure(request, device);
        if (image != null) {
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            var head = Encoding.ASCII.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"face.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n");
            var tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            // The length is the exact sum of boundary header, image and closing boundary.
            request.ContentLength = head.Length + image.Length + tail.Length;
            using (var stream = request.GetRequestStream()) { stream.Write(head, 0, head.Length); stream.Write(image, 0, image.Length); stream.Write(tail, 0, tail.Length); }
        } else if (json != null) {
            request.Method = "POST";
            request.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(GymServer.Json().Serialize(json));
            request.ContentLength = body.Length;
            // The JSON body can hold the login password, so the bytes are cleared after writing.
            try { using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length); } finally { Array.Clear(body, 0, body.Length); }
        }
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
            var buffer = new char[65536];
            // At most 65,536 characters are read. A full buffer cannot show whether more followed,
            // so a response of exactly that length is also rejected.
            var count = reader.ReadBlock(buffer, 0, buffer.Length);
            if (count == buffer.Length) throw new Exception("Akuvox web response exceeded the supported size.");
            var result = GymServer.Json().Deserialize<Dictionary<string, object>>(new string(buffer, 0, count));
            var retCode = Value(result, "retcode");
            if (retCode != "0") {
                // The conditional binds before the concatenation, so a device status is appended
                // only for photo failures. It is added only when retcode is an optionally signed
                // number of up to five digits.
                throw new Exception(image == null ? "Akuvox did not confirm the web request. Check the device web administrator credentials." : "Akuvox rejected the face photo. Check the image and try again." + (Regex.IsMatch(retCode, @"\A-?[0-9]{1,5}\z") ? " Device status " + retCode + "." : ""));
            }
            object data;
            return result.TryGetValue("data", out data) ? data as Dictionary<string, object> : null;
        }
    }
}
static class AkuvoxTls {
    /// <summary>
    /// A blank fingerprint returns "", meaning no pin. Otherwise whitespace, colons and hyphens are
    /// removed and the text uppercased, so "ab:cd:…" becomes "ABCD…". The result must be 64 hex
    /// digits and the host must pass PrivateAddress.
    /// </summary>
    public static string Normalize(string host, string transport, string fingerprint) {
        if (string.IsNullOrWhiteSpace(fingerprint)) return "";
        var normal = Regex.Replace(fingerprint, @"[\s:\-]", "").ToUpperInvariant();
        if (!Regex.IsMatch(normal, @"\A[0-9A-F]{64}\z")) throw new Exception("Enter the Akuvox certificate SHA-256 fingerprint (64 hex digits).");
        PrivateAddress(host, transport); return normal;
    }
    static IPAddress PrivateAddress(string host, string transport) {
        IPAddress address;
        if (transport != "https" || !IPAddress.TryParse(host, out address) || address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != host) throw new Exception("A certificate fingerprint requires HTTPS and the device's private IPv4 address.");
        var b = address.GetAddressBytes();
        if (!(b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168))) throw new Exception("A certificate fingerprint requires HTTPS and the device's private IPv4 address.");
        return address;
    }
    /// <summary>
    /// The TLS 1.2 validation callback records the raw leaf certificate and returns false, so the
    /// handshake is refused after capture. The resulting AggregateException is ignored, as are
    /// connect timeouts.
    /// </summary>
    public static object ReadCertificate(string host, string transport, int port) {
        var address = PrivateAddress(host, transport);
        byte[] observed = null;
        using (var tcp = new TcpClient(AddressFamily.InterNetwork))
        {
            try {
                // Connecting is limited to 4 seconds; the handshake wait below allows 5 seconds
                // and its result is ignored.
                if (!tcp.ConnectAsync(address, port).Wait(4000)) throw new TimeoutException();
                using (var stream = new SslStream(tcp.GetStream(), false, delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { if (certificate != null) observed = certificate.GetRawCertData(); return false; }))
                    stream.AuthenticateAsClientAsync(host, null, System.Security.Authentication.SslProtocols.Tls12, false).Wait(5000);
            } catch (AggregateException) { } catch (TimeoutException) { }
        }
        // Observed stays null when no certificate arrived within those waits.
        if (observed == null) throw new Exception("No HTTPS certificate was received. Check the device IP and HTTPS port.");
        using (var leaf = new X509Certificate2(observed)) {
            if (!IsCurrent(leaf, DateTime.UtcNow)) throw new Exception("The device certificate is expired or not yet valid.");
            return new { host, port, fingerprint = Fingerprint(leaf), subject = leaf.Subject, issuer = leaf.Issuer, expires = leaf.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
        }
    }
    /// <summary>
    /// With no pin, default certificate validation applies. With a pin, the connection group name
    /// keeps pooled connections separate per pin, and the callback ignores chain errors and accepts
    /// only a current leaf whose fingerprint matches.
    /// </summary>
    public static void Configure(HttpWebRequest request, Device device) {
        var pin = Normalize(device.host, device.transport, device.akuTlsFingerprint);
        if (pin == "") return;
        request.ConnectionGroupName = "Akuvox " + pin;
        request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return Matches(cert, pin, DateTime.UtcNow); };
    }
    /// <summary>
    /// Uses an ordinal comparison, so the pin must already be in Normalize's uppercase form.
    /// </summary>
    public static bool Matches(X509Certificate certificate, string pin, DateTime now) {
        if (certificate == null) return false;
        using (var leaf = new X509Certificate2(certificate)) return IsCurrent(leaf, now) && string.Equals(Fingerprint(leaf), pin, StringComparison.Ordinal);
    }
    /// <summary>
    /// Both validity bounds are inclusive and compared in UTC.
    /// </summary>
    static bool IsCurrent(X509Certificate2 leaf, DateTime now) { return now >= leaf.NotBefore.ToUniversalTime() && now <= leaf.NotAfter.ToUniversalTime(); }
    /// <summary>
    /// Hashes the DER certificate bytes; BitConverter gives uppercase pairs joined by hyphens, and
    /// removing them yields the 64-digit form Normalize produces.
    /// </summary>
    static string Fingerprint(X509Certificate2 leaf) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(leaf.RawData)).Replace("-", ""); }
}
class Employee {
    public string id = "", name = "", department = "", start = "", end = "", shift = "09:00", finish = "17:00", weekends = "5", currency = "IQD", shiftId = "";
    public decimal salary = 0m, overtime = 1.5m, penalty = 1m;
    public int breakMinutes = 0, grace = 5; public int? arrivalGrace, departureGrace, earlyCheckIn, earlyCheckOut, paidLeaveDays, annualPaidLeaveDays; public string paidLeavePeriod = "monthly"; public bool active = true, carryPaidLeave = false;
    public Dictionary<string, AttendanceWorkingHours> weekdayHours = new Dictionary<string, AttendanceWorkingHours>();
}
class Punch {
    /// <summary>
    /// Each new punch gets a fresh 32-digit hex identifier.
    /// </summary>
    public string id = Guid.NewGuid().ToString("N");
    public long clockInNotice = 0;
    public string employee="", time="", kind="in", source="manual", sourceName="", reason="", deviceTime="", siteName="", workDate=""; public bool deleted=false;
}
class DayException {
    public string id = Guid.NewGuid().ToString("N");
    public string employee="", date="", kind="holiday", reason="", by=""; public decimal amount=0m; public DateTime at;
}
class AttendanceData {
    /// <summary>
    /// Employee numbering starts at 1001, and a new store begins with one shift whose id is
    /// "default".
    /// </summary>
    public long clockInSequence = 0; public decimal? lateArrivalPenaltyMultiplier; public long nextEmployeeId=1001; public List<string> departments=new List<string>(); public List<OvertimeApproval> approvals=new List<OvertimeApproval>();
    public List<Employee> employees=new List<Employee>(); public List<AttendanceShift> shifts=new List<AttendanceShift>{new AttendanceShift{id="default",name="Standard shift"}}; public Dictionary<string,List<AttendanceDeviceRestriction>> deviceRestrictions=new Dictionary<string,List<AttendanceDeviceRestriction>>(); public Dictionary<string, string> employeePhotos = new Dictionary<string, string>(); public Dictionary<string, EmployeePhotoFrame> employeePhotoFrames=new Dictionary<string, EmployeePhotoFrame>(); public List<Punch> punches=new List<Punch>(); public EmployeePortalData employeePortal=new EmployeePortalData();
    public Dictionary<string,EmployeeContract> employeeContracts=new Dictionary<string,EmployeeContract>();
    public List<DayException> exceptions=new List<DayException>(); public List<ClockConnection> clocks=new List<ClockConnection>();
}
class OvertimeApproval {
    public string id = Guid.NewGuid().ToString("N"), employee = "", workDate="", from="", to="", reason="", approvedBy="", approvedAt="";
    public int maxMinutes = 0; public bool revoked=false;
}
class ClockConnection {
    public string device="", entry="1", exit="2", direction="reader-map", cursor="", error="", lastPoll="";
    public bool enabled; public long originalEvents, repairedEvents, rejectedEvents, unrepairedGaps;
    public List<ClockSyncKey> syncKeys=new List<ClockSyncKey>(); public List<ClockTransfer> transfers=new List<ClockTransfer>();
}
class ClockSyncKey { public string key=""; public bool seen; }
class ClockTransfer { public int inserted, updated; }
class AttendanceDay {
    public string employee,name,date,status,presence,currency,first="",last="",paidLeavePeriod; public int worked,late,early,extra,unapproved,missing,paidLeaveUsed,paidLeaveOverQuota,paidLeaveCarriedIn; public int? paidLeaveDays,paidLeaveRemaining;
    public decimal basePay,overtimePay,deduction,fine,net; internal int arrivalLate; internal bool dayOff; internal DateTime shiftStart,shiftEnd;
    /// <summary>
    /// Formats shift start and end as invariant HH:mm joined by an en dash, e.g. "09:00–17:00".
    /// </summary>
    internal string shiftText { get { return shiftStart.ToString("HH:mm", CultureInfo.InvariantCulture) + "–" + shiftEnd.ToString("HH:mm", CultureInfo.InvariantCulture); } }
}
class TimedAttendancePunch { public Punch p; public DateTime t; }

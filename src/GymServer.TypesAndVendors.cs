/*
 * Holds the partial GymServer's attendance, upload, site, review-session and remembered-sign-in
 * records, plus the logic for local sign-ins, vendor door controllers and an SSH tunnel process.
 * Device settings arrive as a request dictionary. ValidateVendorConfig must accept it before
 * ApplyVendorConfig copies it onto a Device, because the copy parses numbers without checking
 * them. Door opens and member syncs write an audit entry and Save before the device call, then log
 * and Save again on success or failure, so an interrupted call still leaves a record. Sign-in
 * methods share the in-memory sessions dictionary with the rest of the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

internal partial class GymServer : IDisposable {
    private sealed class AttendanceRosterEntry {
        public string id;
        public string name;
        public string department;
        public string status;
        public string presence;
        public string first;
        public string last;
        public string code;
        public string shift;
        public bool? dayOff;
    }

    private sealed class AttendanceBiometric {
        public string Owner;
        public Device Reader;
        public string Connection;
        public string Method;
        public int Port;
        public DateTime Expires;
        public byte[] Sample;
    }

    private sealed class AttendanceCredentialDelivery {
        public string method;
        public string status;
        public string message;
    }

    private sealed class AttendanceDeviceHealth {
        public string host;
        public int port;
        public string status = "checking";
        public Task pending;
        public DateTime refreshAfter;
    }

    private sealed class AttendanceSyncResult {
        public int read;
        public int imported;
        /// <summary>
        /// Counters for one device's sync pass; they start at zero and are filled in as the pass
        /// runs.
        /// </summary>
        public int printed, added, recorded, printedRepaired, printedRejected, printedGaps, printedSynced, included, skipped, failed, skippedByTenantPortal, alreadyPresent, periodDuplicates, unknownMembers;
        public bool final, pendingCloudProbe;
        public string message = "", cloudMessage = "";
        /// <summary>
        /// Starts true, so a freshly created result counts as in progress until the sync clears it.
        /// </summary>
        public bool busy = true;
        public string error = "";
    }

    private sealed class AttendanceSyncDevice {
        public string id;
        public string name;
        /// <summary>
        /// Each device gets its own result object, so AttendanceSyncBatch.busy can check devices
        /// one by one.
        /// </summary>
        public AttendanceSyncResult result = new AttendanceSyncResult();
    }

    private sealed class AttendanceSyncBatch {
        public string date;
        public AttendanceSyncDevice[] devices;
        /// <summary>
        /// True while any device is still running. An empty device array reads as not busy, and a
        /// null array throws.
        /// </summary>
        public bool busy {
            get { return devices.Any(device => device.result.busy); }
        }
    }

    private sealed class SitePhotoUpload {
        public string id;
        public string site;
        public string date;
        public string kind;
        public DateTime now;
        public DateTime expiresUtc;
        public int length;
        /// <summary>
        /// Read-only field: upload data is appended to this one builder rather than replaced.
        /// </summary>
        public readonly StringBuilder data = new StringBuilder();
    }

    private sealed class WorkSitePeriod {
        public string site, name, from, to, start, finish;
        public DateTime begin, end;
    }

    private sealed class SiteAssignmentPeriod {
        public string site;
        public string name;
        public string from;
        public string to;
        public string start;
        public string end;
    }

    // Runs the system OpenSSH client inside a job object so the tunnel process
    // ends together with its owner.
    private sealed class PortalSshProcess : IDisposable {
        /// <summary>
        /// The ssh process and the job handle live as long as this object; Dispose closes both.
        /// </summary>
        private readonly Process process;
        private readonly IntPtr job;

        [DllImport("kernel32.dll", EntryPoint = "CreateJobObject", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", EntryPoint = "SetInformationJobObject", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int kind, ref JobLimits limits, uint size);
        [DllImport("kernel32.dll", EntryPoint = "AssignProcessToJobObject", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        public PortalSshProcess(EmployeePortalTunnel tunnel, int target) {
            if (!SshName(tunnel.user) || !SshName(tunnel.host))
                throw new InvalidOperationException("The private tunnel account or host is invalid.");
            // On Linux (Mono) the system ssh and /dev/null stand for Windows' OpenSSH and NUL.
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix; string none = unix ? "/dev/null" : "NUL";
            string ssh = unix ? "ssh" : Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh.exe");
            // -F with the null device skips any user ssh config, and host keys are read only from
            // the tunnel's known-hosts file. -R publishes remotePort on the server's loopback and
            // forwards it to the local target port. ExitOnForwardFailure makes ssh exit if the
            // remote port can't be bound, and 15-second keepalives with a count of 3 drop a dead
            // link after roughly 45 seconds.
            string arguments = "-N -T -F " + none + " -o BatchMode=yes -o IdentitiesOnly=yes -o StrictHostKeyChecking=yes -o GlobalKnownHostsFile=" + none + " -o UserKnownHostsFile=\""
                + tunnel.knownHostsFile + "\" -o ExitOnForwardFailure=yes -o ServerAliveInterval=15 -o ServerAliveCountMax=3 -o ConnectTimeout=8 -i \""
                + tunnel.identityFile + "\" -R 127.0.0.1:" + tunnel.remotePort + ":127.0.0.1:" + target + " " + tunnel.user + "@" + tunnel.host;
            // If job creation fails, there is nothing to clean up yet, so the throw sits outside
            // the try.
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new InvalidOperationException("Windows could not supervise the private tunnel.");
            JobLimits limits = default(JobLimits);
            // Kill the tunnel when the job handle closes.
            limits.Basic.Flags = 0x2000;
            try {
                // Info class 9 is the extended limit information that JobLimits mirrors. The size
                // passed must be the marshalled size of that struct, or the call fails.
                if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(JobLimits))))
                    throw new InvalidOperationException("Windows could not supervise the private tunnel.");
                process = Process.Start(new ProcessStartInfo(ssh, arguments) { UseShellExecute = false, CreateNoWindow = true });
                // If assignment fails, the already started ssh process is killed by the Dispose in
                // the catch, not left running unsupervised.
                if (!AssignProcessToJobObject(job, process.Handle))
                    throw new InvalidOperationException("Windows could not supervise the private tunnel.");
            } catch {
                // Dispose copes with a null process, which is the state when Process.Start itself
                // threw.
                Dispose();
                throw;
            }
        }

        private static bool SshName(string value) {
            // Accepts null. Otherwise it rejects a leading dash, which ssh would read as an
            // option, and any character outside letters, digits, dot, underscore, colon and
            // hyphen. Example: "gym-01" passes, "-oProxyCommand" and "a b" fail.
            return value == null || (!value.StartsWith("-", StringComparison.Ordinal) && Regex.IsMatch(value, "^[A-Za-z0-9._:-]*$"));
        }

        public void Dispose() {
            CloseHandle(job);
            if (process == null) return;
            try {
                try {
                    // Kill is skipped when ssh already exited. Exceptions from a process that
                    // exited in between are swallowed so Dispose still reaches process.Dispose.
                    if (!process.HasExited) {
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                } catch (InvalidOperationException) {
                } catch (Win32Exception) {
                }
            } finally {
                process.Dispose();
            }
        }

        /// <summary>
        /// Field order and types must match the native basic-limit layout; reordering breaks
        /// SetInformationJobObject.
        /// </summary>
        private struct BasicLimits {
            public long ProcessTime;
            public long JobTime;
            public uint Flags;
            public UIntPtr MinimumWorkingSet;
            public UIntPtr MaximumWorkingSet;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint Priority;
            public uint Scheduling;
        }

        /// <summary>
        /// UIntPtr fields change size with process bitness, so Marshal.SizeOf gives the right size
        /// on both 32- and 64-bit.
        /// </summary>
        private struct JobLimits {
            public BasicLimits Basic;
            public ulong ReadOps;
            public ulong WriteOps;
            public ulong OtherOps;
            public ulong ReadBytes;
            public ulong WriteBytes;
            public ulong OtherBytes;
            public UIntPtr ProcessLimit;
            public UIntPtr JobLimit;
            public UIntPtr PeakProcess;
            public UIntPtr PeakJob;
        }
    }

    private sealed class ManagerReviewSession {
        public string owner;
        public string endpoint;
        public string origin;
        public string receiver;
        public string auth;
        public string credential;
        public DateTime expires;
    }

    private sealed class RememberedSignIn {
        public string tokenHash;
        public string name;
        public string accountHash;
        public string role;
        public bool revoked;
        public long expiresUtcTicks;
    }

    /// <summary>
    /// Clears both persisted remembered sign-ins and in-memory sessions for one name. The keys are
    /// copied with ToArray first because removing entries while enumerating the dictionary would
    /// throw.
    /// </summary>
    private void RevokeLocalSignIns(string name, string cookies = null) {
        RevokeRememberedSignIns(name, RememberedCookieHash(cookies));
        foreach (string id in sessions
            .Where(row => row.Value.name == name)
            .Select(row => row.Key).ToArray()) sessions.Remove(id);
    }
    private string StartLocalSignIn(Account account, bool remember, string cookies) {
        // previous is the hash of any remembered-sign-in cookie already sent, and local is the
        // current short session cookie value; both are replaced below.
        string token = Random(32), previous = RememberedCookieHash(cookies);
        string local = LocalCookieValue(cookies, LocalSessionCookie);
        DateTime now = DateTime.UtcNow;
        if (remember) {
            // Keeps only unexpired rows, newest first, capped at MaxRememberedSignIns - 1 so that
            // adding the new row reaches at most the maximum. Example: with a maximum of 5 and 7
            // live rows, the 4 latest survive and the new one makes 5.
            List<RememberedSignIn> rows = ReadRememberedSignIns()
                .Where(row => row.expiresUtcTicks > now.Ticks).OrderByDescending(row => row.expiresUtcTicks).Take(MaxRememberedSignIns - 1).ToList();
            rows.Add(new RememberedSignIn {
                tokenHash = RememberedHash(token), name = account.name, role = account.role,
                accountHash = RememberedAccountHash(account), expiresUtcTicks = now.AddDays(RememberedDays).Ticks
            });
            // Only a hash of the token is stored; the raw token goes to the browser in the cookie.
            SaveRememberedSignIns(rows); sessions.Remove(local);
            return LocalSignInCookie(RememberedSessionCookie, token, PortalRememberedSeconds);
        }
        // A non-remembered sign-in revokes the remembered row matching the incoming cookie, then
        // opens a 12-hour in-memory session.
        RevokeRememberedSignIns(null, previous); sessions.Remove(local);
        sessions[token] = AccountSession(account, now.AddHours(12), null);
        // When a remembered-cookie hash was present, a second cookie with an empty value and zero
        // lifetime is appended so the browser drops the old remembered cookie.
        return LocalSignInCookie(LocalSessionCookie, token, 12 * 3600) + (previous == "" ? "" : LocalSignInCookie(RememberedSessionCookie, "", 0));
    }

    /// <summary>
    /// A missing doorNames key or a non-enumerable value gives an empty array. Each element is
    /// converted to text and trimmed.
    /// </summary>
    private static string[] Names(Dictionary<string, object> b) {
        object value;
        if (!b.TryGetValue("doorNames", out value)) return new string[0];
        IEnumerable raw = value as IEnumerable;
        return raw == null ? new string[0] : raw.Cast<object>().Select(x => Convert.ToString(x).Trim()).ToArray();
    }
    private static bool IsVendor(Device d) {
        return new[] { "dahua-sdk", "hik-sdk", "hik-isapi", "akuvox" }.Contains(d.adapter);
    }
    /// <summary>
    /// Akuvox is checked first and returns. Adapters outside the four vendor names pass with no
    /// checks, and the rest share the SDK rules below.
    /// </summary>
    private static void ValidateVendorConfig(Dictionary<string,object> b, string adapter) {
        if (adapter == "akuvox") {
            int p; string t=S(b,"transport");
            if(!int.TryParse(S(b,"port"),out p)||p<1||p>65535) throw new Exception("Enter the Akuvox HTTP/HTTPS port (1–65535).");
            if(!Regex.IsMatch(S(b,"host"),"^[A-Za-z0-9][A-Za-z0-9.:-]{0,127}$")||Uri.CheckHostName(S(b,"host"))==UriHostNameType.Unknown) throw new Exception("Enter the Akuvox IP or host without a URL or port.");
            if(!new[]{"http","https"}.Contains(t)) throw new Exception("Choose HTTP or HTTPS for Akuvox.");
            // Run here only for validation; its result is discarded, and ApplyVendorConfig stores
            // the normalised value.
            AkuvoxTls.Normalize(S(b,"host").Trim(),t,S(b,"akuTlsFingerprint"));
            // Akuvox allows an empty username and passwords up to 128 characters, unlike the SDK
            // path's 1–63 and 63.
            if(S(b,"username").Length>63||S(b,"password").Length>128) throw new Exception("Akuvox API account is too long.");
            int c;
            if(!int.TryParse(S(b,"doorCount"),out c)||c<1||c>4) throw new Exception("Configure 1–4 native Akuvox relays, according to the model.");
            // The profile is checked only when the key is sent; X915 further caps relays at three.
            if(b.ContainsKey("akuApiProfile")&&!new[]{"new_api","x915-api","legacy-access"}.Contains(S(b,"akuApiProfile"))) throw new Exception("Choose a supported Akuvox API profile.");
            if(S(b,"akuApiProfile")=="x915-api"&&c>3) throw new Exception("X915 legacy supports up to three native relays.");
            var relayNames=Names(b); if(relayNames.Length>c||relayNames.Any(x=>x.Length>80)) throw new Exception("Provide up to one name per Akuvox relay, at most 80 characters each.");
            // A throwaway Device checks doorRights against the door count; the result is not kept.
            VendorSdk.Rights(new Device{doorRights=S(b,"doorRights"),doorCount=c});
            if(b.ContainsKey("akuCardFormat")&&!new[]{"as-entered","decimal-hex"}.Contains(S(b,"akuCardFormat"))) throw new Exception("Select an Akuvox card format.");
            return;
        }
        if (!new[] { "dahua-sdk", "hik-sdk", "hik-isapi", "akuvox" }.Contains(adapter))
            return;
        int port;
        if (!int.TryParse(S(b, "port"), out port) || port < 1 || port > 65535)
            throw new Exception("Enter the device's configured port (1–65535).");
        if (!Regex.IsMatch(S(b, "host"), "^[A-Za-z0-9][A-Za-z0-9.:-]{0,127}$") || Uri.CheckHostName(S(b, "host")) == UriHostNameType.Unknown)
            throw new Exception("Enter the device IP address or host name without a URL or port.");
        // SDK adapters need a username of 1–63 characters; the password may be empty here, and
        // ApplyVendorConfig then keeps the stored secret.
        if (S(b, "username").Length < 1 || S(b, "username").Length > 63 || S(b, "password").Length > 63)
            throw new Exception("Enter a valid SDK account; username and password support up to 63 characters.");
        int doors;
        if (!int.TryParse(S(b, "doorCount"), out doors) || doors < 1 || doors > 32) throw new Exception("Configure 1–32 doors for this profile.");
        // Allows only digits, commas and spaces, up to 100 characters. VendorSdk.Rights then
        // checks the numbers against the door count.
        if (!Regex.IsMatch(S(b, "doorRights"), "^[0-9, ]{1,100}$")) throw new Exception("Enter the allowed member door numbers.");
        string[] names = Names(b);
        if (names.Length > doors || names.Any(x => x.Length > 80))
            throw new Exception("Provide up to one name per door, at most 80 characters each.");
        if (!Regex.IsMatch(S(b,"planTemplate"),"^[0-9]{1,3}$")) throw new Exception("Enter the device's existing access-plan template number.");
        int section;
        // Applied to every SDK adapter, even though the message mentions Dahua.
        if (!int.TryParse(S(b,"timeSection"),out section) || section < 0 || section > 255)
            throw new Exception("Dahua time-section number must be 0–255.");
        // Only hik-isapi needs a transport; for the other SDK adapters the value is copied as
        // sent.
        if (adapter=="hik-isapi" && !new[]{"http","https"}.Contains(S(b,"transport"))) throw new Exception("Choose HTTP or HTTPS.");
        VendorSdk.Rights(new Device{ doorRights=S(b,"doorRights"), doorCount=doors });
    }
    private static void ApplyVendorConfig(Device d, Dictionary<string, object> b, string adapter) {
        if (!new[] { "dahua-sdk", "hik-sdk", "hik-isapi", "akuvox" }.Contains(adapter)) {
            // Anything that isn't a vendor adapter is treated as ZKTeco, and no connection fields
            // are copied.
            d.manufacturer = "ZKTeco"; return;
        }
        if (adapter == "akuvox") {
            // Compares the stored adapter, host, port and transport with the request. int.Parse
            // relies on ValidateVendorConfig having accepted the port.
            bool sameEndpoint = d.adapter==adapter && d.host==S(b,"host").Trim() && d.port==int.Parse(S(b,"port")) && d.transport==S(b,"transport");
            // Changing the endpoint or username drops the saved secret. A blank password below
            // then leaves it empty instead of sending an old password to a new target.
            if(!sameEndpoint || d.username!=S(b,"username")) d.secret="";
            // An explicit fingerprint replaces the pin. Re-entering another
            // field for the same endpoint retains it; changing endpoints forgets.
            if(b.ContainsKey("akuTlsFingerprint")||!sameEndpoint) d.akuTlsFingerprint=AkuvoxTls.Normalize(S(b,"host").Trim(),S(b,"transport"),S(b,"akuTlsFingerprint"));
        } else d.akuTlsFingerprint="";
        d.manufacturer = adapter=="akuvox"?"Akuvox" : adapter=="dahua-sdk" ? "Dahua" : "Hikvision";
        d.host = S(b,"host").Trim(); d.port = int.Parse(S(b,"port")); d.username=S(b,"username");
        // A blank password keeps the stored secret, so editing other fields does not require
        // retyping it.
        if(S(b,"password")!="") d.secret=S(b,"password");
        d.transport = S(b,"transport");
        d.doorCount = int.Parse(S(b,"doorCount")); d.doorNames = Names(b);
        d.doorRights=S(b,"doorRights"); d.planTemplate=S(b,"planTemplate");
        // Akuvox has no time-section setting, so 255 is stored for it.
        d.timeSection = adapter=="akuvox" ? 255 : int.Parse(S(b,"timeSection"));
    }
    private object VendorDoors(Device d, bool isDemo = false) {
        // Door ids run from 1 to doorCount. A missing or blank name falls back to "Door n".
        // Example: doorCount 3 with names ["Front", ""] gives Front, Door 2 and Door 3. Only
        // Akuvox exposes an editable duration in seconds.
        return new { demo = isDemo, durationMode = d.adapter == "akuvox" ? "seconds" : "device",
            doors = Enumerable.Range(1, d.doorCount).Select(i => new {
                id=i.ToString(), name=d.doorNames.Length>=i&&d.doorNames[i-1].Trim().Length>0?d.doorNames[i-1].Trim():"Door "+i, unit=d.adapter=="akuvox"?"seconds":"DoorNo",
                durationEditable=d.adapter=="akuvox" }).ToArray() };
    }
    private static int VendorDoorNumber(Device d, string id) {
        int number;
        // Rejects ids that aren't numbers or that fall outside 1..doorCount, so a stale id can't
        // reach a door the device doesn't have.
        if (!int.TryParse(id, out number) || number < 1 || number > d.doorCount)
            throw new Exception("Select a configured door on this device.");
        return number;
    }
    private object VendorOpen(Device d, string id, Session u, int seconds = 3) {
        int number=VendorDoorNumber(d,id);
        // Audit before transmission and again after the device accepts it. A
        // timeout can be a lost response after the relay actually opened.
        Log(u.name,"Door command started",d.id+"/"+id,d.name+(d.adapter=="akuvox"?" / "+seconds+" seconds":" / device-configured opening duration"));
        // Saving before the device call keeps the start entry even if the call hangs or the
        // process stops.
        Save();
        try {
            // seconds reaches only Akuvox; SDK devices use their own configured opening time.
            if(d.adapter=="akuvox") AkuvoxApi.Open(d,number,seconds); else VendorSdk.Open(d,number);
            Log(u.name,"Door command accepted by device",d.id+"/"+id,"Physical opening not independently verified");
            Save();
            return new {message=d.adapter=="akuvox"?"Akuvox accepted the timed relay trigger. Physical door opening is not independently verified.":"Device SDK/API accepted the open command. Opening duration follows the device configuration. Verify the sensor or the physical door."};
        } catch {
            // The failure is recorded and rethrown with no retry, since the relay may already have
            // fired.
            Log(u.name,"Door outcome unknown",d.id+"/"+id,"No automatic retry; check device state");
            Save();
            throw;
        }
    }
    private object VendorSync(Device device, Member member, Session user, string[] attendanceMethods = null) {
        // blocked means this device is listed among the member's blocked attendance devices; that
        // case sends a suspension instead of credentials.
        bool blocked = BlockedAttendanceDevices(member.id).Contains(device.id);
        // For a plain access sync, any member method for which MethodRequiresCardData returns
        // false stops the send before anything is logged.
        if (!blocked && attendanceMethods == null && member.methods.Any(method => !MethodRequiresCardData(device, method))) throw new Exception("Identification method is not configured for this connection.");
        if (device.secret == "" && device.adapter != "akuvox") throw new Exception("Save the device account password first.");
        // Attendance may use Hikvision ISAPI while access still uses SDK.
        // Keep both the configured canonical profile and this port strategy.
        Device target = ((attendanceMethods != null || blocked) && device.adapter == "hik-sdk") ? VendorSdk.HikAttendanceWeb(device) : device;
        Member payload = member;
        if (attendanceMethods != null || blocked) {
            // The JSON round trip gives a separate Member, so the method, suspension and date
            // changes below never touch the stored member.
            payload = Json().Deserialize<Member>(Json().Serialize(member));
            payload.methods = blocked ? new string[0] : attendanceMethods;
        }
        if (blocked) {
            // Reads the device roster first. If the same id carries a different name there, it
            // stops before any write instead of suspending someone else's record.
            List<ImportCandidate> roster = VendorSdk.ReadPeople(target);
            ImportCandidate same = roster.FirstOrDefault(row => string.Equals(row.id, member.id, StringComparison.Ordinal));
            if (same != null && !string.Equals(same.name, member.name, StringComparison.Ordinal))
                throw new Exception("Employee identity differs on this device. Review the device record before blocking access.");
            // A suspended record with a window from 2000 to 2037 is what gets sent to block
            // attendance.
            payload.suspended = true; payload.start = "2000-01-01T00:00"; payload.end = "2037-12-31T23:59";
        }
        BeginDelivery(member, device);
        Log(user.name, "Permission send started", member.id, device.manufacturer + " / " + device.name);
        // The status is saved as unknown before sending, so a crash mid-send never leaves an older
        // success showing.
        member.sync = "Sending · outcome unknown"; Save();
        try {
            // Only Akuvox attendance or block sends use AkuvoxApi; every other case, including a
            // plain Akuvox access sync, goes through VendorSdk.Sync.
            if (target.adapter == "akuvox" && (attendanceMethods != null || blocked)) AkuvoxApi.Sync(target, payload, true);
            else VendorSdk.Sync(target, payload);
            member.sync = "Device accepted · access unverified";
            Log(user.name, "Permission accepted by device", member.id, "Verify membership dates and enrolled credentials on hardware");
            Save();
            return CompleteDelivery(member, device, user, true, payload, target);
        } catch {
            // Any failure marks delivery unknown rather than failed, because the device may have
            // stored part of the record; the exception is rethrown.
            UnknownDelivery(member, device);
            member.sync = "Unknown · verify before retry";
            Log(user.name, "Permission outcome unknown", member.id,
                "Verify terminal before retrying; partial writes may exist");
            Save(); throw;
        }
    }

    // Read-only device probe. ICMP is not proof of SDK/API support. It only
    // confirms reachability; the helper reports whether the native SDK session
    // actually initialised. No access, enrolment, delete, or door commands.
    private object ProbeZk(Dictionary<string, object> b, Session u) {
        // Only admin sessions may run the probe.
        Require(u, new[] { "admin" });
        IPAddress address;
        int port;
        string host = S(b, "host");
        // RFC1918 only. Do not turn this diagnostic into an arbitrary network
        // port scanner; the browser accepts only a deliberately supplied test.
        if (!IPAddress.TryParse(host, out address)
            || address.AddressFamily != AddressFamily.InterNetwork
            || !int.TryParse(S(b, "port"), out port)
            || port < 1 || port > 65535)
            throw new Exception("Enter a valid device IPv4 address and port.");
        byte[] octets = address.GetAddressBytes();
        bool privateLan = octets[0] == 10
            || (octets[0] == 192 && octets[1] == 168)
            || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31);
        if (!privateLan) throw new Exception("Use a private LAN device address.");
        // Both "True" and "true" count, matching how a boolean may arrive from the request.
        if (S(b, "confirm") != "True" && S(b, "confirm") != "true")
            throw new Exception("Confirm the read-only live test.");

        string ping = "", tcp = "", detail = "";
        bool connected = false;
        try {
            using (Ping icmp = new Ping()) {
                PingReply reply = icmp.Send(address, 1500);
                // Any ping status, success or not, is reported as text; exceptions become the
                // exception type name.
                ping = reply.Status.ToString();
            }
        } catch (Exception ex) { ping = "Unavailable: " + ex.GetType().Name; }
        try {
            using (TcpClient client = new TcpClient()) {
                var connecting = client.ConnectAsync(address, port);
                // Wait throws an AggregateException when the connect fails within 2.5 seconds,
                // which is why the catch unwraps InnerException. GetResult rethrows a failure
                // directly.
                if (!connecting.Wait(2500)) tcp = "Timeout";
                else { connecting.GetAwaiter().GetResult(); tcp = "Open"; }
            }
        } catch (Exception ex) { tcp = "No TCP connection: " + (ex.InnerException ?? ex).GetType().Name; }

        // The helper is looked up next to the application; without it, only ping and TCP results
        // are returned.
        string helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZK-Probe.exe");
        if (File.Exists(helper)) {
            var psi = new ProcessStartInfo(helper, address + " " + port) { UseShellExecute=false, CreateNoWindow=true,
                RedirectStandardOutput=true, RedirectStandardError=true,
                WorkingDirectory=AppDomain.CurrentDomain.BaseDirectory };
            using (var p = Process.Start(psi)) {
                // Standard output and error are read asynchronously before waiting, so a helper
                // that fills either pipe does not block until the 15-second timeout.
                var stdout=p.StandardOutput.ReadToEndAsync();p.StandardError.ReadToEndAsync();
                // On timeout the helper is killed and no JSON is read.
                if (!p.WaitForExit(15000)) { p.Kill(); detail="SDK handshake timed out. No write or door command sent."; }
                else try {
                    // Reads the output only after a clean exit. Output that isn't JSON, or that
                    // lacks a "detail" key, falls into the catch.
                    var result=Json().Deserialize<Dictionary<string,object>>(stdout.Result.Trim());
                    connected=result.ContainsKey("connected") && Convert.ToBoolean(result["connected"]);
                    detail=Convert.ToString(result["detail"]);
                } catch { detail="SDK helper returned no valid result."; }
            }
        } else detail="SDK test helper is missing.";
        Log(u.name, "Read-only ZKTeco connection test", host + ":" + port, "ICMP=" + ping + "; TCP=" + tcp + "; SDK connected=" + connected);
        Save();
        // The timestamp uses local server time in sortable format, and connected reflects only the
        // helper's report.
        return new { host, port, ping, tcp, sdk=detail, connected, live=true, time=DateTime.Now.ToString("s"), message=connected ? "SDK connection established. Hardware functions remain untested." : "No SDK connection was established. Ping alone does not confirm SDK/API access." };
    }

}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

internal partial class GymServer : IDisposable
{
    /// <summary>
    /// Records the events in time order through the clock, then saves with the arrival notices.
    /// Returns how many became punches.
    /// </summary>
    int RecordAttendanceEvents(ClockConnection clock, List<EntryEvent> events, DateTimeOffset from, DateTimeOffset until, string sourceName) {
        lock (gate) {
            var added = new List<Punch>();
            foreach (var e in events.OrderBy(e => DateTimeOffset.TryParse(e.time, out var time) ? time : DateTimeOffset.MinValue))
                if (RecordAttendanceEvent(clock, e, from, until, sourceName)) added.Add(db.attendance.punches[db.attendance.punches.Count - 1]);
            if (added.Count > 0) SaveAttendanceArrivals(added);
            return added.Count;
        }
    }

    /// <summary>
    /// Explains a sync that saved nothing new.
    /// </summary>
    string AttendanceScheduleNote(Store store, int recorded) {
        if (store.attendance.employees.Count == 0) return "; add employees whose IDs match the device's person IDs first";
        return recorded > 0 ? "; " + recorded + " existing record" + (recorded == 1 ? "" : "s") + " updated" : "; the device reported no new attendance in this period";
    }

    /// <summary>
    /// The one setting for runs and tests: when the environment variable BRARANIX_SERVICES holds a
    /// base address on this machine (for example http://127.0.0.1:8900), every vendor-service
    /// address goes there with its path kept. Unset, the addresses stay as the code names them.
    /// </summary>
    internal static string ServiceAddress(string address) {
        string local = Environment.GetEnvironmentVariable("BRARANIX_SERVICES");
        return string.IsNullOrEmpty(local) ? address : local.TrimEnd('/') + new Uri(address).PathAndQuery;
    }

    int ClockRecordCount(string device, DateTimeOffset from, DateTimeOffset until) {
        lock (gate) return db.attendance.punches.Count(p => !p.deleted && p.source == device && AttendanceDeviceTime(p) >= from && AttendanceDeviceTime(p) <= until);
    }

    AttendanceService AttendanceService => new AttendanceService(this);

    string ManagerEmployeeName(string id) { var employee = PortalEmployee(id); return employee == null ? id : employee.name; }

    /// <summary>
    /// Runs the DeviceProbe state machine: a TCP connect within 1.8 s sets online or offline.
    /// </summary>
    Task RefreshAttendanceDeviceHealth(string id, AttendanceDeviceHealth health) {
        var probe = new DeviceProbe { server = this, id = id, health = health, builder = AsyncTaskMethodBuilder.Create(), state = -1 };
        probe.builder.Start(ref probe);
        return probe.builder.Task;
    }

    /// <summary>
    /// Reads the device's events since its entry cursor and counts up to take of them as visits.
    /// Errors are kept on the device, so the monitoring loop goes on.
    /// </summary>
    async Task DeviceEvents(Device d, int skip, int take, bool record) {
        var until = DateTimeOffset.Now; DateTimeOffset since;
        try {
            if (!DateTimeOffset.TryParse(d.entryCursor == "" ? d.entrySince : d.entryCursor, out since)) since = until;
            var events = await Task.Run(() => (AttendanceEventsOverride ?? VendorSdk.EntryEvents)(d, since, until, false));
            lock (gate) {
                if (record) foreach (var e in events.Skip(skip).Take(take)) RecordEntry(d, e);
                d.entryCursor = until.ToString("o"); d.entryLastPoll = DateTime.Now.ToString("o", CultureInfo.InvariantCulture); d.entryError = "";
                Save();
            }
        } catch (Exception ex) { lock (gate) { d.entryError = ex.Message; d.entryLastPoll = DateTime.Now.ToString("o", CultureInfo.InvariantCulture); } }
    }

    /// <summary>
    /// Every 15 seconds, while the studio licence is active, reads each enabled clock's new events
    /// since its cursor. A clock whose device is already syncing waits for the next round. Demo mode
    /// never starts it.
    /// </summary>
    void StartAttendanceMonitoring() {
        if (demo) return;
        Task.Run(async () => {
            while (!stop) {
                try {
                    bool licensed; lock (gate) licensed = StudioLicenseAvailable();
                    if (licensed) await MonitorAttendanceClocks();
                } catch { }
                await Task.Delay(15000);
            }
        });
    }

    /// <summary>One monitoring round, behind the licence check.</summary>
    async Task MonitorAttendanceClocks() {
        List<Tuple<Device, ClockConnection>> due;
        lock (gate) due = db.attendance.clocks.Where(c => c.enabled).Select(c => Tuple.Create(db.devices.Find(d => d.id == c.device), c)).Where(item => item.Item1 != null).ToList();
        foreach (var item in due) {
            DateTimeOffset from;
            if (!DateTimeOffset.TryParse(item.Item2.cursor, out from)) from = DateTimeOffset.Now;
            bool claimed; lock (gate) claimed = runningAttendanceSyncs.Add(item.Item1.id);
            if (claimed) await StartAttendanceSync(item.Item1, item.Item2, from, DateTimeOffset.Now, null);
        }
    }

    /// <summary>
    /// The member portal listens on loopback at Port+1, a fixed place for the proxy behind
    /// publicOrigin; a port that cannot be opened is kept in mobileFailure. At most 16 members are
    /// served at once, and connections beyond that are closed.
    /// </summary>
    void StartMobile() {
        if (db.mobile == null) db.mobile = new MobileOptions();
        try { mobileListener = new TcpListener(System.Net.IPAddress.Loopback, Port + 1); mobileListener.Start(); }
        catch (Exception ex) { mobileListener = null; mobileFailure = ex.Message; return; }
        Task.Factory.StartNew(() => { while (!stop) { try { var c = mobileListener.AcceptTcpClient(); if (!mobileSlots.Wait(0)) { c.Close(); continue; } Task.Run(() => { try { ServeMobile(c); } finally { mobileSlots.Release(); } }); } catch { if (stop) return; } } }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// GET /member/{token} answers with that member's account. As with sign-in, five wrong tokens
    /// from one address close the portal to it until five minutes after the latest, even for a
    /// right token.
    /// </summary>
    void ServeMobile(TcpClient client) { using (client) try {
        client.ReceiveTimeout = client.SendTimeout = 20000; var ns = client.GetStream(); var raw = new List<byte>(); uint window = 0;
        while (raw.Count < 16384 && window != 0x0D0A0D0A) { int next = ns.ReadByte(); if (next < 0) return; raw.Add((byte)next); window = (window << 8) | (uint)next; }
        var request = System.Text.Encoding.ASCII.GetString(raw.ToArray()).Split('\r')[0].Split(' ');
        if (window != 0x0D0A0D0A || request.Length != 3 || request[0] != "GET" || !request[1].StartsWith("/member/", StringComparison.Ordinal)) { Reply(ns, 404, "text/plain", "Not found"); return; }
        string token = request[1].Split('?')[0].Substring(8), address = ((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(), error = null; int code = 200; object account = null;
        lock (gate) {
            var now = DateTime.UtcNow; Tuple<int, DateTime> failure; mobileAttempts.TryGetValue(address, out failure);
            var member = token == "" ? null : db.members.Find(m => Equal(m.mobileToken, token));
            if (!db.mobile.enabled) { code = 404; error = "The member portal is turned off."; }
            else if (failure != null && failure.Item1 >= 5 && failure.Item2 > now) { code = 429; error = "Too many attempts. Wait five minutes."; }
            else if (member == null) { mobileAttempts[address] = Tuple.Create(failure != null && failure.Item2 > now ? failure.Item1 + 1 : 1, now.AddMinutes(5)); code = 404; error = "This account link is not valid."; }
            else { mobileAttempts.Remove(address); account = PortalAccount(member); }
        }
        Reply(ns, code, "application/json; charset=utf-8", Json().Serialize(error == null ? account : new { error }));
    } catch { } }

    /// <summary>
    /// link gives a member's receipt account link, creating the member's token once; save stores
    /// the member portal settings.
    /// </summary>
    object MobileOperation(string path, Dictionary<string, object> body, Session user) {
        Require(user, "admin");
        if (path == "/api/mobile/link") {
            if (!db.mobile.enabled) throw new Exception("Turn on the member portal first.");
            var member = FindMember(S(body, "memberId"));
            // Without a public origin the link opens the portal on this PC.
            string origin = db.mobile.publicOrigin != "" ? db.mobile.publicOrigin : mobileListener == null ? "" : "http://" + mobileListener.LocalEndpoint;
            if (origin == "") throw new Exception("The member portal is not running: " + mobileFailure);
            if (member.mobileToken == "") { member.mobileToken = Random(32); Log(user.name, "Create member account link", member.id, ""); Save(); }
            return new { memberId = member.id, link = origin + "/member/" + member.mobileToken };
        }
        if (path == "/api/mobile/save") {
            string origin = S(body, "publicOrigin").Trim().TrimEnd('/');
            if (origin != "") ValidateUrl(origin);
            db.mobile.enabled = S(body, "enabled") == "true"; db.mobile.notifications = S(body, "notifications") == "true"; db.mobile.publicOrigin = origin;
            Log(user.name, "Member portal settings", origin, db.mobile.enabled ? "Enabled" : "Disabled"); Save();
            return MobileConfig();
        }
        throw new Exception("Unknown member portal action.");
    }

    /// <summary>
    /// Every 5 seconds, while Online and its management are on and licensed, runs the management
    /// jobs the online service holds for this club through Operation as the online admin, each
    /// job once, and reports each result back. Jobs taken before management was switched off or
    /// on again (a new managementEpoch) are left.
    /// </summary>
    void StartOnlineManagement() {
        Task.Run(async delegate {
            while (!stop) {
                await Task.Delay(5000).ConfigureAwait(false);
                try {
                    string epoch;
                    lock (gate) { if (!db.online.enabled || !db.online.managementEnabled || !OnlineLicensed()) continue; epoch = managementEpoch; }
                    var jobs = OnlineRequest("management", new { tenantId = db.online.tenantId });
                    foreach (var job in ((jobs.ContainsKey("jobs") ? jobs["jobs"] : null) as System.Collections.IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>()) {
                        string id = S(job, "id"), path = S(job, "path"), error = ""; object result = null;
                        lock (gate) {
                            if (epoch != managementEpoch || !db.online.managementEnabled) break;
                            // The job is recorded before it runs, so a replayed job id never runs twice.
                            if (db.online.executedJobs.Contains(id)) error = "This management job has already run.";
                            else if (!ManagementPath(path)) error = "This action is not available through online management.";
                            else {
                                db.online.executedJobs.Add(id); Save();
                                try { result = Operation(path, (job.ContainsKey("body") ? job["body"] : null) as Dictionary<string, object> ?? new Dictionary<string, object>(), new Session { name = "online:" + db.online.adminName, role = "admin", expires = DateTime.UtcNow.AddMinutes(1) }); }
                                catch (Exception ex) { error = ex.Message; }
                            }
                        }
                        OnlineRequest("management-result", new { tenantId = db.online.tenantId, id, ok = error == "", result, error });
                    }
                } catch { }
            }
        });
    }

    object MobileConfig() {
        return new { enabled = db.mobile.enabled, notifications = db.mobile.notifications, publicOrigin = db.mobile.publicOrigin,
            address = mobileListener == null ? "" : mobileListener.LocalEndpoint.ToString(), error = mobileFailure };
    }

    string OnlineLicenseDigest() { try { return TokenDigest(System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "braranix-license.txt")).Trim()); } catch (System.IO.IOException) { return ""; } }

    /// <summary>
    /// The online service allowed this studio licence, and that answer has not expired.
    /// </summary>
    bool OnlineLicensed() {
        var o = db.online; DateTime expires;
        return o.licenseAllowed && o.licenseDigest != "" && o.licenseDigest == OnlineLicenseDigest()
            && (o.licenseExpires == "" || DateTime.TryParse(o.licenseExpires, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) && expires.ToUniversalTime() > DateTime.UtcNow);
    }

    /// <summary>
    /// Asks the online service again when the stored answer does not allow online use.
    /// </summary>
    void RequireOnlineLicense() {
        if (OnlineLicensed()) return;
        string digest = OnlineLicenseDigest();
        var reply = OnlineRequest("license-check", new { tenantId = db.online.tenantId, license = digest });
        object allowed, expires;
        lock (gate) {
            db.online.licenseAllowed = reply.TryGetValue("allowed", out allowed) && Equals(allowed, true);
            db.online.licenseExpires = reply.TryGetValue("expires", out expires) && expires != null ? Convert.ToString(expires, CultureInfo.InvariantCulture) : "";
            db.online.licenseDigest = digest; db.online.licenseChecked = DateTime.UtcNow.ToString("o");
            Save();
        }
        if (!OnlineLicensed()) throw new Exception("This license does not include BRARANIX Online. Check the online license in BRARANIX License Studio.");
    }

    void AcceptPortalOnly(TcpListener acceptor) { while (!stop) { try { var c = acceptor.AcceptTcpClient(); Task.Run(() => Serve(c, true)); } catch { if (stop || portalOnlyListener != acceptor || !acceptor.Server.IsBound) return; } } }

    static bool MethodRequiresCardData(Device device, string method) { return device.capabilities.Contains(method); }

    static string ShiftPortalTime(string time) { return time == "" ? "" : AttendanceMath.Clock(time).ToString("hh\\:mm", CultureInfo.InvariantCulture); }

    static bool ValidSitePhotoBase64(string photo) {
        if (string.IsNullOrEmpty(photo)) return false;
        try { NormalizeSitePhoto(photo); return true; } catch { return false; }
    }

    /// <summary>
    /// Joins the shifts at one site on consecutive dates with the same hours into periods. An
    /// indefinite shift's period has no end.
    /// </summary>
    IEnumerable<WorkSitePeriod> WorkSitePeriods(EmployeeSiteShift[] shifts) {
        var periods = new List<WorkSitePeriod>();
        foreach (var shift in shifts.OrderBy(s => s.site, StringComparer.Ordinal).ThenBy(s => s.date, StringComparer.Ordinal)) {
            var day = AttendanceMath.Day(shift.date); var last = periods.LastOrDefault();
            if (last != null && last.site == shift.site && last.start == shift.start && last.finish == shift.end && last.end == day.AddDays(-1)) last.end = day;
            else periods.Add(new WorkSitePeriod { site = shift.site, name = EmployeePortal.sites.Where(s => s.id == shift.site).Select(s => s.name).FirstOrDefault() ?? "", start = shift.start, finish = shift.end, begin = day, end = day });
            if (shift.recurrence == "indefinite") periods[periods.Count - 1].end = DateTime.MaxValue.Date;
        }
        foreach (var period in periods) { period.from = DateKey(period.begin); period.to = period.end == DateTime.MaxValue.Date ? "" : DateKey(period.end); }
        return periods;
    }

    /// <summary>
    /// The site shifts of one date (every site when site is blank) with each employee's presence and site punches.
    /// </summary>
    object ManagerWorkSiteAttendance(string date, string site) {
        var key = DateKey(AttendanceMath.Day(date));
        var rows = ManagerAttendanceRows(key).ToDictionary(row => row.employee);
        return new {
            date = key,
            sites = EmployeePortal.sites.Where(s => !s.archived).Select(s => new { s.id, s.name }),
            employees = EmployeePortal.shifts.Where(s => s.date == key && (site == "" || s.site == site)).Select(s => {
                var employee = PortalEmployee(s.employee); AttendanceDay row; rows.TryGetValue(s.employee, out row);
                return new { employee = s.employee, name = ManagerEmployeeName(s.employee), site = s.site, start = s.start, end = s.end,
                    presence = row == null ? "" : row.presence, status = row == null ? "" : row.status,
                    punches = employee == null ? new object[0] : SiteDayPunches(employee, key).Select(p => (object)new { p.time, p.kind, p.siteName }).ToArray() };
            }).ToArray()
        };
    }
}

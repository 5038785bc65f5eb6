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
    int AttendancePastAndPresent(ClockConnection clock, List<EntryEvent> events, DateTimeOffset from, DateTimeOffset until, string sourceName) {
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
    /// Every 15 seconds reads each enabled clock's new events since its cursor. A clock whose device
    /// is already syncing waits for the next round. Demo mode never starts it.
    /// </summary>
    void StartAttendanceMonitoring() {
        if (demo) return;
        Task.Run(async () => {
            while (!stop) {
                try {
                    List<Tuple<Device, ClockConnection>> due;
                    lock (gate) due = db.attendance.clocks.Where(c => c.enabled).Select(c => Tuple.Create(db.devices.Find(d => d.id == c.device), c)).Where(item => item.Item1 != null).ToList();
                    foreach (var item in due) {
                        DateTimeOffset from;
                        if (!DateTimeOffset.TryParse(item.Item2.cursor, out from)) from = DateTimeOffset.Now;
                        bool claimed; lock (gate) claimed = runningAttendanceSyncs.Add(item.Item1.id);
                        if (claimed) await StartAttendanceSync(item.Item1, item.Item2, from, DateTimeOffset.Now, null);
                    }
                } catch { }
                await Task.Delay(15000);
            }
        });
    }

    // Filled by the issue "Online management and the member mobile portal"
    void StartMobile() { }
    // Filled by the issue "Online management and the member mobile portal"
    object MobileOperation(string path, Dictionary<string, object> body, Session user) { throw new NotSupportedException(); }
    // Filled by the issue "Online management and the member mobile portal"
    void StartOnlineManagement() { }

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
            && (o.licenseExpires == "" || DateTime.TryParse(o.licenseExpires, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) && expires > DateTime.UtcNow);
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

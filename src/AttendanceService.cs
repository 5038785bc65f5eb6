using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reads a clock's device events for a period and records them as punches. There is no attendance
/// cloud: the cloud members report that none is configured, and nothing is uploaded.
/// </summary>
internal sealed class AttendanceService
{
    internal sealed class SyncOutcome
    {
        public int uploaded, saved, alreadyPresent, skippedById, skippedByTenantPortal, failed, unknownMembers;
        public bool pendingCloudProbe, cloudConfigured;
        public List<string> uploadErrors = new List<string>();
        public List<EntryEvent> printed = new List<EntryEvent>();
    }

    readonly GymServer server;
    internal AttendanceService(GymServer server) { this.server = server; }

    /// <summary>
    /// Events are recorded in time order through RecordAttendanceEvent with the given direction. The
    /// saved clock keeps the cursor, the last poll, the error and the read and rejected counts.
    /// </summary>
    internal SyncOutcome SyncDevice(Store store, Device device, ClockConnection clock, string direction, DateTimeOffset from, DateTimeOffset until, bool batch)
    {
        var mapping = new ClockConnection { device = clock.device, entry = clock.entry, exit = clock.exit, direction = direction };
        List<EntryEvent> events;
        try { events = (server.AttendanceEventsOverride ?? VendorSdk.EntryEvents)(device, from, until, direction == "in" || direction == "out"); }
        catch (Exception ex) { lock (server.gate) { var failing = store.attendance.clocks.Find(row => row.device == clock.device); if (failing != null) failing.error = ex.Message; } throw; }
        var outcome = new SyncOutcome { printed = events };
        lock (server.gate)
        {
            // A reset replaced the store while the device was read: nothing is recorded into it.
            if (server.db != store) return outcome;
            var saved = store.attendance.clocks.Find(row => row.device == clock.device) ?? clock;
            var added = new List<Punch>();
            foreach (var e in events.OrderBy(e => DateTimeOffset.TryParse(e.time, out var time) ? time : DateTimeOffset.MinValue))
            {
                if (!store.attendance.employees.Any(person => person.id == e.member)) { outcome.skippedById++; outcome.unknownMembers++; continue; }
                DateTimeOffset at;
                if (DateTimeOffset.TryParse(e.time, out at) && store.attendance.punches.Any(p => p.id == "device:" + mapping.device + ":" + e.serial + ":" + at.ToString("o"))) { outcome.alreadyPresent++; continue; }
                if (server.RecordAttendanceEvent(mapping, e, from, until, device.name)) added.Add(store.attendance.punches[store.attendance.punches.Count - 1]);
                else saved.rejectedEvents++;
            }
            outcome.saved = added.Count;
            saved.originalEvents += events.Count; saved.error = ""; saved.lastPoll = DateTimeOffset.Now.ToString("o");
            DateTimeOffset cursor;
            if (!DateTimeOffset.TryParse(saved.cursor, out cursor) || until > cursor) saved.cursor = until.ToString("o");
            server.SaveAttendanceArrivals(added);
        }
        return outcome;
    }
}

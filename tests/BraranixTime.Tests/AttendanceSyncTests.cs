/*
 * Tests the server's attendance sync and event placement with no device on the wire.
 * AttendanceEventsOverride hands every device the same four events, so manual sync, batch sync
 * across devices and the per-event rules of RecordAttendanceEvent all work on fixed input. Server
 * builds the shared setup: devices, two employees, the override, and one disabled reader-map clock
 * per device. Wait polls a status route until a condition holds, and AttendanceDeviceTests uses it
 * too. Some tests hold gate or deviceOperationGate themselves to order their steps against the
 * server's work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class AttendanceSyncTests
{
    // A past Monday, a workday under the default Friday weekend.
    static readonly DateTime Day = DateTime.Today.AddDays(-7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);

    /// <summary>
    /// Builds an event with the given serial, member, local time and reader; the time is written in
    /// ISO 8601 form with the machine's offset, and major and minor are the same for every event.
    /// </summary>
    static EntryEvent Event(string serial, string member, DateTime local, int reader) { return new EntryEvent { serial = serial, member = member, time = new DateTimeOffset(local).ToString("o"), reader = reader, major = 5, minor = 1 }; }

    static TestServer Server(params string[] devices)
    {
        var test = new TestServer();
        foreach (var id in devices) test.Db.devices.Add(new Device { id = id, name = "Gate " + id, adapter = "hik-isapi", host = "127.0.0.1", port = 1 });
        test.Db.attendance.employees.Add(new Employee { id = "1001", name = "Ana", start = "2020-01-01" });
        test.Db.attendance.employees.Add(new Employee { id = "1002", name = "Ben", start = "2020-01-01" });
        // Each device sees serials prefixed with its id, d11 to d14 for d1, so the same person's
        // events from two devices differ by serial. Only events inside from..until, both ends
        // included, are returned; fixedDirection is not used.
        test.Server.AttendanceEventsOverride = (device, from, until, fixedDirection) => new List<EntryEvent> {
            Event(device.id + "1", "1001", Day.AddHours(8.9), 1), Event(device.id + "2", "1002", Day.AddHours(9.2), 1),
            Event(device.id + "3", "1001", Day.AddHours(17.1), 2), Event(device.id + "4", "9999", Day.AddHours(10), 1) }
            .Where(e => DateTimeOffset.Parse(e.time) >= from && DateTimeOffset.Parse(e.time) <= until).ToList();
        // The clocks are created disabled, so no monitoring round records anything while the tests
        // sync by hand.
        foreach (var id in devices) test.Licensed("/api/attendance/clock", new { device = id, entry = "1", exit = "2", direction = "reader-map", enabled = "false" });
        return test;
    }

    /// <summary>
    /// Calls poll up to 250 times, 100 ms apart, and returns the first state that done accepts.
    /// After about 25 seconds of sleeping it throws TimeoutException. It is internal so
    /// AttendanceDeviceTests can use it.
    /// </summary>
    internal static Dictionary<string, object> Wait(Func<Dictionary<string, object>> poll, Func<Dictionary<string, object>, bool> done)
    {
        for (int i = 0; i < 250; i++) { var state = poll(); if (done(state)) return state; Thread.Sleep(100); }
        throw new TimeoutException();
    }

    /// <summary>
    /// Checks that a manual sync adds each punch once and counts only its own device's history.
    /// </summary>
    [Fact]
    public void ClockAndManualSyncRecordPunchesOnce()
    {
        using (var test = Server("d1", "d2"))
        {
            // The clock route stores the reader-map direction as given.
            Assert.Equal("reader-map", test.Db.attendance.clocks[0].direction);
            // Another device's transfer history is not this sync's.
            test.Db.attendance.clocks[1].transfers.Add(new ClockTransfer { inserted = 1 });
            Func<Dictionary<string, object>> sync = () => {
                test.Licensed("/api/attendance/sync/start", new { device = "d1", from = Day.ToString("yyyy-MM-dd"), to = Day.ToString("yyyy-MM-dd") });
                return Wait(() => test.LicensedJson("/api/attendance/sync/status", new { device = "d1" }), s => Equals(s["final"], true));
            };
            var first = sync();
            // The d2 transfer with inserted 1 added above does not show in d1's recorded, which
            // stays 0.
            Assert.Equal(3, first["added"]); Assert.Equal(4, first["printed"]); Assert.Equal(0, first["recorded"]);
            // Orders by time, the stored punch time.
            var punches = test.Db.attendance.punches.OrderBy(p => p.time).ToArray();
            Assert.Equal(new[] { "1001:in", "1002:in", "1001:out" }, punches.Select(p => p.employee + ":" + p.kind));
            Assert.All(punches, p => Assert.Equal(Day.ToString("yyyy-MM-dd"), p.workDate));
            var second = sync();
            Assert.Equal(0, second["added"]); Assert.Equal(3, second["alreadyPresent"]);
            // The second sync wrote no duplicates.
            Assert.Equal(3, test.Db.attendance.punches.Count);
        }
    }

    /// <summary>
    /// Checks that a batch sync waits for the device lock, covers every device and leaves no sync
    /// marked as running.
    /// </summary>
    [Fact]
    public void SyncAllRecordsEveryDevice()
    {
        using (var test = Server("d1", "d2"))
        {
            // A batch waits while another device operation runs.
            lock (test.Field<object>("deviceOperationGate"))
            {
                // start-all returns while the lock is held; for the next second the batch cannot
                // go on, so no punch is written.
                test.Licensed("/api/attendance/sync/start-all", new { date = Day.ToString("yyyy-MM-dd") });
                Thread.Sleep(1000);
                Assert.Empty(test.Db.attendance.punches);
            }
            // Once the lock is released the batch proceeds; the status is polled until busy is
            // false.
            var batch = Wait(() => test.LicensedJson("/api/attendance/sync/status-all", new { }), s => Equals(s["busy"], false));
            var results = ((System.Collections.ArrayList)batch["devices"]).Cast<Dictionary<string, object>>().Select(d => (Dictionary<string, object>)d["result"]).ToArray();
            // Each device read 4 events and skipped 1, the non-employee 9999, with no error.
            Assert.All(results, r => { Assert.Equal("", r["error"]); Assert.Equal(4, r["printed"]); Assert.Equal(1, r["skipped"]); });
            // Both devices saw the same people: one in and one out each day, whichever device came first.
            Assert.Equal(new[] { "1001:in", "1001:out", "1002:in" }, test.Db.attendance.punches.Select(p => p.employee + ":" + p.kind).OrderBy(k => k));
            // When the batch ends, no device is left in the running set.
            Assert.Empty(test.Field<HashSet<string>>("runningAttendanceSyncs"));
        }
    }

    /// <summary>
    /// Checks device health against one port that accepts connections and one with nothing
    /// listening.
    /// </summary>
    [Fact]
    public void DeviceStatusShowsOnlineAndOffline()
    {
        // Port 0 lets the OS choose a free port; the listener never calls Accept, but connections
        // still complete into its backlog, which is enough for online.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        using (var test = Server())
        {
            test.Db.devices.Add(new Device { id = "up", host = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port });
            // The down device points at a port from FreePort, where this test expects no listener.
            test.Db.devices.Add(new Device { id = "down", host = "127.0.0.1", port = TestServer.FreePort() });
            var state = Wait(() => test.LicensedJson("/api/attendance/device-status", new { }), s => ((System.Collections.ArrayList)s["devices"]).Cast<Dictionary<string, object>>().All(d => (string)d["status"] != "checking"));
            var status = ((System.Collections.ArrayList)state["devices"]).Cast<Dictionary<string, object>>().ToDictionary(d => (string)d["id"], d => (string)d["status"]);
            Assert.Equal("online", status["up"]); Assert.Equal("offline", status["down"]);
        }
        // The listener is stopped only after the server has been disposed.
        listener.Stop();
    }

    /// <summary>
    /// Calls RecordAttendanceEvent directly to test early check-in, duplicates, overnight placement
    /// and device restrictions one event at a time.
    /// </summary>
    [Fact]
    public void EventPlacementRules()
    {
        using (var test = Server("d1"))
        {
            // A clock built in memory for d1: reader 1 is entry and reader 2 is exit.
            var clock = new ClockConnection { device = "d1", entry = "1", exit = "2" };
            // A window from the day before Day to two days after it, wide enough for the overnight
            // exit the next morning.
            DateTimeOffset from = new DateTimeOffset(Day.AddDays(-1)), until = new DateTimeOffset(Day.AddDays(2));
            // Each event is recorded while gate is held; the result is true only when a punch was
            // written.
            Func<EntryEvent, bool> record = e => { lock (test.Server.gate) return test.Server.RecordAttendanceEvent(clock, e, from, until); };
            // Allows 1001 thirty minutes of early check-in.
            var ana = test.Db.attendance.employees[0]; ana.earlyCheckIn = 30;
            // Early check-in: 40 minutes before the shift is refused, 20 minutes before is kept.
            Assert.False(record(Event("e1", "1001", Day.AddHours(8.3), 1)));
            // 8.3 hours is 08:18 and 8.7 hours is 08:42, so only the second falls inside the 30
            // minutes.
            Assert.True(record(Event("e2", "1001", Day.AddHours(8.7), 1)));
            // The same serial and time again is a duplicate.
            Assert.False(record(Event("e2", "1001", Day.AddHours(8.7), 1)));
            // Overnight shift: leaving at 06:12 belongs to the shift that began the evening before.
            var ben = test.Db.attendance.employees[1]; ben.shift = "22:00"; ben.finish = "06:00";
            // 21.9 hours is 21:54, an entry shortly before the 22:00 shift.
            Assert.True(record(Event("n1", "1002", Day.AddHours(21.9), 1)));
            // 6.2 hours on the next day is 06:12, an exit through reader 2.
            Assert.True(record(Event("n2", "1002", Day.AddDays(1).AddHours(6.2), 2)));
            // The punch id holds the serial between colons, which is how the n2 punch is found.
            Assert.Equal(Day.ToString("yyyy-MM-dd"), test.Db.attendance.punches.Single(p => p.id.Contains(":n2:")).workDate);
            // A second exit at 06:24 for the same shift is not recorded.
            Assert.False(record(Event("n3", "1002", Day.AddDays(1).AddHours(6.4), 2)));
            // A device blocked for the employee records nothing.
            test.Db.attendance.deviceRestrictions["1001"] = new List<AttendanceDeviceRestriction> { new AttendanceDeviceRestriction { device = "d1" } };
            // The restriction is read when the event is recorded: it is set after the clock exists
            // and still blocks e3.
            Assert.False(record(Event("e3", "1001", Day.AddHours(17.2), 2)));
        }
    }
}

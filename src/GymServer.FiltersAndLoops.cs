/*
 * Holds the small state carriers and matcher methods that GymServer's attendance, roster, device,
 * import and account code uses to filter collections, plus two async state machines and one async
 * sync starter. Each helper keeps its inputs in public fields that have to be filled in before its
 * methods are called, since the methods read those fields directly to compare list items, mostly
 * with ordinal or case-insensitive string tests. AbsenceScanLoop runs an absence scan once a
 * minute under server.gate until stop is set. DeviceProbe caps concurrent TCP reachability checks
 * through attendanceDeviceProbes and writes online or offline back onto the device's health entry.
 * ManualSync keeps trying to claim a device in runningAttendanceSyncs for up to 30 seconds before
 * it starts a sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal partial class GymServer : IDisposable
{
    // A punch or an entry event paired with its time.
    private sealed class TimedPunch<TItem, TTime> { public TItem punch; public TTime time; }
    private sealed class TimedEvent<TItem, TTime> { public TItem entry; public TTime time; }

    private sealed partial class DepartmentFilter
    {
        /// <summary>
        /// Both are matched case-insensitively by the methods below; the static string.Equals
        /// treats two nulls as equal, so an unset field matches an item that is also null.
        /// </summary>
        public string name, department;

        public bool IsName(string item)
        {
            return string.Equals(item, name, StringComparison.OrdinalIgnoreCase);
        }

        public bool InDepartment(Employee employee)
        {
            return string.Equals(employee.department, department, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsDepartment(string item)
        {
            return string.Equals(item, department, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Applies one exception kind and reason to a set of selected date strings for a single
    /// employee; server and employee have to be set before IsOffDay runs.
    /// </summary>
    private sealed class DayExceptionBatch
    {
        public Employee employee;
        public string kind;
        public string reason;
        public HashSet<string> selected;
        public GymServer server;

        public DayExceptionBatch()
        {
        }

        /// <summary>
        /// Returns true when the server does not count the parsed day as a workday for this
        /// employee.
        /// </summary>
        public bool IsOffDay(string date)
        {
            return !server.IsWorkday(employee, AttendanceMath.Day(date));
        }

        /// <summary>
        /// Entries of kind "fine" never match, so a batch on the same dates leaves fines in place
        /// while other kinds for the selected dates are picked out.
        /// </summary>
        public bool IsSelectedEntry(DayException entry)
        {
            return entry.employee == employee.id && entry.kind != "fine" && selected.Contains(entry.date);
        }

        /// <summary>
        /// Builds a new entry from the batch fields, keyed by employee id rather than the Employee
        /// object.
        /// </summary>
        public DayException CreateEntry(string date)
        {
            return new DayException
            {
                employee = employee.id,
                date = date,
                kind = kind,
                reason = reason
            };
        }
    }

    /// <summary>
    /// Carries the details of one incoming device punch so its methods can test earlier punches
    /// against it; entry, shift and day have to be set before the work-day and member tests are
    /// used.
    /// </summary>
    private sealed class DevicePunchContext
    {
        public DateTimeOffset time;
        public string id;
        public string kind;
        /// <summary>
        /// Nullable; it is passed through to DevicePunchWindowOpen unchanged, while the check-out
        /// variant is always an int.
        /// </summary>
        public int? earlyCheckIn;
        public int earlyCheckOut;
        public EmployeeSiteShift shift;
        public string day;
        public EntryEvent entry;

        public DevicePunchContext()
        {
        }

        public bool IsMember(Employee person)
        {
            return person.id == entry.member;
        }

        public bool HasId(Punch p)
        {
            return p.id == id;
        }

        public bool IsMemberPunch(Punch p)
        {
            return p.employee == entry.member;
        }

        /// <summary>
        /// Deleted punches are skipped before the shared work-day rule is applied.
        /// </summary>
        public bool IsSameWorkDay(Punch p)
        {
            return !p.deleted && SameDeviceWorkDay(p, shift, day);
        }

        public bool IsWorkSiteDayPunch(Punch p)
        {
            // Unlike IsSameWorkDay, this compares the stored workDate string exactly and also
            // requires the punch to come from a work site.
            return !p.deleted && p.workDate == day && IsWorkSitePunch(p);
        }

        /// <summary>
        /// An "out" punch counts only if its local device time still falls inside the check-out
        /// window of the current shift.
        /// </summary>
        public bool IsOpenCheckOut(Punch p)
        {
            return p.kind == "out" && DevicePunchWindowOpen(shift, earlyCheckIn, earlyCheckOut, "out", AttendanceDeviceTime(p).LocalDateTime);
        }

        public bool IsWithinMinute(Punch p)
        {
            // Strictly under 60 seconds either way: a punch 59.9 s before or after the new time
            // matches, one exactly 60 s away does not.
            return Math.Abs((AttendanceDeviceTime(p) - time).TotalSeconds) < 60.0;
        }

        public bool IsNotAfter(Punch p)
        {
            // Inclusive, so a punch at exactly the new time counts as not after it.
            return AttendanceDeviceTime(p) <= time;
        }

        public bool IsKind(Punch p)
        {
            return p.kind == kind;
        }
    }

    /// <summary>
    /// Async state machine for the periodic absence scan; state 0 means it is resuming after the
    /// one-minute delay, -1 means running, -2 means finished.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AbsenceScanLoop : IAsyncStateMachine
    {
        public int state;

        public AsyncTaskMethodBuilder builder;

        public GymServer server;

        private TaskAwaiter delay;

        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                // On resumption, take the stored awaiter, clear it and observe the delay's result
                // before going back into the loop.
                if (state == 0)
                {
                    TaskAwaiter resumed = delay;
                    delay = default(TaskAwaiter);
                    state = -1;
                    resumed.GetResult();
                }
                // stop is read here without the lock and read again inside it, so a stop that
                // arrives while waiting for the lock still ends the loop before a scan starts.
                while (!server.stop)
                {
                    bool stopped = false;
                    try
                    {
                        lock (server.gate)
                        {
                            if (server.stop)
                            {
                                stopped = true;
                            }
                            else if (server.StudioLicenseAvailable())
                            {
                                // The scan runs while server.gate is held, so other code that
                                // takes the gate waits until the scan is done.
                                server.ScanAttendanceAbsences(DateTime.Now);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (stopped)
                    {
                        break;
                    }
                    // The delay is awaited outside the lock, so the gate is free between scans.
                    TaskAwaiter wait = Task.Delay(TimeSpan.FromMinutes(1.0)).GetAwaiter();
                    // If the delay has not finished, save the awaiter and state 0 and return; the
                    // builder calls MoveNext again when it completes.
                    if (!wait.IsCompleted)
                    {
                        state = 0;
                        delay = wait;
                        builder.AwaitUnsafeOnCompleted(ref wait, ref this);
                        return;
                    }
                    // A delay that has already finished continues the loop straight away without
                    // suspending.
                    wait.GetResult();
                }
            }
            catch (Exception exception)
            {
                // Exceptions that get past the inner catch, such as ones from the awaiter, fault
                // the returned task.
                state = -2;
                builder.SetException(exception);
                return;
            }
            state = -2;
            builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Tells whether an employee has paid or unpaid leave covering a given day; other kinds such as
    /// absence never match.
    /// </summary>
    private sealed class LeaveDayFilter
    {
        public string employee;
        public string date;

        public LeaveDayFilter()
        {
        }

        public bool CoversDay(EmployeeLeaveRequest request)
        {
            // The range is inclusive at both ends and uses ordinal string comparison, so it orders
            // correctly only when from, to and date all share the same fixed-width, year-first
            // layout.
            return request.employee == employee && (request.kind == "paid" || request.kind == "unpaid") && string.CompareOrdinal(request.from, date) <= 0 && !(string.CompareOrdinal(date, request.to) > 0);
        }
    }

    /// <summary>
    /// Keeps attendance rows that are still relevant: today's row, or any row whose shift ends at
    /// or after midnight at the start of now's day.
    /// </summary>
    private sealed class RecentDayFilter
    {
        public string today;
        public DateTime now;

        public RecentDayFilter()
        {
        }

        public bool IsCurrent(AttendanceDay row)
        {
            // now.Date is midnight, so a row for an earlier date whose shift ended after midnight
            // today, such as an overnight shift, is still current.
            return row.date == today || row.shiftEnd >= now.Date;
        }
    }

    /// <summary>
    /// Pairs a name with the day filter so the no-show text can be built later for each language
    /// asked for.
    /// </summary>
    private sealed class NoShowText
    {
        public RecentDayFilter days;
        public string name;

        public NoShowText()
        {
        }

        public string Message(string language)
        {
            return NoShowMessage(language, name);
        }
    }

    /// <summary>
    /// Yields every leave request except pending absence requests whose employee is known and whose
    /// shift on the request's first day has not ended yet.
    /// </summary>
    private IEnumerable<EmployeeLeaveRequest> VisibleEmployeeLeaveRequests()
    {
        // When EmployeeAttendanceNowOverride is set it supplies the current time; otherwise the
        // local clock is used.
        DateTime now = ((EmployeeAttendanceNowOverride != null) ? EmployeeAttendanceNowOverride() : DateTime.Now);
        foreach (EmployeeLeaveRequest item in EmployeePortal.leave)
        {
            if (item.kind == "absence" && item.status == "pending")
            {
                // A pending absence whose employee PortalEmployee cannot find is still yielded,
                // because the hide test needs a schedule.
                Employee employee = PortalEmployee(item.employee);
                // The schedule is taken for the day of request.from, so a request that spans
                // several days is hidden only until the first day's shift ends.
                if (employee != null && now < ShiftEnd(PayrollAttendanceSchedule(employee, AttendanceMath.Day(item.from))))
                {
                    continue;
                }
            }
            yield return item;
        }
    }

    /// <summary>
    /// Builds roster entries for one day from the attendance rows keyed by employee id; an empty
    /// employee string selects everyone.
    /// </summary>
    private sealed class RosterContext
    {
        public Dictionary<string, AttendanceDay> attendance;
        public DateTime day;
        public string employee;
        public DateTime now;

        public RosterContext()
        {
        }

        public bool IsSelected(Employee person)
        {
            return employee == "" || person.id == employee;
        }

        public AttendanceRosterEntry CreateEntry(Employee person)
        {
            attendance.TryGetValue(person.id, out var value);
            // Checked in order: no row means "not-employed"; leave presence means "leave"; any
            // first punch means "late" if arrivalLate > 0, else "on-time"; then dayOff means
            // "off"; then an inactive person on today's date means "inactive"; then a shift that
            // has ended means "absent", otherwise "waiting". For example, a row with no punches,
            // not a day off, an active person, shift ending 18:00 and now 19:00 gives "absent".
            string status = ((value == null) ? "not-employed" : ((value.presence == "leave") ? "leave" : ((value.first != "") ? ((value.arrivalLate > 0) ? "late" : "on-time") : (value.dayOff ? "off" : ((day == now.Date && !person.active) ? "inactive" : ((value.shiftEnd <= now) ? "absent" : "waiting"))))));
            // Without a row, presence, first and last are empty strings instead of null.
            return new AttendanceRosterEntry
            {
                id = person.id,
                name = person.name,
                department = person.department,
                status = status,
                presence = ((value == null) ? "" : value.presence),
                first = ((value == null) ? "" : value.first),
                last = ((value == null) ? "" : value.last)
            };
        }
    }

    /// <summary>
    /// Filters punches and pending absences for one date, optionally narrowed to one employee; an
    /// empty employee string means all employees.
    /// </summary>
    private sealed class DayPunchFilter
    {
        public string today;
        public string date;
        public string employee;
        public long after;
        public GymServer server;
        public bool admin;

        public DayPunchFilter()
        {
        }

        public bool IsDayPunch(Punch p)
        {
            // Appending "T" makes the prefix match only timestamps whose date part is exactly this
            // date and not a longer string that merely starts with it.
            if (!p.deleted && p.time.StartsWith(date + "T", StringComparison.Ordinal))
            {
                if (!(employee != ""))
                {
                    return true;
                }
                return p.employee == employee;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsDayPunch, this ignores the deleted flag and the employee filter.
        /// </summary>
        public bool IsTodayPunch(Punch p)
        {
            return p.time.StartsWith(today + "T", StringComparison.Ordinal);
        }

        /// <summary>
        /// Strictly greater, so a punch whose notice value equals after is not returned again.
        /// </summary>
        public bool IsNoticeAfter(Punch p)
        {
            return p.clockInNotice > after;
        }

        public bool IsPendingAbsence(EmployeeLeaveRequest item)
        {
            // Only an admin sees these; a non-admin filter never matches, whatever the request.
            return admin && item.kind == "absence" && item.from == date && item.status == "pending" && (employee == "" || employee == item.employee);
        }
    }

    /// <summary>
    /// Gathers what is needed for a clock-in notification: the reference time, the arrivals grouped
    /// so far, the name and the time label.
    /// </summary>
    private sealed class ArrivalNotice
    {
        public DateTime now;
        public List<Punch> arrivals;
        public string name;
        public string timeLabel;

        public ArrivalNotice()
        {
        }

        public bool IsRecent(TimedPunch<Punch, DateTime> item)
        {
            // Accepts times from 15 minutes before now to 2 minutes after, both inclusive; with
            // now at 10:00 that is 09:45 to 10:02.
            return item.time >= now.AddMinutes(-15.0) && item.time <= now.AddMinutes(2.0);
        }

        public bool IsNoticedArrival(Punch p)
        {
            // The lower bound is one minute wider than IsRecent's and there is no upper bound, so
            // a notified "in" punch dated later than now still matches.
            return p.clockInNotice > 0 && !p.deleted && p.kind == "in" && Date(p.time) >= now.AddMinutes(-16.0);
        }

        public string Text(string language)
        {
            // The count passed on is the number of arrivals in the list when the text is built, so
            // the list has to be complete first.
            return ClockInNotificationText(language, name, timeLabel, arrivals.Count);
        }
    }

    /// <summary>
    /// Links one recent punch to the shared notice so nearby punches can be grouped with it.
    /// </summary>
    private sealed class ArrivalGroup
    {
        public ArrivalNotice notice;
        public TimedPunch<Punch, DateTime> item;

        public ArrivalGroup()
        {
        }

        public bool IsSameMinute(Punch p)
        {
            // Inclusive on both sides: punches up to one full minute before or after the reference
            // time fall into the same group.
            return Math.Abs((Date(p.time) - item.time).TotalMinutes) <= 1.0;
        }
    }

    private sealed class ArrivalPunch
    {
        public ArrivalGroup group;
        public ArrivalNotice notice;
        public Punch punch;

        public ArrivalPunch()
        {
        }

        public bool IsSameEmployee(Punch p)
        {
            return p.employee == punch.employee;
        }
    }

    /// <summary>
    /// Matches pending entries keyed by string whose value holds an owner name and an expiry time.
    /// </summary>
    private sealed class AdminPendingFilter
    {
        public DateTime now;
        public Session admin;

        public AdminPendingFilter()
        {
        }

        /// <summary>
        /// An entry owned by this admin always matches; any other entry matches only once its time
        /// is at or before now.
        /// </summary>
        public bool IsExpiredOrOwn(KeyValuePair<string, Tuple<string, DateTime>> item)
        {
            if (!(item.Value.Item1 == admin.name))
            {
                return item.Value.Item2 <= now;
            }
            return true;
        }
    }

    /// <summary>
    /// Identifies one biometric request by the caller's credential scope and method; the token says
    /// which entry to remove later.
    /// </summary>
    private sealed class BiometricRequest
    {
        public string method;
        public string token;
        public GymServer server;
        public Session user;

        public BiometricRequest()
        {
        }

        /// <summary>
        /// Both owner and method must match, so the same user can have separate requests for
        /// different methods.
        /// </summary>
        public bool IsSameRequest(KeyValuePair<string, AttendanceBiometric> pair)
        {
            if (pair.Value.Owner == user.credentialScope)
            {
                return pair.Value.Method == method;
            }
            return false;
        }

        /// <summary>
        /// Takes server.gate through Monitor.Enter with the lockTaken flag, so Monitor.Exit runs
        /// only if the lock was really acquired, even if Enter throws.
        /// </summary>
        public void RemoveWhenDone(Task task)
        {
            bool locked = false;
            object gate = default(object);
            try
            {
                Monitor.Enter(gate = server.gate, ref locked);
                server.RemoveAttendanceBiometric(token);
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(gate);
                }
            }
        }
    }

    private sealed class EmployeeById
    {
        public string employeeId;

        public EmployeeById()
        {
        }

        public bool IsEmployee(Employee employee)
        {
            return employee.id == employeeId;
        }
    }

    private sealed class EmployeeByIdMatch
    {
        public string employeeId;

        public EmployeeByIdMatch()
        {
        }

        public bool IsEmployee(Employee e)
        {
            return e.id == employeeId;
        }
    }

    private sealed class BiometricLookup
    {
        public string employeeId;
        public GymServer server;
        public Session user;

        public BiometricLookup()
        {
        }

        public bool IsEmployee(Employee e)
        {
            return e.id == employeeId;
        }

        /// <summary>
        /// Looks the token up on behalf of the stored session, so the lookup depends on whichever
        /// user was set.
        /// </summary>
        public AttendanceBiometric Lookup(string token)
        {
            return server.GetAttendanceBiometric(token, user);
        }
    }

    private sealed class ConfiguredFilter
    {
        public HashSet<string> configured;

        public ConfiguredFilter()
        {
        }

        /// <summary>
        /// Returns true for ids that are not in the configured set, for example to list devices
        /// that are no longer configured.
        /// </summary>
        public bool IsMissing(string id)
        {
            return !configured.Contains(id);
        }
    }

    /// <summary>
    /// Async state machine that probes one device over TCP. State 0 resumes after the probe slot
    /// wait, 1 after the race between connect and timeout, 2 after a connect that was still
    /// pending; -1 means running and -2 finished.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct DeviceProbe : IAsyncStateMachine
    {
        public int state;

        public AsyncTaskMethodBuilder builder;

        public GymServer server;

        public string id;

        /// <summary>
        /// The health object whose status this probe updates; it is written only if it is still the
        /// entry stored for id when the probe ends.
        /// </summary>
        public AttendanceDeviceHealth health;

        public bool connected;

        public TcpClient client;

        public Task connecting;

        private TaskAwaiter awaiter;

        private TaskAwaiter<Task> anyAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            // Stays true unless the method is suspending at state 1 or 2; the finally blocks use
            // it so the client is kept and the probe slot stays held while an await is pending.
            bool leaving = true;
            try
            {
                if (state != 1 && state != 2)
                {
                    TaskAwaiter entry;
                    if (state == 0)
                    {
                        entry = awaiter;
                        awaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    else
                    {
                        // Waits for a free slot in attendanceDeviceProbes, which limits how many
                        // probes run at once; the slot is released in the outer finally.
                        entry = server.attendanceDeviceProbes.WaitAsync().GetAwaiter();
                        if (!entry.IsCompleted)
                        {
                            state = 0;
                            awaiter = entry;
                            builder.AwaitUnsafeOnCompleted(ref entry, ref this);
                            return;
                        }
                    }
                    entry.GetResult();
                    // Reset once the slot is obtained, so a skipped or failed connect leaves the
                    // device reported offline.
                    connected = false;
                }
                try
                {
                    try
                    {
                        // On a fresh pass, nothing is attempted once stop is set; resumed states 1
                        // and 2 always carry on, since a connect is already under way.
                        if (state == 1 || state == 2 || !server.stop)
                        {
                            if (state != 1 && state != 2)
                            {
                                client = new TcpClient();
                            }
                            try
                            {
                                bool opened = false;
                                TaskAwaiter connect = default(TaskAwaiter);
                                if (state == 2)
                                {
                                    connect = awaiter;
                                    awaiter = default(TaskAwaiter);
                                    state = -1;
                                    opened = true;
                                }
                                else
                                {
                                    TaskAwaiter<Task> first;
                                    if (state == 1)
                                    {
                                        first = anyAwaiter;
                                        anyAwaiter = default(TaskAwaiter<Task>);
                                        state = -1;
                                    }
                                    else
                                    {
                                        connecting = client.ConnectAsync(health.host, health.port);
                                        // Whichever finishes first wins: a connect that takes
                                        // longer than 1800 ms is treated as a timeout and the
                                        // device ends up offline.
                                        first = Task.WhenAny(connecting, Task.Delay(1800)).GetAwaiter();
                                        if (!first.IsCompleted)
                                        {
                                            state = 1;
                                            anyAwaiter = first;
                                            builder.AwaitUnsafeOnCompleted(ref first, ref this);
                                            leaving = false;
                                            return;
                                        }
                                    }
                                    // WhenAny returns the task that finished first; comparing it
                                    // by reference with connecting tells a finished connect apart
                                    // from the timeout.
                                    if (first.GetResult() == connecting)
                                    {
                                        connect = connecting.GetAwaiter();
                                        if (!connect.IsCompleted)
                                        {
                                            state = 2;
                                            awaiter = connect;
                                            builder.AwaitUnsafeOnCompleted(ref connect, ref this);
                                            leaving = false;
                                            return;
                                        }
                                        opened = true;
                                    }
                                    else
                                    {
                                        // After a timeout the connect keeps running; this
                                        // continuation reads its Exception when it faults, which
                                        // marks the error as observed.
                                        connecting.ContinueWith(delegate (Task task)
                                        {
                                            AggregateException error = task.Exception;
                                        }, TaskContinuationOptions.OnlyOnFaulted);
                                    }
                                }
                                if (opened)
                                {
                                    // Rethrows a failed connect, so a refused connection reaches
                                    // the SocketException catch and connected stays false.
                                    connect.GetResult();
                                    connected = client.Connected;
                                }
                            }
                            finally
                            {
                                // The client is disposed whenever the method is really leaving
                                // this block, whether the connect succeeded, failed or timed out.
                                if (leaving && client != null)
                                {
                                    ((IDisposable)client).Dispose();
                                }
                            }
                        }
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
                finally
                {
                    if (leaving)
                    {
                        // The slot is released before the gate is taken, so other probes can start
                        // while this one waits for the lock.
                        server.attendanceDeviceProbes.Release();
                        lock (server.gate)
                        {
                            AttendanceDeviceHealth current;
                            // The update is skipped when the server is stopping or the dictionary
                            // now holds a different health object for id, so a newer probe's or a
                            // removed device's entry is never overwritten.
                            if (!server.stop && server.attendanceDeviceHealth.TryGetValue(id, out current) && (object)current == health)
                            {
                                health.status = (connected ? "online" : "offline");
                                // Schedules the next probe 15 seconds after this result, in UTC.
                                health.refreshAfter = DateTime.UtcNow.AddSeconds(15.0);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                state = -2;
                builder.SetException(exception);
                return;
            }
            state = -2;
            builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Supplies the tests and rewrites used when one device id is removed at the UTC tick value
    /// removedAt.
    /// </summary>
    private sealed class DeviceRemoval
    {
        public long removedAt;
        public string id;

        public DeviceRemoval()
        {
        }

        /// <summary>
        /// Searches the member's device list by exact id.
        /// </summary>
        public bool UsesDevice(Member member)
        {
            return Enumerable.Contains(MemberDevices(member), id);
        }

        public bool IsOtherDevice(Device item)
        {
            return item.id != id;
        }

        public bool IsOtherClock(ClockConnection item)
        {
            return item.device != id;
        }

        /// <summary>
        /// Returns a new list in which each open restriction for this device, marked by untilUtc 0,
        /// is replaced by a copy that ends at removedAt; other items are kept as they are.
        /// </summary>
        public List<AttendanceDeviceRestriction> CloseRestrictions(KeyValuePair<string, List<AttendanceDeviceRestriction>> pair)
        {
            return pair.Value.Select((AttendanceDeviceRestriction item) => (item.device == id && item.untilUtc == 0L) ? new AttendanceDeviceRestriction
            {
                device = id,
                fromUtc = item.fromUtc,
                untilUtc = removedAt
            } : item).ToList();
        }

        public bool IsOtherTarget(string target)
        {
            return target != id;
        }
    }

    /// <summary>
    /// Checks an edited shift against the others in the list.
    /// </summary>
    private sealed class ShiftEdit
    {
        public AttendanceShift shift;

        public ShiftEdit()
        {
        }

        /// <summary>
        /// A shift never counts as a duplicate of itself, so saving a shift under its own name
        /// passes while a different shift with the same name in other casing does not.
        /// </summary>
        public bool IsDuplicateName(AttendanceShift item)
        {
            if (item.id != shift.id)
            {
                return item.name.Equals(shift.name, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public bool IsSame(AttendanceShift item)
        {
            return item.id == shift.id;
        }
    }

    private sealed class ShiftById
    {
        public string id;

        public ShiftById()
        {
        }

        public bool IsShift(AttendanceShift item)
        {
            return item.id == id;
        }
    }

    private sealed class AssignmentLookup
    {
        public string key;
        public Employee employee;

        public AssignmentLookup()
        {
        }

        /// <summary>
        /// Matches the assignment whose employee id and date key both equal the stored values.
        /// </summary>
        public bool IsAssignment(EmployeeSiteShift assignment)
        {
            if (assignment.employee == employee.id)
            {
                return assignment.date == key;
            }
            return false;
        }
    }

    /// <summary>
    /// Selects an employee's non-deleted punches on one device work day and drops those after
    /// until.
    /// </summary>
    private sealed class WorkDayPunches
    {
        public EmployeeSiteShift shift;
        public string day;
        public DateTimeOffset until;

        public WorkDayPunches()
        {
        }

        public bool IsSameWorkDay(Punch p)
        {
            if (!p.deleted)
            {
                return SameDeviceWorkDay(p, shift, day);
            }
            return false;
        }

        /// <summary>
        /// Inclusive, so a punch exactly at until is kept.
        /// </summary>
        public bool IsNotAfter(TimedPunch<Punch, DateTimeOffset> p)
        {
            return p.time <= until;
        }
    }

    private sealed class CheckOutFilter
    {
        public EmployeeSiteShift shift;
        public int earlyCheckOut;

        public CheckOutFilter()
        {
        }

        /// <summary>
        /// "in" punches always pass; every other kind passes only if its local device time falls
        /// within the check-out window, with no early check-in limit given.
        /// </summary>
        public bool IsAllowed(Punch p)
        {
            if (!(p.kind == "in"))
            {
                return DevicePunchWindowOpen(shift, null, earlyCheckOut, "out", AttendanceDeviceTime(p).LocalDateTime);
            }
            return true;
        }
    }

    /// <summary>
    /// Updates device restrictions to match the ids in selected, with now as the UTC tick boundary.
    /// </summary>
    private sealed class RestrictionUpdate
    {
        public string[] selected;

        public long now;

        public RestrictionUpdate()
        {
        }

        /// <summary>
        /// Ends every open restriction, marked by untilUtc 0, whose device is not selected, by
        /// returning a copy closed at now; closed ones and selected devices are returned unchanged.
        /// </summary>
        public AttendanceDeviceRestriction Close(AttendanceDeviceRestriction item)
        {
            return (item.untilUtc == 0L && !Enumerable.Contains(selected, item.device)) ? new AttendanceDeviceRestriction
            {
                device = item.device,
                fromUtc = item.fromUtc,
                untilUtc = now
            } : item;
        }

        /// <summary>
        /// untilUtc is left at 0, which marks the new restriction as open-ended.
        /// </summary>
        public AttendanceDeviceRestriction Open(string id)
        {
            return new AttendanceDeviceRestriction
            {
                device = id,
                fromUtc = now
            };
        }
    }

    private sealed class RestrictionCheck
    {
        public long ticks;

        public string device;

        public RestrictionCheck()
        {
        }

        /// <summary>
        /// The active range is half-open, [fromUtc, untilUtc), and untilUtc 0 means no end; for
        /// example with fromUtc 100 and untilUtc 200, ticks 150 is active, 200 is not and 99 is
        /// not.
        /// </summary>
        public bool IsActive(AttendanceDeviceRestriction item)
        {
            if (item.device == device && ticks >= item.fromUtc)
            {
                if (item.untilUtc != 0)
                {
                    return ticks < item.untilUtc;
                }
                return true;
            }
            return false;
        }
    }

    private sealed class IdLookup
    {
        public string id;

        public IdLookup()
        {
        }

        public bool IsEmployee(Employee e)
        {
            return e.id == id;
        }

        public bool IsMember(Member m)
        {
            return m.id == id;
        }
    }

    /// <summary>
    /// Selects import previews to drop for one user.
    /// </summary>
    private sealed class PreviewCleanup
    {
        public DateTime now;
        public GymServer server;
        public Session user;

        public PreviewCleanup()
        {
        }

        /// <summary>
        /// Expired previews match no matter who owns them; unexpired ones match only if they belong
        /// to this user.
        /// </summary>
        public bool IsExpiredOrOwn(KeyValuePair<string, ImportPreview> pair)
        {
            if (!(pair.Value.expires <= now))
            {
                return pair.Value.user == user.name;
            }
            return true;
        }
    }

    private sealed class ImportApply
    {
        public ImportPreview preview;
        public string today;
        public GymServer server;

        public ImportApply()
        {
        }

        public bool IsPreviewDevice(Device d)
        {
            return d.id == preview.device;
        }

        /// <summary>
        /// Returns the first preview row with this id, or null when List.Find finds none.
        /// </summary>
        public ImportCandidate FindRow(string id)
        {
            RowMatch match = new RowMatch();
            match.outer = this;
            match.id = id;
            return preview.rows.Find(match.IsRow);
        }

        /// <summary>
        /// New employees made from import rows start inactive, dated today, with no paid leave
        /// days.
        /// </summary>
        public Employee CreateEmployee(ImportCandidate row)
        {
            return new Employee
            {
                id = row.id,
                name = row.name,
                start = today,
                active = false,
                paidLeaveDays = 0
            };
        }

        internal sealed class RowMatch
        {
            public ImportApply outer;
            public string id;

            public RowMatch()
            {
            }

            public bool IsRow(ImportCandidate row)
            {
                return row.id == id;
            }
        }
    }

    private sealed class AccountByName
    {
        public string name;

        public AccountByName()
        {
        }

        /// <summary>
        /// Disabled accounts never match, even when the name does.
        /// </summary>
        public bool IsEnabledName(Account a)
        {
            if (a.enabled)
            {
                return a.name.Equals(name, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
    }

    private sealed class AccountByEmail
    {
        public string email;

        public AccountByEmail()
        {
        }

        /// <summary>
        /// Only enabled admins match, and only on the confirmed recovery address.
        /// </summary>
        public bool IsRecoveryAdmin(Account a)
        {
            if (a.role == "admin" && a.enabled)
            {
                return string.Equals(a.recoveryEmail, email, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Matches any admin, enabled or not, whose confirmed or pending recovery address equals
        /// the email.
        /// </summary>
        public bool UsesEmail(Account a)
        {
            if (a.role == "admin")
            {
                if (!string.Equals(a.recoveryEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Equals(a.pendingRecoveryEmail, email, StringComparison.OrdinalIgnoreCase);
                }
                return true;
            }
            return false;
        }
    }

    private sealed class DeviceClockMatch
    {
        public Device device;

        public DeviceClockMatch()
        {
        }

        public bool IsDeviceClock(ClockConnection c)
        {
            return c.device == device.id;
        }
    }

    /// <summary>
    /// Starts a manual attendance sync for one device, waiting for a sync already running on that
    /// device to finish; any failure ends up in result.error.
    /// </summary>
    private sealed class ManualSync
    {
        public GymServer server;
        public Store store;
        public Device device;
        public DateTimeOffset from;
        public DateTimeOffset until;
        public AttendanceSyncResult result;

        public ManualSync()
        {
        }

        public async Task RunSync()
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                while (true)
                {
                    lock (server.gate)
                    {
                        // Stops with an error if the server is stopping, the store has been
                        // replaced since the sync was requested, or the device object has left the
                        // device list.
                        if (server.stop || store != server.db || !server.db.devices.Contains(device))
                        {
                            throw new Exception("Device settings changed. Run sync again.");
                        }
                        ClockConnection clock = server.ManualAttendanceClock(device);
                        // Adding the id claims the device; if the add fails, another sync holds it
                        // and the loop waits and tries again.
                        if (server.runningAttendanceSyncs.Add(device.id))
                        {
                            try
                            {
                                server.StartAttendanceSync(device, clock, from, until, result);
                            }
                            catch
                            {
                                // If starting the sync throws, the claim is dropped so later syncs
                                // for this device are not blocked by it.
                                server.runningAttendanceSyncs.Remove(device.id);
                                throw;
                            }
                            return;
                        }
                    }
                    // The limit is checked after each failed claim, so attempts come about every
                    // 350 ms until 30 seconds have passed, and one attempt may start just before
                    // that.
                    if (watch.Elapsed >= TimeSpan.FromSeconds(30.0))
                    {
                        throw new Exception("This device is already syncing. Try again shortly.");
                    }
                    // The wait runs outside the lock, so the sync holding the device can finish
                    // and free it meanwhile.
                    await Task.Delay(350);
                }
            }
            catch (Exception ex)
            {
                lock (server.gate)
                {
                    // Written under the gate so readers of the result see the error and busy
                    // cleared together.
                    result.error = ex.Message;
                    result.busy = false;
                }
            }
        }
    }

    private sealed partial class SyncJob
    {
        public Store store;
        public Device deviceCopy;

        public ClockConnection mapping;

        public GymServer server;

        public Device device;

        public ClockConnection clock;

        public DateTimeOffset from;

        public DateTimeOffset until;

        public AttendanceSyncResult manual;

        /// <summary>
        /// Static, so these delegates are shared by every SyncJob rather than held per job.
        /// </summary>
        private static Func<EntryEvent, TimedEvent<EntryEvent, DateTimeOffset>> toTimedEvent;

        private static Func<TimedEvent<EntryEvent, DateTimeOffset>, DateTimeOffset> eventTime;

        public SyncJob()
        {
        }
    }
}

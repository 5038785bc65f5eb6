/*
 * Plain data classes whose public fields, most with defaults, describe the gym's state: members,
 * devices, accounts, visits, receipts, plans, audit history and option groups. Store is the root
 * and holds a list or options object for each kind, so a new Store starts with empty lists and
 * default settings. Session stands apart from Store and holds a logged-in user's name, role,
 * expiry and permissions.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;

internal class MobileOptions
{
    public bool enabled = true; public bool notifications = false; public string publicOrigin = "";
    public MobileOptions() { }
}

internal class VisitRecord
{
    /// <summary>
    /// The id defaults to a new 32-character hex GUID without hyphens. The time defaults to the
    /// current local time in the round-trip "o" format, which keeps the UTC offset.
    /// </summary>
    public string id = Guid.NewGuid().ToString("N"); public string memberId = ""; public string deviceId = ""; public string time = DateTimeOffset.Now.ToString("o");
    public string kind = "entry"; public int remaining; public bool simulated; public string eventId = "";
    public VisitRecord() { }
}

internal class OnlineOptions
{
    /// <summary>
    /// Every flag here defaults to false; url has a fixed default, while every other string starts
    /// empty.
    /// </summary>
    public bool licenseAllowed = false, enabled, connected, managementEnabled = false, pushReady = false, pushEnabled = false; public string licenseChecked = "", licenseDigest = "", licenseExpires = "", loginUrl = "", tenantId = "", agentKey = "", url = "https://gym.vendor.example", lastSync = "", lastError = "", adminName = "", adminSalt = "", adminHash = "";
    public long revision; public List<string> executedJobs = new List<string>();
    public Dictionary<string, string> syncedTokens = new Dictionary<string, string>(); public string[] memberIds = new string[0];
    public OnlineOptions() { }
}

internal class Member
{
    /// <summary>
    /// plan defaults to "30", the same text as Store.defaultPlan, and sync starts as "Not sent".
    /// </summary>
    public string id = "", name = "", phone = "", card = "", start = "", end = "", plan = "30", deviceId = "", mobileToken = "", accessPassword = "", sync = "Not sent", notes = "";
    /// <summary>
    /// Both arrays start empty rather than null.
    /// </summary>
    public string[] methods = new string[0], deviceIds = new string[0];
    public bool suspended = false, isPoints = false, mobileTest = false; public int pointsGranted = 0, pointsRemaining = 0;
    public Member() { }
}

internal class Device
{
    public string
 id = "", name = "", model = "", location = "", adapter = "hik-sdk", url = "", token = "", levelIds = "", department = "1", manufacturer = "Hikvision", host = "", username = "admin", secret = "", transport = "https", doorRights = "1", planTemplate = "1", entryReaders = "1", entrySince = "", entryCursor = "", entryError = "", entryLastPoll = "", akuApiProfile = "new_api", akuCardFormat = "as-entered", akuTlsFingerprint = "";
    /// <summary>
    /// readerMethods is the only array in Device left null, while the others start empty;
    /// timeSection defaults to 255 and port to 0.
    /// </summary>
    public string[] capabilities = new string[0], readerMethods, icons = new string[0]; public int port = 0, doorCount = 1, timeSection = 255, readerWebPort = 0;
    public string[] doorNames = new string[0];
    public bool isReader = false, countEntries = false;
    public Device() { }
}

internal class Account
{
    /// <summary>
    /// A new account gets the operator role and starts enabled.
    /// </summary>
    public string
 name = "", salt = "", hash = "", role = "operator";
    public string recoveryEmail = "", pendingRecoveryEmail = "";
    public bool enabled = true;
    /// <summary>
    /// Permissions default to null rather than an empty array, as in Session.
    /// </summary>
    public string[] permissions = null;
    public Account() { }
}

internal class Audit
{
    /// <summary>
    /// Audit and Receipt times use the sortable "s" format in local time, which carries no offset,
    /// unlike VisitRecord.time.
    /// </summary>
    public string id = Guid.NewGuid().ToString("N"), time = DateTime.Now.ToString("s"), user = "", action = "", target = "", detail = "";
    public Audit() { }
}

internal class Receipt
{
    /// <summary>
    /// Currency defaults to IQD, as in MembershipPlan, and amount is a decimal, so sums keep exact
    /// base-10 values.
    /// </summary>
    public string id = Guid.NewGuid().ToString("N"), time = DateTime.Now.ToString("s"), member = "", name = "", currency = "IQD", action = "";
    public decimal amount;
    public Receipt() { }
}

internal class GymProfile
{
    public string name = "", logo = "", address = "", phone = "";
    public GymProfile() { }
}

internal class MembershipPlan
{
    /// <summary>
    /// A default plan lasts 30 days at price 0 and is enabled.
    /// </summary>
    public string id = "", name = "", unit = "days", currency = "IQD";
    public int duration = 30;
    public decimal price = 0;
    public bool enabled = true;
    public MembershipPlan() { }
}

internal class Store
{
    public AttendanceData attendance = new AttendanceData();
    public List<VisitRecord> visits = new List<VisitRecord>();
    public List<MembershipPlan> plans = new List<MembershipPlan>();
    /// <summary>
    /// automaticUpdates is off by default; recoveryMail, online and mobile start as new default
    /// objects.
    /// </summary>
    public GymProfile gym = new GymProfile(); public bool automaticUpdates = false; public GymRecoveryMailSettings recoveryMail = new GymRecoveryMailSettings(); public OnlineOptions online = new OnlineOptions();
    public List<DeliveryRecord> deliveries = new List<DeliveryRecord>(); public MobileOptions mobile = new MobileOptions();
    public List<Member> members = new List<Member>(); public List<Device> devices = new List<Device>(); public List<Account> accounts = new List<Account>();
    /// <summary>
    /// defaultPlan "30" matches the default of Member.plan.
    /// </summary>
    public List<Audit> history = new List<Audit>(); public List<Receipt> receipts = new List<Receipt>(); public string defaultPlan = "30";
    public Store() { }
}

/// <summary>
/// permissions default to null with permissionsExplicit false; credentialScope and
/// pagePermissionAuthorized are internal, unlike the other fields.
/// </summary>
internal class Session { public string name, role; internal string credentialScope; public DateTime expires; public string[] permissions = null; public bool permissionsExplicit = false; internal bool pagePermissionAuthorized = false; public Session() { } }

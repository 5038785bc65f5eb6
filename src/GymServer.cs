/*
 * Part of the partial GymServer class: it holds shared constants, override hooks and state for
 * attendance, the employee portal, portal recovery and remembered sign-ins, plus two attendance
 * helpers that read the store held in db. One helper builds a sorted, case-insensitively
 * de-duplicated department list. The other picks the next free numeric employee ID by scanning
 * existing employee and member IDs, so it must run against the current db contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal partial class GymServer : IDisposable
{
	private const string NoShowReason = "No clock-in by the end of the shift.";
	internal const string AttendanceBackupDownloadPath = "/api/attendance/backup-download";
	/// <summary>
	/// 7 * 1024 * 1024 is 7,340,032 bytes.
	/// </summary>
	private const int AttendanceLocationRequestLimit = 7 * 1024 * 1024;
	private const string FreshAccountPurpose = "fresh-account";
	private const int SitePhotoEncodedLimit = 160000;
	/// <summary>
	/// At 7000 per chunk, a value at the 160000 limit spans 23 chunks: 22 full ones and a last one
	/// of 6000.
	/// </summary>
	private const int SitePhotoChunkSize = 7000;
	private const string EmployeeAddressAuthority = "https://licensing.vendor.example/online-api.php";
	private const string PortalLicenseReconnect = "Reconnect this portal in BRARANIX TIME Settings → Online.";
	private const string EmployeeInitialPassword = "12345678";
	private const string EmployeePasswordChangeRequired = "Change your initial password to continue.";
	/// <summary>
	/// 30 days expressed in seconds is 2,592,000.
	/// </summary>
	private const int PortalRememberedSeconds = 30 * 24 * 60 * 60;
	private const string PortalStartupName = "BRARANIX TIME Portal Recovery";
	private const string PortalStartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string ManagerReviewSignIn = "Sign in with your BRARANIX TIME password.";
	private const string ManagerRememberedCookie = "braranix_manager_remembered=";
	private const string LocalSessionCookie = "gym_session";
	private const string RememberedSessionCookie = "braranix_time_remember";
	private const int RememberedDays = 30;
	private const int MaxRememberedSignIns = 64;
	internal Func<Device, List<ImportCandidate>> AttendancePeopleOverride;
	private AttendanceSyncBatch attendanceSyncBatch;
	internal Func<Device, DateTimeOffset, DateTimeOffset, bool, List<EntryEvent>> AttendanceEventsOverride;
	private System.Threading.Timer sitePhotoCleanup;
	/// <summary>
	/// The set uses the default string comparer, so lookups are case-sensitive and must match these
	/// spellings exactly.
	/// </summary>
	private static readonly HashSet<string> ContractElements = new HashSet<string>(new[] {
		"ApprovalDate","ApprovedBy","AttestationDate","AttestationName","Benefits","Break","ClassificationIndex","ClassificationTitle","ContractId",
		"DeclarationDate","DecisionDate","Department","Duties","EffectiveDate","EmployeeEmail","EmployeeId","EmployeeName","EmployerAddress","EmployerBusinessName",
		"EmployerName","EmployerSignature","EmployerSignatureName","EmployerSignedDate","FiscalMonth","FiscalYear","FurloughReason","GivenNote",
		"GrossPay","HourlyRate","IsCompensable","LayoffDate","ManagerName","OkCategory","OkCategoryIndex","OvertimeRate",
		"PartialAndIntermittent","PartialAndIntermittentRequested","PayDate","PayFrequency","PayrollUnit","Period","PeriodId","PrintedAt",
		"ProgramEndDate","ProgramStartDate","ReasonText","ReasonTitle","ReferenceMinutes","RequestId","ReviewNote","Role",
		"RoundRobinPartners","RoundRobinRequested","RoundRobinWords","SaleAndLeaseback","SaleAndLeasebackRequested","SchemaVersion",
		"ScheduleEffectiveDate","Schedules","Status","StatusLabel","SubmittedAt","SubmitterName","SupervisorEmail","SupervisorName",
		"SupervisorSignature","SupervisorSignedDate","SupervisorWords","SupplementationRevocationDays","SupplementationUseAmount",
		"TermsAccepted","TimekeepingWords","UnpaidLeaveCounterpartAddress","UnpaidLeaveCounterpartName",
		"UseOrLoseCarryoverEligibleDate","UseOrLoseCarryoverExpiryDate","UseOrLoseCarryoverPreTax","UseOrLoseCarryoverSourcePeriod",
		"UseOrLoseCarryoverTaxable","WorkdayEndTime","WorkdayHours","WorkdayStartTime","WorkInformedString","WorkSiteAddress","WorkSiteName",
		"Workweek","WorkweekEndDay","div"
	});
	internal Action<AttendancePushSubscription, string> AttendancePushOverride;
	private int unknownEmployeeLogins;
	private DateTime unknownEmployeeLoginWindow;
	private DateTime employeePortalVerifiedUntil = DateTime.MinValue;
	internal Func<string, string> EmployeePortalHealthOverride;
	internal Func<DateTime> EmployeeAttendanceNowOverride;
	internal Func<Dictionary<string, object>> EmployeePortalAddressOverride;
	/// <summary>
	/// Six seconds between recovery runs.
	/// </summary>
	internal static readonly TimeSpan PortalRecoveryInterval = TimeSpan.FromSeconds(6);
	private System.Threading.Timer portalRecoveryTimer;
	private TcpListener portalOnlyListener;
	private PortalSshProcess portalTunnelProcess;
	private EmployeePortalTunnel currentPortalTunnel;
	private int portalRecoveryBusy;
	private DateTime portalLastCheckUtc;
	internal Action<EmployeePortalTunnel> PortalTunnelRestartOverride;
	private GymDesktopUpdater gymUpdater;
	private GymEmailRecovery gymRecovery;
	private TcpListener mobileListener;
	internal Func<string, object, Dictionary<string, object>> OnlineRequestOverride;
	/// <summary>
	/// Merges configured departments with those named on employees, drops blank or whitespace
	/// names, removes duplicates ignoring case and sorts ignoring case. Distinct keeps the first
	/// spelling it meets, so a configured "Front Desk" wins over an employee's "front desk".
	/// </summary>
	private string[] AttendanceDepartments()
	{
		return db.attendance.departments.Concat(db.attendance.employees.Select(e => e.department))
			.Where(name => !string.IsNullOrWhiteSpace(name))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}
	private string NextAttendanceEmployeeId()
	{
		// The floor of 1001 applies even when the stored counter is zero or lower.
		var next = Math.Max(1001L, db.attendance.nextEmployeeId);
		// Member IDs are scanned too, so a new employee never reuses a numeric ID already held by
		// a member.
		foreach (var id in db.attendance.employees.Select(e => e.id).Concat(db.members.Select(m => m.id)))
		{
			long number;
			// Non-numeric IDs are skipped. Any numeric ID at or above the candidate pushes it one
			// past. For example, with a stored counter of 0 and IDs "1001", "1005" and "abc", the
			// candidate goes 1001, then 1002, then 1006. A lower ID met later, such as "1003",
			// changes nothing, so the result is the highest numeric ID plus one.
			if (long.TryParse(id, out number) && number >= next) next = number + 1;
		}
		// The cap keeps generated IDs to at most 14 digits.
		if (next > 99999999999999L) throw new Exception("Employee ID sequence exhausted.");
		// Invariant culture keeps the digits free of locale-specific formatting.
		return next.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
	private readonly string root, folder;
	private readonly bool demo;
	private readonly TcpListener listener;
	internal Store db;
	/// <summary>
	/// volatile makes a write to stop on one thread visible to reads on other threads.
	/// </summary>
	private volatile bool stop;
	public readonly int Port;

	private static readonly byte[] RememberedSignInPurpose = Encoding.ASCII.GetBytes("BRARANIX-Mark-v1");
	private List<RememberedSignIn> rememberedSignIns;
}

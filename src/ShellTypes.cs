/*
 * Runs the desktop shell's message loop and defines the plain data types for portal accounts, work
 * sites, shifts, leave, photo requests and terminal readers. GymDesktopContext keeps a hidden
 * one-pixel window whose only job is to be a BeginInvoke target, so wait callbacks on thread-pool
 * threads can run Open or ExitThread on the UI thread. An installer-exit event ends the loop, and
 * a show event reopens the dashboard each time it is set. ExitThreadCore tears everything down
 * once, guarded by the closing flag, which also stops Open from creating a window afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal sealed class GymDesktopContext : ApplicationContext {
    readonly int port;
    readonly string data;
    readonly NotifyIcon tray;
    readonly Form shutdownWindow;
    readonly Icon icon;
    TimeDashboardWindow dashboard;
    readonly EventWaitHandle installerExit;
    readonly RegisteredWaitHandle installerWait;
    readonly RegisteredWaitHandle showWait;
    bool closing;
    public GymDesktopContext(int port, string data, string windowName, EventWaitHandle showSignal, bool ownsServer) {
        this.port = port; this.data = data; icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        shutdownWindow = new Form { Text = windowName, Icon = icon, ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000), Size = new Size(1, 1), Opacity = 0 };
        // Reading Handle forces the window handle to be created now; without it, BeginInvoke from
        // the wait callbacks would have no handle to post to, because this form is never shown.
        IntPtr hWnd = shutdownWindow.Handle;
        // A close request on the hidden window becomes a full application exit; once teardown has
        // set closing, the close is allowed through so Dispose can proceed.
        shutdownWindow.FormClosing += (sender, e) => { if (!closing) { e.Cancel = true; ExitThread(); } };
        installerExit = GymDesktop.InstallerExitSignal();
        // Timeout -1 waits forever, and executeOnlyOnce true makes this callback fire at most
        // once.
        installerWait = ThreadPool.RegisterWaitForSingleObject(installerExit,
            (object state, bool timedOut) => {
                // The exception is swallowed because the window may already be disposed when the
                // signal arrives during shutdown.
                try { shutdownWindow.BeginInvoke((Action)ExitThread); } catch (InvalidOperationException) { }
            },
            null, -1, true);
        // executeOnlyOnce false re-arms the wait, so every set of showSignal brings the dashboard
        // forward again.
        showWait = ThreadPool.RegisterWaitForSingleObject(showSignal,
            (object state, bool timedOut) => {
                try { shutdownWindow.BeginInvoke((Action)Open); } catch (InvalidOperationException) { }
            },
            null, -1, false);
        // Only the instance that owns the server gets a tray icon, so closing its dashboard leaves
        // it running in the tray.
        if (ownsServer) {
            tray = new NotifyIcon { Icon = icon, Text = "BRARANIX Attendance", Visible = true };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open BRARANIX Attendance", null, (object sender, EventArgs e) => { Open(); });
            menu.Items.Add("Exit BRARANIX Attendance", null, (object sender, EventArgs e) => { ExitThread(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (object sender, EventArgs e) => { Open(); };
        }
        Open();
        // Without a tray there is no way to reopen the dashboard, so closing it ends the loop. The
        // dashboard is never null here because Open has just run while closing was still false.
        if (!ownsServer) dashboard.FormClosed += (object sender, FormClosedEventArgs e) => { ExitThread(); };
    }
    void Open() {
        if (closing) return;
        // A dashboard the user closed is disposed, so a new one is built; a live one is only
        // activated.
        if (dashboard == null || dashboard.IsDisposed) {
            dashboard = new TimeDashboardWindow(port, data, icon);
            dashboard.Show();
        }
        GymDesktop.ActivateDashboard(dashboard);
    }
    protected override void ExitThreadCore() {
        if (closing) return;
        closing = true;
        // The waits are unregistered before the event is disposed, so no callback still refers to
        // the handle.
        installerWait.Unregister(null);
        installerExit.Dispose();
        showWait.Unregister(null);
        if (dashboard != null) dashboard.Dispose();
        // Hiding the icon first removes it from the notification area before disposal.
        if (tray != null) { tray.Visible = false; tray.ContextMenuStrip.Dispose(); tray.Dispose(); }
        shutdownWindow.Dispose(); icon.Dispose();
        base.ExitThreadCore();
    }
}
internal class SitePhotoRequest {
    public DateTime createdUtc; public string id = ""; public string employee = ""; public string site = "";
    public string siteName = ""; public string date = ""; public string kind = ""; public string time = "";
    /// <summary>
    /// Requests start as pending.
    /// </summary>
    public string status = "pending";
}
internal class EmployeeContract {
    public string reference = "", employer = "", jobTitle = "", workplace = "", terms = "", template = "employment", termsMarkup = "", pdfName = "", pdf = "";
}
internal class EmployeePortalData {
    public long requestSequence;
    public bool assignedDomainVerified;
    public EmployeePortalTunnel tunnel;
    public string pushPublicKey = "", pushPrivateKey = "";
    public List<AttendancePushSubscription> pushSubscriptions = new List<AttendancePushSubscription>();
    public string origin = "", assignedOrigin = "", originLicenseHash = "";
    public Dictionary<string, string> assignedEmails = new Dictionary<string, string>();
    public List<EmployeePortalAccount> accounts = new List<EmployeePortalAccount>();
    public List<EmployeeWorkSite> sites = new List<EmployeeWorkSite>();
    public List<EmployeeSiteShift> shifts = new List<EmployeeSiteShift>();
    public List<EmployeeLeaveRequest> leave = new List<EmployeeLeaveRequest>();
    public List<SitePhotoRequest> photoRequests = new List<SitePhotoRequest>();
    public List<Account> managers = new List<Account>();
}
internal class EmployeePortalAccount {
    public string employee = "", salt = "", hash = "", email = "", inviteHash = "", phoneHash = "",
        rememberedHash = "", phonePlatform = "", phoneBrowser = "";
    public DateTime inviteExpires, rememberedUntil, phoneLinkedAtUtc;
    public bool enabled = true, mustChangePassword;
    public long requestNotice, requestSeen, siteNotice, siteSeen;
}
internal class EmployeeWorkSite {
    public string id = "", name = ""; public double latitude, longitude, radius; public bool archived;
}
internal class EmployeeSiteShift {
    public string employee = "", site = "", date = "", start = "", end = "";
    /// <summary>
    /// Each new shift gets a distinct 32-character hex id, because the "N" format drops the
    /// hyphens.
    /// </summary>
    public string id = Guid.NewGuid().ToString("N"), recurrence = "", restrictionDetail = "", photo = "", activeStart = "", activeEnd = "", createdBy = "", createdAt = "";
    /// <summary>
    /// The nullable flags let an unset value be told apart from an explicit false.
    /// </summary>
    public bool Off, attendanceRequired; public bool? clockInRequiresManager, clockOutRequiresManager;
    /// <summary>
    /// Ends on the next day, by the same rule as ShiftEnd.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore] public bool night { get { return AttendanceMath.Clock(end) <= AttendanceMath.Clock(start); } }
}
internal class EmployeeLeaveRequest {
    public long absenceNotice;
    public string id = "", employee = "", from = "", to = "", startTime = "", endTime = "", kind = "", reason = "";
    public string status = "pending", rejectionReason = "";
}
internal class EmployeePortalTunnel {
    public string origin, host, user, identityFile, knownHostsFile;
    public int remotePort;
}
internal class TerminalReaderCapabilities {
    public bool card, password, face, fingerprint;
    public string message;
    public bool Supports(string method) {
        switch (method) {
            case "card": return card; case "password": return password; case "face": return face; case "fingerprint": return fingerprint;
        }
        // Any unrecognised method name, including null, is treated as unsupported.
        return false;
    }
}
internal class AttendanceReaderProfile {
    public string[] methods, readMethods;
    public bool canSendPin;
}
internal class TerminalBiometricResult {
    public bool enrolled, alreadyPresent;
    public string message;
}
internal sealed class TerminalAccessVerificationException : Exception {
    /// <summary>
    /// The original failure is kept as InnerException behind a fixed message.
    /// </summary>
    internal TerminalAccessVerificationException(Exception cause)
        : base("Could not confirm the access block after face enrollment.", cause) { }
}

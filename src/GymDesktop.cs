/*
 * Runs the attendance desktop shell as one copy per port and demo mode. Run claims a named event
 * in the session; a later launch finds it taken, grants foreground rights to the window with the
 * matching title and sets the event instead. The first launch either reuses a compatible server
 * already answering on the port or starts its own GymServer, then runs the desktop context with
 * the event.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.Runtime.InteropServices;

static class GymDesktop {
  [DllImport("user32.dll", CharSet=CharSet.Unicode)]
  static extern IntPtr FindWindow(string className, string windowName);
  [DllImport("user32.dll")]
  static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

  [DllImport("user32.dll")]
  static extern bool AllowSetForegroundWindow(uint processId);

  [DllImport("user32.dll")]
  static extern bool SetForegroundWindow(IntPtr window);

  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
  [DllImport("user32.dll")] static extern IntPtr GetLastActivePopup(IntPtr window);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);

  /// <summary>
  /// The name ends with the current process id, so each process gets its own manual-reset event,
  /// created unset.
  /// </summary>
  public static EventWaitHandle InstallerExitSignal() {
    return new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\BRARANIX-Time-Installer-Exit-" + Process.GetCurrentProcess().Id);
  }

  public static bool ReuseExisting(int port, bool demo) {
    Dictionary<string, object> info;
    try {
      var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/info");
      request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 1200; request.ReadWriteTimeout = 1200;
      using(var response = request.GetResponse())
      using(var reader = new StreamReader(response.GetResponseStream()))
        info = GymServer.Json().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
    } catch(WebException) { return false; } catch(ArgumentException) { return false; }
    if(info == null || !info.ContainsKey("version") || !info.ContainsKey("demo") || !info.ContainsKey("needsSetup")) return false;
    Version other;
    string otherText = Convert.ToString(info["version"]);
    if(!Version.TryParse(otherText, out other)) return false;
    Version current = typeof(Program).Assembly.GetName().Version;
    if(other.Major != current.Major || other.Minor != current.Minor || other.Build != current.Build || Convert.ToBoolean(info["demo"]) != demo)
      throw new InvalidOperationException("BRARANIX Attendance " + otherText + " is still running on this computer. Exit BRARANIX Attendance using its icon next to the Windows clock, then open the installed desktop shortcut. No gym records were changed.");
    return true;
  }
  internal static string DashboardWindowName(int port, bool demo) {
    return "BRARANIX TIME Dashboard " + port + (demo ? " Demo" : "");
  }

  /// <summary>
  /// Granting foreground rights first lets the running process bring its dashboard forward, which
  /// Windows otherwise blocks; the event is set even when no window is found.
  /// </summary>
  static void Reopen(EventWaitHandle signal, string windowName) {
    IntPtr window = FindWindow(null, windowName);
    uint processId;
    if(window != IntPtr.Zero && GetWindowThreadProcessId(window, out processId) != 0) AllowSetForegroundWindow(processId);
    signal.Set();
  }

  internal static void ActivateDashboard(Form dashboard) {
    var handle = dashboard.Handle;
    if(IsIconic(handle)) ShowWindow(handle, 9);
    IntPtr popup = GetLastActivePopup(handle);
    // A visible last active popup, such as an open dialog, takes focus instead of the main form.
    SetForegroundWindow(IsWindowVisible(popup) ? popup : handle);
  }

  public static void Run(string web, string data, int port, bool demo) {
    string windowName = DashboardWindowName(port, demo);
    bool created;
    // created is false when another process in this session already owns this name.
    using(var signal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + windowName, out created)) {
      if(!created) {
        Reopen(signal, windowName);
        return;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Probing must come before constructing GymServer, since a compatible server already answers
      // on this port.
      bool reused = ReuseExisting(port, demo);
      using(var server = reused ? null : new GymServer(web, data, port, demo)) {
        if(server != null) server.StartAttendanceAbsenceMonitoring();
        Application.Run(new GymDesktopContext(port, data, windowName, signal, !reused));
      }
    }
  }
}

/*
 * Hosts a local web dashboard in a WebView2 control inside a WinForms window, with a status label
 * covering it until the first navigation succeeds. OnShown creates the WebView2 environment in a
 * profile folder and registers handlers that keep navigation on the initial page's origin, then
 * navigates to the initial page. The root page can post string messages that play a notification
 * sound, open the print dialog, or request a backup download. SaveAttendanceBackup fetches the
 * backup with the view's cookies and hands it to a save dialog or to BackupSaveOverride. Local
 * pop-ups open as further windows on the same profile, and http/https links outside the origin go
 * to the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;

internal sealed class TimeDashboardWindow : Form {
  private readonly Uri initialPage;
  private readonly string profile;
  private readonly WebView2 view;
  private readonly Label status;
  // Test seam: GUI tests supply a pure function that performs no destination
  // mutation. Production keeps the dialog behind the Web UI confirmation.
  internal Action<string, byte[]> BackupSaveOverride;
  private bool savingBackup;
  private readonly SoundPlayer requestSound = new SoundPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web", "attendance-notification.wav"));

  public TimeDashboardWindow(int port, string data, Icon icon)
    : this(new Uri("http://127.0.0.1:" + port + "/api/open"), Path.GetFullPath(data) + "-webview", icon) {
  }

  private TimeDashboardWindow(Uri page, string profile, Icon icon) {
    initialPage = page;
    this.profile = profile;
    Text = "BRARANIX TIME";
    Icon = icon;
    StartPosition = FormStartPosition.CenterScreen;
    Size = new Size(1280, 850);
    MinimumSize = new Size(700, 500);
    view = new WebView2 { Dock = DockStyle.Fill };
    status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Opening BRARANIX TIME…" };
    Controls.Add(view);
    Controls.Add(status);
    // The label stays on top of the view until NavigationCompleted reports success.
    status.BringToFront();
  }

  /// <summary>
  /// Scheme, host and port must all equal the initial page's, while the path is ignored.
  /// </summary>
  private bool IsLocal(Uri uri) {
    return uri.Scheme == initialPage.Scheme && uri.Host == initialPage.Host && uri.Port == initialPage.Port;
  }

  private async void SaveAttendanceBackup(Uri url) {
    // Requests that arrive while a download is running are dropped, and the finally block clears
    // the flag.
    if (savingBackup) return;
    savingBackup = true;
    try {
      // Use a session-bound native transfer for the backup download.
      var cookies = await view.CoreWebView2.CookieManager.GetCookiesAsync(url.AbsoluteUri);
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Proxy = null;
      request.AllowAutoRedirect = false;
      request.CookieContainer = new CookieContainer();
      foreach (var cookie in cookies) request.CookieContainer.Add(url, new Cookie(cookie.Name, cookie.Value, cookie.Path));
      byte[] content;
      using (var response = (HttpWebResponse)await request.GetResponseAsync()) {
        using (var responseStream = response.GetResponseStream())
        using (var bytes = new MemoryStream()) {
          // Only a 200 octet-stream response is accepted, with a declared length from 1 byte up to
          // 33,554,432 bytes (32 MiB). Because redirects are not followed, a redirect response
          // fails here.
          if (response.StatusCode != HttpStatusCode.OK || response.ContentType != "application/octet-stream"
              || response.ContentLength <= 0 || response.ContentLength > 32 * 1024 * 1024)
            throw new IOException("The backup file was not received.");
          await responseStream.CopyToAsync(bytes);
          // The body must match the declared length exactly, so a truncated body is rejected.
          if (bytes.Length != response.ContentLength) throw new IOException("The backup file was incomplete.");
          content = bytes.ToArray();
        }
      }
      // The default name uses local time in the form yyyyMMdd-HHmmss.
      var fileName = "BRARANIX-TIME-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".adttime";
      // If the window closed during the download, nothing is saved.
      if (!IsDisposed && !Disposing) {
        if (BackupSaveOverride != null) BackupSaveOverride(fileName, content);
        else using (var save = new SaveFileDialog { FileName = fileName, Filter = "BRARANIX TIME (*.adttime)|*.adttime", RestoreDirectory = true })
          if (save.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(save.FileName, content);
      }
    } catch (Exception ex) {
      // Any failure from the transfer, the checks or the file write is shown here unless the
      // window is gone.
      if (!IsDisposed && !Disposing) MessageBox.Show(this, ex.Message, Text);
    } finally { savingBackup = false; }
  }

  protected override async void OnShown(EventArgs e) {
    base.OnShown(e);
    try {
      var environment = await CoreWebView2Environment.CreateAsync(null, profile);
      // Each await may resume after the form has closed, so setup stops at that point.
      if (IsDisposed || Disposing) return;
      await view.EnsureCoreWebView2Async(environment);
      if (IsDisposed || Disposing) return;
      view.CoreWebView2.Settings.AreDevToolsEnabled = false;
      view.CoreWebView2.Settings.IsWebMessageEnabled = true;
      view.CoreWebView2.WebMessageReceived += (sender, args) => {
        // Messages are accepted only from this window's local root page.
        // Downloads are limited to a ticketed backup URL, not to all /api/ URLs.
        Uri source;
        // Only messages from the local origin's root path "/" are handled.
        if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) || !IsLocal(source) || source.AbsolutePath != "/") return;
        string message;
        // Messages that are not strings make this call throw ArgumentException, and they are
        // ignored.
        try { message = args.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
        if (message == "attendance-request-sound") {
          // The system sound plays instead if the wave file is missing or cannot be loaded.
          try { requestSound.Play(); } catch (InvalidOperationException) { SystemSounds.Asterisk.Play(); } catch (IOException) { SystemSounds.Asterisk.Play(); }
        } else if (message == "attendance-print") {
          BeginInvoke(new Action(() => {
            if (IsDisposed || Disposing) return;
            try { view.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
          }));
        } else {
          const string prefix = "/api/attendance/backup-download?ticket=";
          // The ticket must be exactly 48 lowercase hex characters. The \A and \z anchors also
          // reject a trailing newline.
          if (message == null || !message.StartsWith(prefix, StringComparison.Ordinal) || !Regex.IsMatch(message.Substring(prefix.Length), @"\A[0-9a-f]{48}\z")) return;
          // The relative path resolves against the initial page, so the download goes to the same
          // host and port.
          BeginInvoke(new Action(() => SaveAttendanceBackup(new Uri(initialPage, message))));
        }
      };
      view.CoreWebView2.NavigationStarting += (sender, args) => {
        Uri destination;
        // Navigation is cancelled if the URI does not parse or leaves the local origin.
        args.Cancel = !Uri.TryCreate(args.Uri, UriKind.Absolute, out destination) || !IsLocal(destination);
      };
      view.CoreWebView2.NewWindowRequested += (sender, args) => {
        // Setting Handled means WebView2 never opens its own pop-up, so requests not started by
        // the user are simply dropped.
        args.Handled = true;
        Uri destination;
        if (!args.IsUserInitiated || !Uri.TryCreate(args.Uri, UriKind.Absolute, out destination)) return;
        // The new window reuses this profile and so shares its cookies.
        if (IsLocal(destination)) new TimeDashboardWindow(destination, profile, Icon).Show(this);
        else if (destination.Scheme == Uri.UriSchemeHttps || destination.Scheme == Uri.UriSchemeHttp) {
          try { Process.Start(new ProcessStartInfo(destination.AbsoluteUri) { UseShellExecute = true }); }
          catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
        }
      };
      view.CoreWebView2.NavigationCompleted += (sender, args) => {
        if (args.IsSuccess) {
          status.Visible = false;
          view.Visible = true;
        } else if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) {
          status.Text = "BRARANIX TIME could not load its local dashboard. Close this window and open BRARANIX TIME again.";
          status.Visible = true;
          view.Visible = false;
        }
      };
      view.CoreWebView2.Navigate(initialPage.AbsoluteUri);
    } catch (Exception ex) {
      if (IsDisposed || Disposing) return;
      status.Text = ex is WebView2RuntimeNotFoundException
        ? "BRARANIX TIME requires the Microsoft Edge WebView2 Runtime. Install the runtime and reopen BRARANIX TIME."
        : "BRARANIX TIME could not start its embedded dashboard. " + ex.Message;
    }
  }

  protected override void OnFormClosed(FormClosedEventArgs e) {
    // The sound player is released when the window closes.
    requestSound.Dispose();
    base.OnFormClosed(e);
  }
}

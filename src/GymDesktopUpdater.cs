using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Desktop updates from the signed feed: {version, url, sha256, signature}, where signature is
/// RSA-SHA256 (base64) over "version\nurl\nsha256" made with the private half of
/// Web/update-public-key.xml. The installer is kept under &lt;data&gt;\updates and is started only
/// while it still matches the signed digest.
/// </summary>
internal sealed class GymDesktopUpdater : IDisposable
{
    const string Feed = "https://updates.example/downloads/time/latest.json";
    readonly string folder, publicKeyXml; readonly Version current; readonly Func<bool> automaticEnabled;
    // work serialises checks, downloads and installs; state guards the fields Status reads.
    readonly object work = new object(), state = new object();
    Timer timer;
    string phase = "idle", error = "", latest = "", url = "", sha256 = "", installer = "", checkedAt = "";
    int progress;

    public GymDesktopUpdater(string dataFolder, string publicKeyXml, Version current, Func<bool> automaticEnabled)
    {
        folder = Path.Combine(dataFolder, "updates"); this.publicKeyXml = publicKeyXml; this.current = current; this.automaticEnabled = automaticEnabled;
    }

    /// <summary>
    /// Checks a minute after start and then every six hours while automatic updates are on. The
    /// setting is read before work is taken, so a request holding the server lock never waits on it.
    /// </summary>
    public void Start()
    {
        timer = new Timer(_ => { if (automaticEnabled()) Check(true); }, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));
    }

    /// <summary>
    /// Reads and verifies the feed. A failure is kept in Status; only a check the admin asked for
    /// (automatic false) also throws it.
    /// </summary>
    public void Check(bool automatic)
    {
        lock (work)
        {
            string before = Phase;
            Set("checking", 0);
            try
            {
                string text;
                using (var response = Request(Feed).GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) text = reader.ReadToEnd();
                var feed = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                string version = Field(feed, "version"), address = Field(feed, "url"), digest = Field(feed, "sha256"), signature = Field(feed, "signature");
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKeyXml);
                    byte[] signed;
                    try { signed = Convert.FromBase64String(signature); } catch (FormatException) { signed = new byte[0]; }
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(version + "\n" + address + "\n" + digest), CryptoConfig.MapNameToOID("SHA256"), signed)) throw new Exception("The update feed signature is invalid.");
                }
                if (!Version.TryParse(version, out var offered)) throw new Exception("The update feed is invalid.");
                lock (state)
                {
                    // An installer already downloaded for this same signed version stays ready.
                    bool ready = before == "downloaded" && version == latest && digest == sha256 && File.Exists(installer);
                    if (!ready) installer = "";
                    latest = version; url = address; sha256 = digest; checkedAt = DateTime.UtcNow.ToString("o");
                    phase = offered <= current ? "current" : ready ? "downloaded" : "available"; progress = ready ? 100 : 0;
                }
            }
            catch (Exception ex)
            {
                lock (state) latest = url = sha256 = installer = "";
                var failure = Fail("idle", ex);
                if (!automatic) throw failure;
            }
        }
    }

    public object Status()
    {
        lock (state) return new { currentVersion = current.ToString(3), latestVersion = latest, phase, progress, error, checkedAt };
    }

    /// <summary>
    /// Fetches the installer the feed names and keeps it only when its SHA-256 matches the feed.
    /// </summary>
    public void Download()
    {
        lock (work)
        {
            string address, digest;
            lock (state) { if (phase != "available" && phase != "downloaded") throw new Exception("Check for updates first."); address = url; digest = sha256; }
            Set("downloading", 0);
            string file = Path.Combine(folder, Path.GetFileName(new Uri(address).AbsolutePath)), temp = file + ".tmp";
            try
            {
                Directory.CreateDirectory(folder);
                using (var response = Request(address).GetResponse()) using (var input = response.GetResponseStream()) using (var output = File.Create(temp))
                {
                    long total = response.ContentLength, done = 0; var buffer = new byte[81920]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { output.Write(buffer, 0, read); done += read; if (total > 0) lock (state) progress = (int)(done * 99 / total); }
                }
                if (Digest(temp) != digest) throw new Exception("The downloaded update does not match the signed feed.");
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
                lock (state) { installer = file; phase = "downloaded"; progress = 100; }
            }
            catch (Exception ex) { try { File.Delete(temp); } catch { } lock (state) installer = ""; throw Fail("available", ex); }
        }
    }

    /// <summary>
    /// Starts the downloaded installer once confirmed, after checking its digest again. It gets
    /// this process id so it can set GymDesktop.InstallerExitSignal; outside Windows the script
    /// runs through /bin/sh.
    /// </summary>
    public object Install(bool confirmed, bool launch)
    {
        lock (work)
        {
            string file, version, digest;
            lock (state) { if (phase != "downloaded") throw new Exception("Download the update first."); file = installer; version = latest; digest = sha256; }
            if (!confirmed) throw new Exception("Confirm installing BRARANIX TIME " + version + ".");
            if (!File.Exists(file) || Digest(file) != digest) { lock (state) { installer = ""; phase = "available"; progress = 0; } throw new Exception("The downloaded update does not match the signed feed. Download it again."); }
            if (launch)
            {
                string arguments = "--parent " + Process.GetCurrentProcess().Id;
                var start = Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(file, arguments) : new ProcessStartInfo("/bin/sh", "\"" + file + "\" " + arguments) { UseShellExecute = false };
                using (Process.Start(start)) { }
                Set("installing", 100);
            }
            return Status();
        }
    }

    public void Dispose() { timer?.Dispose(); }

    string Phase { get { lock (state) return phase; } }
    void Set(string next, int percent) { lock (state) { phase = next; progress = percent; error = ""; } }

    /// <summary>
    /// Records the failure and returns the exception to throw; network errors get a plain message.
    /// </summary>
    Exception Fail(string next, Exception ex)
    {
        var reported = ex is WebException ? new Exception("Cannot reach the BRARANIX update server. Check the Internet connection and try again.") : ex;
        lock (state) { phase = next; progress = 0; error = reported.Message; }
        return reported;
    }

    HttpWebRequest Request(string address)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(GymServer.ServiceAddress(address));
        request.UserAgent = "BRARANIX-TIME/" + current; request.AllowAutoRedirect = false; request.Timeout = 60000; request.ReadWriteTimeout = 60000;
        return request;
    }

    static string Field(Dictionary<string, object> feed, string name)
    {
        if (feed == null || !feed.TryGetValue(name, out var value) || !(value is string)) throw new Exception("The update feed is invalid.");
        return (string)value;
    }

    static string Digest(string file)
    {
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}

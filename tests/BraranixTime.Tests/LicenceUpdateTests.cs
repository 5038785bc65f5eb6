/*
 * Drives TestServer through the licence lock, activation refusals, update check, download, digest
 * checks and install, and the maintenance backup and reset. Most tests open VendorServices to
 * answer for the vendor side and SignedIn to get a server with one admin account logged in, and
 * both are disposed when the using block ends. Refusals are read either from 400 replies through
 * Error or from the exceptions that Licensed throws. The activation test runs
 * BraranixMachineLicenseBinding.Check inside child AppDomains and passes its inputs and results
 * through domain data slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class LicenceUpdateTests
{
    /// <summary>
    /// This is the three-part major.minor.build form that the update status reports as
    /// currentVersion.
    /// </summary>
    static readonly string Version = typeof(Program).Assembly.GetName().Version.ToString(3);

    /// <summary>
    /// Demo servers are returned without an account or login. Otherwise first-run setup creates the
    /// admin, then the login follows, and each step must answer 200 or the test stops here.
    /// </summary>
    static TestServer SignedIn(bool demo = false)
    {
        var app = new TestServer(demo);
        if (demo) return app;
        Assert.Equal(200, app.Post("/api/setup", new { name = "admin", password = "correct horse", confirmation = "correct horse", skipRecovery = "true" }).Status);
        Assert.Equal(200, app.Post("/api/login", new { name = "admin", password = "correct horse" }).Status);
        return app;
    }

    /// <summary>
    /// Asserts that the refusal came back as HTTP 400 and returns its JSON error text. Any other
    /// status fails the test before the cast.
    /// </summary>
    static string Error(Response response) { Assert.Equal(400, response.Status); return (string)response.Json["error"]; }

    [Fact]
    public void UnlicensedStudioIsLockedAndBadCodesAreRefusedLocally()
    {
        using (var services = new VendorServices())
        using (var app = SignedIn())
        {
            // The member is added straight to the store with dates that make it current. An empty
            // members list in state then shows that the lock hides existing data.
            app.Db.members.Add(new Member { id = "7", name = "Locked Member", start = "2026-01-01T00:00", end = "2099-01-01T00:00" });
            var state = app.Post("/api/state", new { }).Json;
            Assert.Empty((System.Collections.IEnumerable)state["members"]);
            Assert.Equal(false, ((Dictionary<string, object>)state["license"])["active"]);
            // Locked routes report activationRequired. The gym save is refused with 400 and the
            // same flag even for an empty body.
            var attendance = app.Post("/api/attendance/state", new { }).Json;
            Assert.Equal(true, attendance["activationRequired"]);
            var other = app.Post("/api/gym/save", new { });
            Assert.Equal(400, other.Status); Assert.Equal(true, other.Json["activationRequired"]);

            // A code that does not match the letters-and-digits pattern gets the format message,
            // while the lowercase but well-shaped code gets the invalid message. The empty request
            // list afterwards shows that neither attempt reached the activation service.
            Assert.Equal("Enter 3 English letters followed by 5 digits.", Error(app.Post("/api/license", new { code = "AB-1234" })));
            Assert.Equal("Invalid activation code.", Error(app.Post("/api/license", new { code = "abc12345" })));
            Assert.Equal("[]", services.Get("/_stub/activation/requests"));
            Assert.False(File.Exists(Path.Combine(app.Data, "braranix-license.txt")));
            // GymLicenseStatus is called by name to confirm the server's own licence state also
            // stayed inactive.
            Assert.Equal(false, app.Call<Dictionary<string, object>>("GymLicenseStatus")["active"]);
        }
    }

    /// <summary>
    /// No code is made here, so GymActivate cannot reach the network; the binding is called
    /// directly with text it only hashes. Mono has no HKLM machine identity or NIC class keys, so
    /// a fresh AppDomain reads a temporary Mono registry (MONO_REGISTRY_PATH) holding them.
    /// </summary>
    [Fact]
    public void ActivationServiceRefusalReachesTheBinding()
    {
        // The registry folder becomes the registry root for the child domains. The other folder
        // holds a separate licence folder for each attempt.
        string registry = TestServer.NewFolder(), folder = TestServer.NewFolder();
        // Picks an Ethernet adapter with a six-byte, non-zero MAC whose first byte has its low bit
        // clear. Its Id is written into the registry NIC entry, and First throws, failing the
        // test, if the host has no such adapter.
        var adapter = NetworkInterface.GetAllNetworkInterfaces().First(a => a.NetworkInterfaceType == NetworkInterfaceType.Ethernet && a.GetPhysicalAddress().GetAddressBytes().Length == 6 && (a.GetPhysicalAddress().GetAddressBytes()[0] & 1) == 0 && a.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0));
        // This is set for the whole process before the domains are created, and cleared in finally
        // so later tests use the normal registry path.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        try
        {
            using (var services = new VendorServices())
            {
                // The first attempt uses a fresh machine GUID and text the service refuses. Check
                // throws, and its message comes back as the result string.
                Assert.Equal("Cannot register this license with BRARANIX. Check the Internet connection and Windows time, then try again.", ActivateElsewhere(adapter.Id, Guid.NewGuid(), Path.Combine(folder, "first")));
                // Single fails unless exactly one activation request has reached the service at
                // this point.
                var request = GymServer.Json().Deserialize<List<Dictionary<string, object>>>(services.Get("/_stub/activation/requests")).Single();
                Assert.Equal("activate", request["action"]);
                // The request's licenseHash is the lowercase hex SHA-256 of the UTF-8 licence
                // text, computed here the same way for comparison.
                using (var sha = SHA256.Create()) Assert.Equal(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("NOT A LICENCE"))).Replace("-", "").ToLowerInvariant(), request["licenseHash"]);
                // The same text from another machine identity gets the device-mismatch reply.
                Assert.Equal("This activation code is already linked to another computer. Contact BRARANIX.", ActivateElsewhere(adapter.Id, Guid.NewGuid(), Path.Combine(folder, "second")));
                // The refused first attempt leaves no machine-grants folder in its licence folder.
                Assert.False(Directory.Exists(Path.Combine(folder, "first", "machine-grants")));
            }
        }
        finally { Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null); Directory.Delete(registry, true); Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Runs ActivateHere in a new AppDomain that copies the current setup, and reads the result
    /// back from the domain's data slots. Unloading in finally discards the domain even if the
    /// callback throws.
    /// </summary>
    static string ActivateElsewhere(string adapter, Guid machine, string folder)
    {
        var domain = AppDomain.CreateDomain("activation", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("adapter", adapter); domain.SetData("machine", machine.ToString()); domain.SetData("folder", folder);
            domain.DoCallBack(ActivateHere);
            return (string)domain.GetData("result");
        }
        finally { AppDomain.Unload(domain); }
    }

    /// <summary>
    /// Runs inside the child domain. It writes the machine GUID and a NIC class entry into the
    /// 64-bit local-machine view that the binding reads.
    /// </summary>
    static void ActivateHere()
    {
        var domain = AppDomain.CurrentDomain;
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            using (var crypto = machine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography")) crypto.SetValue("MachineGuid", (string)domain.GetData("machine"));
            using (var nic = machine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\0001")) { nic.SetValue("NetCfgInstanceId", (string)domain.GetData("adapter")); nic.SetValue("PnPInstanceId", @"PCI\VEN_8086&DEV_100E"); }
        }
        // Success or any exception is turned into a plain string in the result slot, so only text
        // crosses back to the parent domain.
        try { BraranixMachineLicenseBinding.Check("NOT A LICENCE", BraranixShortLicense.AttendanceProduct, (string)domain.GetData("folder"), 0, true, DateTime.UtcNow, null); domain.SetData("result", "accepted"); }
        catch (Exception error) { domain.SetData("result", error.Message); }
    }

    [Fact]
    public void UpdateIsCheckedDownloadedAndInstalled()
    {
        using (new VendorServices())
        using (var app = SignedIn())
        {
            // Install is refused before any download has happened.
            Assert.Equal("Download the update first.", Error(app.Post("/api/update/install", new { confirmed = "yes" })));
            var status = app.Post("/api/update/check", new { }).Json;
            var next = typeof(Program).Assembly.GetName().Version;
            // The feed offers one build above the running assembly, so running 2.4.7 makes the
            // latest version 2.4.8.
            Assert.Equal("available", status["phase"]); Assert.Equal(Version, status["currentVersion"]); Assert.Equal(next.Major + "." + next.Minor + "." + (next.Build + 1), status["latestVersion"]);
            Assert.Equal("downloaded", app.Post("/api/update/download", new { }).Json["phase"]);
            // Downloads land in the data folder's updates directory as a .sh file named after the
            // latest version.
            string installer = Path.Combine(app.Data, "updates", "BRARANIX-TIME-Setup-" + status["latestVersion"] + ".sh");
            Assert.True(File.Exists(installer));
            // Install with confirmed=no is refused with a confirmation prompt and must not start
            // the installer.
            Assert.StartsWith("Confirm installing", Error(app.Post("/api/update/install", new { confirmed = "no" })));
            Assert.False(File.Exists(installer + ".ran"));
            Assert.Equal("installing", app.Post("/api/update/install", new { confirmed = "yes" }).Json["phase"]);
            // The installer runs without blocking the request, so the test polls up to 100 times
            // at 100 ms, about ten seconds, for the marker file it writes.
            for (int i = 0; i < 100 && !File.Exists(installer + ".ran"); i++) Thread.Sleep(100);
            // The installer receives --parent with this process id, and the marker file records
            // it.
            Assert.Contains("installer ran: --parent " + System.Diagnostics.Process.GetCurrentProcess().Id, File.ReadAllText(installer + ".ran"));
        }
    }

    [Fact]
    public void FeedSignatureAndInstallerDigestAreVerified()
    {
        using (var services = new VendorServices())
        using (var app = SignedIn())
        {
            // With the feed signature broken, check answers 400 and status falls back to idle with
            // an empty latest version, keeping the error.
            services.Get("/_stub/updates/break?what=signature");
            Assert.Equal("The update feed signature is invalid.", Error(app.Post("/api/update/check", new { })));
            var status = app.Post("/api/update/status", new { }).Json;
            Assert.Equal("idle", status["phase"]); Assert.Equal("", status["latestVersion"]); Assert.Equal("The update feed signature is invalid.", status["error"]);
            Assert.Equal("Check for updates first.", Error(app.Post("/api/update/download", new { })));

            // With the signature fixed but the installer body broken, check succeeds, yet the
            // download fails its digest check and leaves no file in updates.
            services.Get("/_stub/updates/fix"); services.Get("/_stub/updates/break?what=installer");
            Assert.Equal("available", app.Post("/api/update/check", new { }).Json["phase"]);
            Assert.Equal("The downloaded update does not match the signed feed.", Error(app.Post("/api/update/download", new { })));
            Assert.Empty(Directory.GetFiles(Path.Combine(app.Data, "updates")));

            // An installer changed on disk after its download is not started.
            services.Get("/_stub/updates/fix");
            Assert.Equal("downloaded", app.Post("/api/update/download", new { }).Json["phase"]);
            string installer = Directory.GetFiles(Path.Combine(app.Data, "updates")).Single();
            // Appending to the file after download changes its digest, so install checks the file
            // again and refuses to run it.
            File.AppendAllText(installer, "echo changed\n");
            Assert.Equal("The downloaded update does not match the signed feed. Download it again.", Error(app.Post("/api/update/install", new { confirmed = "yes" })));
            Assert.False(File.Exists(installer + ".ran"));
        }
    }

    [Fact]
    public void AutomaticCheckKeepsItsFailureInStatus()
    {
        using (var services = new VendorServices())
        using (var app = SignedIn())
        {
            // Saving the preference needs the licence; with automatic updates on, a check keeps its
            // failure in Status instead of failing the request.
            Assert.Equal(true, app.Post("/api/update/preferences", new { save = "yes", automatic = "true" }).Json["activationRequired"]);
            // The store flag is set directly because the preference save above was refused without
            // a licence.
            app.Db.automaticUpdates = true;
            services.Get("/_stub/updates/break?what=signature");
            // With automatic updates on, the failing check answers normally and leaves its error
            // in status.
            var status = app.Post("/api/update/check", new { }).Json;
            Assert.Equal("idle", status["phase"]); Assert.Equal("The update feed signature is invalid.", status["error"]);
        }
    }

    [Fact]
    public void InstallIsRefusedInDemoAndForOnlineUsers()
    {
        // A demo server refuses install with a message of its own.
        using (var demo = SignedIn(demo: true))
            Assert.Equal("Install updates from the live Windows application.", Error(demo.Post("/api/update/install", new { confirmed = "yes" })));
        using (var app = new TestServer())
        {
            // An admin-role session whose name has the online: prefix and that never expires is
            // still refused for install.
            var online = new Session { name = "online:owner", role = "admin", expires = DateTime.MaxValue };
            var error = Assert.Throws<Exception>(() => app.Licensed("/api/update/install", new { confirmed = "yes" }, online));
            Assert.Equal("Install updates from the Windows computer running BRARANIX TIME.", error.Message);
        }
    }

    [Fact]
    public void BackupReturnsTheStore()
    {
        using (var app = SignedIn())
        {
            // Backup returns gym.bin byte for byte, in base64, under a file name ending in
            // .adtgym.
            var backup = app.Post("/api/maintenance/backup", new { }).Json;
            Assert.EndsWith(".adtgym", (string)backup["fileName"]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(app.Data, "gym.bin")), Convert.FromBase64String((string)backup["base64"]));
        }
    }

    [Fact]
    public void ResetNeedsItsConfirmationAndKeepsASafetyCopy()
    {
        using (var app = new TestServer())
        {
            app.Post("/api/setup", new { name = "admin", password = "correct horse", confirmation = "correct horse", skipRecovery = "true" });
            app.Db.attendance.employees.Add(new Employee { id = "41", name = "Reset Person" });
            // Both reset routes need the exact uppercase phrase. The lowercase phrase is refused
            // and the employee stays.
            foreach (var path in new[] { "/api/maintenance/reset", "/api/attendance/reset" })
                Assert.Equal("Type RESET BRARANIX TIME to confirm.", Assert.Throws<Exception>(() => app.Licensed(path, new { confirmation = "reset braranix time" })).Message);
            Assert.Single(app.Db.attendance.employees);

            // A correct reset empties the attendance employees but keeps the one account, and
            // writes a safety copy under reset-safety named by backupName.
            var reset = app.LicensedJson("/api/attendance/reset", new { confirmation = "RESET BRARANIX TIME" });
            Assert.Empty(app.Db.attendance.employees);
            Assert.Single(app.Db.accounts);
            // The copy is placed as gym.bin in a new folder and opened by a second server, which
            // shows it holds the data from before the reset.
            string copy = Path.Combine(app.Data, "reset-safety", (string)reset["backupName"]), restored = TestServer.NewFolder();
            Directory.CreateDirectory(restored); File.Copy(copy, Path.Combine(restored, "gym.bin"));
            using (var before = new TestServer(data: restored)) Assert.Equal("Reset Person", before.Db.attendance.employees.Single().name);
        }
    }
}

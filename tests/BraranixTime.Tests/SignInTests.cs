/*
 * Drives setup, sign-in, lockout, email recovery, start-fresh, demo mode and staff permissions
 * against an in-process TestServer. Private server members are reached by reflection through Field
 * and Call, and through the gymRecovery field. Mail codes are read back from a relay stub's
 * /_stub/relay endpoints, or from .eml files written by an SMTP stub process. TrustedRoot trusts
 * that SMTP stub's CA for the length of one run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Xunit;

public class SignInTests
{
    /// <summary>
    /// The pattern captures the first run of exactly six digits that stands alone in a mail's text.
    /// </summary>
    const string Password = "first-password", Code = "\\b(\\d{6})\\b";

    /// <summary>
    /// An empty recoveryEmail sends skipRecovery, and any other value sends the address. The tests
    /// later clear Cookies whenever they need to act signed out.
    /// </summary>
    static TestServer WithAdmin(string recoveryEmail = "")
    {
        var app = new TestServer();
        var setup = app.Post("/api/setup", recoveryEmail == "" ? (object)new { name = "Admin", password = Password, confirmation = Password, skipRecovery = "true" }
            : new { name = "Admin", password = Password, confirmation = Password, recoveryEmail = recoveryEmail });
        Assert.Equal(200, setup.Status);
        return app;
    }

    /// <summary>What a licensed install gets from RecoverySettings: the relay with its licence code.</summary>
    static void RelayWithLicence(TestServer app)
    {
        // Replaces the server's private gymRecovery field, so later recovery calls go through the
        // relay with a stored licence. It must run after the server exists, and it changes that
        // server in place.
        typeof(GymServer).GetField("gymRecovery", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(app.Server, new GymEmailRecovery(() => new GymRecoveryMailSettings { enabled = true, relay = true, license = "LICENCE-AS-STORED" }));
    }

    /// <summary>
    /// Returns the code the relay stub recorded last for this address.
    /// </summary>
    static string RelayCode(VendorServices relay, string email) { return (string)TestServer.Json(relay.Get("/_stub/relay/last?email=" + email))["code"]; }

    [Fact]
    public void SetupSignInRememberRestartAndSignOut()
    {
        // The mixed-case address is saved lowercased, and only as pending, until it is verified.
        var app = WithAdmin("Owner@Example.com");
        try
        {
            Assert.Equal("Admin already exists.", app.Post("/api/setup", new { name = "other", password = Password, confirmation = Password, skipRecovery = "true" }).Json["error"]);
            Assert.Equal("owner@example.com", app.Db.accounts.Single().pendingRecoveryEmail);
            app.Cookies = "";
            Assert.Equal(401, app.Post("/api/state", null).Status);
            // The name is trimmed and compared without case, so " ADMIN " signs in as admin.
            Assert.Equal(200, app.Post("/api/login", new { name = " ADMIN ", password = Password, remember = true }).Status);
            string remembered = app.Cookies;
            Assert.Contains("braranix_time_remember=", remembered);
            // Only the server is disposed and the data folder is kept. A new server on the same
            // data must then accept the remember cookie, which shows the token outlives a restart.
            app.Server.Dispose();

            var restarted = new TestServer(data: app.Data) { Cookies = remembered };
            app = restarted;
            var state = app.Post("/api/state", null);
            Assert.Equal(200, state.Status);
            Assert.Equal("admin", ((Dictionary<string, object>)state.Json["user"])["name"]);
            Assert.Equal(200, app.Post("/api/logout", null).Status);
            // Logging out must end the remember token on the server. Sending the old cookie again
            // then gives 401.
            app.Cookies = remembered;
            Assert.Equal(401, app.Post("/api/state", null).Status);
        }
        finally { app.Dispose(); }
    }

    [Fact]
    public void FiveWrongPasswordsLockTheNameForFiveMinutes()
    {
        using (var app = WithAdmin())
        {
            // Each of the five wrong passwords gets the generic error. The sixth attempt is
            // refused even with the right password.
            for (int i = 0; i < 5; i++) Assert.Equal("Incorrect username or password.", app.Post("/api/login", new { name = "admin", password = "wrong-password" }).Json["error"]);
            Assert.Equal("Too many attempts. Wait five minutes.", app.Post("/api/login", new { name = "admin", password = Password }).Json["error"]);
            // Once the window has passed, the right password signs in and clears the count.
            var failures = app.Field<Dictionary<string, Tuple<int, DateTime>>>("failures");
            // Setting the stored time one second in the past makes the lock count as ended, with
            // no five-minute wait.
            failures["admin"] = Tuple.Create(5, DateTime.UtcNow.AddSeconds(-1));
            Assert.Equal(200, app.Post("/api/login", new { name = "admin", password = Password }).Status);
            Assert.False(failures.ContainsKey("admin"));
        }
    }

    [Fact]
    public void ADisabledAccountIsRefusedLikeAWrongPassword()
    {
        using (var app = WithAdmin())
        {
            // The account is built through the private PasswordAccount with its last argument
            // false. A correct password then gets the same text as a wrong one, and no session is
            // made even with remember set.
            app.Db.accounts.Add(app.Call<Account>("PasswordAccount", "supervisor", Password, "operator", false));
            app.Cookies = "";
            Assert.Equal("Incorrect username or password.", app.Post("/api/login", new { name = "supervisor", password = Password, remember = true }).Json["error"]);
            Assert.Equal(401, app.Post("/api/state", null).Status);
        }
    }

    [Fact]
    public void WithoutLicenceOrSmtpRecoveryCannotSend()
    {
        using (var relay = new VendorServices())
        using (var app = WithAdmin("owner@example.com"))
        {
            // Neither a licensed relay nor SMTP is configured, so both the status and profile
            // endpoints report not ready.
            Assert.Equal(false, app.Post("/api/recovery/status", null).Json["ready"]);
            Assert.Equal(false, app.Post("/api/recovery/profile", null).Json["ready"]);
            string refused = "Activate your license before using email recovery.";
            // The same answer whether or not the address matches the account.
            Assert.Equal(refused, app.Post("/api/recovery/send", new { purpose = "reset", name = "admin", email = "owner@example.com" }).Json["error"]);
            Assert.Equal(refused, app.Post("/api/recovery/send", new { purpose = "reset", name = "admin", email = "someone@example.com" }).Json["error"]);
            Assert.Equal(refused, app.Post("/api/start-fresh/send", new { email = "new@example.com" }).Json["error"]);
            // An empty list proves the relay stub received nothing from any of the three refused
            // requests.
            Assert.Equal("[]", relay.Get("/_stub/relay/sent"));
        }
    }

    [Fact]
    public void EnrollRecoveryEmailWithRelayCode()
    {
        using (var relay = new VendorServices())
        using (var app = WithAdmin())
        {
            RelayWithLicence(app);
            Assert.Equal(true, app.Post("/api/recovery/profile", null).Json["ready"]);
            // The address is trimmed and lowercased before sending. The challengeId is 64 hex
            // characters.
            var sent = app.Post("/api/recovery/send", new { purpose = "enroll", email = " Owner@Example.com " }).Json;
            Assert.Matches("^[0-9a-f]{64}$", (string)sent["challengeId"]);
            var mail = TestServer.Json(relay.Get("/_stub/relay/last?email=owner@example.com"));
            Assert.Equal("LICENCE-AS-STORED", mail["license"]);
            // A wrong code does not use up the challenge: the right code still enrolls just after
            // it.
            var wrong = app.Post("/api/recovery/enroll", new { email = "owner@example.com", challengeId = sent["challengeId"], code = "x" });
            Assert.Equal("Invalid or expired verification code.", wrong.Json["error"]);
            var enrolled = app.Post("/api/recovery/enroll", new { email = "owner@example.com", challengeId = sent["challengeId"], code = mail["code"] });
            Assert.Equal("owner@example.com", enrolled.Json["email"]);
            Assert.Equal("owner@example.com", app.Db.accounts.Single().recoveryEmail);
            // Single use.
            Assert.Equal("Invalid or expired verification code.", app.Post("/api/recovery/enroll", new { email = "owner@example.com", challengeId = sent["challengeId"], code = mail["code"] }).Json["error"]);
        }
    }

    [Fact]
    public void ResetPasswordWithCodeMailedThroughSmtp()
    {
        // The SMTP stub writes each message as an .eml file into this folder, along with its
        // ca.pem.
        string store = TestServer.NewFolder();
        using (var smtp = new StubProcess("smtp/server.py", "--store", store, "--user", "mailer", "--password", "mail-secret"))
        using (var app = WithAdmin("owner@example.com"))
        {
            // The CA must be trusted before any mail is sent, and it is removed again in the
            // finally block.
            var trust = new TrustedRoot(Path.Combine(store, "ca.pem"));
            try
            {
                // SMTP settings are set straight on the stored data, with no relay.
                app.Db.recoveryMail = new GymRecoveryMailSettings { enabled = true, host = "localhost", port = smtp.Port, username = "mailer", password = "mail-secret", from = "time@example.com" };
                app.Cookies = "";
                Assert.Equal(true, app.Post("/api/recovery/status", null).Json["ready"]);
                // An address that is not the account's gets the same reply, and no mail.
                var decoy = app.Post("/api/recovery/send", new { purpose = "reset", name = "admin", email = "other@example.com" }).Json;
                Assert.Equal("If the account and email match, a recovery code has been sent.", decoy["message"]);
                Assert.Matches("^[0-9a-f]{64}$", (string)decoy["challengeId"]);
                var sent = app.Post("/api/recovery/send", new { purpose = "reset", name = "admin", email = "owner@example.com" }).Json;
                Assert.Equal(decoy["message"], sent["message"]);
                var files = Directory.GetFiles(store, "*.eml");
                Assert.Single(files);
                string message = File.ReadAllText(files[0]);
                Assert.Contains("X-Envelope-To: owner@example.com", message);
                // The code is group 1 of the six-digit pattern found in the raw message text.
                string code = Regex.Match(message, Code).Groups[1].Value;
                // The code is traded for a resetToken, and that token can reset the password only
                // once. The second reset gets the code error.
                var granted = app.Post("/api/recovery/verify-reset", new { name = "admin", email = "owner@example.com", challengeId = sent["challengeId"], code = code }).Json;
                var reset = new { name = "admin", email = "owner@example.com", resetToken = granted["resetToken"], password = "second-password", confirmation = "second-password" };
                Assert.Equal("Password reset. Sign in with your new password.", app.Post("/api/recovery/reset", reset).Json["message"]);
                Assert.Equal("Invalid or expired verification code.", app.Post("/api/recovery/reset", reset).Json["error"]);
                Assert.Equal(200, app.Post("/api/login", new { name = "admin", password = "second-password" }).Status);
                // The recovery address is still set after a password reset.
                Assert.Equal("owner@example.com", app.Db.accounts.Single().recoveryEmail);
            }
            finally { trust.Dispose(); Directory.Delete(store, true); }
        }
    }

    [Fact]
    public void StartFreshKeepsOldDataAsBackup()
    {
        using (var relay = new VendorServices())
        using (var app = WithAdmin("owner@example.com"))
        {
            RelayWithLicence(app);
            app.Cookies = "";
            // The account's own address matches in any case, and the reply points to recovery
            // instead of starting fresh.
            var used = app.Post("/api/start-fresh/send", new { email = "OWNER@example.com" }).Json;
            Assert.Equal(true, used["alreadyUsed"]); Assert.Equal(true, used["canRecover"]);
            var sent = app.Post("/api/start-fresh/send", new { email = "new@example.com" }).Json;
            var body = new { confirmed = true, name = "newadmin", password = "new-password", confirmation = "new-password", email = "new@example.com", challengeId = sent["challengeId"], code = RelayCode(relay, "new@example.com") };
            var fresh = app.Post("/api/start-fresh", body).Json;
            // The old data is copied to a backup folder next to the data folder. It is deleted in
            // the finally block so it does not build up across runs.
            string backup = Path.Combine(Path.GetDirectoryName(app.Data), (string)fresh["backupName"]);
            try
            {
                Assert.True(File.Exists(Path.Combine(backup, "gym.bin")));
                Assert.Equal("newadmin", app.Db.accounts.Single().name);
                Assert.Equal("new@example.com", app.Db.accounts.Single().recoveryEmail);
                Assert.Equal(200, app.Post("/api/login", new { name = "newadmin", password = "new-password" }).Status);
                // The previous admin no longer exists after the fresh start.
                Assert.Equal("Incorrect username or password.", app.Post("/api/login", new { name = "admin", password = Password }).Json["error"]);
            }
            finally { Directory.Delete(backup, true); }
        }
    }

    [Fact]
    public void CodesExpireAfterTenMinutesAndStopAfterFiveWrongTries()
    {
        using (var relay = new VendorServices())
        {
            // The recovery object is used directly, with an explicit now, so expiry can be tested
            // without waiting.
            var recovery = new GymEmailRecovery(() => new GymRecoveryMailSettings { enabled = true, relay = true, license = "LICENCE" });
            var now = DateTime.UtcNow;
            string late = recovery.Send("a@example.com", "reset", "bind", true, now);
            // A code used exactly ten minutes after sending is refused, while at nine minutes it
            // is accepted.
            Assert.Throws<Exception>(() => recovery.Consume(late, "a@example.com", "reset", "bind", RelayCode(relay, "a@example.com"), now.AddMinutes(10)));
            string tried = recovery.Send("b@example.com", "reset", "bind", true, now); string code = RelayCode(relay, "b@example.com");
            // A wrong purpose gets the same message as a wrong code. That attempt, the three bad
            // codes and the wrong binding make five failures, after which even the right code is
            // refused.
            Assert.Equal("Invalid or expired verification code.", Assert.Throws<Exception>(() => recovery.Consume(tried, "b@example.com", "enroll", "bind", code, now)).Message);
            for (int i = 0; i < 3; i++) Assert.Throws<Exception>(() => recovery.Consume(tried, "b@example.com", "reset", "bind", "000000x", now));
            Assert.Throws<Exception>(() => recovery.Consume(tried, "b@example.com", "reset", "other", code, now));
            Assert.Throws<Exception>(() => recovery.Consume(tried, "b@example.com", "reset", "bind", code, now));
            string kept = recovery.Send("c@example.com", "reset", "bind", true, now);
            // The address matches in any case, and Consume returns the lowercased form.
            Assert.Equal("c@example.com", recovery.Consume(kept, "C@example.com", "reset", "bind", RelayCode(relay, "c@example.com"), now.AddMinutes(9)));
            // Only a bare address is accepted. Display-name forms and blank input throw.
            Assert.Throws<Exception>(() => GymEmailRecovery.Email("Name <a@example.com>"));
            Assert.Throws<Exception>(() => GymEmailRecovery.Email(" "));
        }
    }

    [Fact]
    public void DemoSkipsSetupAndRefusesStartFresh()
    {
        using (var app = new TestServer(demo: true))
        {
            // In demo mode, setup and login answer with an empty JSON object.
            Assert.Equal("{}", app.Post("/api/setup", new { name = "admin" }).Text);
            Assert.Equal("{}", app.Post("/api/login", new { name = "admin", password = "x" }).Text);
            Assert.Equal("Use first-time setup to create the administrator account.", app.Post("/api/start-fresh/send", new { email = "a@example.com" }).Json["error"]);
        }
    }

    [Fact]
    public void StaffAccountsGetTheirPagesAndLoseSessionsWhenChangedOrSignedOut()
    {
        using (var app = WithAdmin())
        {
            // Without a licence, saving a user only returns activationRequired.
            Assert.True(app.Post("/api/user/save", new { name = "clerk", role = "user", enabled = "true", password = "clerk-password" }).Json.ContainsKey("activationRequired"));
            // Duplicate permissions are dropped, and the server sets the order: doors, search,
            // doors comes back as search, doors. The name is lowercased, so "Clerk" later signs in
            // as clerk.
            var saved = app.LicensedJson("/api/user/save", new { name = "Clerk", role = "user", enabled = "true", password = "clerk-password", permissions = new[] { "doors", "search", "doors" } });
            Assert.Equal(new object[] { "search", "doors" }, (object[])((System.Collections.ArrayList)saved["permissions"]).ToArray());
            app.Cookies = "";
            Assert.Equal(200, app.Post("/api/login", new { name = "clerk", password = "clerk-password" }).Status);
            string clerkCookies = app.Cookies;
            // Current resolves a session from a cookie string. It returns null once that session
            // has ended.
            var clerk = app.Call<Session>("Current", clerkCookies);
            Assert.True(app.Call<bool>("AuthorizePageOperation", "/api/doors/list", clerk));
            // The clerk has no member permission, so saving a member throws with the
            // page-permission message.
            Assert.Equal("Your account does not have permission for this page.", Assert.Throws<Exception>(() => app.Licensed("/api/member/save", new { }, clerk)).Message);
            var state = app.LicensedJson("/api/state", new { }, clerk);
            // A user-role session gets no user list and an empty history.
            Assert.Null(state["users"]); Assert.Empty((System.Collections.ArrayList)state["history"]);
            // Signing out ends the staff session itself, not only the browser's cookie.
            Assert.Equal(200, app.Post("/api/logout", null).Status);
            Assert.Null(app.Call<Session>("Current", clerkCookies));
            app.Cookies = "";
            app.Post("/api/login", new { name = "clerk", password = "clerk-password" });
            clerkCookies = app.Cookies;
            // Saving the clerk with a different role ends the session the clerk opened just above.
            app.Licensed("/api/user/save", new { name = "clerk", role = "reading", enabled = "true", password = "" });
            Assert.Null(app.Call<Session>("Current", clerkCookies));
        }
    }
}

/// <summary>
/// A stand-in's CA in the CurrentUser Root store for one test. Mono's TLS reads that store in its
/// newer layout, which only Mono.Security writes.
/// </summary>
sealed class TrustedRoot : IDisposable
{
    /// <summary>
    /// The suffix makes Type.GetType look for the types in the Mono.Security assembly by its strong
    /// name.
    /// </summary>
    const string MonoSecurity = ", Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
    /// <summary>
    /// ca is kept so that the same certificate can be removed later. monoRoots and monoCa stay null
    /// when Mono.Security cannot be loaded.
    /// </summary>
    readonly X509Certificate2 ca; readonly X509Store roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser); readonly object monoRoots, monoCa;

    public TrustedRoot(string pem)
    {
        // The CA always goes into the standard CurrentUser Root store first.
        ca = new X509Certificate2(File.ReadAllBytes(pem)); roots.Open(OpenFlags.ReadWrite); roots.Add(ca);
        var manager = Type.GetType("Mono.Security.X509.X509StoreManager" + MonoSecurity);
        // Without Mono.Security, only the standard store is used.
        if (manager == null) return;
        var stores = manager.GetProperty("NewCurrentUser").GetValue(null); monoRoots = stores.GetType().GetProperty("TrustedRoot").GetValue(stores);
        // The Mono.Security certificate is built from the same raw bytes as ca.
        monoCa = Activator.CreateInstance(Type.GetType("Mono.Security.X509.X509Certificate" + MonoSecurity), ca.RawData);
        monoRoots.GetType().GetMethod("Import", new[] { monoCa.GetType() }).Invoke(monoRoots, new[] { monoCa });
    }

    public void Dispose()
    {
        roots.Remove(ca); roots.Close();
        // The Mono.Security import is undone only if it happened, using the same monoCa object it
        // was made with.
        if (monoRoots != null) monoRoots.GetType().GetMethod("Remove", new[] { monoCa.GetType() }).Invoke(monoRoots, new[] { monoCa });
    }
}

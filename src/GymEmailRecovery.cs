using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Emailed verification codes. Each challenge keeps its address, purpose, binding, code digest,
/// a ten-minute expiry and an attempt count, and is used once. Codes go out through the vendor
/// relay (with the licence code) or the store's SMTP settings, read again on every use.
/// </summary>
internal sealed class GymEmailRecovery
{
    private const string Invalid = "Invalid or expired verification code.";
    private const int Attempts = 5;
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private sealed class Challenge { public string email, purpose, binding, digest; public DateTime expires; public int attempts; }

    private readonly Func<GymRecoveryMailSettings> settings;
    private readonly object gate = new object();
    private readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>(), grants = new Dictionary<string, Challenge>();

    public GymEmailRecovery(Func<GymRecoveryMailSettings> settings) { this.settings = settings; }

    /// <summary>
    /// Trimmed and lower-cased; a blank, a display name or anything MailAddress refuses throws.
    /// </summary>
    public static string Email(string email)
    {
        string text = (email ?? "").Trim();
        if (text == "") throw new Exception("Enter an email address.");
        try
        {
            var address = new MailAddress(text);
            if (address.Address == text && address.DisplayName == "" && text.IndexOfAny(new[] { '\r', '\n' }) < 0) return text.ToLowerInvariant();
        }
        catch (FormatException) { }
        throw new Exception("Enter a valid email address.");
    }

    /// <summary>SHA-256 of the UTF-8 text as lowercase hex.</summary>
    public static string Digest(string value) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").ToLowerInvariant(); }

    private static string Random(int bytes) { var data = new byte[bytes]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(data); return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }

    private static bool CanSend(GymRecoveryMailSettings mail) { return mail != null && (mail.relay ? !string.IsNullOrEmpty(mail.license) : mail.enabled && !string.IsNullOrEmpty(mail.host)); }

    /// <summary>A code can be sent: SMTP is configured, or the relay has a licence code.</summary>
    public bool Ready { get { return CanSend(settings()); } }

    /// <summary>Every purpose is delivered the same way.</summary>
    public bool ReadyFor(string purpose) { return Ready; }

    /// <summary>
    /// Returns the challenge id (64 lowercase hex). With deliver false nothing is sent or kept, but
    /// the id and the errors look the same, so the reply does not show whether the address matched.
    /// </summary>
    public string Send(string email, string purpose, string binding, bool deliver, DateTime now)
    {
        email = Email(email);
        var mail = settings();
        if (!CanSend(mail)) throw new GymRecoveryRelayException(mail != null && mail.relay ? "Activate your license before using email recovery." : "Email recovery is not set up.");
        string id = Random(32);
        if (!deliver) return id;
        int number; using (var random = RandomNumberGenerator.Create()) { var data = new byte[4]; random.GetBytes(data); number = (int)(BitConverter.ToUInt32(data, 0) % 1000000); }
        string code = number.ToString("D6");
        lock (gate)
        {
            foreach (var stale in challenges.Where(item => item.Value.expires <= now).Select(item => item.Key).ToArray()) challenges.Remove(stale);
            challenges[id] = new Challenge { email = email, purpose = purpose ?? "", binding = binding ?? "", digest = Digest(id + "|" + code), expires = now + Lifetime };
        }
        // The network send (up to 45 s) runs outside the lock; a failed send drops the challenge.
        try
        {
            if (mail.relay) GymRecoveryRelay.Send(email, code, mail.license);
            else
            {
                try { GymRecoverySmtp.Send(mail, email, code); }
                catch (Exception error) when (error is IOException || error is AuthenticationException || error is SocketException || error is FormatException)
                { throw new Exception("The recovery email could not be sent: " + error.Message); }
            }
        }
        catch { lock (gate) challenges.Remove(id); throw; }
        return id;
    }

    /// <summary>
    /// Uses the challenge once and returns its verified address. Every failure gives the same
    /// message; the fifth wrong try ends the challenge.
    /// </summary>
    public string Consume(string challengeId, string email, string purpose, string binding, string code, DateTime now)
    {
        lock (gate)
        {
            Challenge challenge;
            if (challengeId == null || !challenges.TryGetValue(challengeId, out challenge)) throw new Exception(Invalid);
            if (challenge.expires <= now) { challenges.Remove(challengeId); throw new Exception(Invalid); }
            if (!string.Equals(challenge.email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase) || challenge.purpose != (purpose ?? "") || challenge.binding != (binding ?? "")
                || challenge.digest != Digest(challengeId + "|" + (code ?? "").Trim()))
            {
                if (++challenge.attempts >= Attempts) challenges.Remove(challengeId);
                throw new Exception(Invalid);
            }
            challenges.Remove(challengeId);
            return challenge.email;
        }
    }

    /// <summary>
    /// Uses a reset code and returns a one-time grant for the same address and binding, valid for
    /// the same ten minutes.
    /// </summary>
    public string VerifyResetCode(string challengeId, string email, string binding, string code, DateTime now)
    {
        string verified = Consume(challengeId, email, "reset", binding, code, now);
        string grant = Random(32);
        lock (gate) grants[grant] = new Challenge { email = verified, purpose = "reset", binding = binding ?? "", expires = now + Lifetime };
        return grant;
    }

    public void ConsumeResetGrant(string grant, string email, string binding, DateTime now)
    {
        lock (gate)
        {
            Challenge held;
            if (grant == null || !grants.TryGetValue(grant, out held)) throw new Exception(Invalid);
            grants.Remove(grant);
            if (held.expires <= now || !string.Equals(held.email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase) || held.binding != (binding ?? "")) throw new Exception(Invalid);
        }
    }

    /// <summary>Drops every outstanding code and reset grant.</summary>
    public void Clear() { lock (gate) { challenges.Clear(); grants.Clear(); } }

    /// <summary>Drops the outstanding codes for one address and purpose.</summary>
    public void Invalidate(string email, string purpose)
    {
        lock (gate)
            foreach (var stale in challenges.Where(item => item.Value.purpose == purpose && string.Equals(item.Value.email, (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).Select(item => item.Key).ToArray())
                challenges.Remove(stale);
    }
}

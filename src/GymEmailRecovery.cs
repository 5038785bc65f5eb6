using System;

// Filled by the issue "Sign-in, staff accounts and email recovery"
internal sealed class GymEmailRecovery
{
    public GymEmailRecovery(Func<GymRecoveryMailSettings> settings) { }
    public static string Email(string email) { throw new NotSupportedException(); }
    public static string Digest(string value) { throw new NotSupportedException(); }
    public bool Ready { get { throw new NotSupportedException(); } }
    public bool ReadyFor(string purpose) { throw new NotSupportedException(); }
    public string Send(string email, string purpose, string binding, bool deliver, DateTime now) { throw new NotSupportedException(); }
    public string Consume(string challengeId, string email, string purpose, string binding, string code, DateTime now) { throw new NotSupportedException(); }
    public string VerifyResetCode(string challengeId, string email, string binding, string code, DateTime now) { throw new NotSupportedException(); }
    public void ConsumeResetGrant(string grant, string email, string binding, DateTime now) { throw new NotSupportedException(); }
    public void Clear() { throw new NotSupportedException(); }
    public void Invalidate(string email, string purpose) { throw new NotSupportedException(); }
}

/*
 * Talks to a remote recovery-email web service through HTTPS JSON POSTs and turns every transport
 * or protocol failure into a GymRecoveryRelayException with a message for the user. The desktop
 * flow calls RequestDesktopCode to get a challenge id. It then calls VerifyDesktopCode with that
 * id, the same email and purpose, and the typed code; both calls go through DesktopRequest, which
 * caps the reply size and requires ok to be true. Send is a separate one-shot call to the other
 * endpoint that includes the license and maps statuses to its own messages. Both paths OR TLS 1.2
 * into the process-wide ServicePointManager setting before connecting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

internal static class GymRecoveryRelay
{
    /// <summary>
    /// Send uses this endpoint, while the desktop challenge calls use DesktopEndpoint; both pass
    /// through GymServer.ServiceAddress before the request is created.
    /// </summary>
    internal const string Endpoint = "https://vendor.example/time-recovery/send.php";
    private const string DesktopEndpoint = "https://vendor.example/time-recovery/products.php";

    /// <summary>
    /// Asks the service to email a code and returns the challenge id it hands back, which
    /// VerifyDesktopCode must later receive.
    /// </summary>
    internal static string RequestDesktopCode(string email, string purpose)
    {
        var data = DesktopRequest(new { action = "send", product = "time", email = email, purpose = purpose });
        // A missing key and a non-string value both leave id null, which the check below rejects.
        object value; string id = data.TryGetValue("challengeId", out value) ? value as string : null;
        // The id must be exactly 64 lowercase hex characters; \A and \z anchor the whole string,
        // so a trailing newline or an uppercase digit fails.
        if (id == null || !Regex.IsMatch(id, @"\A[0-9a-f]{64}\z")) throw new GymRecoveryRelayException("Recovery email service returned an invalid response.");
        return id;
    }

    /// <summary>
    /// Success is simply the absence of an exception: the reply data is discarded, and a 422 from
    /// the service surfaces as GymRecoveryCodeRejectedException.
    /// </summary>
    internal static void VerifyDesktopCode(string id, string email, string purpose, string code)
    {
        DesktopRequest(new { action = "verify", product = "time", challengeId = id, email = email, purpose = purpose, code = code }, true);
    }

    /// <summary>
    /// Posts payload as JSON and returns the parsed reply only when the status is 200 and the ok
    /// field is boolean true; verifying changes only how a 422 status is reported.
    /// </summary>
    private static Dictionary<string, object> DesktopRequest(object payload, bool verifying = false)
    {
        // The OR keeps whatever protocols are already enabled; the setting is process-wide, so it
        // also affects other requests made by the process.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request;
        byte[] body;
        HttpWebResponse response;
        try
        {
            request = (HttpWebRequest)WebRequest.Create(GymServer.ServiceAddress(DesktopEndpoint));
            // Redirects are not followed, so a 3xx reply can never pass as the accepted 200
            // result.
            request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 45000; request.ReadWriteTimeout = 45000; request.AllowAutoRedirect = false;
            body = Encoding.UTF8.GetBytes(GymServer.Json().Serialize(payload)); request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            response = (HttpWebResponse)request.GetResponse();
            try
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // Reading one character past the 2048 allowed detects oversize replies: a
                    // 2048-character body gives count 2048 and is parsed, while any longer body
                    // fills all 2049 slots and is rejected.
                    var buffer = new char[2049]; int count = reader.ReadBlock(buffer, 0, buffer.Length);
                    if (count == buffer.Length) throw new GymRecoveryRelayException("Recovery email service returned an invalid response.");
                    var data = GymServer.Json().Deserialize<Dictionary<string, object>>(new string(buffer, 0, count));
                    object ok;
                    // Equals against a boxed true needs a real JSON boolean; a string "true" or
                    // the number 1 fails.
                    if (response.StatusCode != HttpStatusCode.OK || data == null || !data.TryGetValue("ok", out ok) || !Equals(ok, true)) throw new GymRecoveryRelayException("Recovery email service returned an invalid response.");
                    return data;
                }
            }
            finally { if (response != null) response.Dispose(); }
        }
        catch (WebException exception)
        {
            // Status 0 stands for no HTTP response at all, such as a DNS, TLS or timeout failure;
            // the error response is disposed before its code is mapped.
            response = exception.Response as HttpWebResponse; int status = response == null ? 0 : (int)response.StatusCode; if (response != null) response.Dispose();
            // A 422 counts as a wrong or expired code only while verifying; during a send request
            // it falls through to the generic unavailable message.
            if (verifying && status == 422) throw new GymRecoveryCodeRejectedException();
            if (status == 429) throw new GymRecoveryRelayException("Please wait before requesting another code.");
            if (status == 0) throw new GymRecoveryRelayException("Cannot reach BRARANIX email recovery. Check this laptop's Internet connection, Windows date and HTTPS access.");
            throw new GymRecoveryRelayException("Email recovery is currently unavailable. Contact BRARANIX support.");
        }
        catch (ArgumentException) { throw new GymRecoveryRelayException("Recovery email service returned an invalid response."); }
    }

    /// <summary>
    /// Emails a code through the relay endpoint with the license in the payload, and a null or
    /// empty license stops it before any network access. Unlike DesktopRequest, it reads the whole
    /// reply with no size cap and returns nothing on success.
    /// </summary>
    internal static void Send(string email, string code, string license)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        if (string.IsNullOrEmpty(license)) throw new GymRecoveryRelayException("Activate your license before using email recovery.");
        HttpWebRequest request;
        try
        {
            request = (HttpWebRequest)WebRequest.Create(GymServer.ServiceAddress(Endpoint));
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 45000;
            request.ReadWriteTimeout = 45000;
            request.AllowAutoRedirect = false;
            var body = Encoding.UTF8.GetBytes(GymServer.Json().Serialize(new { email = email, code = code, license = license }));
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var data = GymServer.Json().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                if (response.StatusCode != HttpStatusCode.OK || data == null || !data.ContainsKey("ok") || !Equals(data["ok"], true)) throw new GymRecoveryRelayException("Recovery email service returned an invalid response.");
            }
        }
        catch (WebException exception)
        {
            // Each known status gets its own message. Anything else, including no response, ends
            // in a generic message whose reference is the WebExceptionStatus name when status is
            // 0, such as Timeout, or otherwise the numeric HTTP code, such as 500.
            var response = exception.Response as HttpWebResponse; int status = response == null ? 0 : (int)response.StatusCode; if (response != null) response.Dispose();
            if (status == 403) throw new GymRecoveryRelayException("Recovery service rejected this activation code (403). Contact BRARANIX to enable email recovery for this license.");
            if (status == 429) throw new GymRecoveryRelayException("Email request limit reached (429). Wait one hour before trying again.");
            if (status == 503) throw new GymRecoveryRelayException("BRARANIX email delivery is temporarily unavailable (503). Contact BRARANIX if this continues.");
            throw new GymRecoveryRelayException("Cannot reach BRARANIX email recovery. Check this laptop's Internet connection, Windows date and HTTPS access. Reference: " + (status == 0 ? exception.Status.ToString() : status.ToString()));
        }
    }
}

/// <summary>
/// Carries messages meant to be shown to the user as they are.
/// </summary>
internal class GymRecoveryRelayException : Exception
{
    public GymRecoveryRelayException(string message) : base(message) { }
}

/// <summary>
/// Because this is a subclass, a caller can catch a rejected code before the general relay failure.
/// </summary>
internal sealed class GymRecoveryCodeRejectedException : GymRecoveryRelayException
{
    public GymRecoveryCodeRejectedException() : base("Invalid or expired verification code.") { }
}

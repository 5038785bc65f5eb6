/*
 * Sends a verification-code email by speaking SMTP directly over a TcpClient, using a
 * GymRecoveryMailSettings instance. Send connects with a 10-second limit and wraps the socket in
 * TLS, either at once on port 465 or after EHLO and STARTTLS on any other port. It then runs EHLO,
 * optional AUTH LOGIN, MAIL FROM, RCPT TO and DATA in order. After each command, Reply reads the
 * server's answer, which may span several lines, and throws IOException unless the final code is
 * one that step expects, so any rejection aborts the exchange.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal static class GymRecoverySmtp
{
    /// <summary>
    /// Skips continuation lines, which carry a hyphen after the code, and checks only the final
    /// line; for example "250-SIZE" followed by "250 OK" returns 250. More than 100 lines, a line
    /// under 3 or over 8192 characters, or end of stream throws.
    /// </summary>
    private static int Reply(StreamReader reader, params int[] expected)
    {
        for (int line = 0; line < 100; line++)
        {
            string text = reader.ReadLine(); int code;
            if (text == null || text.Length < 3 || text.Length > 8192 || !int.TryParse(text.Substring(0, 3), out code)) throw new IOException("Invalid SMTP response.");
            if (text.Length > 3 && text[3] == '-') continue;
            foreach (int value in expected) if (code == value) return code;
            throw new IOException("SMTP request rejected (" + code + ").");
        }
        throw new IOException("SMTP response is too long.");
    }
    /// <summary>
    /// Requires TLS 1.2 and checks certificate revocation, with no custom validation callback. The
    /// inner stream is not left open, so disposing the SslStream after a failed handshake also
    /// closes the socket stream.
    /// </summary>
    private static Stream Tls(Stream stream, string host)
    {
        var ssl = new SslStream(stream, false); ssl.ReadTimeout = ssl.WriteTimeout = 10000;
        try { ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true); return ssl; }
        catch { ssl.Dispose(); throw; }
    }
    internal static void Send(GymRecoveryMailSettings settings, string email, string code)
    {
        // A CR or LF in the address would end the RCPT TO line early and start another command
        // line, so such input is refused before connecting.
        if (email != null && email.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new IOException("Invalid email address.");
        using (var client = new TcpClient())
        {
            // BeginConnect plus a wait handle gives the connect its own 10-second limit;
            // EndConnect then rethrows any connect error.
            IAsyncResult opening = client.BeginConnect(settings.host, settings.port, null, null);
            using (System.Threading.WaitHandle wait = opening.AsyncWaitHandle)
            {
                if (!wait.WaitOne(10000)) throw new IOException("SMTP connection timed out.");
                client.EndConnect(opening);
            }
            client.ReceiveTimeout = client.SendTimeout = 10000;
            Stream stream = client.GetStream(); stream.ReadTimeout = stream.WriteTimeout = 10000;
            // Port 465 means TLS from the first byte; any other port starts in plain text and
            // upgrades with STARTTLS below.
            if (settings.port == 465) stream = Tls(stream, settings.host);
            try
            {
                // Reader and writer leave the stream open so they can be replaced after the TLS
                // upgrade; the writer emits no byte-order mark and ends lines with CRLF as SMTP
                // requires.
                var input = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                var output = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\r\n", AutoFlush = true };
                Reply(input, 220);
                if (settings.port != 465)
                {
                    output.WriteLine("EHLO braranix-time"); Reply(input, 250);
                    output.WriteLine("STARTTLS"); Reply(input, 220);
                    // The plain-text reader and writer are dropped, together with anything they
                    // buffered, before the stream is wrapped, so all later replies are read
                    // through TLS only.
                    input.Dispose(); output.Dispose();
                    stream = Tls(stream, settings.host);
                    input = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    output = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\r\n", AutoFlush = true };
                }
                using (input) using (output)
                {
                    // EHLO is sent again because the session restarts once TLS is in place.
                    output.WriteLine("EHLO braranix-time"); Reply(input, 250);
                    // An empty username skips authentication; otherwise AUTH LOGIN sends the
                    // base64 of each UTF-8 value and expects 334 twice, then 235.
                    if (settings.username != "")
                    {
                        output.WriteLine("AUTH LOGIN"); Reply(input, 334);
                        output.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.username))); Reply(input, 334);
                        output.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.password))); Reply(input, 235);
                    }
                    output.WriteLine("MAIL FROM:<" + settings.from + ">"); Reply(input, 250);
                    // 251 is accepted as well, since the server may take the recipient for
                    // forwarding.
                    output.WriteLine("RCPT TO:<" + email + ">"); Reply(input, 250, 251);
                    output.WriteLine("DATA"); Reply(input, 354);
                    output.WriteLine("From: " + settings.from);
                    output.WriteLine("To: " + email);
                    output.WriteLine("Subject: BRARANIX TIME verification code");
                    output.WriteLine("Date: " + DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture));
                    // The Message-ID domain is the host part of the configured from address.
                    output.WriteLine("Message-ID: <" + Guid.NewGuid().ToString("N") + "@" + new MailAddress(settings.from).Host + ">");
                    output.WriteLine("MIME-Version: 1.0");
                    output.WriteLine("Content-Type: text/plain; charset=utf-8");
                    output.WriteLine("Content-Transfer-Encoding: 7bit"); output.WriteLine();
                    output.WriteLine("Your BRARANIX TIME verification code is: " + code);
                    // A line holding a single dot ends the message body, and the server must then
                    // answer 250.
                    output.WriteLine(); output.WriteLine("It expires in 10 minutes. If you did not request this, ignore this email."); output.WriteLine(".");
                    Reply(input, 250);
                    // The server's reply to QUIT is not read before the stream is disposed.
                    output.WriteLine("QUIT");
                }
            }
            finally { stream.Dispose(); }
        }
    }
}

/// <summary>
/// Stored in Store.recoveryMail: SMTP delivery, or the vendor relay with the licence code.
/// </summary>
internal class GymRecoveryMailSettings
{
    /// <summary>
    /// An empty username turns off SMTP authentication, and port 465 selects implicit TLS, while
    /// the default 587 or any other port uses STARTTLS.
    /// </summary>
    public bool enabled, relay; public string host = "", username = "", password = "", from = "", license = ""; public int port = 587;
    public GymRecoveryMailSettings() { }
}

/*
 * Holds data types and helpers for the attendance server: photo framing parsed from JSON, an SDK
 * login error, shift and subscription records, and localized notification text. AttendanceWebPush
 * validates a browser subscription, encrypts each payload with a fresh sender key pair under the
 * aes128gcm content coding, signs a VAPID token with the supplied key pair and posts the result.
 * Send reports a gone subscription as false and other failures as exceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Threading;

sealed class EmployeePhotoFrame {
  public double zoom, x, y;
  /// <summary>
  /// Returns null for a null value and otherwise requires a dictionary whose zoom lies in 1 to 4
  /// and whose x and y lie in -1 to 1, bounds included. A missing key, a string such as "2" or a
  /// zoom of 4.5 all throw the same message.
  /// </summary>
  public static EmployeePhotoFrame Read(object value) {
    if(value == null) return null;
    var fields = value as Dictionary<string, object>;
    if(fields == null) throw new Exception("Invalid photo framing settings.");
    return new EmployeePhotoFrame { zoom = ReadNumber(fields, "zoom", 1, 4), x = ReadNumber(fields, "x", -1, 1), y = ReadNumber(fields, "y", -1, 1) };
  }
  static double ReadNumber(Dictionary<string, object> fields, string key, double min, double max) {
    object raw;
    // Only boxed int, long, double or decimal pass; a numeric string fails here rather than being
    // converted.
    if(fields.TryGetValue(key, out raw) && (raw is int || raw is long || raw is double || raw is decimal)) {
      double value = Convert.ToDouble(raw);
      if(value >= min && value <= max) return value;
    }
    throw new Exception("Invalid photo framing settings.");
  }
}

sealed class HikConnectionLoginException : Exception {
  internal readonly uint Code;
  internal HikConnectionLoginException(uint code) : base("Hikvision SDK login failed. Error " + code + ". Check host, SDK port and account.") { Code = code; }
}

class AttendanceShift {
  public string id = ""; public string name = ""; public string shift = "09:00"; public string finish = "17:00";
  public string weekends = "5"; public int grace = 5;
  public Dictionary<string, AttendanceWorkingHours> weekdayHours = new Dictionary<string, AttendanceWorkingHours>();
  public int? arrivalGrace;
  public int? departureGrace;
  public int? earlyCheckIn;
  public int? earlyCheckOut;
}

class AttendanceWorkingHours { public string start = ""; public string end = ""; }

class AttendanceDeviceRestriction {
  public string device;
  public long fromUtc;
  public long untilUtc;
}

/// <summary>
/// endpoint, receiver and auth are the browser's subscription values that Send validates and
/// decodes; origin becomes the subject of the signed token.
/// </summary>
sealed class AttendancePushSubscription {
  public string endpoint = "", receiver = "", auth = "", owner = "", origin = "", language = "", phone = "", managerRememberedHash = "", managerRememberedCredential = "";
  public bool manager;
  public DateTime managerRememberedUntil;
}

static class AttendanceWebPush {
  static readonly Org.BouncyCastle.Crypto.Parameters.ECDomainParameters Curve = new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName("secp256r1"));
  static readonly Org.BouncyCastle.Security.SecureRandom Random = new Org.BouncyCastle.Security.SecureRandom();

  /// <summary>
  /// Base64url without padding, so 16 bytes give 22 characters and a 65-byte key gives 87.
  /// </summary>
  internal static string Encode(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_'); }
  internal static byte[] Decode(string value) {
    // Padding is restored to the next multiple of four: 22 characters get two '=' to make 24, and
    // 87 get one to make 88.
    string normal = value.Replace('-','+').Replace('_','/'); return Convert.FromBase64String(normal.PadRight((normal.Length+3)/4*4,'='));
  }
  static byte[] Utf8(string value) { return Encoding.UTF8.GetBytes(value); }
  static Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair KeyPair() {
    var generator = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
    generator.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(Curve, Random));
    return generator.GenerateKeyPair();
  }
  internal static string[] NewKeys() {
    var pair=KeyPair();
    var publicKey=(Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)pair.Public;
    var privateKey=(Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters)pair.Private;
    // Returns a 65-byte uncompressed public point and the private scalar left-padded to 32 bytes,
    // both base64url.
    return new[] { Encode(publicKey.Q.GetEncoded(false)), Encode(Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32,privateKey.D)) };
  }
  /// <summary>
  /// Accepts only an absolute https URL on port 443 of at most 2048 characters, with no user info
  /// or fragment, a path beyond '/', and the host of a listed push service; anything else throws
  /// one message.
  /// </summary>
  internal static Uri Endpoint(string value) {
    Uri endpoint; if(value.Length>2048 || !Uri.TryCreate(value, UriKind.Absolute, out endpoint) || endpoint.Scheme!="https" || endpoint.Port!=443 || endpoint.UserInfo!="" || endpoint.Fragment!="" || endpoint.AbsolutePath=="/" ||
      (endpoint.Host!="fcm.googleapis.com" && endpoint.Host!="updates.push.services.mozilla.com" && endpoint.Host!="web.push.apple.com" && !endpoint.Host.EndsWith(".push.apple.com",StringComparison.Ordinal) && !endpoint.Host.EndsWith(".notify.windows.com",StringComparison.Ordinal)))
      throw new Exception("This browser push service is not supported."); return endpoint;
  }
  static Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters Receiver(byte[] key) {
    // Only a 65-byte uncompressed P-256 point, marked by a leading 0x04, is accepted.
    if(key.Length!=65 || key[0]!=4) throw new FormatException();
    return new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(Curve.Curve.DecodePoint(key),Curve);
  }
  internal static void ValidateKeys(string receiver, string auth) {
    // The length checks match the decoded sizes: 87 characters hold the 65-byte key and 22 hold
    // the 16-byte auth secret; decoding and point errors become one user-facing message.
    try { if(receiver.Length!=87 || auth.Length!=22 || Decode(auth).Length!=16) throw new FormatException(); Receiver(Decode(receiver)); } catch(ArgumentException) { throw new Exception("The browser notification subscription is invalid."); } catch(FormatException) { throw new Exception("The browser notification subscription is invalid."); }
  }
  static byte[] Hmac(byte[] key, byte[] data) { using(var hmac=new HMACSHA256(key)) return hmac.ComputeHash(data); }
  /// <summary>
  /// A single HMAC block, so length must not exceed 32 bytes; this is the HKDF expand step with
  /// counter 1.
  /// </summary>
  static byte[] Expand(byte[] key, byte[] info, int length) { return Hmac(key,info.Concat(new byte[]{1}).ToArray()).Take(length).ToArray(); }
  /// <summary>
  /// ECDH between the sender secret and the receiver key gives a shared secret, which HKDF mixes
  /// with auth and both public keys, then with the salt, yielding a 16-byte content key and a
  /// 12-byte nonce.
  /// </summary>
  internal static byte[] Encrypt(byte[] body, byte[] receiver, byte[] auth, byte[] sender, byte[] senderSecret, byte[] salt) {
    var agreement=new Org.BouncyCastle.Crypto.Agreement.ECDHBasicAgreement();
    agreement.Init(new Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(1,senderSecret),Curve));
    var shared=Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32,agreement.CalculateAgreement(Receiver(receiver)));
    var info=Utf8("WebPush: info\0").Concat(receiver).Concat(sender).ToArray();
    var key=Hmac(salt,Expand(Hmac(auth,shared),info,32));
    var contentKey=Expand(key,Utf8("Content-Encoding: aes128gcm\0"),16); var iv=Expand(key,Utf8("Content-Encoding: nonce\0"),12);
    var cipher=new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
    cipher.Init(true,new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(contentKey),128,iv));
    // The trailing 2 is the padding delimiter that marks the final record; GCM appends a 16-byte
    // tag.
    var plain=body.Concat(new byte[]{2}).ToArray(); var encrypted=new byte[cipher.GetOutputSize(plain.Length)]; int length=cipher.ProcessBytes(plain,0,plain.Length,encrypted,0); cipher.DoFinal(encrypted,length);
    // Output is the coding header, then ciphertext: the 16-byte salt, a four-byte record size, a
    // key length byte of 65 and the sender key.
    return salt.Concat(new byte[]{0,0,16,0,65}).Concat(sender).Concat(encrypted).ToArray();
  }
  /// <summary>
  /// Builds a VAPID header from an ES256 JWT whose audience is the endpoint's scheme and host,
  /// expiring six hours ahead with the origin as subject. The signature is r and s, each padded to
  /// 32 bytes and joined, as JWT expects instead of DER.
  /// </summary>
  static string Authorize(Uri endpoint, string publicKey, string privateKey, string origin) {
    var serializer=GymServer.Json(); string audience=endpoint.GetLeftPart(UriPartial.Authority);
    string claims=serializer.Serialize(new { aud=audience, exp=DateTimeOffset.UtcNow.AddHours(6).ToUnixTimeSeconds(), sub=origin });
    string unsigned=Encode(Utf8("{\"typ\":\"JWT\",\"alg\":\"ES256\"}"))+"."+Encode(Utf8(claims));
    var signer=new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
    signer.Init(true,new Org.BouncyCastle.Crypto.Parameters.ParametersWithRandom(new Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters(new Org.BouncyCastle.Math.BigInteger(1,Decode(privateKey)),Curve),Random));
    byte[] hash; using(var sha=SHA256.Create()) hash=sha.ComputeHash(Utf8(unsigned));
    Org.BouncyCastle.Math.BigInteger[] signature=signer.GenerateSignature(hash);
    return "vapid t="+unsigned+"."+Encode(signature.SelectMany(part=>Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32,part)).ToArray())+", k="+publicKey;
  }
  /// <summary>
  /// The payload is JSON {message, section}; section names the portal list the push is about.
  /// </summary>
  internal static bool Send(AttendancePushSubscription subscription, string publicKey, string privateKey, string message, string section) {
    // A new sender key pair and a 16-byte random salt are made for every message, so each
    // encrypted body differs.
    var endpoint=Endpoint(subscription.endpoint); string[] keys=NewKeys(); byte[] salt=new byte[16]; Random.NextBytes(salt);
    byte[] payload=Encrypt(Utf8(GymServer.Json().Serialize(new{message,section})),Decode(subscription.receiver),Decode(subscription.auth),Decode(keys[0]),Decode(keys[1]),salt);
    var request=(HttpWebRequest)WebRequest.Create(GymServer.ServiceAddress(endpoint.AbsoluteUri)); request.Method="POST"; request.Proxy=null; request.AllowAutoRedirect=false; request.Timeout=8000; request.ReadWriteTimeout=8000;
    // TTL asks the push service to hold an undelivered message for up to 86400 seconds, one day.
    request.Headers["Authorization"]=Authorize(endpoint,publicKey,privateKey,subscription.origin); request.Headers["TTL"]="86400"; request.Headers["Urgency"]="normal"; request.Headers["Content-Encoding"]="aes128gcm";
    request.ContentType="application/octet-stream"; request.ContentLength=payload.Length;
    try {
      using(var stream=request.GetRequestStream()) stream.Write(payload,0,payload.Length);
      using(var response=(HttpWebResponse)request.GetResponse()) {
        // Redirects are not followed, so a 3xx reply lands here and throws.
        if((int)response.StatusCode>=200 && (int)response.StatusCode<300) return true;
        throw new IOException("The push service did not accept the message.");
      }
    } catch(WebException ex) {
      // 404 and 410 mean the subscription no longer exists and are reported as false; any other
      // failure is rethrown.
      using(var response=ex.Response as HttpWebResponse) if(response!=null && (response.StatusCode==HttpStatusCode.NotFound || response.StatusCode==HttpStatusCode.Gone)) return false;
      throw;
    }
  }

}
class DeliveryRecord {
  public string memberId = "", deviceId = "", sentAt = "", checkedAt = "", status = "not-sent", message = "", fingerprint = "";
}

class SyncOutcome {
  public VerificationResult verification;
  public string memberId = "", deviceId = "", status = "", message = "";
}

static class NotificationTemplates {
  /// <summary>
  /// Work-site assignment text with {name} and {range}; selectedDates when the dates are not one unbroken run.
  /// </summary>
  internal static string WorkSite(string language, bool selectedDates) {
    // Any language other than ckb, ar or fa, null included, gets English; placeholders are
    // returned unreplaced.
    if (language == "ckb") return selectedDates ? "{name}: شەفتی شوێنی کار لە ڕۆژە هەڵبژێردراوەکانی {range} دیاری کرا." : "{name}: شەفتی شوێنی کار بۆ {range} دیاری کرا.";
    if (language == "ar") return selectedDates ? "{name}: تم تعيين مناوبات موقع العمل في أيام محددة ضمن {range}." : "{name}: تم تعيين مناوبات موقع العمل للفترة {range}.";
    if (language == "fa") return selectedDates ? "{name}: شیفت محل کار در روزهای انتخاب‌شده در بازه {range} تعیین شد." : "{name}: شیفت محل کار برای {range} تعیین شد.";
    return selectedDates ? "{name}: work-site shifts assigned on selected dates in {range}." : "{name}: work-site shifts assigned for {range}.";
  }
}

/*
 * Validates short activation codes of three letters and five digits, maps each to a product and a
 * day count, and keeps a per-code activation history on disk. Decode turns the code into one
 * number, unscrambles it with modular arithmetic and checks a SHA-256 checksum in one of two
 * ranges. CheckAt decodes, locks the storage folder with a named mutex, and reads or creates a
 * DPAPI-protected history of first and last use. It then rejects clock rollback and expiry, defers
 * to BraranixMachineLicenseBinding.Check, and rewrites the history through a temp file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

    public static class BraranixShortLicense {
        public const long Capacity = 1757600000L;
        public const long Multiplier = 104729L;
        public const long Offset = 48721639L;
        public const long Inverse = 557795369L;
        private const long AttendancePackedStart = 1750000000L;
        private const long AttendancePackedEnd = 1757000000L;
        public const string AttendanceProduct = "braranix-time-attendance";
        public static readonly string[] Products = { "braranix-parking", "braranix-plus", "braranix-gym" };

        public static int Checksum(int payload) { return Checksum("BRARANIX-short-v1:", payload, 500); }
        static int Checksum(string prefix, int payload, int divisor) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(Encoding.ASCII.GetBytes(prefix + payload.ToString(CultureInfo.InvariantCulture)));
                // Reads the first two hash bytes as a big-endian 16-bit number, so the result
                // always lies in 0 to divisor-1.
                return (h[0] * 256 + h[1]) % divisor;
            }
        }
        public static string Normalize(string code) { return (code ?? "").Trim().ToUpperInvariant(); }
        /// <summary>
        /// Normalizes first, so lower-case input and surrounding whitespace still match.
        /// </summary>
        public static bool IsShort(string code) { return Regex.IsMatch(Normalize(code), @"^[A-Z]{3}[0-9]{5}$"); }
        public static Dictionary<string,object> Decode(string code, string product) {
          Dictionary<string,object> r = BraranixShortLicense.Decode(code);
          if ((string)r["product"] != product) throw new Exception("This license is for a different BRARANIX application.");
          return r;
        }
        public static Dictionary<string,object> Decode(string code) {
            code = Normalize(code);
            if (!IsShort(code)) throw new Exception("Enter 3 English letters followed by 5 digits.");
            // Letters count in base 26 with A as 0, e.g. "ABC00042" gives 0*676+1*26+2 = 28, then
            // packed 28*100000+42 = 2800042; the largest packed value, 1757599999, stays below
            // Capacity.
            long code59 = (code[0]-65)*676L + (code[1]-65)*26L + (code[2]-65), packed = code59*100000L + Int32.Parse(code.Substring(3));
            // Adding Capacity keeps the difference non-negative before the remainder, and the
            // product with Inverse stays well inside long range.
            long start = (packed - Offset + Capacity) % Capacity * Inverse % Capacity;
            string productName; int p;
            if (start >= AttendancePackedStart && start < AttendancePackedEnd) {
                // The last digit of delta in base 7 is the check digit, e.g. delta 7003 gives
                // value 1000 and remainder 3, which must equal the checksum; days become 1000/100
                // = 10.
                int delta = (int)(start - AttendancePackedStart), value = delta / 7;
                if (delta % 7 != Checksum("BRARANIX-time-attendance-short-v1:", value, 7)) throw new Exception("Invalid activation code.");
                productName = AttendanceProduct;
                p = value / 100;
            } else {
                int value = (int)(start / 500L);
                // Values of 3000000 or more are rejected so the Products index is 0 to 2; e.g.
                // value 1012345 selects index 1 and days 10123 % 10000 = 123.
                if (value >= 3000000 || start % 500L != Checksum(value)) throw new Exception("Invalid activation code.");
                productName = Products[value / 1000000];
                p = value / 100 % 10000;
            }
            // A day count of zero is reported as a lifetime license.
            return new Dictionary<string,object>{{"id",code},{"product",productName},{"type",p==0?"lifetime":"days"},{"days",p}};
        }
        /// <summary>
        /// Shape of the stored history; first and last hold round-trip "o" timestamps.
        /// </summary>
        class Activation { public string code; public string first; public string last; }
        public static Dictionary<string,object> Check(string code, string product, string folder, bool activate) {
            return CheckAt(code, product, folder, activate, DateTime.UtcNow);
        }
        public static Dictionary<string,object> CheckAt(string code,string product,string folder,bool activate,DateTime now) {
            BraranixMachineLicenseBinding.Grant binding; return CheckAt(code,product,folder,activate,now,out binding);
        }
        internal static Dictionary<string, object> CheckAt(string code, string product, string folder,
            bool activate, DateTime now, out BraranixMachineLicenseBinding.Grant binding) {
            // Uses the normalized id from here on, so the file name does not depend on the input's
            // case or spacing.
            var key = Decode(code, product); code=(string)key["id"];
            folder = Path.GetFullPath(folder);
            string lockName;
            // Hashing the upper-cased full path lets different spellings of one folder share the
            // same session-local mutex.
            using (SHA256 sha = SHA256.Create()) lockName="Local\\BRARANIX-License-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()))).Replace("-","");
            using (Mutex gate = new Mutex(false, lockName)) {
                // An abandoned mutex still passes ownership to this thread, so work continues.
                bool owned=false; try { try { owned=gate.WaitOne(10000); } catch (AbandonedMutexException) { owned=true; }
                    if (!owned) throw new Exception("License storage is busy. Try again.");
                    Directory.CreateDirectory(folder); string path=Path.Combine(folder,code+".bin");
                    var js=new JavaScriptSerializer(); Activation a; bool exists=File.Exists(path);
                    if (exists) { try { a=js.Deserialize<Activation>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser))); }
                        catch { throw new Exception("Cannot read activation history. Contact BRARANIX."); } }
                    else { if(!activate) throw new Exception("Activate your BRARANIX license on this host first."); a=new Activation(){code=code,first=now.ToString("o"),last=now.ToString("o")}; }
                    DateTime first,last; DateTimeStyles st=DateTimeStyles.RoundtripKind;
                    // Rejects a clock more than two minutes behind the last recorded use, and any
                    // history that does not belong to this code.
                    if(a==null||a.code!=code||!DateTime.TryParse(a.first,null,st,out first)||!DateTime.TryParse(a.last,null,st,out last)||first>last||now<last.AddMinutes(-2)) throw new Exception("Activation history or Windows clock is invalid.");
                    int days=(int)key["days"];
                    // Expiry counts from the first activation, not from now.
                    DateTime? originalExpiry=days==0?(DateTime?)null:first.AddDays(days);
                    if(originalExpiry.HasValue&&now>=originalExpiry.Value) throw new Exception("This BRARANIX license has expired. Enter a new activation code.");
                    binding=BraranixMachineLicenseBinding.Check(code,product,folder,days,activate,now,
                        exists?(DateTime?)first:null);
                    // The binding's activation time replaces the stored one and can move last
                    // forward below.
                    first=binding.ActivatedAt;
                    DateTime? expiry=binding.ExpiresAt;
                    a.first=first.ToString("o"); if(first>last)last=first; if(now>last)last=now; a.last=last.ToString("o");
                    // Writing to a temp file and then replacing keeps a complete old file, plus a
                    // .bak copy, if the write fails.
                    var temp=path+".tmp"; File.WriteAllBytes(temp,ProtectedData.Protect(Encoding.UTF8.GetBytes(js.Serialize(a)),null,DataProtectionScope.CurrentUser));
                    if(File.Exists(path)) File.Replace(temp,path,path+".bak"); else File.Move(temp,path);
                    key["activatedAt"]=a.first; key["effectiveExpires"]=expiry.HasValue?expiry.Value.ToString("o"):null; return key;
                } finally { if(owned) gate.ReleaseMutex(); }
            }
        }
    }
    /// <summary>
    /// Exception type carrying only a message.
    /// </summary>
    internal sealed class AkuvoxEndpointUnavailable : Exception {
        internal AkuvoxEndpointUnavailable(string message) : base(message) { }
    }

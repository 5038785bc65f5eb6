/*
 * Binds a product license code to one Windows computer and keeps a locally protected,
 * server-signed activation receipt for it. Check is the entry point: under a per-folder mutex it
 * derives a device id from the machine GUID and one chosen physical adapter MAC, then either loads
 * the cached receipt or asks the activation service for a new one through Register. Verify checks
 * every receipt against the pinned RSA key and the license terms before a Grant is returned. The
 * chosen MAC and each receipt are stored as DPAPI-protected JSON files in the folder, written
 * through Atomic.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;

public static class BraranixMachineLicenseBinding
{
/// <summary>
/// Only used as the argument to GymServer.ServiceAddress when Register builds its request.
/// </summary>
public const string Authority = "https://activation.example/activation-api.php";
/// <summary>
/// Must equal the lowercase hex SHA-256 that KeyId computes from the decoded modulus and exponent
/// below, and the keyId field of every receipt envelope.
/// </summary>
public const string PinnedKeyId = "20d16421836283afe037b678d4cf55461fd98a69254dc0a3ff530e5bfad349be";
public const string PinnedModulus = "nPabhThwQCZ2WWKL6Me9rw2JBiYcRj7GD4pE/KyxB5UcG5XQkVOHd3jhu/sDcWJyZ/32S4lrUNNRSvqnHHugu/woAhXGCr8sNWQgSSc3op8Y77XQSZU1BqCEaqjUh2mL3DvtEFwFGk0mcDtS/KrpvLgCCRvUUyvnF/9dpR5EYlnMQaHO3jMABraPy+b3C/2a6HvMTwlrQ+uZxv7+m+t1EuCyIgMvwz+qNtERwJnSKT8AfFvoahX08UFa0mm+GXJU8iXcBZPvFEtF581q5WVxQ7l2VC+LJNyVZHd64ff8A/bJlZtPiQ8ujNZuZgTP+iM4a2Fq8ylMJtiLrVU76CKsplwf+1I7X3sleH0viXXqZILQGlq4ADEv+Gq8LDsRMlv+3Hf7W8bISGmaUbM2bA3fJ5CsD6oI50RsvmMDUcjqHs49luk7iMDE0y3ZkPrSbhSkrRO7J0954/2PRIGMZFHaqEitZoWiCYEPzOLzD/6amPOEHBq6//3tiCQ30eDWHYX/";
public const string PinnedExponent = "AQAB";
static readonly DateTime Epoch = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
/// <summary>
/// Writes no BOM and throws on invalid byte sequences, so corrupt or tampered UTF-8 fails instead
/// of being silently replaced.
/// </summary>
static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
/// <summary>
/// MacHash is internal, so only this class sets it, as the hash of the selected MAC text.
/// </summary>
public sealed class Grant { public DateTime ActivatedAt; public DateTime? ExpiresAt; public string DeviceId; internal string MacHash; }
/// <summary>
/// Decoded form of a receipt cache file: v is the format version, envelope the signed JSON, last
/// the latest Unix time the receipt was accepted.
/// </summary>
sealed class Cache { public int v; public string envelope; public long last; }
/// <summary>
/// Returns 64 lowercase hex characters, the form every id and hash comparison in this class
/// expects.
/// </summary>
static string Hash(byte[] value){ using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(value)).Replace("-","").ToLowerInvariant(); }
static string TextHash(string value){ return Hash(Encoding.UTF8.GetBytes(value)); }
/// <summary>
/// Caps JSON size and nesting for both files and server responses.
/// </summary>
static JavaScriptSerializer Json(){ return new JavaScriptSerializer{ MaxJsonLength=65536, RecursionLimit=16 }; }
/// <summary>
/// Floors to whole seconds since the Unix epoch; checked makes an out-of-range date throw instead
/// of wrapping.
/// </summary>
static long Unix(DateTime value){ return checked((long)Math.Floor((value.ToUniversalTime()-Epoch).TotalSeconds)); }
/// <summary>
/// Used as DPAPI entropy, so a blob protected for one purpose, or for one product and code pair,
/// cannot be unprotected under another.
/// </summary>
static byte[] Entropy(string purpose){ return Encoding.UTF8.GetBytes("BRARANIX-machine-binding-v1:" + purpose); }
static void Atomic(string path, byte[] bytes)
{
// A random temp name next to the target keeps the final Replace or Move on the same volume.
var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
// File.Replace keeps the previous contents as a .bak copy; the finally removes the temp file if
// writing or replacing failed.
try{ File.WriteAllBytes(tmp,bytes); if(File.Exists(path))File.Replace(tmp,path,path+".bak");else File.Move(tmp,path); }
finally{ if(File.Exists(tmp))File.Delete(tmp); }
}

/// <summary>
/// Decoded form of machine-selected-adapter.bin; only v equal to 1 is accepted.
/// </summary>
sealed class SelectedMac { public int v; public string mac; }
static string NormalizeMac(string value)
{
// Example: "aa-bb-cc-dd-ee-ff" becomes "AABBCCDDEEFF"; anything not exactly 12 hex digits returns
// null.
value=(value??"").Replace(":","").Replace("-","").Trim().ToUpperInvariant();
if(!Regex.IsMatch(value,"^[0-9A-F]{12}$") || value=="000000000000" || value=="FFFFFFFFFFFF")return null;
// The low bit of the first byte marks a group address, so "01..." gives 0x01 & 1 = 1 and is
// rejected, while "AA..." gives 0 and is kept.
if((Convert.ToByte(value.Substring(0,2),16)&1)!=0)return null;
return value;
}
static string MachineGuid()
{
// The 64-bit registry view is opened explicitly so a 32-bit process reads the same value as a
// 64-bit one.
using(var key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
using(var crypto=key.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")){
var value=crypto==null?null:crypto.GetValue("MachineGuid") as string; Guid parsed;
if(value==null || !Guid.TryParse(value.Trim(),out parsed) || parsed==Guid.Empty)throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
return value.Trim().ToLowerInvariant();
}}
static bool PhysicalAdapter(NetworkInterface adapter)
{
// Only wired and wireless adapter types pass; every other interface type is dropped first.
if(adapter.NetworkInterfaceType!=NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType!=NetworkInterfaceType.Wireless80211 && adapter.NetworkInterfaceType!=NetworkInterfaceType.GigabitEthernet && adapter.NetworkInterfaceType!=NetworkInterfaceType.FastEthernetFx && adapter.NetworkInterfaceType!=NetworkInterfaceType.FastEthernetT)return false;
var description=(adapter.Description??"").ToLowerInvariant();
// Any description containing one of these words marks a virtual, tunnel or dial-up adapter and
// excludes it.
foreach(var text in new[]{"virtual","vmware","hyper-v","vethernet","loopback","tunnel","tap-","wireguard","zerotier","tailscale","openvpn","wan miniport","ndiswan","bluetooth"})if(description.Contains(text))return false;
using(var net=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
using(var comps=net.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e972-e325-11ce-bfc1-08002be10318}")){
if(comps==null)return false;
foreach(var key in comps.GetSubKeyNames()){
// Only four-digit subkeys are adapter entries; others are skipped.
if(!Regex.IsMatch(key,"^[0-9]{4}$"))continue;
using(var props=comps.OpenSubKey(key)){
// Matches this adapter by comparing NetCfgInstanceId with the adapter Id, ignoring braces and
// case.
if(props==null || !string.Equals((props.GetValue("NetCfgInstanceId") as string??"").Trim('{','}'),adapter.Id.Trim('{','}'),StringComparison.OrdinalIgnoreCase))continue;
var bus=(props.GetValue("PnPInstanceId") as string??"").ToUpperInvariant();
if(bus.Length==0)bus=(props.GetValue("MatchingDeviceId") as string??"").ToUpperInvariant();
// The adapter counts as physical only when its device id starts with one of these bus prefixes;
// the first matching entry decides, and no match means false.
return bus.StartsWith("PCI\\",StringComparison.Ordinal) || bus.StartsWith("USB\\",StringComparison.Ordinal) || bus.StartsWith("PCMCIA\\",StringComparison.Ordinal) || bus.StartsWith("SD\\",StringComparison.Ordinal);
}}}
return false;
}
static List<string> Macs()
{
// An ordinal sorted set removes duplicates and gives a stable order, so usable[0] in Selected
// picks the same MAC on each run.
var usable=new SortedSet<string>(StringComparer.Ordinal);
foreach(NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()){
// Adapters that throw a security or access error while being checked are skipped instead of
// failing the whole scan.
try{if(!PhysicalAdapter(adapter))continue; var mac=NormalizeMac(adapter.GetPhysicalAddress().ToString()); if(mac!=null)usable.Add(mac);}
catch(SecurityException){}catch(UnauthorizedAccessException){}
}
return new List<string>(usable);
}
static string Selected(string folder)
{
var selectedPath=Path.Combine(folder,"machine-selected-adapter.bin");
var usable=Macs();
if(usable.Count==0)throw new Exception("No physical network adapter identity is available. Contact BRARANIX.");
if(File.Exists(selectedPath))
{
SelectedMac decoded;
try{var value=Object(StrictUtf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(selectedPath),Entropy("adapter"),DataProtectionScope.CurrentUser)),new[]{"v","mac"});decoded=new SelectedMac{v=checked((int)Integer(value,"v")),mac=StringField(value,"mac")};}
catch{throw new Exception("Cannot read this computer's saved license identity. Contact BRARANIX.");}
// A saved MAC that is no longer reported by a physical adapter stops the check instead of falling
// back to another adapter.
if(decoded==null || decoded.v!=1 || NormalizeMac(decoded.mac)!=decoded.mac || !usable.Contains(decoded.mac))throw new Exception("The network adapter used for this license is missing. Contact BRARANIX to move the license.");
return decoded.mac;
}
// Receipts without a selection file mean the saved identity was lost, so picking a fresh MAC is
// refused.
if(Directory.Exists(Path.Combine(folder,"machine-grants"))&&Directory.GetFiles(Path.Combine(folder,"machine-grants"),"*.bin").Length>0)throw new Exception("This computer's saved license identity is missing. Contact BRARANIX.");
return usable[0];
}
static string Identity(string folder)
{
var machineGuid=MachineGuid();
if(string.IsNullOrWhiteSpace(machineGuid))throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
// Produces the same device id that Check builds inline from the machine GUID and selected MAC.
return TextHash("BRARANIX-machine-v1\n"+machineGuid+"\n"+Selected(folder));
}
static byte[] Url64(string text)
{
// Accepts only non-empty base64url text of at most 32768 characters.
if(text==null || text.Length==0 || text.Length>32768 || !Regex.IsMatch(text,"^[A-Za-z0-9_-]+$"))throw new Exception("Invalid signed activation receipt.");
var raw=text.Replace('-','+').Replace('_','/');
while(raw.Length%4!=0)raw+="=";
var bytes=Convert.FromBase64String(raw);
// Re-encoding must give back the exact input, so any text that does not round-trip, such as one
// with nonzero unused bits, is rejected.
if(Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_')!=text)throw new Exception("Invalid signed activation receipt.");
return bytes;
}
static Dictionary<string,object> Object(string text,string[] fields)
{
var value=Json().DeserializeObject(text) as Dictionary<string,object>;
// The key count must equal the field count, so an extra key is rejected as well as a missing one.
if(value==null || value.Count!=fields.Length)throw new Exception("Invalid signed activation receipt fields.");
foreach(var field in fields)if(!value.ContainsKey(field))throw new Exception("Invalid signed activation receipt fields.");
return value;
}
static string StringField(Dictionary<string,object> value,string key)
{var text=value[key] as string; if(text==null)throw new Exception("Invalid signed activation receipt value.");return text;}
static long Integer(Dictionary<string,object> value,string key)
{var entry=value[key]; if(entry is int)return (int)entry; if(entry is long)return (long)entry; throw new Exception("Invalid signed activation receipt date.");}
static byte[] Join(params byte[][] parts)
{
using(var stream=new MemoryStream()){foreach(var part in parts)stream.Write(part,0,part.Length);return stream.ToArray();}
}
static byte[] Der(byte tag, byte[] content)
{
var header=new List<byte>();
// Short form for lengths under 128; longer ones use big-endian length bytes, e.g. 300 gives header
// 0x82 0x01 0x2C.
if(content.Length<128)header.Add((byte)content.Length);
else{var n=content.Length; var size=new List<byte>(); while(n>0){size.Insert(0,(byte)(n&255));n>>=8;} header.Add((byte)(0x80|size.Count)); header.AddRange(size);}
return Join(new[]{new[]{tag},header.ToArray(),content});
}
static byte[] DerInteger(byte[] value)
{
// Strips leading zeros but keeps at least one byte, then adds one zero back when the high bit is
// set, e.g. {00,00,81} becomes {00,81}.
int start=0; while(start<value.Length-1 && value[start]==0)start++;
var body=new byte[value.Length-start]; Buffer.BlockCopy(value,start,body,0,body.Length);
if((body[0]&0x80)!=0)body=Join(new byte[]{0},body);
return Der(0x02,body);
}
static string KeyId(byte[] modulus,byte[] exponent)
{
// Builds the DER key as a SEQUENCE of modulus and exponent INTEGERs, wraps it in a BIT STRING with
// a zero unused-bits byte after the fixed algorithm bytes, and hashes the outer SEQUENCE.
var rsaPublicKey=Der(0x30,Join(DerInteger(modulus),DerInteger(exponent)));
var algorithm=new byte[]{0x30,0x0d,0x06,0x09,0x2a,0x86,0x48,0x86,0xf7,0x0d,0x01,0x01,0x01,0x05,0x00};
var bitString=Der(0x03,Join(new byte[]{0},rsaPublicKey));
return Hash(Der(0x30,Join(algorithm,bitString)));
}
static Grant Verify(string envelope,string code,string product,string device,int days,DateTime now)
{
var keyId=PinnedKeyId;
var modulusText=PinnedModulus;
var exponentText=PinnedExponent;
// Rejects a build whose pinned key id is not 64 lowercase hex characters before anything else is
// parsed.
if(!Regex.IsMatch(keyId,"^[a-f0-9]{64}$"))throw new Exception("This build has no pinned activation authority key. Obtain a protected BRARANIX build.");
var outer=Object(envelope,new[]{"payload","signature","keyId"});
if(StringField(outer,"keyId")!=keyId)throw new Exception("The activation receipt uses an unknown BRARANIX signing key.");
var payload=Url64(StringField(outer,"payload")); var signature=Url64(StringField(outer,"signature"));
var modulus=Convert.FromBase64String(modulusText); var exponent=Convert.FromBase64String(exponentText);
// Requires at least a 256-byte modulus and recomputes the key id, so the modulus, exponent and id
// constants must change together.
if(modulus.Length<256 || KeyId(modulus,exponent)!=keyId)throw new Exception("This build has an invalid activation authority key.");
using(var csp=new RSACryptoServiceProvider())
{
csp.PersistKeyInCsp=false;
csp.ImportParameters(new RSAParameters{Modulus=modulus,Exponent=exponent});
// The signature must cover the raw payload bytes, checked with SHA-256 before any payload field is
// read.
if(!csp.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("The BRARANIX activation receipt signature is invalid.");
}
var receipt=StrictUtf8.GetString(payload);
var body=Object(receipt,new[]{"v","product","licenseHash","deviceId","activationId","issuedAt","activatedAt","expiresAt"});
// The receipt must match this product, the hash of the normalized code, this device id and a
// 32-hex activation id.
if(Integer(body,"v")!=1 || StringField(body,"product")!=product || StringField(body,"licenseHash")!=TextHash(code.Trim().ToUpperInvariant()) || StringField(body,"deviceId")!=device || !Regex.IsMatch(StringField(body,"activationId"),"^[a-f0-9]{32}$"))throw new Exception("This activation receipt belongs to another license or computer.");
var issued=Integer(body,"issuedAt"); var activated=Integer(body,"activatedAt"); var current=Unix(now);
long? expires=body["expiresAt"]==null ? (long?)null : Integer(body,"expiresAt");
// Allows 120 seconds of clock skew. With days 30, expiresAt must equal activatedAt + 30 × 86400 =
// activatedAt + 2592000; with days 0 it must be null.
if(activated<946684800L || activated>issued || issued>current+120 || activated>current+120 || days<0 || days>9999 || (days==0?expires!=null:(expires==null || expires.Value!=checked(activated+days*86400L))))throw new Exception("The activation receipt validity is inconsistent with this license.");
if(expires!=null && current>=expires.Value)throw new Exception("This BRARANIX license has expired. Enter a new activation code.");
return new Grant{ActivatedAt=Epoch.AddSeconds(activated),ExpiresAt=expires==null?(DateTime?)null:Epoch.AddSeconds(expires.Value),DeviceId=device};
}
static string Register(string request)
{
ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
// Redirects are disabled and only certificates without policy errors are accepted.
var web=(HttpWebRequest)WebRequest.Create(GymServer.ServiceAddress(Authority));
web.Method="POST"; web.ContentType="application/json"; web.Timeout=15000; web.ReadWriteTimeout=15000; web.AllowAutoRedirect=false;
web.ServerCertificateValidationCallback=(sender,certificate,chain,errors)=>errors==System.Net.Security.SslPolicyErrors.None;
var body=StrictUtf8.GetBytes(request); web.ContentLength=body.Length;
try
{
using(var stream=web.GetRequestStream())stream.Write(body,0,body.Length);
using(var response=(HttpWebResponse)web.GetResponse())return ReadResponse(response);
}
catch(WebException error)
{
using(var response=error.Response as HttpWebResponse)
{
if(response!=null)
{
var text=ReadResponse(response);
// A license_device_mismatch code becomes an InvalidOperationException that the next catch
// rethrows; other parse failures fall through to the generic error.
try{var json=Json().DeserializeObject(text) as Dictionary<string,object>; if(json!=null&&json.ContainsKey("code")&&json["code"] as string=="license_device_mismatch")throw new InvalidOperationException("This activation code is already linked to another computer. Contact BRARANIX.");}
catch(InvalidOperationException){throw;}
catch{}
}
throw new Exception("Cannot register this license with BRARANIX. Check the Internet connection and Windows time, then try again.");
}
}
}
static string ReadResponse(HttpWebResponse response)
{
using(var stream=response.GetResponseStream())
using(var buffer=new MemoryStream())
{
var chunk=new byte[4096]; int read;
// Stops with an error once the body would exceed 65536 bytes.
while((read=stream.Read(chunk,0,chunk.Length))>0){if(buffer.Length+read>65536)throw new Exception("The activation service returned an invalid response.");buffer.Write(chunk,0,read);}
return StrictUtf8.GetString(buffer.ToArray());
}
}
public static Grant Check(string code,string product,string folder,int days,bool activate,DateTime now,DateTime? legacyActivatedAt)
{
// Normalizing here makes the cache file name, entropy and license hash the same for codes that
// differ only in case or surrounding spaces.
code=(code??"").Trim().ToUpperInvariant();
folder=Path.GetFullPath(folder);
Directory.CreateDirectory(folder);
// The mutex name hashes the uppercased full path, so case variants of one folder share a lock.
var mutexName="Local\\BRARANIX-Machine-License-"+TextHash(folder.ToUpperInvariant());
using(var registry=new Mutex(false,mutexName))
{
bool ownsLock=false;
try
{
// An abandoned mutex is still acquired, so a crashed holder does not block later checks.
try{ownsLock=registry.WaitOne(20000);}catch(AbandonedMutexException){ownsLock=true;}
if(!ownsLock)throw new Exception("License registration is busy. Try again.");
// macHash holds the selected MAC text itself; it is hashed only where it is sent or stored in the
// Grant.
var macHash=Selected(folder); var machineGuid=MachineGuid();
if(string.IsNullOrWhiteSpace(machineGuid))throw new Exception("Cannot read this Windows computer identity. Contact BRARANIX.");
var device=TextHash("BRARANIX-machine-v1\n"+machineGuid+"\n"+macHash);
var grantFolder=Path.Combine(folder,"machine-grants");
var path=Path.Combine(grantFolder,TextHash(product+"\n"+code)+".bin");
Cache cache=null;
if(File.Exists(path)){
try{var value=Object(StrictUtf8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy(product+":"+code),DataProtectionScope.CurrentUser)),new[]{"v","envelope","last"});cache=new Cache{v=checked((int)Integer(value,"v")),envelope=StringField(value,"envelope"),last=Integer(value,"last")};}
catch{throw new Exception("Cannot read this computer's signed activation receipt. Contact BRARANIX.");}
// A clock more than 120 seconds earlier than the last accepted time is refused.
if(cache==null || cache.v!=1 || cache.last<946684800L || Unix(now)<cache.last-120)throw new Exception("Activation history or Windows clock is invalid.");
}
else
{
// Without a cached receipt, the server is contacted only when activating or migrating a legacy
// activation date.
if(!activate && legacyActivatedAt==null)throw new Exception("Activate your BRARANIX license on this computer first.");
var request=new Dictionary<string,object>{{"action","activate"},{"product",product},{"license",code},{"deviceId",device},{"macHash",Hash(Encoding.ASCII.GetBytes(macHash))}};
if(legacyActivatedAt!=null)request["legacyActivatedAt"]=Unix(legacyActivatedAt.Value);
var response=Register(Json().Serialize(request));
var value=Json().DeserializeObject(response) as Dictionary<string,object>;
if(value==null || !value.ContainsKey("licenseBindingVersion") || !(value["licenseBindingVersion"] is int) || (int)value["licenseBindingVersion"]!=1)throw new Exception("The BRARANIX activation service requires an update.");
if(!value.ContainsKey("payload") || !value.ContainsKey("signature") || !value.ContainsKey("keyId"))throw new Exception("The activation service did not return a signed receipt.");
// Only the three signed fields are kept, so Verify sees exactly the keys it requires.
var envelope=new Dictionary<string,object>{{"payload",value["payload"]},{"signature",value["signature"]},{"keyId",value["keyId"]}};
cache=new Cache{v=1,envelope=Json().Serialize(envelope),last=Unix(now)};
}
var grant=Verify(cache.envelope,code,product,device,days,now);
grant.MacHash=Hash(Encoding.ASCII.GetBytes(macHash));
var selectedPath=Path.Combine(folder,"machine-selected-adapter.bin");
// The first chosen MAC is saved only after verification succeeds, and only if that adapter is
// still present.
if(!File.Exists(selectedPath)){if(!Macs().Contains(macHash))throw new Exception("The physical adapter changed during registration. Try again.");Atomic(selectedPath,ProtectedData.Protect(StrictUtf8.GetBytes(Json().Serialize(new Dictionary<string,object>{{"v",1},{"mac",macHash}})),Entropy("adapter"),DataProtectionScope.CurrentUser));}
// last never moves backwards, which keeps the clock check at the top working on later calls.
cache.last=Math.Max(cache.last,Unix(now));
Directory.CreateDirectory(grantFolder);
Atomic(path,ProtectedData.Protect(StrictUtf8.GetBytes(Json().Serialize(new Dictionary<string,object>{{"v",1},{"envelope",cache.envelope},{"last",cache.last}})),Entropy(product+":"+code),DataProtectionScope.CurrentUser));
return grant;
}
finally{ if(ownsLock)registry.ReleaseMutex(); }
}}
}

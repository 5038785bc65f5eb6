/*
 * Links this attendance server's employee portal to an address assigned by License Studio, and
 * manages employee portal passwords, lockouts and remembered sign-ins. It also runs a timed
 * reachability check that can restart an SSH tunnel, counts gym entries read from door devices,
 * and handles the Time Attendance license file. Most methods read or change EmployeePortal and db
 * and then call Save. Several of them undo their in-memory changes when Save throws. Work that
 * touches the network runs outside the gate lock, and its result is checked again under the lock
 * before it is kept.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
partial class GymServer : IDisposable {
  /// <summary>
  /// Checks the stored license locally first. Then it posts the license code, device id and MAC
  /// hash to the License Studio service and returns the parsed reply. It throws when the code is
  /// empty, is for another product, or the service refuses it.
  /// </summary>
  Dictionary<string,object> AskLicenseStudioForEmployeeAddress(string code){
    // When the override is set, it replaces every license check and network call below.
    if(EmployeePortalAddressOverride!=null)return EmployeePortalAddressOverride();
    if(code==""||(string)BraranixShortLicense.Decode(code)["product"]!="braranix-time-attendance")throw new Exception("Activate BRARANIX TIME with a Time Attendance license first.");
    // CheckAt is called with false and the current UTC time. Its out grant supplies the device id
    // and MAC hash that the request body carries.
    BraranixMachineLicenseBinding.Grant grant;BraranixShortLicense.CheckAt(code,"braranix-time-attendance",Path.Combine(folder,"short-license-activations"),false,DateTime.UtcNow,out grant);
    // Redirects are not followed, no proxy is used, and connecting and reading each time out after
    // six seconds.
    var req=(HttpWebRequest)WebRequest.Create(ServiceAddress(EmployeeAddressAuthority));req.Method="POST";req.ContentType="application/json";req.AllowAutoRedirect=false;req.Timeout=6000;req.ReadWriteTimeout=6000;req.Proxy=null;
    byte[] body=Encoding.UTF8.GetBytes(Json().Serialize(new{action="attendance/address",product="braranix-time-attendance",license=code,deviceId=grant.DeviceId,macHash=grant.MacHash}));req.ContentLength=body.Length;
    try{using(var stream=req.GetRequestStream())stream.Write(body,0,body.Length);
      // An error status makes GetResponse throw WebException. The catch then reads the error body,
      // turns its known code values into specific messages, and throws a generic message for
      // anything else.
      using(var response=req.GetResponse())return ReadEmployeeAddressReply(response);
    }catch(WebException ex){using(var response=ex.Response){var received=response==null?null:ReadEmployeeAddressReply(response);var received_code=received==null?"":S(received,"code");if(received_code=="online_not_assigned")throw new Exception("Assign a customer domain to this Time Attendance license in License Studio.");if(received_code=="online_suspended"||received_code=="online_expired")throw new Exception("Activate or renew online access for this license in License Studio.");if(received_code=="online_device_mismatch")throw new Exception("License Studio assigned this address to another computer.");}throw new Exception("License Studio could not confirm this Time Attendance address.");}
  }
  /// <summary>
  /// Returns null when the body is 8193 characters or longer, or when it cannot be read or parsed.
  /// For example, a reply of exactly 8193 characters fills the buffer, so count equals the buffer
  /// length and nothing is parsed.
  /// </summary>
  static Dictionary<string,object> ReadEmployeeAddressReply(WebResponse response){
    try{using(var stream=response.GetResponseStream()){using(var reader=new StreamReader(stream,Encoding.UTF8)){var buffer=new char[8193];int count=reader.ReadBlock(buffer,0,buffer.Length);if(count<buffer.Length)return Json().Deserialize<Dictionary<string,object>>(new string(buffer,0,count));}}}catch(ArgumentException){}catch(InvalidOperationException){}catch(IOException){}return null;
  }
  /// <summary>
  /// Asks License Studio for the portal address and checks the reply. The portal origin is switched
  /// only once the domain is verified and reachable; until then the reply is saved and a status
  /// message is returned.
  /// </summary>
  string RefreshEmployeePortalAddress(Session admin){
    // Clearing the verified-until time first leaves the portal unverified if any step below
    // throws.
    employeePortalVerifiedUntil=DateTime.MinValue;string license=EmployeeAddressLicense();var current=AskLicenseStudioForEmployeeAddress(license);
    object verifiedBoolean;string slug=current==null?"":S(current,"slug"),domain=current==null?"":S(current,"domain");
    // The reply must match on protocol version, ok, product and slug format. The domain must be
    // the slug under one of the listed suffixes, and domainVerified must be present as a real
    // bool. Otherwise it is rejected.
    if(current==null||S(current,"onlineProtocolVersion")!="1"||!current.ContainsKey("ok")||!Equals(current["ok"],true)||S(current,"product")!="braranix-time-attendance"||!Regex.IsMatch(slug,@"\A[a-z0-9][a-z0-9-]{2,31}\z")||(domain!=slug+".time-attenance.vendor.example"&&domain!=slug+".time-attendance.vendor.example"&&domain!=slug+".attendance.vendor.example")||!current.TryGetValue("domainVerified",out verifiedBoolean)||!(verifiedBoolean is bool))throw new Exception("License Studio could not confirm this Time Attendance address.");
    string assigned="https://"+domain;
    EmployeePortal.assignedOrigin=assigned;EmployeePortal.assignedDomainVerified=(bool)verifiedBoolean;
    // An unverified domain is still saved as the assigned origin, but the live origin is left as
    // it was.
    if(!(bool)verifiedBoolean){Save();return "Domain found. Complete DNS and HTTPS verification in License Studio.";}
    try{EnsureEmployeePortalReachable(assigned);}catch(Exception ex){Save();return ex.Message;}
    // A change of origin ends every employee session and clears every remembered sign-in.
    if(EmployeePortal.origin!=assigned)ClearEmployeeSessions();
    // The origin is stored with a digest of the license that confirmed it, and it counts as
    // verified for 15 minutes.
    EmployeePortal.origin=assigned;EmployeePortal.originLicenseHash=TokenDigest(license);employeePortalVerifiedUntil=DateTime.UtcNow.AddMinutes(15);
    Log(admin.name,"Verify License Studio employee portal",domain,"");Save();
    return "Public employee portal verified. You can now create invitations.";
  }
  static bool AgentContains(string agent,string value){return agent.IndexOf(value,StringComparison.OrdinalIgnoreCase)>=0;}
  /// <summary>
  /// Fills the platform and browser fields from the user agent. Unknown agents leave empty strings.
  /// </summary>
  static void DescribeEmployeePhone(EmployeePortalAccount account,string agent){
    agent=agent??"";
    bool appleDevice=AgentContains(agent,"iPhone")||AgentContains(agent,"iPad")||AgentContains(agent,"iPod");
    account.phonePlatform=AgentContains(agent,"iPhone")?"iPhone":AgentContains(agent,"iPad")?"iPad":AgentContains(agent,"iPod")?"iPod":AgentContains(agent,"Android")?"Android":"";
    // The order matters because agent strings overlap. Edge agents also contain "Chrome/", and
    // Chrome agents contain "Safari/". An Apple device with AppleWebKit but none of the listed
    // browser tokens is treated as a Home Screen app.
    account.phoneBrowser=(AgentContains(agent,"EdgiOS")||AgentContains(agent,"EdgA/")||AgentContains(agent,"Edg/"))?"Edge":AgentContains(agent,"SamsungBrowser")?"Samsung Internet":(AgentContains(agent,"FxiOS")||AgentContains(agent,"Firefox"))?"Firefox":(AgentContains(agent,"CriOS")||AgentContains(agent,"Chrome/"))?"Chrome":AgentContains(agent,"Safari/")?"Safari":(appleDevice&&AgentContains(agent,"AppleWebKit"))?"Home Screen app":"";
  }
  /// <summary>
  /// Returns null when no phone is linked. The reference is the first eight characters of a digest
  /// of the phone hash, uppercased, so the hash itself is not shown.
  /// </summary>
  static object EmployeePhoneDetails(EmployeePortalAccount account){
    if(account==null||String.IsNullOrEmpty(account.phoneHash))return null;
    return new{platform=account.phonePlatform,browser=account.phoneBrowser,reference=TokenDigest("employee-phone-display|"+account.phoneHash).Substring(0,8).ToUpperInvariant(),linkedAt=account.phoneLinkedAtUtc==DateTime.MinValue?null:account.phoneLinkedAtUtc.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture)};
  }
  static string ValidNewEmployeePassword(Dictionary<string,object> body){
    string password=S(body,"password");
    // The new password must be 12 to 128 characters long and must equal the confirmation field.
    if(password.Length<12||password.Length>128||password!=S(body,"confirmation"))throw new Exception("Passwords must match and contain 12–128 characters.");
    return password;
  }
  static void SetEmployeePasswordHash(EmployeePortalAccount account,string password){
    // The salt is the Base64 form of the UTF-8 bytes of a fresh Random(16) string, so each
    // password change gets a new salt.
    account.salt=Convert.ToBase64String(Encoding.UTF8.GetBytes(Random(16)));
    account.hash=Hash(password,account.salt);
  }
  /// <summary>
  /// Locked means at least five failures are recorded and their window has not yet run out.
  /// </summary>
  bool EmployeePasswordLocked(string email,DateTime now){
    Tuple<int,DateTime> failure;
    return employeeLoginFailures.TryGetValue(email,out failure)&&failure.Item2>now&&failure.Item1>=5;
  }
  void RecordEmployeePasswordFailure(string email,DateTime now){
    Tuple<int,DateTime> previous;employeeLoginFailures.TryGetValue(email,out previous);
    // A failure inside the current window adds one to the count, and any other failure starts
    // again at 1. Each failure moves the window to five minutes after now. So five failures, each
    // within five minutes of the last, lock the account until five minutes after the fifth.
    int next=previous!=null&&previous.Item2>now?previous.Item1+1:1;
    employeeLoginFailures[email]=Tuple.Create(next,now.AddMinutes(5));
  }
  static bool RememberPortalSignIn(Dictionary<string,object> body){
    return string.Equals(S(body,"remember"),"true",StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// Checks the current password, sets a new hash, and optionally issues a new remembered sign-in
  /// token. It returns the raw token, or "" when the user did not ask to be remembered.
  /// </summary>
  string ChangeEmployeePortalPassword(EmployeePortalAccount account,Dictionary<string,object> body,DateTime now){
    string current=S(body,"currentPassword");
    // A wrong or overlong current password counts toward the lockout kept by
    // RecordEmployeePasswordFailure.
    if(current.Length>128||!Equal(account.hash,Hash(current,account.salt))){RecordEmployeePasswordFailure(account.email,now);throw new Exception("Current password is incorrect.");}
    string password=ValidNewEmployeePassword(body);
    if(password==current)throw new Exception("Choose a password different from your current password.");
    // The old values are kept so they can be restored if Save fails.
    string oldSalt=account.salt,oldHash=account.hash,oldRemembered=account.rememberedHash;DateTime oldRememberedUntil=account.rememberedUntil;bool oldMustChange=account.mustChangePassword;
    // Only the digest of the token is stored on the account. The raw value leaves this method only
    // as its return value.
    string remembered=RememberPortalSignIn(body)?Random(32):"";
    SetEmployeePasswordHash(account,password);account.mustChangePassword=false;
    account.rememberedHash=remembered==""?"":TokenDigest(remembered);account.rememberedUntil=remembered==""?DateTime.MinValue:now.AddDays(RememberedDays);
    Log(account.employee,"Change employee portal password",account.employee,"Linked mobile browser");
    // If Save fails, this restores every changed field and removes the newest history entry before
    // rethrowing. The account in memory then matches the last saved state.
    try{Save();}catch{account.salt=oldSalt;account.hash=oldHash;account.mustChangePassword=oldMustChange;account.rememberedHash=oldRemembered;account.rememberedUntil=oldRememberedUntil;db.history.RemoveAt(db.history.Count-1);throw;}
    // Runs only after a successful save. It ends all live sessions of the account, including the
    // caller's, and clears its failure count.
    RemoveEmployeeSessions(account);employeeLoginFailures.Remove(account.email);return remembered;
  }
  /// <summary>
  /// An explicitly assigned email wins. Otherwise the email of the employee's first portal account
  /// is used, or "" when there is none.
  /// </summary>
  string AssignedEmployeeEmail(string id){string value;if(EmployeePortal.assignedEmails.TryGetValue(id,out value))return value;return EmployeePortal.accounts.Where(a=>a.employee==id).Select(a=>a.email).FirstOrDefault()??"";}
  /// <summary>
  /// An employee counts as verified when any portal account for them has a non-empty password hash.
  /// </summary>
  object EmployeeEmails(){var verified=new HashSet<string>(EmployeePortal.accounts.Where(a=>a.hash!="").Select(a=>a.employee));return db.attendance.employees.ToDictionary(e=>e.id,e=>new{email=AssignedEmployeeEmail(e.id),verified=verified.Contains(e.id)});}
  /// <summary>
  /// Normalises the input, or returns "" for blank input. A verified account's email cannot be
  /// changed, and no two employees may share an email, ignoring case.
  /// </summary>
  string ValidateEmployeeEmail(string id,string input,EmployeePortalAccount account){
    string email=string.IsNullOrWhiteSpace(input)?"":GymEmailRecovery.Email(input);
    if(account!=null&&account.hash!=""&&email!=account.email)throw new Exception("This email is already verified for the employee portal.");
    if(email!=""&&(EmployeePortal.assignedEmails.Any(x=>x.Key!=id&&String.Equals(x.Value,email,StringComparison.OrdinalIgnoreCase))||EmployeePortal.accounts.Any(a=>a.employee!=id&&String.Equals(a.email,email,StringComparison.OrdinalIgnoreCase))))throw new Exception("This email is already assigned to another employee.");
    return email;
  }
  /// <summary>
  /// An empty email removes the assignment instead of storing "".
  /// </summary>
  void SetAssignedEmployeeEmail(string id,string email){if(String.IsNullOrEmpty(email))EmployeePortal.assignedEmails.Remove(id);else EmployeePortal.assignedEmails[id]=email;}
  /// <summary>
  /// Tokens are copied to an array first because removing entries while enumerating the dictionary
  /// would throw.
  /// </summary>
  void RemoveEmployeeSessions(EmployeePortalAccount account){string[] tokens=employeeSessions.Where(x=>Equals(x.Value.Item1,account)).Select(x=>x.Key).ToArray();foreach(string token in tokens)employeeSessions.Remove(token);}
  void RevokeEmployeeSessions(EmployeePortalAccount account){RemoveEmployeeSessions(account);account.rememberedHash="";account.rememberedUntil=DateTime.MinValue;}
  /// <summary>
  /// Ends every live session and clears all remembered sign-ins. It does not call Save.
  /// </summary>
  void ClearEmployeeSessions(){employeeSessions.Clear();foreach(var account in EmployeePortal.accounts){account.rememberedHash="";account.rememberedUntil=DateTime.MinValue;}}
  /// <summary>
  /// Malformed tokens are rejected before any lookup. A live session is checked first. After that,
  /// the token's digest is matched, ignoring case, against unexpired remembered sign-ins.
  /// </summary>
  EmployeePortalAccount FindEmployeeSession(string token,DateTime now){Tuple<EmployeePortalAccount,DateTime> value;if(!ValidPhoneToken(token))return null;if(employeeSessions.TryGetValue(token,out value))return value.Item1;string digest=TokenDigest(token);return EmployeePortal.accounts.Find(a=>String.Equals(a.rememberedHash,digest,StringComparison.OrdinalIgnoreCase)&&a.rememberedUntil>now);}
  void UpdateEmployeeRememberedSignIn(EmployeePortalAccount account,string token,bool remember,DateTime now){
    // Skips Save when the user is not remembering and nothing is stored, since nothing would
    // change.
    if(!remember&&String.IsNullOrEmpty(account.rememberedHash))return;
    string oldHash=account.rememberedHash;DateTime oldUntil=account.rememberedUntil;
    account.rememberedHash=remember?TokenDigest(token):"";account.rememberedUntil=remember?now.AddDays(RememberedDays):DateTime.MinValue;
    // The fields are restored if the save fails, so memory never runs ahead of disk.
    try{Save();}catch{account.rememberedHash=oldHash;account.rememberedUntil=oldUntil;throw;}
  }
  /// <summary>
  /// The first check runs at once, and then one runs every PortalRecoveryInterval. Demo mode never
  /// starts the timer.
  /// </summary>
  void StartPortalRecovery(){if(!demo)portalRecoveryTimer=new System.Threading.Timer(_=>QueuePortalRecoveryCheck(),null,TimeSpan.Zero,PortalRecoveryInterval);}
  void QueuePortalRecoveryCheck(){
    if(demo||stop)return;
    // Only one check runs at a time. A timer tick or manual request that arrives during a check is
    // dropped, not queued.
    if(Interlocked.Exchange(ref portalRecoveryBusy,1)!=0)return;
    // Errors in a check are swallowed so the timer keeps running. The busy flag is always cleared
    // in finally.
    Task.Run(()=>{try{CheckPortalRecovery();}catch(Exception){}finally{Volatile.Write(ref portalRecoveryBusy,0);}});
  }
  /// <summary>
  /// Reads the origin and tunnel under the gate, probes the portal outside it, and restarts the
  /// tunnel once if the portal cannot be reached. The result is stored only if the configuration is
  /// unchanged when it finishes.
  /// </summary>
  internal void CheckPortalRecovery(){
    string origin;EmployeePortalTunnel tunnel;
    // A tunnel saved for a different origin is ignored. The origin is blank while the stored
    // license is not current.
    lock(gate){origin=PortalAddressLicenseCurrent()?EmployeePortal.origin:"";tunnel=EmployeePortal.tunnel;if(tunnel!=null&&tunnel.origin!=origin)tunnel=null;}
    // A running tunnel that no longer matches the saved one is closed before probing.
    lock(portalTunnelGate){if(stop)return;if(!ReferenceEquals(currentPortalTunnel,tunnel))ClosePortalTunnel();}
    string status=origin==""?"waiting":"connected";
    if(origin!=""){
      status=PortalIsReachable(origin)?"connected":"unreachable";
      if(status=="unreachable"&&tunnel!=null){
        // Restart failures are ignored, and the status then stays unreachable.
        try{if(PortalTunnelRestartOverride!=null)PortalTunnelRestartOverride(tunnel);else RestartPortalTunnel(tunnel);status=PortalIsReachable(origin)?"reconnected":"unreachable";}catch(Exception){}
      }
    }
    lock(gate){
      string finalOrigin=PortalAddressLicenseCurrent()?EmployeePortal.origin:"";var finalTunnel=EmployeePortal.tunnel;if(finalTunnel!=null&&finalTunnel.origin!=finalOrigin)finalTunnel=null;
      // A check that overlapped a configuration change or shutdown is discarded, so stale results
      // cannot overwrite newer settings.
      if(stop||finalOrigin!=origin||!ReferenceEquals(finalTunnel,tunnel))return;
      portalRecoveryStatus=status;portalLastCheckUtc=DateTime.UtcNow;
      // A successful probe extends verification by 15 minutes, and a failed probe with an origin
      // set clears it.
      if(status=="connected"||status=="reconnected")employeePortalVerifiedUntil=DateTime.UtcNow.AddMinutes(15);else if(origin!="")employeePortalVerifiedUntil=DateTime.MinValue;
    }
  }
  /// <summary>
  /// Turns the throwing check into a bool by treating any exception as unreachable.
  /// </summary>
  bool PortalIsReachable(string origin){
    try{EnsureEmployeePortalReachable(origin);return true;}catch(Exception){return false;}
  }
  object PortalRecoveryView(){return new{status=portalRecoveryStatus,lastCheck=portalLastCheckUtc==DateTime.MinValue?"":portalLastCheckUtc.ToString("o"),checking=Volatile.Read(ref portalRecoveryBusy)!=0,tunnel=EmployeePortal.tunnel,startup=PortalRecoveryStartupEnabled()};}
  /// <summary>
  /// The Windows startup state is read from the current user's Run-style registry value. Registry
  /// access errors and demo mode both report false.
  /// </summary>
  bool PortalRecoveryStartupEnabled(){if(demo)return false;try{using(var key=Registry.CurrentUser.OpenSubKey(PortalStartupKey))return key!=null&&key.GetValue(PortalStartupName)!=null;}catch(SecurityException){return false;}catch(UnauthorizedAccessException){return false;}}
  object SetPortalRecoveryStartup(Dictionary<string,object> body){
    bool enabled;
    if(demo||!Boolean.TryParse(S(body,"enabled"),out enabled))throw new Exception("Start with Windows is available in the installed application.");
    // Enabling stores the quoted executable path with --console. Disabling deletes the value
    // without error when it is already missing.
    using(var key=Registry.CurrentUser.CreateSubKey(PortalStartupKey))if(enabled)key.SetValue(PortalStartupName,"\""+Application.ExecutablePath+"\" --console");else key.DeleteValue(PortalStartupName,false);
    return new{message="Windows startup setting saved."};
  }
  /// <summary>
  /// Returns the full path of the file that was checked.
  /// </summary>
  static string PortalKeyPath(string path){
    // Only an existing absolute path is accepted, with no quote or line break: a drive-letter
    // path, or on Linux (Mono) a path from the root.
    bool unix=Environment.OSVersion.Platform==PlatformID.Unix;
    if(!Regex.IsMatch(path,unix?@"\A/[^""\r\n]+\z":@"\A[A-Za-z]:[\\/][^""\r\n]+\z")||!File.Exists(path))throw new Exception("Choose an existing local SSH identity and known-hosts file.");return Path.GetFullPath(path);
  }
  /// <summary>
  /// Either removes the tunnel or saves a new one bound to the current origin. The previous tunnel
  /// and the history are restored if Save fails.
  /// </summary>
  object SaveEmployeePortalTunnel(Dictionary<string,object> body,Session admin){
    var old=EmployeePortal.tunnel;
    if(S(body,"action")=="remove")EmployeePortal.tunnel=null;
    else{
      string origin=EmployeePortal.origin,host=S(body,"host").Trim(),user=S(body,"user").Trim();int port;
      if(origin==""||!PortalAddressLicenseCurrent())throw new Exception("Save your BRARANIX HTTPS portal address first.");
      // The host must be a DNS name with a dot, no longer than 253 characters and not starting
      // with "-". The user must have 1 to 64 allowed characters. The port must be 1024 to 65535,
      // so 22 is rejected.
      if(Uri.CheckHostName(host)!=UriHostNameType.Dns||host.Length>253||!host.Contains(".")||host.StartsWith("-")||!Regex.IsMatch(user,@"\A[a-zA-Z0-9_][a-zA-Z0-9_.-]{0,63}\z")||!Int32.TryParse(S(body,"remotePort"),out port)||port<1024||port>65535)
        throw new Exception("Enter a valid SSH host, user and private listener port.");
      EmployeePortal.tunnel=new EmployeePortalTunnel{origin=origin,host=host,user=user,remotePort=port,identityFile=PortalKeyPath(S(body,"identityFile").Trim()),knownHostsFile=PortalKeyPath(S(body,"knownHostsFile").Trim())};
    }
    int historyPosition=db.history.Count;
    Log(admin.name,"Configure portal recovery",EmployeePortal.origin,EmployeePortal.tunnel==null?"Disabled":"Enabled");
    // Every history entry added since historyPosition is removed on failure.
    try{Save();}catch{EmployeePortal.tunnel=old;db.history.RemoveRange(historyPosition,db.history.Count-historyPosition);throw;}
    // Starts a check at once, so the new tunnel settings are used without waiting for the timer.
    QueuePortalRecoveryCheck();
    return new{message="Portal recovery settings saved."};
  }
  void RestartPortalTunnel(EmployeePortalTunnel tunnel){
    // Both key files are checked again, since they may have been moved after the tunnel was saved.
    lock(portalTunnelGate){if(stop)return;ClosePortalTunnel();PortalKeyPath(tunnel.identityFile);PortalKeyPath(tunnel.knownHostsFile);
      // The loopback acceptor is created once, on a port the OS chooses, and is reused by later
      // restarts.
      if(portalOnlyListener==null){var acceptor=new TcpListener(IPAddress.Loopback,0);acceptor.Start();portalOnlyListener=acceptor;Task.Run(()=>AcceptPortalOnly(acceptor));}
      int localPort=((IPEndPoint)portalOnlyListener.LocalEndpoint).Port;
      portalTunnelProcess=new PortalSshProcess(tunnel,localPort);currentPortalTunnel=tunnel;
    }
    // Waits 3.5 seconds outside the lock before the caller probes the portal again.
    Thread.Sleep(3500);
  }
  /// <summary>
  /// Lists the requests allowed through the tunnel. GET is allowed for /employee/health and public
  /// assets. POST is allowed for the named /employee/api/ actions: "/employee/api/clock" maps to
  /// "clock" and passes, while any other path maps to "" and fails.
  /// </summary>
  static bool IsPortalTunnelRequest(string method,string path){
    if(method=="GET")return path=="/employee/health"||EmployeePublicAsset(path)!=null;
    if(method=="POST")return Array.IndexOf(new[]{"state","login","logout","setup-code","setup","recovery-code","recovery","leave","clock"},path.StartsWith("/employee/api/",StringComparison.Ordinal)?path.Substring("/employee/api/".Length):"")>=0;
    return false;
  }
  void ClosePortalTunnel(){if(portalTunnelProcess!=null)portalTunnelProcess.Dispose();portalTunnelProcess=null;currentPortalTunnel=null;}
  /// <summary>
  /// The timer is disposed first so no new check starts. Then the tunnel and the acceptor are
  /// stopped under the tunnel lock.
  /// </summary>
  void DisposePortalRecovery(){
    if(portalRecoveryTimer!=null)portalRecoveryTimer.Dispose();
    lock(portalTunnelGate){ClosePortalTunnel();if(portalOnlyListener!=null)portalOnlyListener.Stop();}
  }
  /// <summary>
  /// Only events with major code 5 and a minor code in this set count as successful authentication.
  /// </summary>
  static bool SuccessfulAuthentication(EntryEvent e){
    return e.major==5&&new[]{1,2,16,34,38,40,43,46,54,57,60,63,66,69,72,75,77,101,105,153}.Contains(e.minor);
  }
  void StartEntryMonitoring(){
    // Every five seconds, takes a snapshot under the gate of the devices with entry counting
    // enabled and a start time, and reads their events outside the lock.
    Task.Run(async()=>{while(!stop){List<Device> devices;lock(gate)devices=db.devices.Where(d=>d.countEntries&&!String.IsNullOrEmpty(d.entrySince)).ToList();foreach(var d in devices)await DeviceEvents(d,0,500,true);await Task.Delay(5000);}});
  }
  /// <summary>
  /// Returns true when a visit record was added, including an over-limit record. Filtered or
  /// duplicate events return false.
  /// </summary>
  bool RecordEntry(Device d,EntryEvent e){
    DateTimeOffset time;DateTimeOffset since;
    // Drops events with no serial or a serial of "0", events before monitoring started, and events
    // more than two minutes in the future.
    if(!SuccessfulAuthentication(e)||String.IsNullOrWhiteSpace(e.serial)||e.serial=="0"||!DateTimeOffset.TryParse(e.time,out time)||!DateTimeOffset.TryParse(d.entrySince,out since)||time<since||time>DateTimeOffset.Now.AddMinutes(2))return false;
    // Count only configured entry readers. Exit/request-to-exit readers are ignored.
    if(!d.entryReaders.Split(',').Contains(e.reader.ToString(CultureInfo.InvariantCulture)))return false;
    // Matches the member by id, or by card, ignoring case.
    var m=db.members.Find(x=>x.id==e.member||String.Equals(x.card,e.member,StringComparison.OrdinalIgnoreCase));
    if(m==null)return false;
    string eventId=e.serial+":"+time.ToString("o");
    // The id is serial plus time, so the same event read again is counted only once.
    if(db.visits.Any(v=>v.eventId==eventId))return false;
    // Entries by the same member at the same device within five minutes are counted once. For
    // example, an entry at 10:00 drops one at 10:04 but keeps one at 10:05.
    if(db.visits.Any(v=>v.memberId==m.id&&v.deviceId==d.id&&v.kind=="entry"&&Math.Abs((time-DateTimeOffset.Parse(v.time)).TotalMinutes)<5))return false;
    // Time memberships end exclusively on their end date, while points memberships ignore the end
    // date.
    if(m.suspended||time.LocalDateTime<Date(m.start)||(!m.isPoints&&time.LocalDateTime>=Date(m.end)))return false;
    // An entry with no points left is logged as over-limit and the balance stays at zero.
    if(m.isPoints&&m.pointsRemaining<1){db.visits.Add(new VisitRecord{eventId=eventId,memberId=m.id,deviceId=d.id,time=time.ToString("o"),kind="over-limit",remaining=0});Log("device","Access beyond visit balance",m.id,"Verify terminal permissions; balance was not made negative.");return true;}
    if(m.isPoints)m.pointsRemaining--;
    db.visits.Add(new VisitRecord{eventId=eventId,memberId=m.id,deviceId=d.id,time=time.ToString("o"),kind="entry",remaining=m.pointsRemaining});
    Log("device","Verified entry",m.id,m.isPoints?"Remaining visits: "+m.pointsRemaining:"Time membership entry");
    return true;
  }
  /// <summary>
  /// Reader numbers are 1 to 99 separated by commas, such as "1,3". Entries like "0" or "1, 2" are
  /// rejected.
  /// </summary>
  object EntryMonitoringSettings(Dictionary<string,object> b,Session u){
    Require(u,"admin");
    Device d=FindDevice(S(b,"deviceId"));bool enabled=S(b,"enabled")=="true";string readers=S(b,"readers");
    if(!Regex.IsMatch(readers,"^[1-9][0-9]?(,[1-9][0-9]?)*$"))throw new Exception("Enter entry reader numbers, for example 1. Do not include exit readers.");
    // Turning monitoring on starts counting from now, so events already stored on the device are
    // skipped by RecordEntry.
    if(enabled&&!d.countEntries){d.entrySince=DateTimeOffset.Now.ToString("o");d.entryCursor=d.entrySince;}
    d.countEntries=enabled;d.entryReaders=readers;d.entryError="";
    Log(u.name,"Entry monitoring",d.id,enabled?"Enabled for entry readers "+readers:"Disabled");
    Save();return new{message="Entry monitoring saved. Verify one real successful entry before relying on device visit counting."};
  }
  /// <summary>
  /// Rejects codes for other products, then checks the code against the activation folder and
  /// activates it only when asked.
  /// </summary>
  Dictionary<string,object> CheckAttendanceLicense(string code,bool activate){
    string product=(string)BraranixShortLicense.Decode(code)["product"];if(product!="braranix-time-attendance")throw new Exception("Use a Time Attendance activation code from BRARANIX License Studio.");
    return BraranixShortLicense.Check(code,product,Path.Combine(folder,"short-license-activations"),activate);
  }
  Dictionary<string,object> GymLicenseStatus(){
    // Any failure, such as a missing file or a failed license check, is reported as inactive
    // instead of thrown.
    try{string code=File.ReadAllText(Path.Combine(folder,"braranix-license.txt"));var r=CheckAttendanceLicense(code,false);r["active"]=true;r["status"]="Active";r["machineBound"]=true;r["bindingVersion"]=1;return r;}
    catch(Exception ex){return new Dictionary<string,object>{{"active",false},{"status","Activation required"},{"message",ex is FileNotFoundException?"Enter your BRARANIX TIME activation code.":ex.Message}};}
  }
  /// <summary>
  /// Writes to a temporary file first, then replaces the license file and keeps a .bak copy, or
  /// moves the file into place when none exists.
  /// </summary>
  object GymActivate(Dictionary<string,object> b,Session user){Require(user,"admin");string code=BraranixShortLicense.Normalize(S(b,"code"));CheckAttendanceLicense(code,true);string file=Path.Combine(folder,"braranix-license.txt");string temp=file+".tmp";File.WriteAllText(temp,code);if(File.Exists(file))File.Replace(temp,file,file+".bak");else File.Move(temp,file);return GymLicenseStatus();}
  /// <summary>
  /// Only new devices are blocked. Existing data stays usable without an active license.
  /// </summary>
  void RequireDeviceCreationLicense(){if(!(bool)GymLicenseStatus()["active"])throw new Exception("Activate or renew BRARANIX TIME to add a new device. Existing records and settings remain available.");}
  /// <summary>
  /// Created on first use with the installed public key and assembly version. The callback reads
  /// the automatic-update setting under the gate each time it is asked.
  /// </summary>
  GymDesktopUpdater GymUpdates=>gymUpdater??(gymUpdater=new GymDesktopUpdater(folder,File.ReadAllText(Path.Combine(root,"update-public-key.xml")),typeof(Program).Assembly.GetName().Version,()=>{lock(gate)return db.automaticUpdates;}));
  void StartGymUpdates(){if(!demo)GymUpdates.Start();}
}

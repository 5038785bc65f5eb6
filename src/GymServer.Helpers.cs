/*
 * Holds the server's shared in-memory state and the helpers most requests use. The constructor
 * loads a per-user encrypted store, seeds sample data in demonstration mode, removes device
 * connections whose adapter is unsupported, and then starts a loopback-only listener and the
 * background tasks. The helpers cover several jobs: parsing and checking input (timestamps to the
 * minute, names, payment amounts, URLs, methods, icons), working out member status, hashing
 * passwords, and resolving sessions. Others build the permission-filtered state sent to clients
 * and call a remote JSON API. Changes to `db` stay in memory until `Save` writes the whole store,
 * so callers must save after changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Drawing.Imaging;
using System.Threading;
using System.Threading.Tasks;
partial class GymServer : IDisposable {
 /// <summary>
 /// Returns the distinct string forms of an enumerable entry in the body. A missing key, or a value
 /// that cannot be enumerated, gives an empty array rather than an error.
 /// </summary>
 static string[] A(Dictionary<string,object>b,string k){if(!b.ContainsKey(k))return new string[0];var a=b[k] as System.Collections.IEnumerable;return a==null?new string[0]:a.Cast<object>().Select(v=>Convert.ToString(v)).Distinct().ToArray();}
 /// <summary>
 /// Accepts only the exact minute-precision local form, with no seconds and no zone. Anything else
 /// throws the user-facing message, so callers can pass raw input straight in.
 /// </summary>
 static DateTime Date(string s){DateTime x;if(!DateTime.TryParseExact(s,"yyyy-MM-ddTHH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out x))throw new Exception("Enter a valid local date and time.");return x;}
 static string Stamp(DateTime d){return d.ToString("yyyy-MM-ddTHH:mm",CultureInfo.InvariantCulture);}
 /// <summary>
 /// The first character must be a letter, followed by up to 62 letters, combining marks, spaces,
 /// dots, apostrophes, hyphens or zero-width non-joiners. A name that is only whitespace, or longer
 /// than 63 UTF-16 units, is rejected.
 /// </summary>
 public static bool ValidMemberName(string name){return !string.IsNullOrWhiteSpace(name)&&name.Length<=63&&Regex.IsMatch(name,@"^[\p{L}][\p{L}\p{M} .'’\-\u200C]{0,62}$");}
 /// <summary>
 /// Checks run in order: suspended, then upcoming (now before start), then expiry. A points member
 /// stays Active while points remain, whatever the end date. Any other member expires once now
 /// reaches end. A malformed stored start or end makes `Date` throw, which also breaks `State`.
 /// </summary>
 static string Status(Member m){return m.suspended?"Suspended":DateTime.Now<Date(m.start)?"Upcoming":(m.isPoints?(m.pointsRemaining>0?"Active":"Expired"):(DateTime.Now>=Date(m.end)?"Expired":"Active"));}
 Dictionary<string,Tuple<string,DateTime>>attendanceBackupTickets=new Dictionary<string,Tuple<string,DateTime>>();
 Dictionary<string,AttendanceBiometric>attendanceBiometrics=new Dictionary<string,AttendanceBiometric>();
 Dictionary<string,AttendanceDeviceHealth>attendanceDeviceHealth=new Dictionary<string,AttendanceDeviceHealth>();
 /// <summary>
 /// At most four device probes run at once.
 /// </summary>
 SemaphoreSlim attendanceDeviceProbes=new SemaphoreSlim(4);
 readonly object deviceOperationGate=new object();string cloudUploadError="";
 Dictionary<string,ImportPreview>attendancePeoplePreviews=new Dictionary<string,ImportPreview>();
 HashSet<string>runningAttendanceSyncs=new HashSet<string>();
 Dictionary<string,AttendanceSyncResult>manualAttendanceSyncs=new Dictionary<string,AttendanceSyncResult>();
 Dictionary<string,SitePhotoUpload>sitePhotoUploads=new Dictionary<string,SitePhotoUpload>();
 Dictionary<string,Tuple<string,DateTime>>notificationLinks=new Dictionary<string,Tuple<string,DateTime>>();
 Dictionary<string,Tuple<EmployeePortalAccount,DateTime>>employeeSessions=new Dictionary<string,Tuple<EmployeePortalAccount,DateTime>>();
 Dictionary<string,Tuple<int,DateTime>>employeeLoginFailures=new Dictionary<string,Tuple<int,DateTime>>();
 /// <summary>
 /// A new marker is generated each time the process starts.
 /// </summary>
 string employeePortalMarker=Random(16);object portalTunnelGate=new object();string portalRecoveryStatus="waiting";
 Dictionary<string,ManagerReviewSession>managerReviewSessions=new Dictionary<string,ManagerReviewSession>();
 /// <summary>
 /// Allows up to 16 mobile requests at once.
 /// </summary>
 string mobileFailure="";SemaphoreSlim mobileSlots=new SemaphoreSlim(16,16);
 readonly Dictionary<string,Tuple<int,DateTime>>mobileAttempts=new Dictionary<string,Tuple<int,DateTime>>();
 /// <summary>
 /// Each start gets a new epoch. `onlineSyncGate` lets only one online sync run at a time.
 /// </summary>
 string managementEpoch=Guid.NewGuid().ToString("N");SemaphoreSlim onlineSyncGate=new SemaphoreSlim(1,1);
 /// <summary>
 /// `Key` is regenerated on every start, so anything tied to it does not survive a restart.
 /// </summary>
 internal readonly object gate=new object(); public readonly string Key=Random(24);
 readonly Dictionary<string,Session> sessions=new Dictionary<string,Session>();
 readonly Dictionary<string,Tuple<int,DateTime>> failures=new Dictionary<string,Tuple<int,DateTime>>();
 Dictionary<string,ImportPreview>importPreviews=new Dictionary<string,ImportPreview>();
 readonly Dictionary<string,DateTime>lastStates=new Dictionary<string,DateTime>();
 /// <summary>
 /// The store is decrypted with CurrentUser scope, so a file written under another Windows account
 /// cannot be read and the constructor throws. A missing file gives an empty store.
 /// </summary>
 public GymServer(string web,string data,int port,bool demonstration){root=Path.GetFullPath(web);folder=data;Port=port;demo=demonstration;Directory.CreateDirectory(folder); string p=Path.Combine(folder,"gym.bin");db=File.Exists(p)?StoreJson().Deserialize<Store>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p),null,DataProtectionScope.CurrentUser))):new Store();
 // Sample data is seeded only in demonstration mode and only while there are no members, so
 // restarts do not add duplicates.
 if(demo&&db.members.Count==0){db.devices.Add(new Device{id="demo-gate",name="Main entrance",model="SpeedFace-V5L · ZAM230",location="Reception",adapter="hik-sdk",capabilities=new[]{"card","face","fingerprint"}});db.members.Add(new Member{id="1001",name="Alex Morgan",phone="0750 123 4567",card="81001001",start=Stamp(DateTime.Now.AddDays(-8)),end=Stamp(DateTime.Now.AddDays(22)),methods=new[]{"card","face"},deviceId="demo-gate",sync="Demo only"});db.members.Add(new Member{id="1002",name="Sara Ahmed",phone="0750 234 5678",start=Stamp(DateTime.Now.AddMonths(-2)),end=Stamp(DateTime.Now.AddMonths(4)),plan="6m",methods=new[]{"fingerprint"},deviceId="demo-gate",sync="Demo only"});db.members.Add(new Member{id="1003",name="Daniel Lee",start=Stamp(DateTime.Now.AddDays(-35)),end=Stamp(DateTime.Now.AddDays(-5)),methods=new[]{"face"},deviceId="demo-gate",sync="Demo only"});db.receipts.Add(new Receipt{member="1001",name="Alex Morgan",amount=50000,currency="IQD",action="Registration"});Save();}
 // This runs after loading and seeding, so seeded or stored devices with an unsupported adapter
 // are pruned before any background task sees them.
 UseSupportedVendors();
 // Binding to the loopback address means only local clients can connect. `Accept` runs on the
 // thread pool so the constructor can go on to start the other tasks.
 listener=new TcpListener(IPAddress.Loopback,port);listener.Start();Task.Run((Action)Accept);StartMobile();StartOnline();StartEntryMonitoring();StartAttendanceMonitoring();StartGymUpdates();StartSitePhotoCleanup();StartPortalRecovery();}
 /// <summary>
 /// Keeps only the three listed adapter values. When nothing is removed it returns at once, so the
 /// demonstration device added and renamed below is only touched on a start that removed something.
 /// The pre-change backup is copied once and never overwritten. A member whose assignments pointed
 /// at a removed device keeps the remaining ids, takes the first as `deviceId` (or "" if none are
 /// left), and is marked pending. Delivery records for missing devices are dropped before logging
 /// and saving.
 /// </summary>
 void UseSupportedVendors(){string[]removed=db.devices.Where(d=>d.adapter!="hik-sdk"&&d.adapter!="hik-isapi"&&d.adapter!="akuvox").Select(d=>d.id).ToArray();if(removed.Length==0)return;string storeFile=Path.Combine(folder,"gym.bin"),backup=Path.Combine(folder,"gym-before-hikvision-only.bin");if(File.Exists(storeFile)&&!File.Exists(backup))File.Copy(storeFile,backup);db.devices.RemoveAll(d=>d.adapter!="hik-sdk"&&d.adapter!="hik-isapi"&&d.adapter!="akuvox");foreach(Member m in db.members){string[]assigned=MemberDevices(m);if(assigned.Any(id=>!db.devices.Any(d=>d.id==id))){m.deviceIds=assigned.Where(id=>db.devices.Any(d=>d.id==id)).ToArray();m.deviceId=m.deviceIds.FirstOrDefault()??"";m.sync=demo?"Demo only":"Pending · device assignment removed";}}if(db.deliveries!=null)db.deliveries.RemoveAll(r=>!db.devices.Any(d=>d.id==r.deviceId));if(demo&&db.devices.Count==0)db.devices.Add(new Device{id="hikvision-test",manufacturer="Hikvision",adapter="hik-sdk",name="Hikvision test device",model="DS-K1T320MFWX",host="192.168.1.105",port=8000,transport="tcp",capabilities=new[]{"card","face","fingerprint","password"},doorNames=new[]{"Main entrance"}});foreach(Device d in db.devices.Where(d=>demo&&d.name=="Hikvision demo controller")){d.name="Hikvision test device";d.model="DS-K1T320MFWX";d.host="192.168.1.105";d.adapter="hik-sdk";d.port=8000;d.transport="tcp";d.capabilities=new[]{"card","face","fingerprint","password"};}Log("system","Supported device configuration","devices",removed.Length+" unsupported connections removed; member and payment records retained; encrypted backup preserved.");Save();}
 /// <summary>
 /// The encrypted bytes go to a .tmp file first. `File.Replace` then swaps it in and keeps the
 /// previous store as .bak; on the first save the temp file is just moved. A failed write leaves
 /// the existing store untouched.
 /// </summary>
 void Save(){SaveStore(folder,db);} void SaveStore(string dataFolder,Store store){byte[] x=ProtectedData.Protect(Encoding.UTF8.GetBytes(StoreJson().Serialize(store)),null,DataProtectionScope.CurrentUser);string p=Path.Combine(dataFolder,"gym.bin");string t=p+".tmp";File.WriteAllBytes(t,x);if(File.Exists(p))File.Replace(t,p,p+".bak");else File.Move(t,p);}
 /// <summary>
 /// Only appends to the in-memory history; the entry is persisted when the caller next calls
 /// `Save`.
 /// </summary>
 void Log(string user,string action,string target,string detail){db.history.Add(new Audit{user=user,action=action,target=target,detail=detail});}
 /// <summary>
 /// PBKDF2 with 120000 iterations gives a 32-byte key, returned as base64. The salt must be valid
 /// base64, or `Convert.FromBase64String` throws.
 /// </summary>
 static string Hash(string password,string salt){using(var pbkdf=new Rfc2898DeriveBytes(password,Convert.FromBase64String(salt),120000))return Convert.ToBase64String(pbkdf.GetBytes(32));}
 /// <summary>
 /// Every byte up to the shorter length is compared, and the length difference is folded into `d`,
 /// so the loop does not stop at the first mismatch. Example: "ab" against "abc" gives d = 2^3 = 1,
 /// so the result is false.
 /// </summary>
 static bool Equal(string a,string b){byte[] x=Encoding.UTF8.GetBytes(a),y=Encoding.UTF8.GetBytes(b);int d=x.Length^y.Length;for(int i=0;i<Math.Min(x.Length,y.Length);i++)d|=x[i]^y[i];return d==0;}
 /// <summary>
 /// The username is limited to 3–32 ASCII letters, digits, dots, underscores or dashes, and the
 /// password to 8–128 characters. A new salt is made for each account and stored beside the hash.
 /// </summary>
 Account PasswordAccount(string name,string pass,string role,bool enabled){if(!Regex.IsMatch(name,@"^[A-Za-z0-9._-]{3,32}$"))throw new Exception("Username must contain 3–32 English letters, digits, dots or dashes.");if(pass.Length<8||pass.Length>128)throw new Exception("Use a password of 8–128 characters.");string s=Convert.ToBase64String(Encoding.UTF8.GetBytes(Random(16)));return new Account{name=name,salt=s,hash=Hash(pass,s),role=role,enabled=enabled};}
 /// <summary>
 /// Demonstration mode skips authentication and returns an admin session with every page, which
 /// never expires. Otherwise the cookie token must map to an unexpired session (compared in UTC)
 /// whose account still exists and is enabled. If not, the remembered sign-in path is tried
 /// instead. Expired entries are not removed here.
 /// </summary>
 Session Current(string cookie){if(demo)return new Session{name="demo",role="admin",permissions=GymPagePermissions.Pages.ToArray(),expires=DateTime.MaxValue};string token=LocalCookieValue(cookie,LocalSessionCookie);DateTime now=DateTime.UtcNow;Session session;if(sessions.TryGetValue(token,out session)&&session.expires>now){Account account=db.accounts.Find(a=>a.enabled&&a.name==session.name);if(account!=null)return AccountSession(account,session.expires,"session:"+token);}return CurrentRememberedSignIn(cookie,now);}
 /// <summary>
 /// A null user always fails. Otherwise the user passes when their role is listed or the session
 /// has `pagePermissionAuthorized` set.
 /// </summary>
 static void Require(Session user,params string[] roles){if(user==null)throw new Exception("Sign in to continue.");if(!roles.Contains(user.role)&&!user.pagePermissionAuthorized)throw new Exception("Your account does not have permission for this action.");}
 /// <summary>
 /// A non-admin sees only the active, status and message license fields. Members, devices and plans
 /// become empty lists unless the user holds one of the named page permissions.
 /// </summary>
 object State(Session u){var license=GymLicenseStatus();if(u.role!="admin")license=license.Where(p=>new[]{"active","status","message"}.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);var members=GymPagePermissions.Any(u,"add","search","plans","accounting")?db.members:new List<Member>();var doors=GymPagePermissions.Any(u,"add","search","doors","archive")?db.devices:new List<Device>();var plans=GymPagePermissions.Any(u,"add","search","plans","accounting")?db.plans:new List<MembershipPlan>();
  // Admin-only sections (deliveries, mobile, online, users) are null for everyone else. History is
  // limited to the newest 2000 entries, and `status` is worked out anew for each member on each
  // call.
  return new{license=license,demo=demo,user=new{name=u.name,role=u.role,permissions=u.role=="admin"?GymPagePermissions.Pages.ToArray():(u.permissions??new string[0]),canSuspend=GymPagePermissions.CanSuspend(u)},permissionPages=GymPagePermissions.Pages.ToArray(),
   members=members.Select(m=>new{id=m.id,name=m.name,phone=m.phone,card=m.card,start=m.start,end=m.end,plan=m.plan,isPoints=m.isPoints,pointsRemaining=m.pointsRemaining,pointsGranted=m.pointsGranted,mobileTest=m.mobileTest,deviceId=m.deviceId,deviceIds=MemberDevices(m),methods=m.methods,hasAccessPassword=!string.IsNullOrEmpty(m.accessPassword),suspended=m.suspended,sync=m.sync,notes=m.notes,
    status=Status(m)}),
   devices=doors.Select(d=>new{id=d.id,name=d.name,model=d.model,host=d.host,port=d.port,transport=d.transport,location=d.location,username=d.username,capabilities=d.capabilities,manufacturer=d.manufacturer,adapter=d.adapter,hasPassword=!string.IsNullOrEmpty(d.secret),hasToken=!string.IsNullOrEmpty(d.token),doorNames=d.doorNames??new string[0],icon=d.icons,url=d.url,hasSecret=!string.IsNullOrEmpty(d.secret),ip=d.host}),
   syncDeliveries=u.role=="admin"?(db.deliveries??new List<DeliveryRecord>()).Select(r=>new{memberId=r.memberId,deviceId=r.deviceId,sentAt=r.sentAt,checkedAt=r.checkedAt,status=r.status,message=r.message,current=DeliveryCurrent(r)}).ToArray():null,
   mobile=u.role=="admin"?MobileConfig():null,
   memberPortalEnabled=db.mobile!=null&&db.mobile.enabled,
   online=u.role=="admin"?OnlineStatus():null,
   gym=db.gym??new GymProfile(),
   defaultPlan=db.defaultPlan,plans=plans,
   history=GymPagePermissions.Has(u,"history")?db.history.OrderByDescending(x=>x.time).Take(2000).ToArray():new Audit[0],
   receipts=GymPagePermissions.Has(u,"accounting")?db.receipts.ToArray():new Receipt[0],users=u.role=="admin"?db.accounts.Select(a=>new{name=a.name,role=a.role,enabled=a.enabled,permissions=AccountPermissions(a),permissionsExplicit=a.permissions!=null}).ToArray():null};}
 Member FindMember(string id){Member m=db.members.Find(x=>x.id==id);if(m==null)throw new Exception("Member not found.");return m;}
 Device FindDevice(string id){Device d=db.devices.Find(x=>x.id==id);if(d==null)throw new Exception("Select an access-control connection.");return d;}
 /// <summary>
 /// An empty list passes. Up to 11 entries are allowed, each from the fixed library, and repeats
 /// are not rejected.
 /// </summary>
 static void ValidateDeviceIcons(string[] icons){if(icons.Length>11||icons.Any(x=>!(new[]{"men","women","parking","sliding-door","speed-gate","barrier","door","accessible","entry","exit","staff"}).Contains(x)))throw new Exception("Select icons from the built-in library.");}
 /// <summary>
 /// At least one method is required, and each must be one of the four listed.
 /// </summary>
 static void ValidateMethods(string[] methods){if(methods.Length==0||methods.Any(x=>!(new[]{"card","face","fingerprint","password"}).Contains(x)))throw new Exception("Choose Card, Face, Fingerprint or Password.");}
 /// <summary>
 /// An empty amount records nothing. `AllowDecimalPoint` rejects signs, exponents and group
 /// separators, so "1250.5" passes and "1,250" throws. The receipt is added in memory only.
 /// </summary>
 void Payment(Dictionary<string,object> b,Member m,string action){string a=S(b,"amount");if(a=="")return;decimal v;if(!decimal.TryParse(a,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out v)||v<0||v>999999999999M)throw new Exception("Enter a valid payment amount.");string c=S(b,"currency");if(c!="IQD"&&c!="USD")throw new Exception("Choose IQD or USD.");db.receipts.Add(new Receipt{member=m.id,name=m.name,amount=v,currency=c,action=action});}
 /// <summary>
 /// Runs the same checks as `Payment` without recording anything, so input can be rejected before a
 /// member is changed.
 /// </summary>
 static void ValidatePayment(Dictionary<string,object> b){if(S(b,"amount")=="")return;decimal v;if(!decimal.TryParse(S(b,"amount"),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out v)||v<0||v>999999999999M||!(new[]{"IQD","USD"}).Contains(S(b,"currency")))throw new Exception("Enter a valid payment and currency.");}
 static void ValidateUrl(string url){Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||u.AbsolutePath!="/"||(u.Scheme!="https"&&(u.Scheme!="http"||!u.IsLoopback)))throw new Exception("Use an HTTPS server origin, or HTTP for a server on this PC. Do not include a path, token or password in the URL.");}
 /// <summary>
 /// Works only for the one adapter value checked here, after validating the origin and requiring a
 /// token. The token goes in the query string, under a different parameter name for
 /// `v2/transaction/` paths. Setting `SecurityProtocol` changes it for the whole process. Redirects
 /// and proxies are off, with 15-second timeouts. A non-200 status, or a body without a
 /// non-negative `code`, throws. A `WebException` (including error statuses from `GetResponse`)
 /// becomes a generic message, and other exceptions pass through unchanged.
 /// </summary>
 Dictionary<string,object> Remote(Device d,string path,string method,object body){if(d.adapter!="cvsecurity")throw new Exception("This connection has no verified live adapter. Select ZKBio CVSecurity API.");ValidateUrl(d.url);if(d.token=="")throw new Exception("Save the API token in connection settings first.");ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;string sep=path.Contains("?")?"&":"?";string url=d.url.TrimEnd('/')+"/api/"+path+sep+(path.StartsWith("v2/transaction/")?"acc_token=":"access_token=")+Uri.EscapeDataString(d.token);HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url);r.Method=method;r.Timeout=15000;r.ReadWriteTimeout=15000;r.AllowAutoRedirect=false;r.Proxy=null;try{if(method=="POST"){r.ContentType="application/json";byte[] raw=body==null?new byte[0]:Encoding.UTF8.GetBytes(Json().Serialize(body));r.ContentLength=raw.Length;if(raw.Length>0)using(Stream s=r.GetRequestStream())s.Write(raw,0,raw.Length);}using(var response=(HttpWebResponse)r.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK)throw new Exception("API returned a non-success HTTP response.");using(var reader=new StreamReader(response.GetResponseStream())){var result=Json().Deserialize<Dictionary<string,object>>(reader.ReadToEnd());if(result==null||!result.ContainsKey("code")||Convert.ToInt32(result["code"])<0)throw new Exception("The API rejected this operation. Check the license, permission and server logs.");return result;}}}catch(WebException){throw new Exception("No successful API confirmation was received. Check the connection and server. For door or write commands, check the device before retrying.");}}
 }

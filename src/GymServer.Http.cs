/*
 * Serves a local HTTP dashboard and API over raw TCP. It also handles member-device sync and
 * import previews, and keeps DPAPI-protected "remembered" sign-ins. Accept hands each connection
 * to Serve, which reads headers byte by byte, checks Host, and serves redirects, info and static
 * files for GET. It then reads a POST body and routes it either to the employee API or, after the
 * key and Origin checks, to dashboard operations. Every request that touches shared data runs
 * under the `gate` lock, and every response goes through Reply. Remembered sign-ins are cached in
 * `rememberedSignIns` after the first read and replaced only after a successful save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal partial class GymServer:IDisposable
{
    /// <summary>
    /// An accept failure ends the loop only once `stop` is set, which lets Dispose end it by
    /// stopping the listener; other failures are ignored and accepting continues.
    /// </summary>
    void Accept(){while(!stop){try{var c=listener.AcceptTcpClient();Task.Run(()=>Serve(c));}catch{if(stop)return;}}}

    /// <summary>
    /// Any exception, including a duplicate header, is swallowed by the outer catch, and the
    /// connection is closed without a response.
    /// </summary>
    void Serve(System.Net.Sockets.TcpClient client,bool portalOnly=false){using(client)try{
    client.ReceiveTimeout=client.SendTimeout=20000;var ns=client.GetStream();var raw=new List<byte>();uint window=0;
    while(raw.Count<16384){int next=ns.ReadByte();if(next<0)return;raw.Add((byte)next);window=(window<<8)|(uint)next;if(window==0x0D0A0D0A)break;}if(window!=0x0D0A0D0A)return;
    // The request line must split into exactly three space-separated parts, taken as method,
    // target and version.
    var lines=Encoding.ASCII.GetString(raw.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None);var request=lines[0].Split(' ');if(request.Length!=3)return;
    // Only lines with a colon after the first character count as headers. Names are matched
    // case-insensitively, so "host" and "Host" count as a duplicate.
    var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);foreach(var h in lines.Skip(1)){int i=h.IndexOf(':');if(i>0){if(headers.ContainsKey(h.Substring(0,i)))throw new Exception("Duplicate header");headers[h.Substring(0,i)]=h.Substring(i+1).Trim();}}
        // Tunnelled portal requests keep the public portal host, which the tunnel cannot rewrite.
        if(!headers.TryGetValue("Host",out var hostValue)||!portalOnly&&hostValue!="127.0.0.1:"+Port&&hostValue!="localhost:"+Port){Reply(ns,403,"application/json","{\"error\":\"Host rejected\"}");return;}
        var path=request[1].Split('?')[0];
        if(portalOnly&&!IsPortalTunnelRequest(request[0],path)){Reply(ns,404,"text/plain","Not found");return;}
        // The backup download is routed before all other GET handling and receives the full
        // target, including the query string.
        if(request[0]=="GET"&&path==AttendanceBackupDownloadPath){DownloadAttendanceBackup(ns,request[1],headers);return;}
        // The key goes in the URL fragment, which browsers do not send back to the server.
        if(request[0]=="GET"&&path=="/management.html"){Reply(ns,302,"text/plain","Open devices","Location: /#key="+Key+"&tab=devices\r\n");return;}
        if(request[0]=="GET"&&path=="/api/open"){Reply(ns,302,"text/plain","Open dashboard","Location: /#key="+Key+"\r\n");return;}
        if(request[0]=="GET"&&path=="/api/info"){Reply(ns,200,"application/json",Json().Serialize(new{demo,needsSetup=!demo&&db.accounts.Count==0,version=typeof(Program).Assembly.GetName().Version.ToString(3),application="BRARANIX Attendance",supportedAdapters=new[]{"hik-sdk","hik-isapi","akuvox"}}),"");return;}
        if(request[0]=="GET"&&path=="/employee/health"){Reply(ns,200,"text/plain",employeePortalMarker);return;}
        if(request[0]=="GET"&&path.StartsWith("/employee/",StringComparison.Ordinal)&&EmployeePublicAsset(path)==null){Reply(ns,404,"text/plain","Not found");return;}
        // The manager page is served only for an exact `manager=1` query parameter; the HTML is
        // rewritten by ManagerPortalDocument before it is sent.
        if(request[0]=="GET"&&path=="/employee/"&&request[1].Split(new[]{'?'},2).Skip(1).Any(query=>query.Split('&').Any(parameter=>parameter=="manager=1"))){var managerPath=Path.Combine(root,"employee","index.html");if(!File.Exists(managerPath)){Reply(ns,404,"text/plain","Not found");return;}Reply(ns,200,"text/html; charset=utf-8",ManagerPortalDocument(File.ReadAllText(managerPath)));return;}
        // The path is unescaped before it is combined with `root`, so encoded "..", as in
        // "/%2e%2e/x", is resolved here. It then fails the prefix check and returns 404, as does
        // any file that does not exist.
        if(request[0]=="GET"&&!path.StartsWith("/api/")){string asset=path=="/"?"index.html":path=="/employee/"?"employee/index.html":EmployeePublicAsset(path)??path.TrimStart('/');string rel=Uri.UnescapeDataString(asset);string full=Path.GetFullPath(Path.Combine(root,rel));if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(full)){Reply(ns,404,"text/plain","Not found");return;}
        // Unlisted extensions are sent as text/plain, and with nosniff set the browser will not
        // guess another type.
        var ext=Path.GetExtension(full);var mime=ext==".html"?"text/html; charset=utf-8":ext==".css"?"text/css":ext==".webmanifest"?"application/manifest+json":ext==".js"?"text/javascript":ext==".svg"?"image/svg+xml":ext==".png"?"image/png":ext==".mp3"?"audio/mpeg":ext==".wav"?"audio/wav":"text/plain";
        // Only the file named work-site-google-map.html gets the relaxed Google Maps security
        // policy; every other file gets the self-only one.
        Reply(ns,200,mime,File.ReadAllBytes(full),"",Path.GetFileName(full).Equals("work-site-google-map.html",StringComparison.OrdinalIgnoreCase));return;}
        // Every request that reaches this line, including any GET under /api/ and other methods,
        // must be a POST with a plain Content-Length. The allowed size depends on the path: the
        // location limit, 3145728 bytes (3 MiB) for contract attachments, and 1 MiB otherwise. The
        // minimum of 2 allows the smallest JSON object, "{}".
        if(request[0]!="POST"||headers.ContainsKey("Transfer-Encoding")||!headers.ContainsKey("Content-Length")||!int.TryParse(headers["Content-Length"],out int length)||length<2||length>(path=="/api/attendance/location"?AttendanceLocationRequestLimit:path=="/api/attendance/contract/attachment/save"?3145728:1048576)){Reply(ns,400,"application/json","{\"error\":\"Invalid request\"}");return;}
        // Reads exactly `length` bytes; if the peer closes early, the request is dropped without a
        // reply.
        var body=new byte[length];int at=0;while(at<length){int n=ns.Read(body,at,length-at);if(n==0)return;at+=n;}
        // Employee API calls skip the X-Gym-Key check below; they still run under `gate`, and
        // their errors become 400 responses carrying the message.
        if(path.StartsWith("/employee/api/",StringComparison.Ordinal)){lock(gate){try{ServeEmployeeApi(ns,path,hostValue,headers,body,portalOnly);}catch(Exception ex){Reply(ns,400,"application/json; charset=utf-8",Json().Serialize(new{error=ex.Message}));}}return;}
        // Requires the dashboard key. An Origin header, when present, must match the Host that was
        // already accepted; a request with no Origin passes this part.
        if(!headers.TryGetValue("X-Gym-Key",out var token)||!Equal(token,Key)||headers.TryGetValue("Origin",out var origin)&&origin!="http://"+hostValue){Reply(ns,403,"application/json","{\"error\":\"Open the dashboard from BRARANIX TIME on this PC.\"}");return;}
        // Holding `gate` serializes every dashboard operation, so handlers share `db` and the
        // other fields without further locking.
        lock(gate){try{
        // `user` is null when no valid session cookie is sent; the routes before the null check
        // below accept that.
        var b=Json().Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(body));headers.TryGetValue("Cookie",out var cookies);var user=Current(cookies);
        if(path.StartsWith("/api/recovery/")){Reply(ns,200,"application/json; charset=utf-8",Json().Serialize(GymRecoveryAction(path,b,user)));return;}
        if(path=="/api/start-fresh/send"){Reply(ns,200,"application/json; charset=utf-8",Json().Serialize(RequestFreshAccountCode(b)));return;}
        if(path=="/api/start-fresh"){Reply(ns,200,"application/json; charset=utf-8",Json().Serialize(StartFreshAccount(b)),LocalSignInCookie(LocalSessionCookie,"",0)+LocalSignInCookie(RememberedSessionCookie,"",0));return;}
        // In demo mode setup and login return an empty object with no cookie. `remember` applies
        // only to login, and only when the JSON value is the boolean true.
        if(path=="/api/setup"||path=="/api/login"){if(demo){Reply(ns,200,"application/json","{}");return;}var account=path=="/api/setup"?CreateInitialAdministrator(b):AuthenticateLocalAccount(S(b,"name").Trim().ToLowerInvariant(),S(b,"password"));bool remember=path=="/api/login"&&b.ContainsKey("remember")&&Equals(b["remember"],true);Reply(ns,200,"application/json","{}",StartLocalSignIn(account,remember,cookies));return;}
        // Both cookies are cleared with Max-Age 0 even when no user is signed in.
        if(path=="/api/logout"){RevokeLocalSignIns(user?.name,cookies);Reply(ns,200,"application/json","{}",LocalSignInCookie(LocalSessionCookie,"",0)+LocalSignInCookie(RememberedSessionCookie,"",0));return;}
        // A StudioLicenseRequiredException, such as the one from RequireStudioLicense, reaches the
        // client with `activationRequired` set, so it can tell activation apart from ordinary
        // errors.
        if(user==null){Reply(ns,401,"application/json","{\"error\":\"Sign in to continue.\"}");return;}Reply(ns,200,"application/json; charset=utf-8",Json().Serialize(Operation(path,b,user)));}catch(StudioLicenseRequiredException locked){Reply(ns,400,"application/json; charset=utf-8",Json().Serialize(new{error=locked.Message,activationRequired=true}));}catch(Exception ex){Reply(ns,400,"application/json; charset=utf-8",Json().Serialize(new{error=ex.Message}));}}
    }catch{}}

    /// <summary>
    /// Callers that pass `extra` must end each header line in it with CRLF, because the blank line
    /// is appended right after it.
    /// </summary>
    static void Reply(System.Net.Sockets.NetworkStream s,int code,string type,string text,string extra="")=>Reply(s,code,type,Encoding.UTF8.GetBytes(text),extra);
    /// <summary>
    /// Content-Length is taken from the byte array, so it counts bytes, not characters. Every
    /// response closes the connection and disables caching. The map-frame policy is sandboxed and
    /// limited to Google Maps hosts; the default policy allows only same-origin content plus
    /// OpenStreetMap tiles.
    /// </summary>
    static void Reply(System.Net.Sockets.NetworkStream s,int code,string type,byte[] b,string extra,bool googleMapFrame=false){string securityPolicy=googleMapFrame?"default-src 'none'; script-src 'self' 'unsafe-eval' https://maps.googleapis.com https://maps.gstatic.com; style-src 'unsafe-inline' https://fonts.googleapis.com; img-src https://*.googleapis.com https://*.gstatic.com https://*.google.com https://*.googleusercontent.com data: blob:; connect-src https://*.googleapis.com https://*.google.com https://*.gstatic.com data: blob:; font-src https://fonts.gstatic.com; frame-src https://*.google.com; worker-src blob:; frame-ancestors 'self'; sandbox allow-scripts":"default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data: https://tile.openstreetmap.org; connect-src 'self'; frame-ancestors 'none'";var h=$"HTTP/1.1 {code} OK\r\nContent-Type: {type}\r\nContent-Length: {b.Length}\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: {securityPolicy}\r\n{extra}\r\n";var hb=Encoding.ASCII.GetBytes(h);s.Write(hb,0,hb.Length);s.Write(b,0,b.Length);}
    /// <summary>
    /// `stop` is set before the listener stops, so the exception in Accept ends its loop.
    /// VendorSdk.Cleanup waits for `gate`, so it runs only after any request in progress has
    /// released the lock.
    /// </summary>
    public void Dispose(){stop=true;DisposePortalRecovery();sitePhotoCleanup?.Dispose();gymUpdater?.Dispose();listener.Stop();mobileListener?.Stop();lock(gate)VendorSdk.Cleanup();}
    /// <summary>
    /// Casts the "active" entry directly, so a status without that key or with a non-boolean value
    /// throws.
    /// </summary>
    bool StudioLicenseAvailable()=>(bool)GymLicenseStatus()["active"];
    void RequireStudioLicense(){if(!StudioLicenseAvailable())throw new StudioLicenseRequiredException();}
    /// <summary>
    /// Builds the dashboard state shape with every list empty, for use while activation is
    /// required. License details are given only to admins and are filtered down to the keys active,
    /// status and message.
    /// </summary>
    object LockedAttendanceState(Session user){
        bool admin=user.role=="admin";
        Dictionary<string,object> viewLicense=null;
        if(admin){var full=GymLicenseStatus();viewLicense=new Dictionary<string,object>();foreach(var name in new[]{"active","status","message"})if(full.TryGetValue(name,out var value))viewLicense[name]=value;}
        return new{
            activationRequired=true,
            license=viewLicense,
            location=new GymProfile(),
            departments=new string[0],
            nextEmployeeId=(string)null,
            employees=new object[0],
            shifts=new object[0],
            people=new object[0],
            punches=new object[0],
            exceptions=new object[0],
            approvals=new object[0],
            clocks=new object[0],
            devices=new object[0],
            employeeEmails=new Dictionary<string,object>(),
            contractDetails=new Dictionary<string,object>(),
            employeeConnections=new Dictionary<string,object>(),
            canFinance=admin||GymPagePermissions.Has(user,"accounting"),
            admin,
            user=user.name
        };
    }

    object LockedStudioState(Session user)
    {
        // Serializing State and deserializing it again gives a plain dictionary copy whose entries
        // can be overwritten without touching the original state.
        var restricted=Json().Deserialize<Dictionary<string,object>>(Json().Serialize(State(user)));
        foreach(var name in new[]{"members","devices","plans","history","receipts","syncDeliveries"})restricted[name]=new object[0];
        restricted["nextMemberId"]=null;
        restricted["online"]=null;
        restricted["mobile"]=null;
        restricted["memberPortalEnabled"]=false;
        return restricted;
    }

/// <summary>
/// An example: deviceIds ["a","a","b"] gives ["a","b"]. An empty or null deviceIds array falls back
/// to the single deviceId, and a missing deviceId gives no devices.
/// </summary>
static string[] MemberDevices(Member m)=>m.deviceIds!=null&&m.deviceIds.Length>0?m.deviceIds.Distinct().ToArray():string.IsNullOrEmpty(m.deviceId)?new string[0]:new[]{m.deviceId};
    object SyncAssignedDevices(Member member,Session u){
        // Each device is synced separately, and a failure on one does not stop the others.
        // `accepted` counts only outside demo, and `verified` counts outcomes whose status is
        // "verified". The summary puts demo first, then any failure; for example, three devices
        // with one failure gives "Partial or unknown".
        var results=new List<object>();int accepted=0,failed=0,verified=0;foreach(var deviceId in MemberDevices(member))try{var result=Operation("/api/member/sync",new Dictionary<string,object>{{"id",member.id},{"deviceId",deviceId}},u);if(!demo)accepted++;if(result is SyncOutcome outcome&&outcome.status=="verified")verified++;results.Add(new{deviceId,status=demo?"demo-only":result is SyncOutcome synced?synced.status:"accepted-unverified"});}catch(Exception ex){failed++;results.Add(new{deviceId,status="failed-or-unknown",message=ex.Message});}member.sync=demo?"Demo only":failed>0?"Partial or unknown · review per-device history":verified==MemberDevices(member).Length?"Device data matched · access untested":"Connections accepted · devices unverified";Log(u.name,"Sync assigned devices",member.id,$"{accepted} accepted; {failed} failed or unknown");Save();return new{message=demo?"Demo only. No device contacted.":$"{accepted} connections accepted; {verified} data matches; {failed} failed or unknown. Physical access remains untested.",results};}
    /// <summary>
    /// The card must be exactly an empty string or 1 to 20 digits. A null card is tested against ""
    /// by the regex, which needs at least one digit, so it fails.
    /// </summary>
    static bool ValidImport(ImportCandidate r)=>r!=null&&Regex.IsMatch(r.id??"","^[0-9]{1,14}$")&&ValidMemberName(r.name??"")&&(r.card==""||Regex.IsMatch(r.card??"","^[0-9]{1,20}$"));
    object SyncOperation(string path,Dictionary<string,object> b,Session u){
        Require(u,"admin");
        if(path=="/api/sync/send"){
            var d=FindDevice(S(b,"deviceId"));
            var m=FindMember(S(b,"memberId"));
            // The checks run in this order, so an imported draft is rejected even in demo mode and
            // before the device adapter is looked at.
            if(m.sync.StartsWith("Imported draft"))throw new Exception("Review and save this imported draft before sending it to any device.");
            if(demo)throw new Exception("Demo mode does not send members. Open the normal Windows host for live sync.");
            if(d.adapter=="pending"||d.adapter=="demo")throw new Exception("No working live driver is configured for this device. Nothing was sent.");
            // A failed send is logged and returned as a status object instead of thrown, so the
            // caller still gets a 200 response. A result that is not a SyncOutcome is reported as
            // accepted but unverified.
            try{var result=Operation("/api/member/sync",new Dictionary<string,object>{{"id",m.id},{"deviceId",d.id}},u);return result as SyncOutcome??new SyncOutcome{memberId=m.id,deviceId=d.id,status="accepted-unverified",message="Write accepted; device read-back was not confirmed."};}catch(Exception ex){Log(u.name,"Selected-device sync failed or unknown",m.id,d.name);Save();return new{memberId=m.id,deviceId=d.id,status="failed-or-unknown",message=ex.Message};}
        }
        if(path=="/api/sync/read"){
            if(demo)throw new Exception("Demo mode does not read device members. Use the normal Windows host.");
            var d=FindDevice(S(b,"deviceId"));
            if(!IsVendor(d))throw new Exception("Import is not available for this ZKTeco profile until its live read adapter is verified.");
            // Expired previews are purged before the cap of 10 is checked, so only previews still
            // live count toward it.
            foreach(var old in importPreviews.Where(x=>x.Value.expires<DateTime.UtcNow).Select(x=>x.Key).ToArray())importPreviews.Remove(old);
            if(importPreviews.Count>=10)throw new Exception("Too many active previews. Wait for an earlier preview to expire.");
            // Rows are stored under a random token for 15 minutes and no members change here. Each
            // returned row shows whether its ID already exists and whether it passes ValidImport.
            var read=VendorSdk.ReadPeople(d);var token=Random(24);importPreviews[token]=new ImportPreview{user=u.name,device=d.id,rows=read,expires=DateTime.UtcNow.AddMinutes(15)};Log(u.name,"Read device members for import preview",d.id,read.Count+" records; no local member changes");Save();return new{token,deviceId=d.id,rows=read.Select(r=>new{r.id,r.name,r.card,r.start,r.end,exists=db.members.Any(x=>x.id==r.id),valid=ValidImport(r)})};
        }
        if(path=="/api/sync/import"){
            // A preview can be used only by the user who created it, and only before it expires.
            var token=S(b,"token");if(!importPreviews.TryGetValue(token,out var preview)||preview.user!=u.name||preview.expires<DateTime.UtcNow)throw new Exception("Import preview expired. Read the device again.");
            var ids=A(b,"ids");if(ids.Length<1||ids.Length>500)throw new Exception("Select 1–500 preview records.");if(S(b,"confirm")!="True"&&S(b,"confirm")!="true")throw new Exception("Confirm importing selected records as suspended drafts.");
            // An ID missing from the preview maps to null, which fails ValidImport and rejects the
            // whole request.
            var selected=ids.Select(id=>preview.rows.FirstOrDefault(r=>r.id==id)).ToArray();if(selected.Any(r=>!ValidImport(r)))throw new Exception("Select valid member records from this preview.");
            // Existing IDs are skipped, so a duplicate ID in the selection is added once and then
            // skipped. New members are suspended, dated from now for 30 days, and keep the device
            // dates only in their notes. Removing the token afterwards makes each preview usable
            // once.
            int added=0,skipped=0;foreach(var r in selected){if(db.members.Any(m=>m.id==r.id)){skipped++;continue;}var now=DateTime.Now;db.members.Add(new Member{id=r.id,name=r.name,card=r.card,start=Stamp(now),end=Stamp(now.AddDays(30)),plan="30",deviceId=preview.device,suspended=true,methods=r.card==""?new string[0]:new[]{"card"},sync="Imported draft · not sent",notes="Imported as a suspended draft. Review identification and membership dates before activation. Device dates: "+r.start+" / "+r.end});added++;}Log(u.name,"Import device members as drafts",preview.device,added+" added; "+skipped+" existing IDs skipped; no payments or biometric data imported");Save();importPreviews.Remove(token);return new{added,skipped,message="Imported as suspended drafts. Review dates and identification before activation. Existing members were not changed."};
        }
        throw new Exception("Unknown synchronization action.");
    }

    string RememberedSignInPath=>Path.Combine(folder,"time-remembered-sign-ins.bin");
    static string LocalCookieValue(string cookies,string name)
    {
        // The prefix includes "=", so looking up "a" does not match a cookie named "ab". Matching
        // is case-sensitive, and the first match wins.
        string prefix=name+"=";
        foreach(var item in(cookies??"").Split(';'))
        {
            var text=item.Trim();
            if(text.StartsWith(prefix,StringComparison.Ordinal))return text.Substring(prefix.Length);
        }
        return "";
    }
    /// <summary>
    /// Passing 0 seconds with an empty value tells the browser to delete the cookie.
    /// </summary>
    static string LocalSignInCookie(string name,string value,int seconds)=>"Set-Cookie: "+name+"="+value+"; Path=/; HttpOnly; SameSite=Strict; Max-Age="+seconds.ToString(CultureInfo.InvariantCulture)+"\r\n";
    static string RememberedHash(string value)
    {
        using(var sha=System.Security.Cryptography.SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }
    /// <summary>
    /// Fingerprints the account's name, role, enabled flag, salt, password hash and permissions, so
    /// changing any of them makes earlier remembered sign-ins fail the check in
    /// CurrentRememberedSignIn.
    /// </summary>
    static string RememberedAccountHash(Account account)=>RememberedHash(Json().Serialize(new object[]{account.name,account.role,account.enabled,account.salt,account.hash,account.permissions}));
    static string RememberedCookieHash(string cookies)
    {
        string token=LocalCookieValue(cookies,RememberedSessionCookie);
        // Only a token of exactly 64 lowercase hex characters is accepted; only its hash is
        // compared or stored.
        return Regex.IsMatch(token,@"\A[a-f0-9]{64}\z")?RememberedHash(token):"";
    }
    List<RememberedSignIn> ReadRememberedSignIns()
    {
        // The list is loaded once and then served from memory. It is set to an empty list before
        // the read, so a failed read leaves an empty cached list until SaveRememberedSignIns
        // replaces it.
        if(rememberedSignIns!=null)return rememberedSignIns;
        rememberedSignIns=new List<RememberedSignIn>();
        try
        {
            var info=new FileInfo(RememberedSignInPath);
            // A missing file, or one over 64 KiB, is treated as holding no sign-ins.
            if(!info.Exists||info.Length>65536)return rememberedSignIns;
            byte[] bytes=ProtectedData.Unprotect(File.ReadAllBytes(info.FullName),RememberedSignInPurpose,DataProtectionScope.CurrentUser);
            try
            {
                var rows=Json().Deserialize<List<RememberedSignIn>>(Encoding.UTF8.GetString(bytes));
                // A file with more than MaxRememberedSignIns rows is ignored entirely. Otherwise,
                // rows with missing fields, or an expiry that has passed or exceeds
                // DateTime.MaxValue, are dropped.
                if(rows!=null&&rows.Count<=MaxRememberedSignIns)rememberedSignIns=rows.Where(row=>row!=null&&!string.IsNullOrEmpty(row.name)&&!string.IsNullOrEmpty(row.tokenHash)&&!string.IsNullOrEmpty(row.accountHash)&&row.expiresUtcTicks>DateTime.UtcNow.Ticks&&row.expiresUtcTicks<=DateTime.MaxValue.Ticks).ToList();
            }
            finally{Array.Clear(bytes,0,bytes.Length);}
        }
        catch(IOException){}
        catch(UnauthorizedAccessException){}
        catch(System.Security.Cryptography.CryptographicException){}
        catch(ArgumentException){}
        catch(InvalidOperationException){}
        return rememberedSignIns;
    }
    void SaveRememberedSignIns(List<RememberedSignIn> next)
    {
        string file=RememberedSignInPath,temporary=file+".tmp";
        byte[] bytes=Encoding.UTF8.GetBytes(Json().Serialize(next));
        try
        {
            // The list is encrypted for the current Windows user and written to a temporary file
            // first. It then replaces the real file, or is moved into place if none exists.
            File.WriteAllBytes(temporary,ProtectedData.Protect(bytes,RememberedSignInPurpose,DataProtectionScope.CurrentUser));
            if(File.Exists(file))File.Replace(temporary,file,null);else File.Move(temporary,file);
            // The cache is updated only after the write succeeds; I/O errors propagate to the
            // caller.
            rememberedSignIns=next;
        }
        finally{Array.Clear(bytes,0,bytes.Length);}
    }
    Session CurrentRememberedSignIn(string cookies,DateTime now)
    {
        string tokenHash=RememberedCookieHash(cookies);
        if(tokenHash=="")return null;
        // The cookie token must match a row that is neither revoked nor expired; the expiry is
        // compared in UTC.
        var saved=ReadRememberedSignIns().Find(row=>!row.revoked&&row.expiresUtcTicks>now.ToUniversalTime().Ticks&&row.tokenHash==tokenHash);
        if(saved==null)return null;
        var account=db.accounts.Find(a=>a.name==saved.name&&a.role==saved.role);
        if(account==null||!Equal(RememberedAccountHash(account),saved.accountHash))return null;
        // The session ends at the saved expiry, and its identifier carries the token hash so the
        // sign-in can later be revoked by that hash.
        return AccountSession(account,new DateTime(saved.expiresUtcTicks,DateTimeKind.Utc),"remembered:"+tokenHash);
    }
    void RevokeRememberedSignIns(string name,string tokenHash="")
    {
        // Rows that match either the name or the token hash are deleted rather than flagged; with
        // neither given, nothing is read or written.
        if(name==null&&tokenHash=="")return;
        var all=ReadRememberedSignIns();var remaining=all.Where(row=>!(name!=null&&row.name==name)&&!(tokenHash!=""&&row.tokenHash==tokenHash)).ToList();
        if(remaining.Count!=all.Count)SaveRememberedSignIns(remaining);
    }
}

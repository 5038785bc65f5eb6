/*
 * Runs the online-portal side of the gym server. It marks which API paths count as management
 * calls, keeps a tenant id, an agent key and a mobile token for each member, and uploads a full
 * snapshot of gym data to a remote service over HTTPS. StartOnline sets defaults and starts a loop
 * that calls OnlineSync every 30 seconds. OnlineSync checks licences under the shared gate lock,
 * OnlineUpload builds the payload inside that lock and sends it outside it through OnlineRequest,
 * then records the result. Admin handlers change online settings, membership plans, visit balances
 * and web manager accounts, and each one logs and saves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;

internal partial class GymServer : IDisposable
{
    /// <summary>
    /// Returns true for six exact paths and for any path that starts with one of thirteen prefixes.
    /// For example, "/api/member/42" matches through "/api/member/", while "/api/member" on its own
    /// matches nothing.
    /// </summary>
    static bool ManagementPath(string path) { return path == "/api/state" || path == "/api/defaults" || path == "/api/license" ||
        path == "/api/archive" || path == "/api/plan/save" || path == "/api/plan/create" || new[] { "/api/member/", "/api/device/", "/api/doors/", "/api/door/", "/api/connection/", "/api/gym/", "/api/user/", "/api/points/", "/api/mobile/", "/api/online/", "/api/maintenance/", "/api/enrollment/", "/api/sync/" }.Any(a => path.StartsWith(a)); }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters. The upload and
    /// the provisioning file carry only these digests, so raw member tokens and the agent key are
    /// never sent by this code.
    /// </summary>
    static string TokenDigest(string token) { using(var sh=SHA256.Create()) return BitConverter.ToString(sh.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Sets memberIds to every member id in list order. The result is true when the old list was
    /// null or differs in content or order, and callers use it to decide whether to save. With
    /// createTokens, each member with an empty token gets a fresh 64-character hex token.
    /// </summary>
    bool IncludeAllOnlineMembers(bool createTokens)
    {
        var all = db.members.Select(m => m.id).ToArray();
        bool changed = db.online.memberIds == null || !db.online.memberIds.SequenceEqual(all);
        db.online.memberIds = all;
        if (createTokens) foreach (var m in db.members) if (string.IsNullOrEmpty(m.mobileToken)) { m.mobileToken = Random(32); changed = true; }
        return changed;
    }
    void StartOnline() {
        StartOnlineManagement();
        // This setting is process-wide, so it applies to every later ServicePointManager
        // connection, not just the online service.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        if (db.online == null) db.online = new OnlineOptions();
        bool changed = false;
        // Runs on first use only. The tenant id and agent key are generated together so that the
        // key always belongs to the current tenant.
        if (db.online.tenantId == "") { db.online.tenantId = Guid.NewGuid().ToString("N"); db.online.agentKey = Random(32); changed = true; }
        // IncludeAllOnlineMembers is evaluated first, so memberIds is refreshed on every start
        // even when the tenant already existed. Save runs only if something changed.
        if (IncludeAllOnlineMembers(false) || changed) Save();
        // Starts an immediate sync so an enabled install does not have to wait for the first loop
        // tick.
        if (db.online.enabled) Task.Run(OnlineSync);
        // The loop runs whether or not Online is enabled and checks the flag on every tick, so
        // switching Online on later starts syncing within about 30 seconds. Exceptions are
        // swallowed so a single failure never ends the loop.
        Task.Run(async delegate {
            for (; ; ) {
                // Sleep before continuing so app startup is never delayed by the network.
                await Task.Delay(30000).ConfigureAwait(false);
                try { if (db.online != null && db.online.enabled) OnlineSync(); } catch { }
            }
        });
    }
    /// <summary>
    /// enabled, connected and managementEnabled are reported true only while the licence also
    /// holds. The agent key and the admin hash and salt are not included, and the admin password is
    /// exposed only as a yes/no flag.
    /// </summary>
    object OnlineStatus() { var o=db.online; return new{enabled=o.enabled&&OnlineLicensed(),licensed=OnlineLicensed(),licenseExpires=o.licenseExpires,connected=o.connected&&OnlineLicensed(),url=o.url,loginUrl=o.loginUrl,tenantId=o.tenantId,lastSync=o.lastSync,error=o.lastError,adminName=o.adminName,hasAdminPassword=o.adminHash!="",allMembers=true,memberCount=db.members.Count,memberIds=db.members.Select(m=>m.id).ToArray(),managementEnabled=o.managementEnabled&&OnlineLicensed(), pushReady = o.pushReady, notifications = o.pushEnabled}; }

    /// <summary>
    /// Builds the account image a member sees in the portal. OnlineUpload passes includeGym=false
    /// because the gym record is already sent once at the top of the payload.
    /// </summary>
    object PortalAccount(Member m, bool includeGym = true)
    {
        // When no custom plan matches, the built-in ids map to fixed labels, and any other id
        // shows as "Custom expiry".
        var plan = db.plans.Find(p => p.id == m.plan);
        // This is the offset at the current moment, so it follows daylight saving. A UTC+3 zone
        // gives 180.
        int offset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
        return new
        {
            utcOffsetMinutes = offset,
            gym = includeGym ? new{name=string.IsNullOrWhiteSpace(db.gym.name)?"BRARANIX GYM":db.gym.name,logo=db.gym.logo,address=db.gym.address,phone=db.gym.phone} : (object)null,
            member = new
            {
                id = m.id,
                name = m.name,
                status = Status(m),
                plan = plan != null ? plan.name : m.plan == "30" ? "30 days" : m.plan == "6m" ? "6 months" : m.plan == "1y" ? "1 year" : "Custom expiry",
                start = m.start,
                end = m.isPoints ? null : m.end,
                kind = m.isPoints ? "points" : "time",
                remaining = m.isPoints ? m.pointsRemaining : (int?)null,
                purchased = m.isPoints ? m.pointsGranted : (int?)null,
                testAccount = m.mobileTest
            },
            visits = db.visits.Where(v=>v.memberId==m.id)
                .OrderByDescending(v=>v.time)
                .Take(30)
                .Select(v=>new{id=v.id,time=v.time,kind=v.kind,remaining=v.remaining,simulated=v.simulated}).ToArray(),
            notifications = new { enabled = db.online.pushEnabled, available = db.online.pushReady},
            serverTime = DateTimeOffset.Now.ToString("o")
        };
    }

    /// <summary>
    /// Sends one JSON POST to the online service and returns the decoded reply only when it is HTTP
    /// 200 and carries ok=true. license-check and disable skip the licence gate so the licence can
    /// be verified, and Online switched off, even after expiry.
    /// </summary>
    Dictionary<string, object> OnlineRequest(string action, object body)
    {
        if (action != "license-check" && action != "disable") RequireOnlineLicense();
        string address = db.online.url;
        Uri uri;
        // The configured address must equal one fixed value exactly. Anything else is rejected
        // before a connection is attempted.
        if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || address != "https://gym.vendor.example") throw new Exception("Use the assigned HTTPS address gym.vendor.example.");
        // The override is consulted only after the licence and address checks, so those checks
        // apply to it as well.
        if (OnlineRequestOverride != null) return OnlineRequestOverride(action, body);
        var r = (HttpWebRequest)WebRequest.Create(ServiceAddress(address + "/api.php?action=" + action));
        // With redirects disabled, a 3xx reply is not followed and is then rejected by the
        // 200-only status check. Proxy=null bypasses any system proxy, and both timeouts are 12
        // seconds.
        r.Method = "POST"; r.AllowAutoRedirect = false; r.Timeout = 12000; r.ReadWriteTimeout = 12000; r.Proxy = null; r.ContentType = "application/json";
        r.Headers["Authorization"] = "Bearer " + db.online.agentKey;
        // ContentLength has to be set before the request stream is opened and written.
        byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(body)); r.ContentLength=bytes.Length;
        using (var s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        HttpWebResponse response=null;
        try {
            using (response = (HttpWebResponse)r.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new Exception("Online service did not accept the request.");
                var decoded = Json().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                // A 200 reply without ok=true, or with a body that decodes to nothing, is still
                // treated as a failure.
                if (decoded == null || !decoded.ContainsKey("ok") || !Convert.ToBoolean(decoded["ok"])) throw new Exception("Online service confirmation is missing.");
                return decoded;
            }
        } catch (WebException ex) {
            // Any rejection is treated literally. No fallback, alternate host or automatic retry.
            response = ex.Response as HttpWebResponse;
            // Only 401 and 403 clear the licence and connection flags. Timeouts and other statuses
            // leave them unchanged.
            if (response != null && (response.StatusCode == HttpStatusCode.Forbidden ||
                response.StatusCode == HttpStatusCode.Unauthorized)) {
                // A server-side rejection invalidates any earlier optimistic status.
                db.online.licenseAllowed = false; db.online.connected = false;
                db.online.licenseChecked = "";
            }
            if (response != null) response.Close();
            // Every WebException collapses into this one message. Exceptions raised by the status
            // or ok checks above are not WebExceptions, so they pass through unchanged.
            throw new Exception("Online connection was not authorized or could not be confirmed. Check the online license in BRARANIX License Studio. Local mode remains available.");
        }
    }

    /// <summary>
    /// Wait(0) returns at once instead of blocking, so overlapping timer ticks and manual triggers
    /// never queue up behind a running sync.
    /// </summary>
    void OnlineSync()
    {
        // Skip if a sync is already running.
        if(!onlineSyncGate.Wait(0))return;
        try{
        // If Online is disabled, the return inside the lock skips the upload, and finally still
        // releases the semaphore. Both the online licence and the gym licence must be active.
        lock(gate)
        {
            if (!db.online.enabled) return;
            RequireOnlineLicense();
            if (!(bool)GymLicenseStatus()["active"]) throw new Exception("BRARANIX GYM license is not active.");
        }
        // Errors are stored in lastError and saved, not rethrown, so background callers never see
        // an exception.
        OnlineUpload();
        }catch(Exception ex){ lock(gate)
        {
            // Deliberately no retry.
            db.online.lastError=ex.Message; Save();
        }}finally{onlineSyncGate.Release();}
    }

    /// <summary>
    /// The upload of OnlineSync once both licences are confirmed.
    /// </summary>
    void OnlineUpload()
    {
        // The payload is built inside the lock but sent outside it, so other work waiting on gate
        // is not held up for the length of the network call.
        object payload;Dictionary<string,string>tokens;
        lock(gate)
        {
            // Online may have been switched off since OnlineSync checked it.
            if (!db.online.enabled) return;
            // Rebuild the image immediately before transmission with a strictly increasing revision.
            IncludeAllOnlineMembers(true);
            // The revision is saved before sending. A failed send therefore still uses up its
            // number, and the next attempt always carries a higher revision.
            db.online.revision++;
            // This snapshot of digests is stored as syncedTokens only after the server confirms
            // the upload.
            tokens = db.members.ToDictionary(m => m.id, m => TokenDigest(m.mobileToken));
            Save();
            // Serializing and then parsing turns the payload into plain dictionaries and arrays.
            // It is therefore detached from live db objects before the lock is released.
            // managementState is built with a synthetic admin session that expires after one
            // minute.
            payload = Json().DeserializeObject(
                Json().Serialize(new {
                    tenantId=db.online.tenantId,
                    revision=db.online.revision,
                    enabled=true,
                    gym=db.gym,
                    managementState = db.online.managementEnabled ? State(new Session{name=db.online.adminName,role="admin",expires=DateTime.UtcNow.AddMinutes(1)}) : (object)null,
                    admin=db.online.adminHash == "" ? null : new{name=db.online.adminName,salt=db.online.adminSalt,hash=db.online.adminHash},
                    accounts=db.members.Select(m=>new{memberId=m.id,tokenHash=TokenDigest(m.mobileToken),account=PortalAccount(m,false)}).ToArray()
            }));
        }
        // If this throws, the exception reaches OnlineSync's catch, and syncedTokens, connected
        // and lastSync keep their previous values.
        OnlineRequest("sync", payload);
        lock(gate)
        {
            db.online.syncedTokens = tokens;
            db.online.connected = true;
            db.online.lastSync = DateTimeOffset.Now.ToString("o");
            db.online.lastError = "";
            Save();
        }
        // The notify call runs in the background and its failures are ignored. The push flags
        // change only when the call succeeds.
        Task.Run(() => { try { var push = OnlineRequest("notify",new { tenantId = db.online.tenantId});
                lock(gate){db.online.pushReady=push.ContainsKey("pushReady")&&Convert.ToBoolean(push["pushReady"]);db.online.pushEnabled=push.ContainsKey("enabled")&&Convert.ToBoolean(push["enabled"]);Save();} } catch { } });
    }

    /// <summary>
    /// Handles admin-only online settings routes.
    /// </summary>
    object OnlineOperation(string path, Dictionary<string,object> b, Session u)
    {
        Require(u, "admin");
        // Tracing the condition: status never needs a licence, save and management need one only
        // when enabled is "true", and every other path always needs one. This lets Online be
        // switched off after the licence has lapsed.
        if (path != "/api/online/status" && (path != "/api/online/save" && path != "/api/online/management" || S(b, "enabled") == "true")) RequireOnlineLicense();
        if (path == "/api/online/management") {
            // managementEpoch gets a fresh value on every toggle, whether management is being
            // enabled or disabled.
            db.online.managementEnabled = S(b, "enabled") == "true"; managementEpoch = Guid.NewGuid().ToString("N"); Log(u.name, "Online management", "", db.online.managementEnabled?"Enabled":"Disabled"); Save();
            return OnlineStatus();
        }
        if (path == "/api/online/status") return OnlineStatus();
        if (path == "/api/online/provision")
        {
            // The provisioning file holds the tenant id, the digest of the agent key (not the key
            // itself) and the gym name, which falls back to a default when blank.
            var o=db.online;
            return new{fileName="provision-"+o.tenantId+".json",content=Json().Serialize(new{tenantId=o.tenantId,
                            agentHash=TokenDigest(o.agentKey),name=string.IsNullOrWhiteSpace(db.gym.name)?"BRARANIX GYM":db.gym.name}),message="Install this club provisioning file in the server's private provision directory. It contains no device password or member records."};
        }
        if (path == "/api/online/check")
        {
            // connected is set only when the ping succeeds, because a failed ping throws before
            // reaching it.
            OnlineRequest("ping", new { tenantId = db.online.tenantId }); db.online.connected=true;db.online.lastError=""; Save(); return OnlineStatus();
        }
        if (path == "/api/online/save")
        {
            // The username is trimmed and lowercased. A new username requires a password, while
            // keeping the same name without a password keeps the stored credentials.
            bool enabled=S(b,"enabled")=="true"; string name=S(b,"adminName").Trim().ToLowerInvariant(), pass=S(b,"adminPassword"); Account cred=null;
            if(pass!=""){ cred=PasswordAccount(name,pass,"admin",true); }
            else if(name!=db.online.adminName) throw new Exception("Enter a password when setting a new online username.");
            // Enabling pings first, then requires stored or new credentials. Both checks come
            // before any state is changed.
            if(enabled){ OnlineRequest("ping", new { tenantId = db.online.tenantId }); if(cred==null && db.online.adminHash=="") throw new Exception("Set the club's online username and password first."); }
            // On switching off, the bumped revision is saved before the disable call is attempted.
            // A failure of that call is ignored, so local disabling always completes.
            if(!enabled&&db.online.enabled){db.online.revision++;Save();try{OnlineRequest("disable",new{tenantId=db.online.tenantId,revision=db.online.revision});}catch{}}
            if(cred!=null){db.online.adminName=cred.name;db.online.adminSalt=cred.salt;db.online.adminHash=cred.hash;}
            db.online.enabled = enabled;
            IncludeAllOnlineMembers(false);
            // Disabling leaves connected as it was, and enabling sets it to true.
            db.online.connected = enabled || db.online.connected;
            db.online.lastError = "";
            Log(u.name,"Online settings",db.online.tenantId,enabled?("Enabled for all "+db.members.Count+" members; new members are included automatically"):"Disabled; no online device commands");Save();
            if(enabled)Task.Run(OnlineSync);return OnlineStatus();
        }
        // Returns before the sync finishes. The outcome shows later in lastSync or lastError.
        if (path == "/api/online/sync")
        {
            if (!db.online.enabled) throw new Exception("Enable Online first.");
            Task.Run(OnlineSync);
            return new { message = "Online synchronization queued. Check last successful sync for confirmation." };
        }
        throw new Exception("Unknown online operation.");
    }
    /// <summary>
    /// Returns the custom plan, or null for the built-in ids "30", "6m", "1y" and "custom". A
    /// disabled plan stays only with members already on it. Non-admins may only use the default
    /// plan for new members, or keep the current plan. For example, an employee editing a "6m"
    /// member may resend "6m" but not "1y".
    /// </summary>
    MembershipPlan CheckMemberPlan(string id, Member old, Session u)
    {
        var selected = db.plans.Find(p => p.id == id);
        if (selected == null && !new[] { "30", "6m", "1y", "custom" }.Contains(id)) throw new Exception("Select a valid membership plan.");
        if (selected != null && !selected.enabled && (old == null || old.plan != id)) throw new Exception("This plan is disabled for new assignments.");
        if (u.role != "admin" && (old == null ? id != db.defaultPlan : id != old.plan)) throw new Exception("Only Admin can select or change a member plan.");
        return selected;
    }
    /// <summary>
    /// When the plan changed to a visit plan of 20 visits, granted and remaining both become 20 and
    /// end is set to a fixed far date. Time plans and built-in ids (plan null) zero both counters
    /// and leave end alone.
    /// </summary>
    void ApplyPointPlan(Member member, MembershipPlan plan, bool changed)
    {
        // Editing a time plan does not grant or reset unused visits.
        if (!changed) return;
        member.isPoints = plan != null && plan.unit == "visits";
        member.pointsGranted = member.isPoints ? plan.duration : 0;
        member.pointsRemaining = member.isPoints ? plan.duration : 0;
        if (member.isPoints) member.end = "2037-12-31T23:59";
    }
    /// <summary>
    /// Handles admin-only plan saving, visit balance adjustment and simulated test entries.
    /// </summary>
    object PointOperation(string path, Dictionary<string,object> b, Session u) {
        Require(u, "admin");
        if (path == "/api/plan/save") {
            int duration; string id=S(b,"id"), name=S(b,"name").Trim(), unit=S(b,"unit"); decimal price=0;
            if(name.Length<1||name.Length>60) throw new Exception("Enter a plan name up to 60 characters.");
            // The upper limits are 100000 visits, 3650 days, 120 months or 10 years. For example,
            // 12 months passes and 121 months is rejected.
            if(!(int.TryParse(S(b,"duration"),out duration)&&duration>=1&&new[]{"days","months","years","visits"}.Contains(unit)&&duration<=(unit=="visits"?100000:unit=="days"?3650:unit=="months"?120:10)))throw new Exception("Choose a valid plan duration or visit count.");
            // Price is optional and defaults to 0. AllowDecimalPoint on its own rejects signs and
            // thousands separators, so "1,000" and "-5" both fail.
            if(S(b,"price")!=""&&(!decimal.TryParse(S(b,"price"),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out price)||price<0||price>999999999))throw new Exception("Enter a valid price.");
            string currency=S(b,"currency");if(currency!="IQD"&&currency!="USD")throw new Exception("Choose IQD or USD.");
            // An empty id creates a new plan, and an id with no matching plan is an error rather
            // than a create.
            var existing=id==""?null:db.plans.Find(p=>p.id==id);if(id!=""&&existing==null)throw new Exception("Plan not found.");
            if(db.plans.Any(p=>p.name.Equals(name,StringComparison.OrdinalIgnoreCase)&&p.id!=id))throw new Exception("A plan with this name already exists.");
            // The 100-plan cap is checked only when a new plan is created.
            if(existing==null){if(db.plans.Count>=100)throw new Exception("Up to 100 additional plans are supported.");existing=new MembershipPlan{id="plan-"+Guid.NewGuid().ToString("N")};db.plans.Add(existing);}
            // enabled stays true unless the value is exactly "false". Only plan fields change, and
            // member balances are not recalculated.
            existing.name=name;existing.unit=unit;existing.duration=duration;existing.price=price;existing.currency=currency;existing.enabled=S(b,"enabled")!="false";
            Log(u.name,"Save membership plan",existing.id,name+" / "+duration+" "+unit+"; existing member balances unchanged");Save();
            return new{message="Plan saved. Existing member balances were not changed.",plan=existing};
        }
        if (path == "/api/points/adjust") {
            var member=FindMember(S(b,"memberId"));if(!member.isPoints)throw new Exception("This member has a time-based plan.");
            // The cast to long lets Math.Abs handle int.MinValue without overflow. With a balance
            // of 5, a delta of -7 would give -2 and is rejected.
            string reason=S(b,"reason").Trim();int delta;if(!int.TryParse(S(b,"delta"),out delta)||delta==0||Math.Abs((long)delta)>100000||member.pointsRemaining+delta<0||member.pointsRemaining+delta>100000)throw new Exception("Choose an adjustment that keeps the balance between 0 and 100000.");
            if(reason.Length<3||reason.Length>200)throw new Exception("Enter the reason for changing the balance.");
            // The adjustment is stored as a visit record, so it appears in the member's portal
            // visit list.
            int before=member.pointsRemaining;member.pointsRemaining+=delta;db.visits.Add(new VisitRecord{memberId=member.id,kind="adjustment",remaining=member.pointsRemaining});
            Log(u.name,"Adjust visit balance",member.id,before+" -> "+member.pointsRemaining+" / "+reason);Save();
            return new{message="Visit balance updated and reason recorded.",remaining=member.pointsRemaining};
        }
        if (path == "/api/points/test-entry") {
            // Only mobile test accounts on visit plans with no assigned devices can simulate
            // entries.
            var member=FindMember(S(b,"memberId"));if(!member.mobileTest||!member.isPoints||MemberDevices(member).Length>0)throw new Exception("Simulation is limited to the local mobile test account without assigned devices.");
            string eventId=S(b,"eventId"),kind=S(b,"kind");if(eventId.Length<8||eventId.Length>80||!new[]{"entry","exit","denied"}.Contains(kind))throw new Exception("Invalid simulated event.");
            // The event id is checked against all visits, so replaying the same event returns the
            // current balance without charging again.
            var seen=db.visits.FirstOrDefault(v=>v.eventId==eventId);if(seen!=null)return new{message="Duplicate event ignored.",remaining=member.pointsRemaining,duplicate=true};
            // Exit and denied events are acknowledged but not recorded.
            if(kind!="entry")return new{message="Exit or denied event: balance unchanged.",remaining=member.pointsRemaining,duplicate=false};
            if(member.suspended||member.pointsRemaining<1)throw new Exception("No remaining visits or membership suspended. Test entry denied.");
            // The event id is stored with the visit, which is what lets the duplicate check catch
            // a replay.
            member.pointsRemaining--;db.visits.Add(new VisitRecord{eventId=eventId,memberId=member.id,deviceId="mobile-test",remaining=member.pointsRemaining,simulated=true});
            Log(u.name,"Simulated entry",member.id,"Test balance: "+member.pointsRemaining+"; no physical access command");Save();
            return new{message="Simulated entry recorded. No physical door opened.",remaining=member.pointsRemaining,duplicate=false};
        }
        throw new Exception("Unknown point operation.");
    }
    /// <summary>
    /// Admin accounts come first, then portal managers, so a lookup by name finds an admin before a
    /// manager.
    /// </summary>
    IEnumerable<Account> MobileManagerAccounts() { return db.accounts.Where(account => account.role == "admin").Concat(EmployeePortal.managers); }
    Account ManagerReviewAccount(string owner) { return MobileManagerAccounts().FirstOrDefault(account => account.enabled && account.name == owner); }
    string ManagerPortalUrl() { string address=EmployeePortalUrl(); return address==""?"":address+"?manager=1"; }
    /// <summary>
    /// linkedPhones counts each manager's push subscriptions. Hashes and salts are not returned.
    /// </summary>
    object PortalManagerAccountsView() { return new { managerUrl=ManagerPortalUrl(),managers=EmployeePortal.managers.OrderBy(account=>account.name).Select(account=>new {name=account.name,email=account.recoveryEmail,enabled=account.enabled,linkedPhones=EmployeePortal.pushSubscriptions.Count(item=>item.owner==account.name)}) }; }
    /// <summary>
    /// The email must be unused by every admin and manager other than the account being saved.
    /// </summary>
    void EnsureManagerEmailAvailable(string email,Account current) { if(MobileManagerAccounts().Any(account=>account!=current&&account.recoveryEmail==email))throw new Exception("This email is already in use."); }
    object SavePortalManager(Dictionary<string,object> body,Session admin) {
        string name=S(body,"name").Trim().ToLowerInvariant(),password=S(body,"password"),email=GymEmailRecovery.Email(S(body,"email"));
        bool enabled;if(!bool.TryParse(S(body,"enabled"),out enabled))throw new Exception("Choose Enabled or Disabled.");
        // Local username space is shared by every account role. Never create or
        // overwrite a web manager with the same username as an admin/member.
        if(db.accounts.Any(account=>account.name==name))throw new Exception("This username is already in use.");
        // An existing manager may keep the current password by sending it empty. A new password
        // must be at least 12 characters.
        var current=EmployeePortal.managers.Find(account=>account.name==name);EnsureManagerEmailAvailable(email,current);if(password!=""&&password.Length<12)throw new Exception("Use at least 12 characters.");
        // Keeping an existing manager's password copies the current hash and salt into a new
        // Account object.
        var account=current!=null&&password==""?new Account{name=name,role="manager",enabled=enabled,hash=current.hash,salt=current.salt}:PasswordAccount(name,password,"manager",enabled);account.recoveryEmail=email;
        // Trust is revoked on disabling, on an email change or on a new password. Re-enabling with
        // the same email and no password keeps linked phones.
        bool removeTrust=current!=null&&(!enabled||current.recoveryEmail!=email||password!="");
        // The removed subscriptions are kept so they can be restored if saving fails.
        var subscriptions=EmployeePortal.pushSubscriptions;var removedSubscriptions=removeTrust?subscriptions.Where(item=>item.owner==name).ToArray():new AttendancePushSubscription[0];
        int index=current==null?EmployeePortal.managers.Count:EmployeePortal.managers.IndexOf(current);
        if(current==null)EmployeePortal.managers.Add(account);else EmployeePortal.managers[index]=account;
        if(removeTrust)subscriptions.RemoveAll(item=>item.owner==name);
        // The history count is recorded first so a failed save can trim the new log entries.
        int historyCount=db.history.Count;Log(admin.name,"Save portal manager",name,enabled?"Enabled":"Disabled");
        // If Save fails, the manager list, the subscriptions and the history are put back before
        // rethrowing. In-memory state then matches what is stored.
        try{Save();}catch{
            if(current==null)EmployeePortal.managers.RemoveAt(index);else EmployeePortal.managers[index]=current;
            subscriptions.AddRange(removedSubscriptions);db.history.RemoveRange(historyCount,db.history.Count-historyCount);throw;
        }
        // Notification links and review sessions for this manager are dropped only after Save has
        // succeeded.
        if(removeTrust){
            string[] links=notificationLinks.Where(item=>item.Value.Item1==name).Select(item=>item.Key).ToArray();
            foreach(string token in links)notificationLinks.Remove(token);
            string[] reviews=managerReviewSessions.Where(item=>item.Value.owner==name).Select(item=>item.Key).ToArray();
            foreach(string token in reviews)managerReviewSessions.Remove(token);
        }
        return new{ message="Manager account saved." };
    }

    // Arabic-Indic and Persian digits are normalised to ASCII digits.
    static string AsciiCardDigits(string value)
    { return new string(value.Select(c => c >= '\u0660' && c <= '\u0669' ? (char)('0' + c - '\u0660') : c >= '\u06F0' && c <= '\u06F9' ? (char)('0' + c - '\u06F0') : c).ToArray()); }

    /// <summary>
    /// Each call returns a new serializer that allows JSON up to 8 MB.
    /// </summary>
    public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }; }
    /// <summary>
    /// The store serializer allows up to 64 MB, which is larger than the limit used for requests.
    /// </summary>
    static JavaScriptSerializer StoreJson(){ return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }; }

    /// <summary>
    /// Turns n random bytes into 2n lowercase hex characters, so 32 bytes give 64 characters.
    /// </summary>
    static string Random(int n)
    { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// A missing or null key gives "". Other values are converted with the invariant culture, so
    /// 1.5 becomes "1.5".
    /// </summary>
    static string S(Dictionary<string, object> b, string k) { return b.ContainsKey(k) && b[k] != null ? Convert.ToString(b[k], CultureInfo.InvariantCulture) : ""; }
}

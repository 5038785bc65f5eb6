/*
 * Connects the gym server to door-access devices, choosing the path on each call from the device's
 * adapter string. Akuvox calls go to AkuvoxApi. Dahua work goes through the native NetSDKCS
 * client. Hikvision work goes through the native CHCNetSDK tunnel or over ISAPI HTTP. Native
 * operations follow one order: a one-time SDK initialization under a shared lock, a login, the
 * requests, then logout in a finally block. Reads page through device searches and reject totals
 * that shift or IDs that repeat. Hikvision and Dahua member writes check card ownership before
 * changing anything, and read-back verification reports differences instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Globalization;

internal static class VendorSdk {
    /// <summary>
    /// Serializes SDK initialization and cleanup; both ready flags are only read and written inside
    /// this lock.
    /// </summary>
    private static readonly object sdkGate = new object();
    /// <summary>
    /// Set only after NETClient.Init succeeds, so a failed initialization is retried on the next
    /// login. Cleanup resets it.
    /// </summary>
    private static bool dahuaReady;
    /// <summary>
    /// Set only after NET_DVR_Init succeeds, so a failed initialization is retried on the next
    /// login. Cleanup resets it.
    /// </summary>
    private static bool hikReady;
    /// <summary>
    /// No-op disconnect handler passed to NETClient.Init. Holding it in a static field keeps the
    /// delegate reachable for as long as native code may call it.
    /// </summary>
    private static NetSDKCS.fDisConnectCallBack disconnected = (_, __, ___, ____) => { };

    /// <summary>
    /// Reads door events between two instants. Akuvox devices use their own API, and only that path
    /// uses allowFixedDirection. Every other adapter is read as Hikvision through ReadHik, which
    /// supplies the transport.
    /// </summary>
    public static List<EntryEvent> EntryEvents(Device d, DateTimeOffset from, DateTimeOffset until, bool allowFixedDirection = false) {
        if (d.adapter == "akuvox") return AkuvoxApi.EntryEvents(d, from, until, allowFixedDirection);
        return ReadHik(d, request => ReadHikEvents(request, from, until));
    }

    /// <summary>
    /// Runs a read routine against a Hikvision device, passing it a request function (method, path,
    /// body) that returns the response text. Adapters other than hik-sdk get plain HTTP. For
    /// hik-sdk the routine first runs through the SDK tunnel. If the tunnel reports
    /// NET_DVR_NOSUPPORT, the login is released and the whole routine runs again from the start
    /// over HTTP, so results from the failed attempt are discarded. Any other SDK error propagates
    /// after logout.
    /// </summary>
    private static T ReadHik<T>(Device d, Func<Func<string, string, string, string>, T> read) {
        if (d.adapter != "hik-sdk") return read((m, p, b) => HikHttp(d, m, p, b));
        int login = HikLogin(d);
        try { return read((m, p, b) => HikTunnel(login, m + " " + p, b)); }
        catch (HikSdkRequestException ex) { if (ex.Code != ControlDoor.CHCNetSDK.NET_DVR_NOSUPPORT) throw; }
        finally { ControlDoor.CHCNetSDK.NET_DVR_Logout_V30(login); }
        // Reached only in the NOSUPPORT case, after the finally block has already logged out.
        var web = HikAttendanceWeb(d);
        return read((m, p, b) => HikHttp(web, m, p, b));
    }
    internal static Device HikAttendanceWeb(Device d) {
        // Clones the device through a JSON round trip so the transport overrides below never touch
        // the caller's Device.
        var web = GymServer.Json().Deserialize<Device>(GymServer.Json().Serialize(d));
        web.adapter = "hik-isapi";
        web.transport = "http";
        // A readerWebPort of zero or less falls back to 80. For example, 0 gives 80 and 8080 stays
        // 8080.
        web.port = d.readerWebPort > 0 ? d.readerWebPort : 80;
        return web;
    }
    /// <summary>
    /// Pages through access events under one searchID, asking for 30 per page. Position advances by
    /// the number actually returned, so a device that sends fewer per page is still read in order.
    /// </summary>
    private static List<EntryEvent> ReadHikEvents(Func<string, string, string, string> request, DateTimeOffset from, DateTimeOffset until) {
        var result = new List<EntryEvent>();
        // The same searchID is reused for every page, and the 3000 cap on position bounds the
        // loop.
        string search = Guid.NewGuid().ToString("N"); int position = 0;
        // A shorter page is not end-of-data while totalMatches is larger.
        while (position < 3000) {
            // Times are formatted with their own offset (zzz) in invariant culture, so the
            // instants passed in are sent with their offset.
            string payload = GymServer.Json().Serialize(new { AcsEventCond = new { searchID = search,
                searchResultPosition = position, maxResults = 30, major = 5, minor = 0,
                startTime = from.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                endTime = until.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) } });
            var resp = GymServer.Json().Deserialize<Dictionary<string, object>>(request("POST", "/ISAPI/AccessControl/AcsEvent?format=json", payload));
            object o;
            var block = resp.TryGetValue("AcsEvent", out o) ? o as Dictionary<string, object> : null;
            // A response without an AcsEvent object is treated as unsupported, not as an empty
            // result.
            if (block == null) throw new Exception("Device access-event response is not supported.");
            var items = block.TryGetValue("InfoList", out o) ? o as System.Collections.IEnumerable : null;
            // A missing or non-list InfoList counts as an empty page, which ends the loop below.
            var objects = items == null ? new object[0] : items.Cast<object>().ToArray();
            foreach (var x in objects) {
                // Entries that are not JSON objects are skipped but still count toward position,
                // because position advances by objects.Length.
                var e = x as Dictionary<string, object>; if (e == null) continue;
                // employeeNoString is preferred. employeeNo is used only when the string form is
                // missing or empty.
                result.Add(new EntryEvent { serial = EventString(e, "serialNo"),
                    member = EventString(e, "employeeNoString") != "" ? EventString(e, "employeeNoString") : EventString(e, "employeeNo"),
                    time = EventString(e, "time"), major = EventNumber(e, "major"), minor = EventNumber(e, "minor"), reader = EventNumber(e, "cardReaderNo") });
            }
            position += objects.Length;
            // A missing or non-numeric totalMatches reads as 0, which ends the search after the
            // first page. Example: totalMatches 65 with 30 per page gives positions 30, 60 and 65,
            // and the method returns on the third page.
            int total = EventNumber(block, "totalMatches");
            if (objects.Length == 0 || position >= total) return result;   // complete, even below maxResults
        }
        // Reached when position hits 3000 before the device reports completion.
        throw new Exception("Too many access events; narrow the monitoring window.");
    }
    /// <summary>
    /// Missing keys give an empty string; present values are converted with invariant culture.
    /// </summary>
    private static string EventString(Dictionary<string,object> b, string key) { object o; return b.TryGetValue(key, out o) ? Convert.ToString(o, CultureInfo.InvariantCulture) : ""; }
    /// <summary>
    /// Anything that does not parse as an int gives 0, including a missing key.
    /// </summary>
    private static int EventNumber(Dictionary<string,object> b, string key) { int n; return int.TryParse(EventString(b, key), out n) ? n : 0; }
    /// <summary>
    /// Runs a read-only connectivity check and requires a saved password before any request.
    /// deviceInfo must succeed. The clock, member-count and access-plan probes each record a pass
    /// or fail entry instead of throwing.
    /// </summary>
    public static object HikReadiness(Device d) {
        if (string.IsNullOrEmpty(d.secret)) throw new Exception("Save the device password before testing.");
        int login = -1;
        try {
            // The lambda reads login when it is called, not when it is created. Requests therefore
            // use the SDK tunnel once HikLogin below succeeds, and plain HTTP otherwise.
            Func<string,string,string,string> request = (m,p,b) => login >= 0 ? HikTunnel(login, m + " " + p, b) : HikHttp(d, m, p, b);
            if (d.adapter == "hik-sdk") login = HikLogin(d);
            var info = XDocument.Parse(request("GET", "/ISAPI/System/deviceInfo", null));
            // Element names are compared by local name, so the DeviceInfo root is accepted with or
            // without an XML namespace.
            if (info.Root == null || info.Root.Name.LocalName != "DeviceInfo") throw new Exception("No supported device-information response.");
            // Returns the value of the first descendant with that local name, or an empty string
            // when there is none.
            Func<string,string> value = n => info.Descendants().Where(e => e.Name.LocalName == n).Select(e => e.Value).FirstOrDefault() ?? "";
            string model = value("model"), firmware = value("firmwareVersion"); string clock = "Unavailable", members = "Unavailable", plan = "Unavailable";
            var checks = new List<object>();
            // A reachable time endpoint without a localTime element still records the clock check
            // as failed.
            try { var time = XDocument.Parse(request("GET", "/ISAPI/System/time", null)); clock = time.Descendants().Where(e => e.Name.LocalName == "localTime").Select(e => e.Value).FirstOrDefault() ?? "Unavailable"; checks.Add(new { check = "Device clock", passed = clock != "Unavailable" }); } catch { checks.Add(new { check = "Device clock", passed = false }); }
            // maxResults 1 keeps the search small; only totalMatches is used, as the member count.
            try { var body = GymServer.Json().Serialize(new { UserInfoSearchCond = new { searchID = Guid.NewGuid().ToString("N"), searchResultPosition = 0, maxResults = 1 } });
                  var resp = GymServer.Json().Deserialize<Dictionary<string, object>>(request("POST", "/ISAPI/AccessControl/UserInfo/Search?format=json", body));
                  // A missing key or a wrong shape throws KeyNotFound or InvalidCast, and either
                  // one is caught as a failed check.
                  var search = (Dictionary<string, object>)resp["UserInfoSearch"]; members = Convert.ToString(search["totalMatches"]); checks.Add(new { check = "Member read permission", passed = true }); } catch { checks.Add(new { check = "Member read permission", passed = false }); }
            // The configured template number goes into the URL as it is. The check passes only if
            // the response contains UserRightPlanTemplate.
            try { var resp = GymServer.Json().Deserialize<Dictionary<string, object>>(request("GET", "/ISAPI/AccessControl/UserRightPlanTemplate/" + d.planTemplate + "?format=json", null)); if (!resp.ContainsKey("UserRightPlanTemplate")) throw new Exception(); plan = "Readable"; checks.Add(new { check = "Access-plan template " + d.planTemplate, passed = true }); } catch { checks.Add(new { check = "Access-plan template " + d.planTemplate, passed = false }); }
            // testedAt is local server time in sortable format.
            return new { message = "Connected to " + model + " · " + firmware + ". Members: " + members + ". Access plan: " + plan + ". No device data was changed.", model, firmware, deviceTime = clock, memberCount = members, accessPlan = plan, checks, mode = "live", testedAt = DateTime.Now.ToString("s") };
        } finally { if (login >= 0) ControlDoor.CHCNetSDK.NET_DVR_Logout_V30(login); }
    }

    /// <summary>
    /// Collects device users as import candidates, choosing the reader by adapter. Unsupported
    /// profiles throw instead of returning an empty list.
    /// </summary>
    public static List<ImportCandidate> ReadPeople(Device d) {
        if (d.adapter == "akuvox") return AkuvoxApi.ReadPeople(d);
        if (d.adapter == "dahua-sdk") return DahuaReadPeople(d);
        if (d.adapter == "hik-isapi" || d.adapter == "hik-sdk") return ReadHik(d, HikReadPeople);
        throw new Exception("Reading members is not implemented for this connection profile.");
    }

    /// <summary>
    /// Pages through all device users under one searchID, 30 at a time, then attaches card numbers.
    /// totalMatches must stay the same on every page and be at most 5000. The loop stops exactly
    /// when position equals the total. An empty page or an overshoot before that cancels the
    /// preview. Example: a total of 0 breaks after the first empty page, and a total of 61 reads
    /// 30, 30, then 1.
    /// </summary>
    private static List<ImportCandidate> HikReadPeople(Func<string, string, string, string> request) {
        var result = new List<ImportCandidate>(); string search = Guid.NewGuid().ToString("N"); int position = 0, total = -1;
        while (position < 5000) {
            string payload = GymServer.Json().Serialize(new { UserInfoSearchCond = new { searchID = search, searchResultPosition = position, maxResults = 30 } });
            var resp = GymServer.Json().Deserialize<Dictionary<string, object>>(request("POST", "/ISAPI/AccessControl/UserInfo/Search?format=json", payload));
            object container; var block = resp.TryGetValue("UserInfoSearch", out container) ? container as Dictionary<string, object> : null;
            if (block == null || !block.ContainsKey("totalMatches")) throw new Exception("Hikvision returned no supported user-search response.");
            // Comparing against the first page's total catches users added or removed during the
            // scan.
            int reported = Convert.ToInt32(block["totalMatches"]); if (reported < 0 || reported > 5000 || (total != -1 && total != reported)) throw new Exception("Device user count changed or exceeds 5000; preview was cancelled.");
            total = reported;
            var items = block.TryGetValue("UserInfo", out container) ? container as System.Collections.IEnumerable : null;
            var users = items == null ? new Dictionary<string, object>[0] : items.Cast<object>().Select(x => x as Dictionary<string, object>).ToArray();
            // Every entry must be an object with employeeNo. The Valid block's begin and end times
            // are copied as text, blank when absent.
            foreach (var u in users) { if (u == null || !u.ContainsKey("employeeNo")) throw new Exception("Incomplete device user record."); var valid = u.TryGetValue("Valid", out container) ? container as Dictionary<string, object> : null; result.Add(new ImportCandidate { id = Convert.ToString(u["employeeNo"]), name = u.ContainsKey("name") ? Convert.ToString(u["name"]) : "", start = valid != null && valid.ContainsKey("beginTime") ? Convert.ToString(valid["beginTime"]) : "", end = valid != null && valid.ContainsKey("endTime") ? Convert.ToString(valid["endTime"]) : "" }); }
            position += users.Length; if (position == total) break; if (users.Length == 0 || position > total) throw new Exception("Incomplete device user list; preview was cancelled.");
        }
        // IDs must be unique because cards are matched to people by ID afterward.
        if (result.Select(x => x.id).Distinct().Count() != result.Count) throw new Exception("Duplicate device IDs; preview was cancelled.");
        // Uses the same request function, so cards are read over the same transport and login as
        // the users.
        ReadHikCards(request, result);
        return result;
    }
    /// <summary>
    /// Maps each employeeNo to every card number the device lists for it. It pages with the same
    /// constant-total rule as the user scan, capped at 10000. A card is then assigned only to
    /// people who own exactly one distinct number.
    /// </summary>
    private static void ReadHikCards(Func<string, string, string, string> request, List<ImportCandidate> people) {
        int position = 0, total = -1; string search = Guid.NewGuid().ToString("N");
        var owners = new Dictionary<string, List<string>>();
        while (position < 10000) {
            string payload = GymServer.Json().Serialize(new { CardInfoSearchCond = new { searchID = search, searchResultPosition = position, maxResults = 30 } });
            var resp = GymServer.Json().Deserialize<Dictionary<string, object>>(request("POST", "/ISAPI/AccessControl/CardInfo/Search?format=json", payload));
            object container; var block = resp.TryGetValue("CardInfoSearch", out container) ? container as Dictionary<string, object> : null;
            if (block == null || !block.ContainsKey("totalMatches")) throw new Exception("Card metadata could not be read; import preview cancelled.");
            int reported = Convert.ToInt32(block["totalMatches"]); if (reported < 0 || reported > 10000 || (total != -1 && total != reported)) throw new Exception("Card count changed or exceeds the supported limit.");
            total = reported;
            var items = block.TryGetValue("CardInfo", out container) ? container as System.Collections.IEnumerable : null;
            var cards = items == null ? new Dictionary<string, object>[0] : items.Cast<object>().Select(x => x as Dictionary<string, object>).ToArray();
            foreach (var c in cards) { if (c == null || !c.ContainsKey("employeeNo") || !c.ContainsKey("cardNo")) throw new Exception("Incomplete card metadata."); string owner = Convert.ToString(c["employeeNo"]), number = Convert.ToString(c["cardNo"]); if (!owners.ContainsKey(owner)) owners[owner] = new List<string>(); owners[owner].Add(number); }
            position += cards.Length; if (position == total) break;
            if (cards.Length == 0 || position > total) throw new Exception("Incomplete card list.");
        }
        List<string> numbers;
        // Example: a person with cards A and A gets A. A person with A and B keeps whatever card
        // it had, and people absent from the map are untouched.
        foreach (var p in people) if (owners.TryGetValue(p.id, out numbers) && numbers.Distinct().Count() == 1) p.card = numbers[0];
    }
    /// <summary>
    /// Enumerates Dahua users through a native find handle into one reusable unmanaged buffer, then
    /// reads cards on the same login. The find handle, buffer and login are released in the finally
    /// block.
    /// </summary>
    private static List<ImportCandidate> DahuaReadPeople(Device d) {
        IntPtr login = DahuaLogin(d), find = IntPtr.Zero, buffer = IntPtr.Zero;
        try {
            var q = new NetSDKCS.NET_IN_USERINFO_START_FIND { dwSize = (uint)Marshal.SizeOf(typeof(NetSDKCS.NET_IN_USERINFO_START_FIND)), szUserID="" };
            var o = new NetSDKCS.NET_OUT_USERINFO_START_FIND { dwSize = (uint)Marshal.SizeOf(typeof(NetSDKCS.NET_OUT_USERINFO_START_FIND)) };
            find = NetSDKCS.NETClient.StartFindUserInfo(login, ref q, ref o, 8000);
            if (find == IntPtr.Zero) throw new Exception("Dahua user enumeration was not confirmed.");
            // nCapNum is the device's per-request maximum, and it sizes the pages below.
            if (o.nTotalCount < 0 || o.nTotalCount > 5000 || o.nCapNum < 1) throw new Exception("Unsupported device user count or page size.");
            // Pages hold at most 20 records. Example: 45 users with nCapNum 100 gives a page of
            // 20, and requests for 20, 20 and 5 records starting at 0, 20 and 40.
            var result = new List<ImportCandidate>(); var size = Marshal.SizeOf(typeof(NetSDKCS.NET_ACCESS_USER_INFO)); int page = Math.Min(20, o.nCapNum);
            buffer = Marshal.AllocHGlobal(size * page);
            // A total of zero skips the loop and yields an empty list.
            while (result.Count < o.nTotalCount) {
                // The buffer is zeroed before each page, so a short page cannot show records left
                // over from the previous one.
                Marshal.Copy(new byte[size * page], 0, buffer, size * page);
                var i = new NetSDKCS.NET_IN_USERINFO_DO_FIND { dwSize=(uint)Marshal.SizeOf(typeof(NetSDKCS.NET_IN_USERINFO_DO_FIND)), nStartNo=result.Count, nCount=Math.Min(page, o.nTotalCount-result.Count) };
                // Initialized gives fixed-size arrays their declared length before marshaling.
                // pstuInfo points the native call at the shared buffer, which holds nMaxNum
                // records.
                var r = Initialized<NetSDKCS.NET_OUT_USERINFO_DO_FIND>(); r.dwSize = (uint)Marshal.SizeOf<NetSDKCS.NET_OUT_USERINFO_DO_FIND>(r); r.pstuInfo = buffer; r.nMaxNum = page;
                // A page must return between 1 and the requested count. A page returning zero
                // would otherwise repeat forever, because result.Count would not grow.
                if (!NetSDKCS.NETClient.DoFindUserInfo(find, ref i, ref r, 8000) || r.nRetNum < 1 || r.nRetNum > i.nCount) throw new Exception("Dahua returned an incomplete user page.");
                for (int n = 0; n < r.nRetNum; n++) {
                    // Records sit back to back in the buffer, each size bytes apart.
                    var item = (NetSDKCS.NET_ACCESS_USER_INFO)Marshal.PtrToStructure(IntPtr.Add(buffer, n*size), typeof(NetSDKCS.NET_ACCESS_USER_INFO));
                    result.Add(new ImportCandidate { id=item.szUserID, name=item.szName });
                }
            }
            if (result.Select(x=>x.id).Distinct().Count() != result.Count) throw new Exception("Duplicate device IDs; preview was cancelled.");
            // The find handle is stopped and cleared here so the finally block does not stop it a
            // second time.
            NetSDKCS.NETClient.StopFindUserInfo(find); find = IntPtr.Zero; DahuaReadCards(login, result); return result;
        } finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); if (find != IntPtr.Zero) NetSDKCS.NETClient.StopFindUserInfo(find); NetSDKCS.NETClient.Logout(login); }
    }
    /// <summary>
    /// Reads cards with the same paging as DahuaReadPeople, capped at 10000. It uses the caller's
    /// login and leaves logout to the caller. Cards are grouped by user ID, and a number is
    /// assigned only when a person has exactly one distinct card.
    /// </summary>
    private static void DahuaReadCards(IntPtr login, List<ImportCandidate> people) {
        IntPtr find = IntPtr.Zero, buffer = IntPtr.Zero;
        try {
            var cond = new NetSDKCS.NET_IN_CARDINFO_START_FIND { dwSize=(uint)Marshal.SizeOf(typeof(NetSDKCS.NET_IN_CARDINFO_START_FIND)), szUserID="", szCardNo="" };
            var output = new NetSDKCS.NET_OUT_CARDINFO_START_FIND { dwSize=(uint)Marshal.SizeOf(typeof(NetSDKCS.NET_OUT_CARDINFO_START_FIND)) };
            find = NetSDKCS.NETClient.StartFindCardInfo(login, ref cond, ref output, 8000);
            // A zero handle, a total outside 0 to 10000, or a page capacity below 1 all fail
            // before any buffer is allocated.
            if (find == IntPtr.Zero || output.nTotalCount < 0 || output.nTotalCount > 10000 || output.nCapNum < 1) throw new Exception("Dahua card enumeration was not confirmed.");
            int size = Marshal.SizeOf(typeof(NetSDKCS.NET_ACCESS_CARD_INFO)), page = Math.Min(20, output.nCapNum), read = 0;
            buffer = Marshal.AllocHGlobal(size*page); var owners = new Dictionary<string, List<string>>();
            while (read < output.nTotalCount) {
                Marshal.Copy(new byte[size*page], 0, buffer, size*page);
                var q = new NetSDKCS.NET_IN_CARDINFO_DO_FIND { dwSize=(uint)Marshal.SizeOf(typeof(NetSDKCS.NET_IN_CARDINFO_DO_FIND)), nStartNo=read, nCount=Math.Min(page, output.nTotalCount-read) };
                var o = Initialized<NetSDKCS.NET_OUT_CARDINFO_DO_FIND>(); o.dwSize=(uint)Marshal.SizeOf<NetSDKCS.NET_OUT_CARDINFO_DO_FIND>(o); o.pstuInfo=buffer; o.nMaxNum=page;
                if (!NetSDKCS.NETClient.DoFindCardInfo(find, ref q, ref o, 8000) || o.nRetNum < 1 || o.nRetNum > q.nCount) throw new Exception("Incomplete Dahua card page.");
                for (int i=0;i<o.nRetNum;i++){ var item=(NetSDKCS.NET_ACCESS_CARD_INFO)Marshal.PtrToStructure(IntPtr.Add(buffer,i*size), typeof(NetSDKCS.NET_ACCESS_CARD_INFO)); if(!owners.ContainsKey(item.szUserID)) owners[item.szUserID]=new List<string>(); owners[item.szUserID].Add(item.szCardNo);}
                // read advances by the count actually returned, and the next nStartNo follows it.
                read += o.nRetNum;
            }
            List<string> numbers;
            foreach (var p in people) if (owners.TryGetValue(p.id, out numbers) && numbers.Distinct().Count()==1) p.card=numbers[0]; }
        finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); if (find != IntPtr.Zero) NetSDKCS.NETClient.StopFindCardInfo(find); }
    }
    /// <summary>
    /// Creates a default struct and gives each public array field that has a MarshalAs SizeConst a
    /// new array of exactly that length. This makes the value match its fixed marshaled layout
    /// before it is sized or copied to native memory.
    /// </summary>
    public static T Initialized<T>() where T : struct {
        // The struct is boxed because FieldInfo.SetValue on an unboxed struct would change a copy.
        // The boxed value is modified, then unboxed on return.
        object boxed = new T();
        foreach (var field in typeof(T).GetFields()) {
            var spec = (MarshalAsAttribute)Attribute.GetCustomAttribute(field, typeof(MarshalAsAttribute));
            if (field.FieldType.IsArray && spec != null && spec.SizeConst > 0) field.SetValue(boxed, Array.CreateInstance(field.FieldType.GetElementType(), spec.SizeConst));
        }
        return (T)boxed;
    }
    /// <summary>
    /// Initializes the Dahua SDK at most once per process. A failure leaves the flag false, so the
    /// next call tries again.
    /// </summary>
    private static void DahuaInit() { lock (sdkGate) { if (dahuaReady) return; dahuaReady = NetSDKCS.NETClient.Init(disconnected, IntPtr.Zero); if (!dahuaReady) throw new Exception("Dahua SDK initialization failed."); } }
    /// <summary>
    /// Follows the same one-time pattern for the Hikvision SDK.
    /// </summary>
    private static void HikInit() { lock (sdkGate) { if (hikReady) return; hikReady = ControlDoor.CHCNetSDK.NET_DVR_Init(); if (!hikReady) throw new Exception("Hikvision SDK initialization failed."); } }
    // Offline layout/init check only: never connects to a device or changes hardware.
    public static object SelfTest() {
        // Each vendor is tried separately, so a failing SDK does not hide the other's result.
        // Struct sizes are reported so the managed layouts can be checked.
        var result = new Dictionary<string, object>();
        try { DahuaInit(); result["dahua"] = "Native SDK initialized"; result["dahuaUserStructSize"] = Marshal.SizeOf(typeof(NetSDKCS.NET_ACCESS_USER_INFO)); }
        catch (Exception ex) { result["dahua"] = ex.GetType().Name + ": " + ex.Message; }
        try { HikInit(); result["hikvision"] = "Native SDK initialized"; result["hikLoginStructSize"] = Marshal.SizeOf(typeof(ControlDoor.CHCNetSDK.NET_DVR_USER_LOGIN_INFO)); }
        catch (Exception ex) { result["hikvision"] = ex.GetType().Name + ": " + ex.Message; }
        return result;
    }
    // Clears the process-global SDK bridge once.
    public static void Cleanup() {
        // Runs under the initialization lock so it cannot interleave with a login's
        // initialization. Clearing the flags lets a later login initialize again.
        lock (sdkGate) { if (dahuaReady) { NetSDKCS.NETClient.Cleanup(); dahuaReady = false; } if (hikReady) { ControlDoor.CHCNetSDK.NET_DVR_Cleanup(); hikReady = false; } }
    }
    /// <summary>
    /// Returns a login handle that the caller must pass to NETClient.Logout. A zero handle means
    /// failure and throws.
    /// </summary>
    private static IntPtr DahuaLogin(Device d) {
        DahuaInit(); var info = new NetSDKCS.NET_DEVICEINFO_Ex();
        var login = NetSDKCS.NETClient.LoginWithHighLevelSecurity(d.host, (ushort)d.port, d.username, d.secret, NetSDKCS.EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref info);
        if (login == IntPtr.Zero) throw new Exception("Dahua SDK login failed. Check host, SDK port, account and model support.");
        return login;
    }
    /// <summary>
    /// Returns a non-negative user ID that the caller must release with NET_DVR_Logout_V30. A
    /// negative result throws, carrying the SDK's last error code.
    /// </summary>
    private static int HikLogin(Device d) {
        HikInit();
        var login = Initialized<ControlDoor.CHCNetSDK.NET_DVR_USER_LOGIN_INFO>();
        // Login is synchronous, so the outcome is known when NET_DVR_Login_V40 returns.
        login.sDeviceAddress = d.host; login.wPort = (ushort)d.port; login.sUserName = d.username; login.sPassword = d.secret; login.bUseAsynLogin = false;
        // The nested V30 struct is initialized separately because Initialized only sizes arrays on
        // the outer struct.
        var info = Initialized<ControlDoor.CHCNetSDK.NET_DVR_DEVICEINFO_V40>(); info.struDeviceV30 = Initialized<ControlDoor.CHCNetSDK.NET_DVR_DEVICEINFO_V30>();
        int userId = ControlDoor.CHCNetSDK.NET_DVR_Login_V40(ref login, ref info);
        if (userId < 0) throw new HikConnectionLoginException(ControlDoor.CHCNetSDK.NET_DVR_GetLastError());
        return userId;
    }
    /// <summary>
    /// Treats a Dahua batch call as confirmed only when it returned true and produced a non-empty
    /// failure-code list in which every entry is NOERROR. Otherwise it throws, naming the first
    /// code when there is one.
    /// </summary>
    private static void FailCodes(bool success, NetSDKCS.NET_EM_FAILCODE[] errors, string action) {
        if (!success || errors == null || errors.Length < 1 || errors.Any(x => x.emCode != NetSDKCS.EM_FAILCODE.NOERROR)) throw new Exception("Dahua " + action + " was not confirmed" + (errors != null && errors.Length > 0 ? ": " + errors[0].emCode : ".") + " Check the device before retrying.");
    }
    /// <summary>
    /// True only for a single failure code of NO_RECORD or INVALID_USERID, which the sync code
    /// reads as not yet on the device. Null, empty or multi-entry lists do not count as missing.
    /// </summary>
    private static bool Missing(NetSDKCS.NET_EM_FAILCODE[] errors) {
        return errors != null && errors.Length == 1 && (errors[0].emCode == NetSDKCS.EM_FAILCODE.NO_RECORD || errors[0].emCode == NetSDKCS.EM_FAILCODE.INVALID_USERID);
    }
    /// <summary>
    /// Akuvox and Dahua have their own checks; every other adapter, including hik-isapi and
    /// hik-sdk, runs HikReadiness. The Dahua check proves only that login works.
    /// </summary>
    public static object Test(Device d) {
        if (d.adapter == "akuvox") return AkuvoxApi.Test(d);
        if (d.adapter == "dahua-sdk") { var login = DahuaLogin(d); try { return new { message = "Dahua SDK login accepted. Verify the access-control model and configured channels before deployment." }; } finally { NetSDKCS.NETClient.Logout(login); } }
        return HikReadiness(d);
    }

    /// <summary>
    /// Opens one door, numbered from 1. Dahua uses a zero-based channel. hik-sdk calls gateway
    /// control directly. Any other adapter sends an ISAPI remote-open command, and the response
    /// must report a success statusCode.
    /// </summary>
    public static void Open(Device d, int door) {
        if (d.adapter == "dahua-sdk") {
            var login = DahuaLogin(d); IntPtr p = IntPtr.Zero;
            try {
                var command = new NetSDKCS.NET_CTRL_ACCESS_OPEN { dwSize=(uint)Marshal.SizeOf(typeof(NetSDKCS.NET_CTRL_ACCESS_OPEN)), nChannelID=door-1, szTargetID=IntPtr.Zero, emOpenDoorType=NetSDKCS.EM_OPEN_DOOR_TYPE.REMOTE };
                // ControlDevice takes a pointer, so the command is copied into unmanaged memory,
                // which the finally block frees.
                p = Marshal.AllocHGlobal(Marshal.SizeOf(command)); Marshal.StructureToPtr(command, p, false);
                if (!NetSDKCS.NETClient.ControlDevice(login, NetSDKCS.EM_CtrlType.ACCESS_OPEN, p, 8000)) throw new Exception("Dahua did not confirm the open command. Check the door before retrying.");
            } finally { if (p != IntPtr.Zero) Marshal.FreeHGlobal(p); NetSDKCS.NETClient.Logout(login); }
        } else if (d.adapter == "hik-sdk") {
            var login = HikLogin(d);
            // The door number is passed unchanged, unlike Dahua's zero-based channel.
            try { if (!ControlDoor.CHCNetSDK.NET_DVR_ControlGateway(login, door, 1)) throw new Exception("Hikvision did not confirm the open command. Check the door before retrying."); }
            finally { ControlDoor.CHCNetSDK.NET_DVR_Logout_V30(login); }
        } else {
            const string body = "<RemoteControlDoor version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"><cmd>open</cmd></RemoteControlDoor>";
            // HikHttp throws on transport or HTTP failure; CheckHikStatus then requires the body
            // itself to report success.
            CheckHikStatus(HikHttp(d, "PUT", "/ISAPI/AccessControl/RemoteControl/door/" + door, body));
        }
    }
    // Native state is exposed over the product API as simple strings.
    public static object DoorState(Device d, int door) {
        if (d.adapter == "akuvox") return AkuvoxApi.DoorState(d, door);
        if (d.adapter == "dahua-sdk") {
            var login = DahuaLogin(d);
            try {
                // QueryDevState takes the struct by ref object, so it is boxed here and unboxed
                // after the call. Its channel is zero-based, so door 1 queries channel 0.
                object state = new NetSDKCS.NET_DOOR_STATUS_INFO {
                    dwSize = (uint)Marshal.SizeOf(typeof(NetSDKCS.NET_DOOR_STATUS_INFO)),
                    nChannel = door - 1
                };
                if (!NetSDKCS.NETClient.QueryDevState(login, NetSDKCS.EM_DEVICE_STATE.DOOR_STATE, ref state, typeof(NetSDKCS.NET_DOOR_STATUS_INFO), 8000)) throw new Exception("Dahua door-state query was not confirmed.");
                var s = (NetSDKCS.NET_DOOR_STATUS_INFO)state;
                // Only the reported state type is available here. The other fields are fixed
                // strings saying what was not measured.
                return new { state = new { connect = "SDK response received", sensor = "Not independently reported", relay = s.emStateType.ToString(), alarm = "Not queried" } };
            }
            finally { NetSDKCS.NETClient.Logout(login); }
        }
        if (d.adapter == "hik-sdk") {
            var login = HikLogin(d); IntPtr memory = IntPtr.Zero;
            try {
                // The struct's own marshaled size goes into dwSize and also sizes the unmanaged
                // block handed to GetDVRConfig.
                var status = Initialized<ControlDoor.CHCNetSDK.NET_DVR_ACS_WORK_STATUS_V50>();
                status.dwSize = (uint)Marshal.SizeOf<ControlDoor.CHCNetSDK.NET_DVR_ACS_WORK_STATUS_V50>(status);
                memory = Marshal.AllocHGlobal((int)status.dwSize); Marshal.StructureToPtr(status, memory, false); uint received = 0;
                if (!ControlDoor.CHCNetSDK.NET_DVR_GetDVRConfig(login, ControlDoor.CHCNetSDK.NET_DVR_GET_ACS_WORK_STATUS_V50, -1, memory, status.dwSize, ref received)) throw new Exception("Hikvision work-status query was not confirmed.");
                // The filled status is copied back from unmanaged memory before the block is
                // freed.
                status = (ControlDoor.CHCNetSDK.NET_DVR_ACS_WORK_STATUS_V50)Marshal.PtrToStructure(memory, typeof(ControlDoor.CHCNetSDK.NET_DVR_ACS_WORK_STATUS_V50));
                // Door arrays are indexed from zero, so door 1 reads element 0. Contact turns each
                // raw byte into text.
                return new { state = new {
                    connect = "SDK response received",
                    sensor = Contact(status.byMagneticStatus[door-1]),
                    relay = Contact(status.byDoorLockStatus[door-1]),
                    alarm = status.byHostAntiDismantleStatus == 0 ? "No host tamper reported" : "Host tamper"
                } };
            } finally { if (memory != IntPtr.Zero) Marshal.FreeHGlobal(memory); ControlDoor.CHCNetSDK.NET_DVR_Logout_V30(login); }
        }
        // hik-isapi and any other remaining adapter have no state reader here.
        throw new Exception("Sensor-state reading for direct ISAPI is not enabled for this profile. Use a supported SDK profile or the device interface.");
    }
    /// <summary>
    /// 0 maps to Closed and 1 to Open. Any other byte is shown with its value, so 2 gives "Abnormal
    /// / raw code 2".
    /// </summary>
    private static string Contact(byte b) { return b == 0 ? "Closed" : b == 1 ? "Open" : "Abnormal / raw code " + b; }

    /// <summary>
    /// Writes one member to a device. Password delivery is accepted only on Hikvision profiles, and
    /// Dahua goes to DahuaSync. All remaining adapters use ISAPI, over HTTP or, for hik-sdk,
    /// through a tunnel with a fresh login and logout for each request.
    /// </summary>
    public static void Sync(Device d, Member m) {
        if (d.adapter == "akuvox") { AkuvoxApi.Sync(d, m, false); return; }
        if (m.methods.Contains("password") && d.adapter != "hik-sdk" && d.adapter != "hik-isapi") throw new Exception("Password delivery is not implemented for this device profile.");
        if (d.adapter == "dahua-sdk") { DahuaSync(d, m); return; }
        Func<string, string, string, string> request = (method, path, payload) => {
            if (d.adapter == "hik-sdk") { int login = HikLogin(d); try { return HikTunnel(login, method + " " + path, payload); } finally { ControlDoor.CHCNetSDK.NET_DVR_Logout_V30(login); } }
            return HikHttp(d, method, path, payload);
        };
        // Every write must return a success statusCode, or the sync stops with an exception.
        Action<string, string> put = (path, payload) => CheckHikStatus(request("PUT", path, payload));
        // Card ownership is checked before any write, so a card held by someone else aborts the
        // sync with nothing changed.
        if (m.methods.Contains("card")) {
            // maxResults 2 is enough to tell a single owner from several.
            string search = GymServer.Json().Serialize(new { CardInfoSearchCond = new { searchID = Guid.NewGuid().ToString("N"), searchResultPosition = 0, maxResults = 2, CardInfoSearchResultItemList = new[] { new { cardNo = m.card } } } });
            var response = GymServer.Json().Deserialize<Dictionary<string, object>>(request("POST", "/ISAPI/AccessControl/CardInfo/Search?format=json", search));
            var block = response.ContainsKey("CardInfoSearch") ? response["CardInfoSearch"] as Dictionary<string, object> : null;
            if (block == null || !block.ContainsKey("totalMatches")) throw new Exception("Card ownership could not be verified on the Hikvision device. Nothing was written.");
            int matches = Convert.ToInt32(block["totalMatches"]);
            if (matches > 0) {
                var items = block.ContainsKey("CardInfo") ? block["CardInfo"] as System.Collections.IEnumerable : null;
                if (items == null) throw new Exception("Card ownership response was incomplete. Nothing was written.");
                var cards = items.Cast<object>().Select(x => x as Dictionary<string, object>).ToArray();
                // Every match must be returned and owned by this member. Example: totalMatches 1
                // with employeeNo equal to m.id passes. totalMatches 1 owned by another ID throws,
                // and so does totalMatches 3 with only two items returned.
                if (cards.Length != matches || cards.Any(c => c == null || !c.ContainsKey("employeeNo") || Convert.ToString(c["employeeNo"]) != m.id)) throw new Exception("This card belongs to another user or its ownership is uncertain on the device. Nothing was written.");
            }
        }
        // Both dates are parsed before any write, so a malformed start or end throws with the
        // device unchanged.
        var start = DateTime.ParseExact(m.start, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        var end = DateTime.ParseExact(m.end, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
        // The year limit is also checked before any write.
        if (end.Year > 2037) throw new Exception("This Hikvision profile is limited to validity through 2037. Verify the device's documented date range.");
        // Rights validates the door list before the payload is built; a bad list throws with
        // nothing written.
        var right = Rights(d);
        // A suspended member is written as blackList rather than removed. Each allowed door gets a
        // RightPlan entry carrying the device's plan template.
        var user = new Dictionary<string, object> {
            {"employeeNo", m.id}, {"name", m.name}, {"userType", m.suspended ? "blackList" : "normal"},
            {"Valid", new { enable = true, beginTime = start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), endTime = end.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), timeType = "local" }},
            {"doorRight", string.Join(",", right)}, {"RightPlan", right.Select(n => new { doorNo = n, planTemplateNo = d.planTemplate }).ToArray()}
        };
        // The password is included only when the member uses password access.
        if (m.methods.Contains("password")) user["password"] = m.accessPassword;
        string body = GymServer.Json().Serialize(new { UserInfo = user });
        // The user record is written first; the card record that follows names that user by
        // employeeNo.
        put("/ISAPI/AccessControl/UserInfo/SetUp?format=json", body);
        if (m.methods.Contains("card")) put("/ISAPI/AccessControl/CardInfo/SetUp?format=json", GymServer.Json().Serialize(new { CardInfo = new { employeeNo = m.id, cardNo = m.card, cardType = "normalCard" } }));
    }
    /// <summary>
    /// Parses the device's comma-separated door list into distinct door numbers; for example, "1,
    /// 2,2" gives [1, 2]. An unparsable entry, such as the empty one after a trailing comma, or a
    /// null list is reported as a format error. Each number must be at least 1 and at most both
    /// doorCount and 32.
    /// </summary>
    public static int[] Rights(Device d) {
        int[] right;
        try { right = d.doorRights.Split(',').Select(s => int.Parse(s.Trim())).Distinct().ToArray(); }
        catch { throw new Exception("Enter comma-separated door numbers for the member access rights."); }
        if (right.Length < 1 || right.Any(n => n < 1 || n > d.doorCount || n > 32)) throw new Exception("Member door rights must match the configured door numbers (1–32).");
        return right;
    }
    /// <summary>
    /// Writes one member to a Dahua device in order: check card ownership, load or create the user
    /// record, fill in rights and validity, write the user, then write the card if it still needs
    /// writing. Any uncertain read throws before the first write.
    /// </summary>
    private static void DahuaSync(Device d, Member m) {
        IntPtr login = DahuaLogin(d);
        try {
            NetSDKCS.NET_EM_FAILCODE[] failures;
            bool writeCard = m.methods.Contains("card");
            if (writeCard) {
                // A card already owned by this member is left alone, and one owned by anybody else
                // stops the sync. Only a clean not-found result allows a new card write.
                bool cardFound = NetSDKCS.NETClient.GetOperateAccessCardService(login, new[] { m.card }, out var cards, out failures, 8000);
                if (cardFound && failures != null && failures.Length == 1 && failures[0].emCode == NetSDKCS.EM_FAILCODE.NOERROR && cards.Length > 0) {
                    if (cards[0].szUserID != m.id) throw new Exception("This card is assigned to another user on the device.");
                    writeCard = false;
                } else if (!Missing(failures)) throw new Exception("Card ownership could not be verified on the Dahua device. Nothing was written.");
            }
            bool userFound = NetSDKCS.NETClient.GetOperateAccessUserService(login, new[] { m.id }, out var users, out failures, 8000);
            NetSDKCS.NET_ACCESS_USER_INFO user;
            // An existing user record is updated in place, keeping the fields this code does not
            // set. Users carrying extended data are refused.
            if (userFound && failures != null && failures.Length == 1 && failures[0].emCode == NetSDKCS.EM_FAILCODE.NOERROR && users.Length > 0) {
                user = users[0];
                if (user.bUserInfoExValid || user.bUserInfoEx2Valid || user.bFloorNoEx2Valid) throw new Exception("This existing user has extended data. Use a verified device-specific migration before updating it.");
            } else if (Missing(failures)) {
                // A user that is not found starts from a fresh record whose arrays are sized by
                // Initialized.
                user = Initialized<NetSDKCS.NET_ACCESS_USER_INFO>();
                user.emUserType = NetSDKCS.EM_USER_TYPE.NORMAL;
                user.emAuthority = NetSDKCS.EM_ATTENDANCE_AUTHORITY.Customer;
            } else throw new Exception("Existing Dahua user state could not be verified. Nothing was written.");
            var rights = Rights(d);
            // szName holds at most the first 31 characters, while szNameEx carries the full name
            // with bUseNameEx set. For example, a 40-character name is cut to 31 in szName.
            user.szUserID = m.id; user.szName = m.name.Substring(0, Math.Min(31, m.name.Length)); user.bUseNameEx = true; user.szNameEx = m.name;
            // The door and time-section arrays are replaced with 32-slot arrays, so slots past the
            // rights count are zero.
            user.nUserStatus = (uint)(m.suspended ? 1 : 0); user.nDoorNum = rights.Length; user.nDoors = new int[32]; user.nTimeSectionNo = new int[32]; user.nTimeSectionNum = rights.Length;
            // Dahua doors are zero-based: rights [1, 3] give nDoors [0, 2] and nDoorNum 2, each
            // with the device's time section.
            for (int i=0;i<rights.Length;i++) { user.nDoors[i]=rights[i]-1; user.nTimeSectionNo[i]=d.timeSection; }
            user.stuValidBeginTime = NetSDKCS.NET_TIME.FromDateTime(DateTime.ParseExact(m.start, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            user.stuValidEndTime = NetSDKCS.NET_TIME.FromDateTime(DateTime.ParseExact(m.end, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            // FailCodes throws when the insert is not confirmed, so the card write is skipped if
            // the user write fails.
            bool userWrote = NetSDKCS.NETClient.InsertOperateAccessUserService(login, new[] { user }, out failures, 8000);
            FailCodes(userWrote, failures, "user update");
            if (writeCard) {
                var card = Initialized<NetSDKCS.NET_ACCESS_CARD_INFO>(); card.szUserID = m.id; card.szCardNo = m.card; card.emType = NetSDKCS.EM_ACCESSCTLCARD_TYPE.GENERAL;
                bool cardWrote = NetSDKCS.NETClient.InsertOperateAccessCardService(login, new[] { card }, out failures, 8000);
                FailCodes(cardWrote, failures, "card update");
            }
        } finally { NetSDKCS.NETClient.Logout(login); }
    }
    /// <summary>
    /// Sends one ISAPI request and returns the response body as text. PreAuthenticate is off, so
    /// credentials are sent only after the device challenges. Redirects and proxies are not used,
    /// and both timeouts are 15 seconds.
    /// </summary>
    public static string HikHttp(Device d, string method, string path, string payload) {
        // This sets the protocol for the whole process, not just for this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // GetLeftPart keeps only the scheme, host and port, so the path is appended to a bare base
        // address.
        string baseAddress = new UriBuilder(d.transport, d.host, d.port).Uri.GetLeftPart(UriPartial.Authority);
        var r = (HttpWebRequest)WebRequest.Create(baseAddress + path);
        r.Method = method; r.Credentials = new NetworkCredential(d.username, d.secret); r.PreAuthenticate = false; r.Timeout = 15000; r.ReadWriteTimeout = 15000; r.AllowAutoRedirect = false; r.Proxy = null;
        // Connection failures and error statuses raised as WebException are replaced with one
        // generic message, so callers never see the underlying status.
        try {
            if (payload != null) {
                var bytes = Encoding.UTF8.GetBytes(payload);
                // The content type follows the first non-space character: "<" means XML, anything
                // else JSON.
                r.ContentType = payload.TrimStart().StartsWith("<") ? "application/xml" : "application/json";
                r.ContentLength = bytes.Length; using (var stream = r.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = (HttpWebResponse)r.GetResponse()) {
                // A non-2xx status that arrives without a WebException is rejected here. This
                // exception is not a WebException, so it escapes the catch below unchanged.
                if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new Exception("Unexpected Hikvision HTTP response.");
                using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
            }
        } catch (WebException) { throw new Exception("No successful Hikvision ISAPI response was received. Check authentication, certificate, port and model support; verify the device before retrying writes."); }
    }
    /// <summary>
    /// Accepts a response only when it reports statusCode 1. Text starting with "{" is read as a
    /// JSON object; anything else is read as XML, using the first statusCode element found
    /// anywhere. Text that fails to parse throws from the parser itself.
    /// </summary>
    private static void CheckHikStatus(string text) {
        if (text.TrimStart().StartsWith("{")) { var json = GymServer.Json().Deserialize<Dictionary<string, object>>(text); if (json.ContainsKey("statusCode") && Convert.ToInt32(json["statusCode"]) == 1) return; }
        else { var doc = XDocument.Parse(text); var code = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "statusCode"); if (code != null && code.Value == "1") return; }
        throw new Exception("Hikvision did not return a successful operation status. Verify device state before retrying.");
    }
    // Pointers are allocated only for one synchronous call and freed immediately.
    private static string HikTunnel(int login, string command, string payload) {
        // Sends an ISAPI request through the SDK's STDXMLConfig call on an existing login. The
        // command is "METHOD path" in ASCII and the body is UTF-8. The response body is returned,
        // or the status text when the body is empty. An SDK failure throws HikSdkRequestException
        // with the last error, which ReadHik checks for NOSUPPORT.
        IntPtr url = IntPtr.Zero, inPtr = IntPtr.Zero, outPtr = IntPtr.Zero, statusPtr = IntPtr.Zero, inStructPtr = IntPtr.Zero, outStructPtr = IntPtr.Zero;
        try {
            var urlBytes = Encoding.ASCII.GetBytes(command); var payloadBytes = Encoding.UTF8.GetBytes(payload ?? "");
            url = Marshal.AllocHGlobal(urlBytes.Length); Marshal.Copy(urlBytes, 0, url, urlBytes.Length);
            // At least one byte is allocated so the input pointer is valid even for an empty
            // payload, while dwInBufferSize stays 0.
            inPtr = Marshal.AllocHGlobal(Math.Max(1, payloadBytes.Length)); if (payloadBytes.Length > 0) Marshal.Copy(payloadBytes, 0, inPtr, payloadBytes.Length);
            // Both receive buffers are zeroed, so the NUL trimming and the ANSI status read below
            // stop at the data the SDK wrote.
            outPtr = Marshal.AllocHGlobal(65536); statusPtr = Marshal.AllocHGlobal(8192); Marshal.Copy(new byte[65536], 0, outPtr, 65536); Marshal.Copy(new byte[8192], 0, statusPtr, 8192);
            var input = Initialized<ControlDoor.CHCNetSDK.NET_DVR_XML_CONFIG_INPUT>(); input.dwSize=(uint)Marshal.SizeOf<ControlDoor.CHCNetSDK.NET_DVR_XML_CONFIG_INPUT>(input); input.lpRequestUrl=url; input.dwRequestUrlLen=(uint)urlBytes.Length; input.lpInBuffer=inPtr; input.dwInBufferSize=(uint)payloadBytes.Length; input.dwRecvTimeOut=10000;
            var output = Initialized<ControlDoor.CHCNetSDK.NET_DVR_XML_CONFIG_OUTPUT>(); output.dwSize=(uint)Marshal.SizeOf<ControlDoor.CHCNetSDK.NET_DVR_XML_CONFIG_OUTPUT>(output); output.lpOutBuffer=outPtr; output.dwOutBufferSize=65536; output.lpStatusBuffer=statusPtr; output.dwStatusSize=8192;
            // Both structs are copied to unmanaged memory because the call takes pointers. The
            // output struct is read back afterward to learn how much was returned.
            inStructPtr=Marshal.AllocHGlobal((int)input.dwSize); outStructPtr=Marshal.AllocHGlobal((int)output.dwSize); Marshal.StructureToPtr(input, inStructPtr, false); Marshal.StructureToPtr(output, outStructPtr, false);
            if (!ControlDoor.CHCNetSDK.NET_DVR_STDXMLConfig(login, inStructPtr, outStructPtr)) throw new HikSdkRequestException(ControlDoor.CHCNetSDK.NET_DVR_GetLastError());
            output = (ControlDoor.CHCNetSDK.NET_DVR_XML_CONFIG_OUTPUT)Marshal.PtrToStructure(outStructPtr, typeof(ControlDoor.CHCNetSDK.NET_DVR_XML_CONFIG_OUTPUT));
            // A reported size larger than the 64 KB receive buffer is refused rather than copied.
            if (output.dwReturnedXMLSize > 65536) throw new Exception("Hikvision response exceeded the supported buffer.");
            // Trailing NULs are trimmed from the body. An empty body returns the NUL-terminated
            // status buffer instead.
            var bytes = new byte[output.dwReturnedXMLSize]; if (bytes.Length > 0) { Marshal.Copy(outPtr, bytes, 0, bytes.Length); return Encoding.UTF8.GetString(bytes).TrimEnd('\0'); } return Marshal.PtrToStringAnsi(statusPtr) ?? "";
        } finally { foreach (var ptr in new[] { url, inPtr, outPtr, statusPtr, inStructPtr, outStructPtr }) if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr); }
    }
    /// <summary>
    /// Compares a device time, with or without seconds, to a member time given to the minute, with
    /// no time-zone handling. Example: a device time of 08:30:00 equals a member time of 08:30, but
    /// 08:30:15 does not. Unparsable input on either side counts as different.
    /// </summary>
    private static bool SameLocalTime(string actual, string expected) {
        DateTime a, e;
        return DateTime.TryParseExact(actual, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out a) &&
            DateTime.TryParseExact(expected, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out e) && a == e;
    }
    /// <summary>
    /// Missing keys read as an empty string, so a comparison against a real value reports a
    /// difference instead of throwing.
    /// </summary>
    private static string Field(Dictionary<string, object> row, string name) {
        return row.ContainsKey(name) ? Convert.ToString(row[name], CultureInfo.InvariantCulture) : "";
    }
    /// <summary>
    /// Reads a member back from the device and lists the fields that differ. hik-sdk keeps one
    /// login across all of its requests. Unsupported adapters return supported = false instead of
    /// throwing.
    /// </summary>
    public static VerificationResult VerifyMember(Device d, Member m) {
        if (d.adapter == "akuvox") return AkuvoxApi.Verify(d, m);
        if (d.adapter == "dahua-sdk") return VerifyDahuaMember(d, m);
        if (d.adapter == "hik-isapi") {
            return VerifyHikMember(d, m, (method, path, body) => HikHttp(d, method, path, body));
        }
        if (d.adapter == "hik-sdk") {
            int login = HikLogin(d);
            try { return VerifyHikMember(d, m, (method, path, body) => HikTunnel(login, method + " " + path, body)); }
            finally { ControlDoor.CHCNetSDK.NET_DVR_Logout_V30(login); }
        }
        return new VerificationResult { supported = false, differences = new[] { "Read-back is not implemented for this ZKTeco connection. No device verification is claimed." } };
    }
    /// <summary>
    /// The device must return exactly one user record for the ID, or this throws. After that, each
    /// mismatch is added as a named difference, and the result matches only when there are none.
    /// </summary>
    private static VerificationResult VerifyHikMember(Device d, Member m, Func<string, string, string, string> request) {
        var differences = new List<string>();
        // maxResults 2 with an exact employeeNo filter lets a second record show up in
        // totalMatches.
        string userSearch = GymServer.Json().Serialize(new { UserInfoSearchCond = new { searchID = Guid.NewGuid().ToString("N"), searchResultPosition = 0, maxResults = 2, EmployeeNoList = new[] { new { employeeNo = m.id } } } });
        var userResponse = GymServer.Json().Deserialize<Dictionary<string, object>>(request("POST", "/ISAPI/AccessControl/UserInfo/Search?format=json", userSearch));
        object container;
        var userBlock = userResponse.TryGetValue("UserInfoSearch", out container) ? container as Dictionary<string, object> : null;
        if (userBlock == null || !userBlock.ContainsKey("totalMatches") || Convert.ToInt32(userBlock["totalMatches"]) != 1) throw new Exception("An exact unique member record was not returned by the device.");
        var userItems = userBlock.TryGetValue("UserInfo", out container) ? container as System.Collections.IEnumerable : null;
        var users = userItems == null ? new Dictionary<string, object>[0] : userItems.Cast<object>().Select(x => x as Dictionary<string, object>).ToArray();
        if (users.Length != 1 || users[0] == null) throw new Exception("Device member response is incomplete.");
        var u = users[0];
        if (Field(u, "employeeNo") != m.id) differences.Add("Member ID");
        if (Field(u, "name") != m.name) differences.Add("Member name");
        if (Field(u, "userType") != (m.suspended ? "blackList" : "normal")) differences.Add("Suspension state");
        var valid = u.TryGetValue("Valid", out container) ? container as Dictionary<string, object> : null;
        // All validity parts are reported as one difference: enabled, local time type, and begin
        // and end times equal to the member's at minute precision.
        if (valid == null || !Field(valid, "enable").Equals("true", StringComparison.OrdinalIgnoreCase) || Field(valid, "timeType") != "local" || !SameLocalTime(Field(valid, "beginTime"), m.start) || !SameLocalTime(Field(valid, "endTime"), m.end)) differences.Add("Validity or local time basis");
        int[] actualRights;
        // Both door lists are de-duplicated and sorted before comparison. An unreadable doorRight
        // becomes an empty list, which always differs from the expected list because Rights never
        // returns an empty one.
        try { actualRights = Field(u, "doorRight").Split(',').Select(x => int.Parse(x.Trim())).Distinct().OrderBy(x => x).ToArray(); }
        catch { actualRights = new int[0]; }
        var expectedRights = Rights(d).OrderBy(x => x).ToArray();
        if (!actualRights.SequenceEqual(expectedRights)) differences.Add("Door rights");
        var plans = u.TryGetValue("RightPlan", out container) ? container as System.Collections.IEnumerable : null;
        var planRows = plans == null ? new Dictionary<string, object>[0] : plans.Cast<object>().Select(x => x as Dictionary<string, object>).ToArray();
        // Each expected door needs exactly one plan row with the device's template number, and
        // there can be no extra rows. Example: rights [1, 2] need two rows, doorNo 1 and doorNo 2,
        // both with planTemplate.
        if (planRows.Length != expectedRights.Length || expectedRights.Any(n => planRows.Count(p => p != null && Field(p, "doorNo") == n.ToString(CultureInfo.InvariantCulture) && Field(p, "planTemplateNo") == d.planTemplate) != 1)) differences.Add("Door schedule template");

        if (m.methods.Contains("card")) {
            string cardSearch = GymServer.Json().Serialize(new { CardInfoSearchCond = new { searchID = Guid.NewGuid().ToString("N"), searchResultPosition = 0, maxResults = 2, CardInfoSearchResultItemList = new[] { new { cardNo = m.card } } } });
            var cardResponse = GymServer.Json().Deserialize<Dictionary<string, object>>(request("POST", "/ISAPI/AccessControl/CardInfo/Search?format=json", cardSearch));
            var cardBlock = cardResponse.TryGetValue("CardInfoSearch", out container) ? container as Dictionary<string, object> : null;
            var cardItems = cardBlock != null && cardBlock.TryGetValue("CardInfo", out container) ? container as System.Collections.IEnumerable : null;
            var cards = cardItems == null ? new Dictionary<string, object>[0] : cardItems.Cast<object>().Select(x => x as Dictionary<string, object>).ToArray();
            // The card must be the only match, owned by this member and carrying the same number.
            if (cardBlock == null || !cardBlock.ContainsKey("totalMatches") || Convert.ToInt32(cardBlock["totalMatches"]) != 1 || cards.Length != 1 || cards[0] == null || Field(cards[0], "employeeNo") != m.id || Field(cards[0], "cardNo") != m.card) differences.Add("Card ownership or number");
        }
        // A password member therefore never reports matched, because the secret cannot be read
        // back.
        if (m.methods.Contains("password")) differences.Add("Password delivery accepted separately; secret cannot be verified by read-back.");
        return new VerificationResult { matched = differences.Count == 0, differences = differences.ToArray() };
    }

    /// <summary>
    /// Builds a DateTime from the SDK time fields. An impossible value such as month 0 throws, and
    /// the caller counts that as a validity difference.
    /// </summary>
    private static DateTime NativeTime(NetSDKCS.NET_TIME t) { return new DateTime((int)t.dwYear, (int)t.dwMonth, (int)t.dwDay, (int)t.dwHour, (int)t.dwMinute, (int)t.dwSecond); }
    /// <summary>
    /// Reads a Dahua user and card back on one login and lists the differences. A failed or
    /// non-unique user read throws instead.
    /// </summary>
    private static VerificationResult VerifyDahuaMember(Device d, Member m) {
        var login = DahuaLogin(d);
        try {
            bool found = NetSDKCS.NETClient.GetOperateAccessUserService(login, new[] { m.id }, out var users, out var failures, 8000);
            FailCodes(found, failures, "member read-back");
            if (users == null || users.Length != 1) throw new Exception("No unique Dahua member record was returned.");
            NetSDKCS.NET_ACCESS_USER_INFO u = users[0]; var differences = new List<string>();
            if (u.szUserID != m.id) differences.Add("Member ID");
            // The extended name is used when flagged and non-empty, matching how DahuaSync stores
            // long names.
            string displayName = u.bUseNameEx && !string.IsNullOrEmpty(u.szNameEx) ? u.szNameEx : u.szName;
            if (displayName != m.name) differences.Add("Member name");
            // Status 1 stands for suspended and 0 for active, the same values DahuaSync writes.
            if ((int)u.nUserStatus != (m.suspended ? 1 : 0)) differences.Add("Suspension state");
            try { if (NativeTime(u.stuValidBeginTime) != DateTime.ParseExact(m.start, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) || NativeTime(u.stuValidEndTime) != DateTime.ParseExact(m.end, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture)) differences.Add("Validity"); }
            catch { differences.Add("Validity"); }
            // Native door IDs are zero-based. Product values remain one-based.
            var rights = Rights(d).Select(n => n - 1).OrderBy(n => n).ToArray();
            // Only the first nDoorNum entries are compared, after sorting, against the zero-based
            // expected doors. A count outside 0 to 32 is a difference.
            if (u.nDoorNum < 0 || u.nDoorNum > 32 || u.nDoors == null || !u.nDoors.Take(u.nDoorNum).OrderBy(x => x).SequenceEqual(rights)) differences.Add("Door rights");
            // The time-section count must equal the door count, and each used entry must equal the
            // device's configured time section.
            if (u.nTimeSectionNum != u.nDoorNum || u.nTimeSectionNo == null || u.nTimeSectionNo.Take(Math.Max(0, Math.Min(32, u.nTimeSectionNum))).Any(n => n != d.timeSection)) differences.Add("Access schedule");
            if (m.methods.Contains("card")) {
                bool cardFound = NetSDKCS.NETClient.GetOperateAccessCardService(login, new[] { m.card }, out var cards, out failures, 8000);
                // The card read must succeed with a single NOERROR code and return exactly this
                // card number, owned by this member.
                if (!cardFound || failures == null || failures.Length != 1 || failures[0].emCode != NetSDKCS.EM_FAILCODE.NOERROR || cards == null || cards.Length != 1 || cards[0].szCardNo != m.card || cards[0].szUserID != m.id) differences.Add("Card ownership or number");
            }
            return new VerificationResult { matched = differences.Count == 0, differences = differences.ToArray() };
        } finally { NetSDKCS.NETClient.Logout(login); }
    }
}

/*
 * Talks to a door-controller's HTTP JSON API and keeps one gym member's user record and validity
 * schedules on it. Request picks the path prefix from the device's API profile, sends legacy reads
 * as GET with a query string and everything else as a POST with a JSON body, then checks retcode
 * and returns the data map. Sync runs all its checks before the first write, writes and reads back
 * each schedule, and only then writes the user row that links to those schedule IDs. Verify,
 * ReadPeople, ReadCard and EntryEvents read the same user, schedule and door-log lists back. No
 * state is kept between calls; everything comes from the Device and Member passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

static class AkuvoxApi {
    /// <summary>
    /// Every profile other than legacy-access may write people; legacy-access may write only when
    /// IsA05Legacy also holds.
    /// </summary>
    internal static bool CanWritePeople(Device d){return d.akuApiProfile != "legacy-access" || IsA05Legacy(d);}
    /// <summary>
    /// Any profile other than new_api counts here, so x915-api with this model also takes the
    /// legacy write path.
    /// </summary>
    static bool IsA05Legacy(Device d){return d.akuApiProfile != "new_api" && string.Equals(d.model,"A05V2",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Rejects any profile outside the three accepted values. Request calls this before building
    /// the request, so a bad profile fails before any network traffic. Returns true for x915-api
    /// and legacy-access.
    /// </summary>
    public static bool Legacy(Device d){
        if(d.akuApiProfile != "new_api" && d.akuApiProfile != "x915-api" && d.akuApiProfile != "legacy-access")
            throw new Exception("Choose a supported Akuvox API profile.");
        return d.akuApiProfile != "new_api";
    }
    /// <summary>
    /// A null row or a missing key yields "". A null value also yields "", because Convert.ToString
    /// on a null object returns an empty string.
    /// </summary>
    public static string Text(Dictionary<string,object> row,string key){
        object v; return row!=null && row.TryGetValue(key,out v) ? Convert.ToString(v,CultureInfo.InvariantCulture) : "";
    }
    /// <summary>
    /// Returns null when the key is missing or when its value is not a JSON object.
    /// </summary>
    static Dictionary<string,object> Map(Dictionary<string,object> row,string key){
        object v; return row!=null && row.TryGetValue(key,out v) ? v as Dictionary<string,object> : null;
    }
    /// <summary>
    /// Needs a non-string enumerable under "item" whose elements are all objects. When "num" is an
    /// integer it must equal the row count: num 3 with 2 items throws. A num of any other type is
    /// not checked.
    /// </summary>
    static List<Dictionary<string,object>> Rows(Dictionary<string,object> data){
        object raw;
        if(!data.TryGetValue("item",out raw)) throw new Exception("Akuvox returned an incomplete record list.");
        var items=raw as IEnumerable; if(items==null || raw is string) throw new Exception("Akuvox returned an invalid record list.");
        var rows=items.Cast<object>().Select(x=>x as Dictionary<string,object>).ToList();
        if(rows.Any(x=>x==null)) throw new Exception("Akuvox returned an invalid record.");
        object count; if(data.TryGetValue("num",out count) && (count is int || count is long) && Convert.ToInt64(count)!=rows.Count) throw new Exception("Akuvox returned an incomplete record list; operation stopped.");
        return rows;
    }
    /// <summary>
    /// Only an integral zero counts. The string "0" or a floating 0.0 returns false.
    /// </summary>
    static bool Zero(object value){return (value is int || value is long) && Convert.ToInt64(value)==0;}
    /// <summary>
    /// Shared transport for every call. A non-positive timeout means the profile default.
    /// retriedRead marks the single retry made after an HTTP 500 on a legacy read.
    /// </summary>
    public static Dictionary<string,object> Request(Device d,string target,string action,object data=null,bool retriedRead=false,int timeout=0){
        Uri baseUri=new UriBuilder(d.transport,d.host,d.port).Uri;
        bool legacy=Legacy(d);
        // Only get, info and status on a legacy profile become GET requests. Every other call is a
        // POST.
        bool legacyRead=legacy && (action=="get" || action=="info" || action=="status");
        bool legacyPeopleWrite=(target=="user" || target=="schedule") && (action=="add" || action=="set" || action=="del");
        // legacy-access may only read, except user and schedule writes on an IsA05Legacy device.
        if(d.akuApiProfile=="legacy-access" && !legacyRead && !(IsA05Legacy(d) && legacyPeopleWrite))
            throw new Exception("This Akuvox legacy profile supports reading people and attendance only.");
        string path=(legacy?"api/":"new_api/")+target+"/"+action;
        if(legacyRead && data!=null){
            // A JSON round trip turns an anonymous object into name/value pairs, so new{a=1}
            // becomes "?a=1". An empty new{} adds no query string.
            var parameters=GymServer.Json().Deserialize<Dictionary<string,object>>(GymServer.Json().Serialize(data));
            if(parameters.Count>0) path+="?"+string.Join("&",parameters.Select(p=>Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(Convert.ToString(p.Value,CultureInfo.InvariantCulture))));
        }
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(new Uri(baseUri,path));
        r.Method=legacyRead?"GET":"POST";
        if(!legacyRead)r.ContentType="application/json";
        r.Accept="application/json";
        r.Credentials=new NetworkCredential(d.username,d.secret);
        // With PreAuthenticate off, credentials are sent only after the server challenges.
        // Redirects are not followed and no proxy is used.
        r.PreAuthenticate=false;r.AllowAutoRedirect=false;r.Proxy=null;
        // Defaults to 30 s on legacy profiles and 12 s otherwise. Turning off Expect100Continue
        // sends the POST body without waiting for an interim reply.
        r.Timeout=timeout>0? timeout : (legacy? 30000:12000);r.ReadWriteTimeout=r.Timeout;r.ServicePoint.Expect100Continue=false;
        AkuvoxTls.Configure(r,d);
        var payload=new Dictionary<string,object>{["target"]=target,["action"]=action};
        if(data!=null)payload["data"]=data;
        // The body is built on every call but written only for POST requests.
        byte[] body=Encoding.UTF8.GetBytes(GymServer.Json().Serialize(payload));
        if(!legacyRead)r.ContentLength=body.Length;
        try{
            if(!legacyRead)using(var s=r.GetRequestStream()){s.Write(body,0,body.Length);}
            string raw;using(var resp=(HttpWebResponse)r.GetResponse())using(var stream=resp.GetResponseStream())using(var memory=new MemoryStream()){
                byte[] buffer=new byte[8192]; int count;
                // The running total is checked before each chunk is stored, so a reply longer than
                // 8 MiB (8388608 bytes) fails before it is fully buffered.
                while((count=stream.Read(buffer,0,buffer.Length))>0){ if(memory.Length+count>8388608L) throw new Exception("Akuvox response exceeded the supported size."); memory.Write(buffer,0,count);}
                raw=Encoding.UTF8.GetString(memory.ToArray());
            }
            Dictionary<string,object> parsed;
            // Any parse failure is replaced by a profile/firmware hint. The parser's own message
            // is dropped.
            try{parsed=GymServer.Json().Deserialize<Dictionary<string,object>>(raw);}catch{throw new Exception("Akuvox returned invalid JSON. Check the selected Akuvox API profile and firmware.");}
            object ret=null;
            // Success is an integral retcode of 0. The one exception is an IsA05Legacy
            // user/schedule write that answers retcode "1" with message "OK" in any letter case,
            // which is also accepted.
            bool ok=parsed!=null && parsed.TryGetValue("retcode",out ret) && (Zero(ret) || (IsA05Legacy(d) && legacyPeopleWrite && Convert.ToString(ret,CultureInfo.InvariantCulture)=="1" && Text(parsed,"message").Equals("OK",StringComparison.OrdinalIgnoreCase)));
            if(!ok){
                string reason="Akuvox did not confirm "+target+"/"+action+". Check API permissions and model support before retrying.";
                string message=Text(parsed,"message");
                // The device message is echoed only when it has 1–80 letters, digits, spaces or _
                // . - characters. Any other message is left out.
                if(action=="add" || action=="set") reason+=" API status "+(ret==null?"missing":Convert.ToString(ret,CultureInfo.InvariantCulture))+(Regex.IsMatch(message,"^[A-Za-z0-9 _.-]{1,80}$")?" ("+message+")":"")+".";
                // Messages that say the call is unsupported raise AkuvoxEndpointUnavailable rather
                // than a plain Exception, so callers can tell a missing feature from a failed
                // write.
                if(message.IndexOf("unsupport",StringComparison.OrdinalIgnoreCase)>=0||message.IndexOf("not support",StringComparison.OrdinalIgnoreCase)>=0||message.IndexOf("unknown action",StringComparison.OrdinalIgnoreCase)>=0) throw new AkuvoxEndpointUnavailable(reason);
                throw new Exception(reason);
            }
            Dictionary<string,object> payloadData=Map(parsed,"data");
            object dataRaw;
            // A missing or null data field is accepted for add, set and legacy trig/del, and
            // becomes an empty map. A data field that is present but is not an object still fails
            // below.
            if(payloadData==null && (!parsed.TryGetValue("data",out dataRaw) || dataRaw==null) && (action=="add" || action=="set" || (legacy && (action=="trig" || action=="del"))))payloadData=new Dictionary<string,object>();
            if(payloadData==null) throw new Exception("Akuvox returned an invalid data payload for "+target+"/"+action+".");
            if(action=="add" || action=="set"){
                object item;
                // When an add/set reply lists items, exactly one row must come back. If that row
                // has a Ret field, it must be zero.
                if(payloadData.TryGetValue("item",out item)){
                    var rows=Rows(payloadData);
                    if(rows.Count!=1) throw new Exception("Akuvox did not confirm exactly one updated record.");
                    object rowCode;
                    if(rows[0].TryGetValue("Ret",out rowCode) && !Zero(rowCode)) throw new Exception("Akuvox rejected the individual record. Verify the device before retrying.");
                }
            }
            return payloadData;
        }catch(WebException ex){
            var resp=ex.Response as HttpWebResponse;int code=resp==null?0:(int)resp.StatusCode;
            if(resp!=null)resp.Dispose();
            // Legacy reads that hit HTTP 500 are retried once after one second, and only when the
            // caller used the default timeout. Writes are never retried.
            if(legacy && legacyRead && code==500 && !retriedRead && timeout==0){Thread.Sleep(1000);return Request(d,target,action,data,true);}
            // 404 and 405 both map to AkuvoxEndpointUnavailable, the same type thrown for
            // unsupported-action messages.
            if(code==404 || code==405) throw new AkuvoxEndpointUnavailable("The selected Akuvox endpoint was not found. Check the API profile and firmware.");
            switch(code){
                case 401:throw new Exception("Akuvox API authentication failed. Save the HTTP API username and password in device settings.");
                case 403:throw new Exception("Akuvox denied API access (HTTP 403). Check that HTTP API is enabled and this PC is on the device allowlist.");
                default:throw new Exception(
                    ex.Status==WebExceptionStatus.TrustFailure ? "Akuvox HTTPS certificate verification failed. Check the device certificate or its configured SHA-256 fingerprint."
                    : "No successful Akuvox API confirmation was received ("+target+"/"+action+", HTTP "+code+", "+ex.Status+"). Check IP, HTTP/HTTPS port and certificate trust; no automatic write retry was made."
                );
            }
        }
    }
    /// <summary>
    /// Reads the full list for a target with an empty filter. It stops on more than 20000 rows, on
    /// any empty ID, or on any ID that appears twice.
    /// </summary>
    public static List<Dictionary<string,object>> All(Device d,string target){
        var rows=Rows(Request(d,target,"get",new{}));
        if(rows.Count>20000) throw new Exception("Akuvox returned more than 20000 records; operation stopped.");
        if(rows.Any(r=>Text(r,"ID")=="") || rows.GroupBy(r=>Text(r,"ID")).Any(g=>g.Count()!=1)) throw new Exception("Akuvox returned missing or duplicate record IDs.");
        // Older legacy users store schedule IDs colon-separated in Schedule and their relays in
        // DoorNum. Copying them into ScheduleRelay as "id-relays" links lets the link helpers read
        // both layouts.
        if(Legacy(d) && !IsA05Legacy(d) && target=="user") foreach(var row in rows) row["ScheduleRelay"]=string.Join(";",Text(row,"Schedule").Split(new[]{':'},StringSplitOptions.RemoveEmptyEntries).Select(id=>id+"-"+Text(row,"DoorNum")));
        return rows;
    }
    /// <summary>
    /// Looks for keys RelayA to RelayD and returns their 1-based numbers. For example, RelayA and
    /// RelayC give [1,3].
    /// </summary>
    static int[] RelayNumbers(Dictionary<string,object> status){return Enumerable.Range(1,4).Where(n=>status.ContainsKey("Relay"+(char)('A'+n-1))).ToArray();}
    public static object Test(Device d){
        var data=Map(Request(d,"system","info"),"Status");
        if(data==null || Text(data,"Model")=="") throw new Exception("Akuvox did not report its model.");
        bool legacyProfile=d.akuApiProfile=="legacy-access";
        // On legacy-access the relay status call is skipped, so relayCount is 0 and the relay
        // check reports false.
        int[] relays=legacyProfile?new int[0]:RelayNumbers(Request(d,"relay","status"));
        return new{message=(legacyProfile?"Akuvox legacy API returned system information.":"Akuvox "+(Legacy(d)?"X915 legacy":"unified")+" API responded. No relay or member was changed."),model=Text(data,"Model"),firmware=Text(data,"FirmwareVersion"),relayCount=relays.Length,checks=new[]{new{check="System information",passed=true},new{check="Relay status",passed=relays.Length>0}}};
    }
    public static void Open(Device d,int door,int seconds){
        // Rejects durations outside 1–30 seconds, and relays the device did not list in its
        // status, before anything is triggered.
        if(seconds<1||seconds>30||!RelayNumbers(Request(d,"relay","status")).Contains(door))throw new Exception("Select a relay reported by this Akuvox device and an opening duration of 1–30 seconds.");
        Request(d,"relay","trig",new{mode=0,num=door,level=0,delay=seconds});
    }
    public static object DoorState(Device d,int door){
        var status=Request(d,"relay","status");
        // Maps a relay number to a key letter: door 2 reads RelayB. Only the key's presence is
        // checked, not the number's range.
        string key="Relay"+(char)('A'+door-1);
        if(!status.ContainsKey(key))throw new Exception("This Akuvox device did not report the selected relay.");
        return new{state=new{connect="Akuvox API response received",sensor="Not reported by relay API",relay=Text(status,key)=="1"?"Active":Text(status,key)=="0"?"Inactive":"Unknown",alarm="Not queried"}};
    }
    /// <summary>
    /// With decimal-hex, only plain decimal digits are accepted (no sign or spaces), and the value
    /// must fit in 32 bits. The result is 8 uppercase hex digits: "305419896" becomes "12345678".
    /// 4294967296 or more throws.
    /// </summary>
    public static string DeviceCard(Device d,string card){
        if(d.akuCardFormat!="decimal-hex")return card;
        uint raw;
        if(!uint.TryParse(card,NumberStyles.None,CultureInfo.InvariantCulture,out raw))throw new Exception("Decimal-to-hex Akuvox cards must be 32-bit unsigned card numbers.");
        return raw.ToString("X8",CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The reverse of DeviceCard, returning 10 zero-padded decimal digits: "12345678" becomes
    /// "0305419896". Unparsable hex yields "" instead of throwing.
    /// </summary>
    public static string LocalCard(Device d,string card){
        if(d.akuCardFormat!="decimal-hex")return card;
        uint raw;
        return uint.TryParse(card,NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out raw)? raw.ToString("D10",CultureInfo.InvariantCulture):"";
    }
    /// <summary>
    /// A user's CardCode may hold several cards separated by colons. Empty parts are dropped.
    /// </summary>
    static string[] Cards(Dictionary<string,object> row){return Text(row,"CardCode").Split(new[]{':'},StringSplitOptions.RemoveEmptyEntries);}
    static bool SameCard(Device d,string a,string b){
        // Compares cards as hex numbers, so "00FF" equals "ff". If either side fails to parse, the
        // cards are treated as different.
        if(d.akuCardFormat=="decimal-hex"){uint x,y;return uint.TryParse(a,NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out x)&&uint.TryParse(b,NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out y)&&x==y;}
        return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Returns null when no user has the ID, and throws when more than one does.
    /// </summary>
    static Dictionary<string,object> UniqueUser(List<Dictionary<string,object>> users,string id){
        var matches=users.Where(r=>Text(r,"UserID")==id).ToArray();
        if(matches.Length>1)throw new Exception("Duplicate Akuvox user identifiers were returned; nothing was sent.");
        return matches.SingleOrDefault();
    }
    static string Prefix(Device d,Member member){
        // Schedule names start with "GYM", then the first 8 hex digits of the SHA-256 of the
        // device id, then the member id between underscores. This lets Sync recognise schedules it
        // owns for this device and member.
        using(var sha=SHA256.Create()){return "GYM"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(d.id))).Replace("-","").Substring(0,8)+"_"+member.id+"_";}
    }
    /// <summary>
    /// Splits a membership into calendar spans with minute precision. For example, a start at 09:30
    /// on day 1 and an end at 18:00 on day 4 give: day 1 09:30–23:59, days 2–3 00:00–23:59, and day
    /// 4 00:00–18:00.
    /// </summary>
    internal static List<Dictionary<string,object>> MembershipSchedules(Device d,Member member){
        var start=DateTime.ParseExact(member.start,"yyyy-MM-ddTHH:mm",CultureInfo.InvariantCulture);
        var end=DateTime.ParseExact(member.end,"yyyy-MM-ddTHH:mm",CultureInfo.InvariantCulture);
        if(end<=start)throw new Exception("Membership end must be after its start.");
        if(member.isPoints)throw new Exception("Visit-quota enforcement is not verified for Akuvox; visit plans cannot be sent to a physical device.");
        var spans=new List<Tuple<DateTime,DateTime,string,string>>();
        // A suspended member gets a single one-minute window on a fixed past date, so no current
        // day is covered.
        if(member.suspended)spans.Add(Tuple.Create(new DateTime(2000,1,1),new DateTime(2000,1,1),"00:00","00:01"));
        else if(start.TimeOfDay==TimeSpan.Zero && end.TimeOfDay==new TimeSpan(23,59,0))spans.Add(Tuple.Create(start.Date,end.Date,"00:00","23:59"));
        else if(start.Date==end.Date)spans.Add(Tuple.Create(start.Date,end.Date,start.ToString("HH:mm",CultureInfo.InvariantCulture),end.ToString("HH:mm",CultureInfo.InvariantCulture)));
        else {
            spans.Add(Tuple.Create(start.Date,start.Date,start.ToString("HH:mm",CultureInfo.InvariantCulture),"23:59"));
            // The middle span is added only when at least one whole day lies between the start and
            // end days.
            if(start.Date.AddDays(1)<=end.Date.AddDays(-1))spans.Add(Tuple.Create(start.Date.AddDays(1),end.Date.AddDays(-1),"00:00","23:59"));
            // An end at exactly 00:00 adds no span for the end day.
            if(end.TimeOfDay>TimeSpan.Zero)spans.Add(Tuple.Create(end.Date,end.Date,"00:00",end.ToString("HH:mm",CultureInfo.InvariantCulture)));
        }
        // A multi-day membership starting at 23:59 would produce a 23:59–23:59 first span, which
        // is rejected here.
        if(spans.Any(span=>span.Item3==span.Item4))throw new Exception("This Akuvox schedule boundary has an ambiguous zero-length time range. Review the membership start time before syncing.");
        // Each span becomes one schedule row named Prefix plus its index, with every weekday
        // enabled.
        var rows=spans.Select((span,index)=>new Dictionary<string,object>{
            {"Type","0"},{"Name",Prefix(d,member)+index},{"DateStart",span.Item1.ToString("yyyyMMdd",CultureInfo.InvariantCulture)},{"DateEnd",span.Item2.ToString("yyyyMMdd",CultureInfo.InvariantCulture)},{"TimeStart",span.Item3},{"TimeEnd",span.Item4},
            {"Sun","1"},{"Mon","1"},{"Tue","1"},{"Wed","1"},{"Thur","1"},{"Fri","1"},{"Sat","1"},{"HolidayExemption","0"}
        }).ToList();
        // Legacy profiles receive these rows without the HolidayExemption field.
        if(Legacy(d)) foreach(var row in rows) row.Remove("HolidayExemption");
        return rows;
    }
    static string ScheduleId(Dictionary<string,object> row){
        string id=Text(row,"DisplayID");
        // Links refer to schedules by DisplayID, so a missing or non-numeric DisplayID stops the
        // caller.
        if(string.IsNullOrEmpty(id) || id.Any(c=>!char.IsDigit(c))) throw new Exception("Akuvox returned no supported schedule display ID.");
        return id;
    }
    /// <summary>
    /// Link entries are "id-relays", separated by ';' or ','. For "12-13;14-13", LinkedSchedules
    /// returns ["12","14"].
    /// </summary>
    static string[] ScheduleLinks(Dictionary<string,object> user){return Text(user,"ScheduleRelay").Split(new[]{';',','},StringSplitOptions.RemoveEmptyEntries);}
    static string[] LinkedSchedules(Dictionary<string,object> user){return ScheduleLinks(user).Select(s=>s.Split('-')[0]).ToArray();}
    /// <summary>
    /// Checks only the keys in expected. Times are cut to five characters ("09:30:00" becomes
    /// "09:30") and dashes are removed from dates, so both device formats compare equal.
    /// </summary>
    static bool SameSchedule(Dictionary<string,object> actual,Dictionary<string,object> expected){
        return expected.All(pair=>{
            string value=Text(actual,pair.Key);
            if(pair.Key=="TimeStart" || pair.Key=="TimeEnd") value=value.Length>=5? value.Substring(0,5) : value;
            if(pair.Key=="DateStart" || pair.Key=="DateEnd") value=value.Replace("-","");
            return value==Convert.ToString(pair.Value,CultureInfo.InvariantCulture);
        });
    }
    static bool LocalSchedule(Device d,Dictionary<string,object> schedule){
        // A non-empty Source decides the result on its own. Only without it does SourceType apply:
        // "-1", or "1" on the single model string compared here.
        string source=Text(schedule,"Source");
        if(source!="")return source.Equals("Local",StringComparison.OrdinalIgnoreCase);
        string type=Text(schedule,"SourceType");
        return type=="-1" || (type=="1" && string.Equals(d.model,"A02",StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Validates identity, card, fingerprint and schedule ownership first. Then it writes each
    /// schedule that changed, reading it back, and writes the user row last. A failure in any check
    /// means nothing was sent.
    /// </summary>
    public static void Sync(Device d,Member member,bool attendance=false){
        if(!CanWritePeople(d))throw new Exception("This Akuvox legacy profile supports reading people and attendance only.");
        if(IsA05Legacy(d)){
            // Confirms the model live with a 4 s timeout before any legacy write path is used.
            var info=Map(Request(d,"system","info",null,false,4000),"Status");
            if(!Text(info,"Model").Equals("A05V2",StringComparison.OrdinalIgnoreCase))throw new Exception("The device did not confirm the A05V2 legacy write profile.");
        }
        var schedules=MembershipSchedules(d,member);
        var users=All(d,"user");
        var existing=UniqueUser(users,member.id);
        // An existing user must be local. A missing Type does not count as local here.
        if(existing!=null && !IsLocalPerson(existing,false))throw new Exception("This Akuvox user belongs to Cloud/ACMS/SDMC. Its permissions were preserved; select a local user.");
        string card=member.methods.Contains("card")? DeviceCard(d,member.card):"";
        // The card is compared in device form against every other user, so the same number in
        // different hex case still collides.
        if(card!="" && users.Any(r=>Text(r,"UserID")!=member.id && Cards(r).Any(c=>SameCard(d,c,card))))throw new Exception("This Akuvox card belongs to another user. Nothing was written.");
        // Replacing a card is refused when the user already holds more than one, because only one
        // CardCode is sent.
        if(existing!=null && member.methods.Contains("card") && Cards(existing).Length>1)throw new Exception("This Akuvox user has multiple cards. Review the device record before replacing its card.");
        if(member.methods.Contains("fingerprint") && (existing==null || Text(existing,"FingerId")==""))throw new Exception("An existing enrolled fingerprint was not reported by this Akuvox model. Enroll it on the device before sending this method.");
        var schedulesOnDevice=All(d,"schedule");
        // In attendance mode a name mismatch is accepted only if the user is linked to at least
        // one local schedule owned by this member that no other user links.
        if(attendance && existing!=null && Text(existing,"Name")!=member.name){
            var linked=LinkedSchedules(existing);
            var ids=schedulesOnDevice.Where(r=>Text(r,"Name").StartsWith(Prefix(d,member),StringComparison.Ordinal) && LocalSchedule(d,r)).Select(ScheduleId);
            if(!ids.Any(id=>linked.Contains(id) && !users.Any(r=>r!=existing && LinkedSchedules(r).Contains(id))))throw new Exception("Employee identity differs on this device. Review the device record before sending.");
        }
        // On legacy profiles, an existing user must have at least one link, and every link must
        // point at an owned local schedule.
        if(Legacy(d) && existing!=null && !attendance){
            var owned=new HashSet<string>(schedulesOnDevice.Where(r=>Text(r,"Name").StartsWith(Prefix(d,member),StringComparison.Ordinal) && LocalSchedule(d,r)).Select(ScheduleId));
            if(!LinkedSchedules(existing).Any() || LinkedSchedules(existing).Any(id=>!owned.Contains(id)))throw new Exception("This existing Akuvox user is not linked to an BRARANIX schedule. Its permissions were preserved.");
        }
        // This loop only checks; no schedule is written until every expected schedule has passed.
        foreach(var expected in schedules){
            var found=schedulesOnDevice.Where(s=>Text(s,"Name")==Text(expected,"Name")).ToArray();
            if(found.Length>1)throw new Exception("Duplicate BRARANIX schedule names exist on Akuvox; nothing was sent.");
            if(found.Length==1 && !LocalSchedule(d,found[0]))throw new Exception("A matching Akuvox schedule is not local; nothing was sent.");
            // Changing a schedule another user links to would change that user's access window
            // too, so a mismatched shared schedule stops the sync.
            if(found.Length==1 && !SameSchedule(found[0],expected) && users.Any(r=>Text(r,"UserID")!=member.id && (!Legacy(d) || IsLocalPerson(r,false)) && LinkedSchedules(r).Contains(ScheduleId(found[0]))))throw new Exception("An BRARANIX schedule is shared by another user. No schedule was changed.");
        }
        // The relay digits are sorted and joined, so rights {2,1} give "12". This string is
        // appended to every schedule link.
        var links=new List<string>();var doorNo=string.Concat(VendorSdk.Rights(d).OrderBy(n=>n).Select(n=>n.ToString(CultureInfo.InvariantCulture)));
        foreach(var expected in schedules){
            var found=schedulesOnDevice.SingleOrDefault(s=>Text(s,"Name")==Text(expected,"Name"));
            // A schedule that already matches is linked as it is, without a write.
            if(found!=null && SameSchedule(found,expected)){links.Add(ScheduleId(found)+"-"+doorNo);continue;}
            var saved=new Dictionary<string,object>(expected);
            if(found!=null)saved["ID"]=Text(found,"ID");
            // Legacy writes carry DisplayID, "0" for a new schedule. Updates also carry the
            // device's record ID.
            if(Legacy(d))saved["DisplayID"]=found==null?"0":ScheduleId(found);
            Request(d,"schedule",found==null?"add":"set",new{Data=new[]{saved}});
            // The list is reread after each write, and the link uses the confirmed DisplayID,
            // since a new schedule's ID is known only after the device assigns it.
            var confirmed=All(d,"schedule").Where(s=>Text(s,"Name")==Text(expected,"Name")).ToArray();
            if(confirmed.Length!=1 || !LocalSchedule(d,confirmed[0]) || !SameSchedule(confirmed[0],expected))throw new Exception("Akuvox schedule read-back differs. User permission was not written; check the device before retrying.");
            links.Add(ScheduleId(confirmed[0])+"-"+doorNo);
        }
        var data=new Dictionary<string,object>{{"UserID",member.id},{"Name",member.name},{"ScheduleRelay",string.Join(";",links)},{"WebRelay","0"}};
        // New users are sent with Type "-1", the value IsLocalPerson treats as local. Updates
        // carry the device's record ID.
        if(existing==null)data["Type"]="-1";else data["ID"]=Text(existing,"ID");
        // Non-A05 legacy devices take colon-separated schedule IDs plus DoorNum instead of
        // ScheduleRelay. All reads this layout back into ScheduleRelay.
        if(Legacy(d) && !IsA05Legacy(d)){
            data.Remove("ScheduleRelay");
            data["Schedule"]=string.Join(":",links.Select(link=>link.Split('-')[0]));
            data["DoorNum"]=doorNo;
            data["EffectiveType"]="2";
            data["Frequency"]="0";
        }
        // Card and PIN keys are sent only for methods the member uses, so other methods' values
        // are left out of the request.
        if(member.methods.Contains("card"))data["CardCode"]=card;
        if(member.methods.Contains("password"))data["PrivatePIN"]=member.accessPassword;
        Request(d,"user",existing==null?"add":"set",new{Data=new[]{data}});
    }
    /// <summary>
    /// Collects differences instead of throwing; only a missing or duplicated user throws. Each
    /// expected schedule must exist once and match exactly before its link is expected.
    /// </summary>
    public static VerificationResult Verify(Device d,Member member){
        var actual=UniqueUser(All(d,"user"),member.id);
        if(actual==null)throw new Exception("Akuvox did not return a unique saved member.");
        var differences=new List<string>();
        if(!IsLocalPerson(actual,false))differences.Add("User source");
        if(Text(actual,"Name")!=member.name)differences.Add("Member name");
        if(member.methods.Contains("card") && !Cards(actual).Any(c=>SameCard(d,c,DeviceCard(d,member.card))))differences.Add("Card number");
        // The stored PIN field may hold several values separated by semicolons. A match on any one
        // of them counts.
        if(member.methods.Contains("password") && !Text(actual,"PrivatePIN").Split(new[]{';'}).Contains(member.accessPassword))differences.Add("Device password");
        var schedules=All(d,"schedule");
        var expectedSchedules=MembershipSchedules(d,member);
        var expectedLinks=new List<string>();
        var doorNo=string.Concat(VendorSdk.Rights(d).OrderBy(n=>n).Select(n=>n.ToString(CultureInfo.InvariantCulture)));
        foreach(var wanted in expectedSchedules){
            var candidates=schedules.Where(s=>Text(s,"Name")==Text(wanted,"Name")).ToArray();
            if(candidates.Length!=1 || !SameSchedule(candidates[0],wanted)){differences.Add("Membership validity schedule");
            }else expectedLinks.Add(ScheduleId(candidates[0])+"-"+doorNo);
        }
        var actualLinks=ScheduleLinks(actual);
        // Links are compared as sorted lists, so a missing link and an extra link both count as
        // differences.
        if(!actualLinks.OrderBy(x=>x).SequenceEqual(expectedLinks.OrderBy(x=>x)))differences.Add("Relay schedule assignments");
        if(Text(actual,"WebRelay")!="0")differences.Add("Extra web-relay access");
        // A schedule problem adds the same label once per schedule. Distinct collapses the
        // repeats.
        return new VerificationResult{matched=differences.Count==0,differences=differences.Distinct().ToArray(),scope="ID, local user source, name, card/PIN, app-owned calendar schedules and relay assignments. Schedule boundaries have minute precision; biometric recognition and physical expiry need hardware verification."};
    }
    internal static bool IsLocalPerson(Dictionary<string,object> row,bool allowMissingType){
        // A non-empty Source decides the result on its own. Without it, Type "-1" is local, and an
        // empty Type is local only when allowMissingType is set.
        string source=Text(row,"Source").Trim();
        if(source!="")return source.Equals("Local",StringComparison.OrdinalIgnoreCase);
        string type=Text(row,"Type");
        return type=="-1" || (allowMissingType && type=="");
    }
    public static List<ImportCandidate> ReadPeople(Device d){
        // legacy-access accepts users with no Type. A card is offered only when the user has
        // exactly one.
        return All(d,"user").Where(r=>IsLocalPerson(r,d.akuApiProfile=="legacy-access")).Select(r=>new ImportCandidate{id=Text(r,"UserID"),name=Text(r,"Name"),card=Cards(r).Length==1?LocalCard(d,Cards(r)[0]):""}).ToList();
    }
    /// <summary>
    /// Passes the time window as formatted strings. A non-zero timeout overrides the request
    /// default.
    /// </summary>
    static List<Dictionary<string,object>> Logs(Device d,DateTime from,DateTime until,int timeout=0){return Rows(Request(d,"doorlog","get",new{TimeStart=from.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture),TimeEnd=until.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture)},false,timeout));}
    static DateTime LogTime(Dictionary<string,object> row){
        DateTime value;
        // Date and Time must join to exactly "yyyy-MM-dd HH:mm:ss", or the row is rejected.
        if(!DateTime.TryParseExact(Text(row,"Date")+" "+Text(row,"Time"),"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out value))throw new Exception("Akuvox returned an unsupported door-log time.");
        return value;
    }
    public static TerminalReaderCapabilities ReaderCapabilities(Device d){
        // Probes the last five seconds of door log so that an unreachable log throws here. The
        // result itself is fixed.
        Logs(d,DateTime.Now.AddSeconds(-5),DateTime.Now);
        return new TerminalReaderCapabilities{
            card = true,
            face = false,
            fingerprint = false,
            message = "Akuvox card reading uses new door-log events. Enroll face/fingerprint on the terminal."
        };
    }
    /// <summary>
    /// The reported model picks the method list, and an unlisted model throws. A failed door-log
    /// probe only drops card reading; it does not throw.
    /// </summary>
    public static AttendanceReaderProfile AttendanceReader(Device d,bool checkCard){
        var status=Map(Request(d,"system","info",null,false,4000),"Status");
        string[] methods;
        switch(Text(status,"Model").Trim().ToUpperInvariant()){
            case "A01":case "A01S":case "X910":case "R20A":case "R20B":methods=new[]{"card"};break;
            case "A02":case "A02S":case "A03S":case "A08K":case "A08S":case "A095":case "S532":case "R20K":case "R28A":case "R27A":methods=new[]{"card","password"};break;
            case "A05":case "A05S":case "A05V2":methods=new[]{"card","face"};break;
            case "A05C":case "A15":case "S538":case "S539":case "S535":case "X912S":case "X915S":case "X916S":case "R29C":case "R29CL":case "R29CB":case "R29S":case "E18C":case "E16":methods=new[]{"card","password","face"};break;
            case "R29CT":methods=new[]{"card","password","face","fingerprint"};break;
            case "E13":case "E12S":case "E12W":case "E21V":case "E21A":case "E20S":case "WR01":methods=new string[0];break;
            default:throw new Exception("Reader capabilities for this Akuvox model could not be confirmed.");
        }
        bool readMethodConfirmed=checkCard && methods.Contains("card");
        if(readMethodConfirmed){
            try{Logs(d,DateTime.Now.AddSeconds(-5),DateTime.Now,4000);}
            catch(Exception){readMethodConfirmed=false;}
        }
        return new AttendanceReaderProfile{
            methods=methods,
            canSendPin=methods.Contains("password") && CanWritePeople(d),
            readMethods=readMethodConfirmed?new[]{"card"}:new string[0]
        };
    }
    public static object ReadCard(Device d){
        var start=DateTime.Now;
        // Records the log IDs from the last minute so that events already logged are not returned
        // as a new read.
        var previous=new HashSet<string>(Logs(d,start.AddMinutes(-1),start).Select(r=>Text(r,"ID")));
        // Polls once per second for up to 25 rounds, keeping only new card events dated from one
        // second before the start.
        for(int i=0;i<25;i++){
            Thread.Sleep(1000);
            var rows=Logs(d,start.AddSeconds(-1),DateTime.Now);
            var events=rows.Where(r=>Text(r,"Type").Equals("Card",StringComparison.OrdinalIgnoreCase) && !previous.Contains(Text(r,"ID")) && LogTime(r)>=start.AddSeconds(-1)).ToArray();
            var cards=events.Select(r=>LocalCard(d,Text(r,"Code"))).Distinct().ToArray();
            if(cards.Length>1)throw new Exception("More than one card was presented. Present one card and try again.");
            if(cards.Length==1){
                string code=cards[0];
                // Only 1–20 decimal digits are accepted. A raw hex code such as "1A2B", left
                // unconverted when the format is not decimal-hex, fails here.
                if(code.Length<1 || code.Length>20 || code.Any(c=>!char.IsDigit(c)))throw new Exception("Akuvox returned a non-decimal card. Select the correct Akuvox card format in device settings.");
                return new{card=code,enrolled=false,message="Card read from a new Akuvox door-log event. Save the member to assign it."};
            }
        }
        throw new Exception("No new Akuvox card event was received. Present the card after starting the reader and check device door logging.");
    }
    public static List<EntryEvent> EntryEvents(Device d,DateTimeOffset from,DateTimeOffset until,bool allowFixedDirection=false){
        // Legacy profiles need the caller to allow a fixed direction, because readers may not be
        // identified.
        if(Legacy(d) && !allowFixedDirection) throw new Exception("This legacy Akuvox API requires a dedicated entry or exit direction.");
        var events=new List<EntryEvent>();
        List<Dictionary<string,object>> users=null;
        var readers=new[]{"Internal","WiegandA","RS485A0","RS485A1","RS485A2","RS485A3"};
        foreach(var row in Logs(d,from.LocalDateTime,until.LocalDateTime)){
            string type=Text(row,"Type"),status=Text(row,"Status");
            if(!new[]{"Succ","Success"}.Contains(status) || !new[]{"Card","PIN","Face","Fingerprint","QRCode"}.Contains(type))continue;
            // Reader names map to 1–6 by their position in the array. An unknown name gives 0,
            // which is skipped unless a fixed direction is allowed.
            int reader=Array.IndexOf(readers,Text(row,"Reader"))+1;
            if(reader==0 && !allowFixedDirection)continue;
            string user=Text(row,"UserID");
            if(user=="" && type=="Card"){
                // The user list is loaded at most once, and only when a card event lacks a UserID.
                // A card matching zero or several users stays unresolved.
                if(users==null)users=All(d,"user");
                var matches=users.Where(r=>Cards(r).Any(c=>SameCard(d,c,Text(row,"Code")))).ToArray();
                if(matches.Length==1)user=Text(matches[0],"UserID");
            }
            if(user=="" || Text(row,"ID")=="")continue;
            // The log time is read as local time and written in round-trip ISO format with its
            // offset.
            events.Add(new EntryEvent{serial=Text(row,"ID"),member=user,time=new DateTimeOffset(DateTime.SpecifyKind(LogTime(row),DateTimeKind.Local)).ToString("o"),reader=reader,major=5,minor=1});
        }
        return events;
    }
}

/*
 * Talks to access-control terminals over their ISAPI HTTP interface. It reads which credential
 * types a terminal can collect, captures a card number, fingerprint template or face JPEG from its
 * reader, and writes a fingerprint or face to a member already stored on the terminal. Every HTTP
 * call goes through Request, which caps responses at 4 MiB and turns HTTP failures into readable
 * messages; Text and Node add UTF-8 and XML lookup on top. Collect runs enrollment: it checks
 * capabilities, confirms the member through a single-match search, skips members who already hold
 * that credential, uploads a sample, and judges success by whether the terminal's credential count
 * grew.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Collections.Specialized; using System.Diagnostics; using System.Drawing; using System.Drawing.Imaging; using System.Globalization; using System.IO; using System.IO.Ports; using System.Linq; using System.Net; using System.Net.Mail; using System.Net.Security; using System.Net.Sockets; using System.Reflection; using System.Runtime.InteropServices; using System.Security; using System.Security.Cryptography; using System.Security.Cryptography.X509Certificates; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms; using System.Xml; using System.Xml.Linq;
#pragma warning disable CS1591, CS3021
internal static class TerminalEnrollment {
 /// <summary>
 /// The scheme is forced to http for the hik-sdk adapter, otherwise taken from the device
 /// transport. The URI is then rebuilt from the authority plus the raw path, so a query such as
 /// "?format=json" stays a query instead of being escaped into the path by UriBuilder. Redirects
 /// and proxies are disabled, so requests go only to the configured host.
 /// </summary>
 private static byte[] Request(Device d,int port,string method,string path,byte[] body,string type,int timeout=45000){Uri u=new UriBuilder(d.adapter=="hik-sdk"?"http":d.transport,d.host,port,path).Uri;u=new Uri(u.GetLeftPart(UriPartial.Authority)+path);HttpWebRequest r=(HttpWebRequest)WebRequest.Create(u);r.Method=method;r.Credentials=new NetworkCredential(d.username,d.secret);r.AllowAutoRedirect=false;r.Timeout=timeout;r.ReadWriteTimeout=timeout;r.Proxy=null;r.ContentType=type;if(body!=null){r.ContentLength=body.Length;using(Stream q=r.GetRequestStream())q.Write(body,0,body.Length);}
  // Bodies are read in 8 KiB chunks and rejected once they would pass 4194304 bytes (4 MiB). On an
  // HTTP error, the terminal's subStatusCode is pulled from a JSON or XML body; parse failures
  // leave it empty. It is kept only if it matches a short letter, digit, underscore, space or
  // hyphen pattern, so device text reaches the message only in that form. A WebException without a
  // response means a timeout or connection failure.
  try{using(HttpWebResponse p=(HttpWebResponse)r.GetResponse()){using(Stream q=p.GetResponseStream())using(MemoryStream m=new MemoryStream()){var b=new byte[8192];int n;while((n=q.Read(b,0,b.Length))>0){if(m.Length+n>4194304)throw new Exception("Capture response is too large.");m.Write(b,0,n);}return m.ToArray();}}}catch(WebException ex){HttpWebResponse p=ex.Response as HttpWebResponse;if(p!=null){using(p)using(Stream q=p.GetResponseStream())using(StreamReader reader=new StreamReader(q)){string text=reader.ReadToEnd();string s="";try{if(text.TrimStart().StartsWith("{")){var js=GymServer.Json().Deserialize<Dictionary<string,object>>(text);if(js.ContainsKey("subStatusCode"))s=Convert.ToString(js["subStatusCode"]);}else s=Node(text,"subStatusCode");}catch{}if(path.Contains("FDLib/FaceDataRecord")&&s.Equals("SubpicAnalysisModelingError",StringComparison.OrdinalIgnoreCase))throw new Exception("Hikvision could not extract a face from this photo. Use a clear, front-facing photo with the whole face visible.");if(!Regex.IsMatch(s,"^[A-Za-z0-9_ -]{0,80}$"))s="";throw new Exception("Terminal returned HTTP "+(int)p.StatusCode+(s==""?"":" / "+s)+". Collection was not confirmed; no automatic retry was made.");}}throw new Exception("Terminal collection timed out or connection failed. Present the credential only after the terminal prompt; no automatic retry was made.");}}
 /// <summary>
 /// The content type is chosen from the body itself: a body starting with "{" is sent as JSON, any
 /// other body, or none, is labelled XML.
 /// </summary>
 private static string Text(Device d,int port,string method,string path,string body,int timeout=45000){return Encoding.UTF8.GetString(Request(d,port,method,path,body==null?null:Encoding.UTF8.GetBytes(body),body!=null&&body.StartsWith("{")?"application/json":"application/xml",timeout));}
 /// <summary>
 /// Returns the text of the first element with this local name at any depth, ignoring namespaces,
 /// or "" if none exists. Input that is not XML throws from XDocument.Parse.
 /// </summary>
 private static string Node(string xml,string name){return XDocument.Parse(xml).Descendants().Where(e=>e.Name.LocalName==name).Select(e=>e.Value).FirstOrDefault()??"";}
 /// <summary>
 /// Flags count only when the value is exactly "true"; the case-insensitive check in
 /// AttendanceReader differs from this.
 /// </summary>
 public static TerminalReaderCapabilities Capabilities(Device d,int port){string x=Text(d,port,"GET","/ISAPI/AccessControl/capabilities",null);return new TerminalReaderCapabilities{card=Node(x,"isSupportCaptureCardInfo")=="true",password=Node(x,"isSupportPassword")=="true",face=Node(x,"isSupportCaptureFace")=="true",fingerprint=Node(x,"isSupportCaptureFingerPrint")=="true",message="Terminal collection capabilities checked. No credentials enrolled."};}
 /// <summary>
 /// Builds a reader profile with a short 4-second timeout. readMethods lists what the terminal can
 /// capture; methods also adds what it can only configure, plus "password" when a PIN can be sent.
 /// </summary>
 public static AttendanceReaderProfile AttendanceReader(Device d,int port){
  XDocument doc=XDocument.Parse(Text(d,port,"GET","/ISAPI/AccessControl/capabilities",null,4000));
  if(doc.Root==null||doc.Root.Name.LocalName=="ResponseStatus")throw new Exception("The device did not report reader capabilities.");
  // Matches "true" in any case on any element with this local name, so one true flag anywhere in
  // the document is enough.
  Func<string,bool> has=n=>doc.Descendants().Any(e=>e.Name.LocalName==n&&e.Value.Equals("true",StringComparison.OrdinalIgnoreCase));
  List<string> suggested=new List<string>(),read=new List<string>();
  if(has("isSupportCaptureCardInfo"))read.Add("card");
  if(has("isSupportCaptureFace"))read.Add("face");
  if(has("isSupportCaptureFingerPrint"))read.Add("fingerprint");
  suggested.AddRange(read);
  // These configuration flags add a method only when capture support did not already list it, so
  // no method appears twice.
  if(!suggested.Contains("card")&&has("isSupportCardInfo"))suggested.Add("card");
  if(!suggested.Contains("fingerprint")&&has("isSupportFingerPrintCfg"))suggested.Add("fingerprint");
  if(!suggested.Contains("face")&&has("isSupportFaceRecognizeMode"))suggested.Add("face");
  bool pin=has("isSupportPassword");
  // The JSON fallback runs only when the XML carries no isSupportPassword element at all; an
  // element that says false is final.
  if(!doc.Descendants().Any(e=>e.Name.LocalName=="isSupportPassword")){
   try{
    var json=GymServer.Json().Deserialize<Dictionary<string,object>>(Text(d,port,"GET","/ISAPI/AccessControl/UserInfo/capabilities?format=json",null,4000));
    object userObj,passObj;int min,max;Dictionary<string,object> p;
    if(json.TryGetValue("UserInfo",out userObj)&&userObj is Dictionary<string,object>&&((Dictionary<string,object>)userObj).TryGetValue("password",out passObj)&&passObj is Dictionary<string,object>){p=(Dictionary<string,object>)passObj;
     // A PIN counts as supported when a 6-digit password fits the reported range. For example,
     // @min 4 and @max 8 gives true, while @min 8 gives false. Any missing field or fetch failure
     // leaves pin false.
     pin=p.TryGetValue("@min",out userObj)&&Int32.TryParse(Convert.ToString(userObj),out min)&&min<=6&&p.TryGetValue("@max",out userObj)&&Int32.TryParse(Convert.ToString(userObj),out max)&&max>=6;}
   }catch(Exception){}
  }
  if(pin)suggested.Add("password");
  return new AttendanceReaderProfile{methods=suggested.ToArray(),readMethods=read.ToArray(),canSendPin=pin};
 }
 private static void Status(string text){
  // A JSON reply fails only when statusCode is present and not 1; a reply with no statusCode
  // passes. An XML reply must carry statusCode "1".
  if(text.TrimStart().StartsWith("{")){var js=GymServer.Json().Deserialize<Dictionary<string,object>>(text);object s;if(js.TryGetValue("statusCode",out s)&&Convert.ToInt32(s)!=1)throw new Exception("Terminal rejected enrollment. Verify the member on the terminal before retrying.");}
  else if(Node(text,"statusCode")!="1")throw new Exception("Terminal did not confirm enrollment.");
 }
 public static byte[] CaptureBiometric(Device d,int port,string method,int finger){
  // Checks support through Capabilities, which reads the capabilities document again on every
  // capture.
  if(!Capabilities(d,port).Supports(method))throw new Exception("This terminal does not report support for this collection method.");
  return ReadBiometric(d,port,method,finger);
 }
 private static byte[] ReadBiometric(Device d,int port,string method,int finger){
  // The capture is rejected when the base64 fingerData is under 16 or over 20000 characters, or
  // when the reported quality is missing or below 1.
  if(method=="fingerprint"){string req="<CaptureFingerPrintCond version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"><fingerNo>"+finger+"</fingerNo></CaptureFingerPrintCond>";string r=Text(d,port,"POST","/ISAPI/AccessControl/CaptureFingerPrint",req);string b=Node(r,"fingerData");int q;Int32.TryParse(Node(r,"fingerPrintQuality"),out q);if(b.Length<16||b.Length>20000||q<1)throw new Exception("Fingerprint was not captured. Place the finger on the terminal when prompted.");return Convert.FromBase64String(b);}
  if(method!="face")throw new ArgumentException("Select face or fingerprint.");
  return ReadFace(d,port);
 }
 private static byte[] ReadFace(Device d,int port){
  byte[] req=Encoding.UTF8.GetBytes("<CaptureFaceDataCond version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"><captureInfrared>false</captureInfrared><dataType>binary</dataType></CaptureFaceDataCond>");
  // The 30-second limit is measured from before the first POST, whose own timeout is 45 seconds.
  Stopwatch wait=Stopwatch.StartNew();string progress="/ISAPI/AccessControl/CaptureFaceData/Progress";
  byte[] raw=Request(d,port,"POST","/ISAPI/AccessControl/CaptureFaceData",req,"application/xml");
  while(true){
   try{
    // FaceJpeg returns a copy, so clearing raw in the finally block leaves the returned image
    // intact.
    byte[] jpeg=FaceJpeg(raw);if(jpeg!=null)return jpeg;
    // The progress XML is cut out by regex because the reply can carry other bytes around the
    // CaptureFaceData element.
    string text=Encoding.UTF8.GetString(raw);Match match=Regex.Match(text,"<CaptureFaceData(?=[\\s>])[\\s\\S]*?</CaptureFaceData\\s*>");
    if(!match.Success)throw new Exception("The terminal returned an unrecognized face capture response.");
    XDocument report=XDocument.Parse(match.Value);Func<string,string> value=n=>report.Descendants().Where(node=>node.Name.LocalName==n).Select(node=>node.Value.Trim()).FirstOrDefault()??"";
    int percent;if(!Int32.TryParse(value("captureProgress"),out percent)||percent<0||percent>100)throw new Exception("The terminal did not report valid face capture progress.");
    if(percent==100){
     string url=value("faceDataUrl");if(url.Length==0)throw new Exception("The terminal completed face capture without returning an image.");
     Uri root=new UriBuilder(d.adapter=="hik-sdk"?"http":d.transport,d.host,port).Uri,image;
     // The relative faceDataUrl is resolved against the terminal's root, and the image is fetched
     // only if scheme, host and port match and no user info is embedded. Only the path and query
     // are passed on, so Request rebuilds the address from the device.
     if(!Uri.TryCreate(root,url,out image)||image.Scheme!=root.Scheme||image.Host!=root.Host||image.Port!=root.Port||image.UserInfo.Length!=0)throw new Exception("The face image address did not belong to the selected terminal.");
     byte[] imageBytes=Request(d,port,"GET",image.PathAndQuery,null,"application/octet-stream");
     try{jpeg=FaceJpeg(imageBytes);if(jpeg==null)throw new Exception("The terminal face image was not a complete JPEG.");return jpeg;}finally{Array.Clear(imageBytes,0,imageBytes.Length);}
    }
    if(value("isCurRequestOver").Equals("true",StringComparison.OrdinalIgnoreCase))throw new Exception("The terminal ended face capture without an image. Look directly at the camera and try again.");
    // A readerID from 1 to 8 switches later polls to that reader's progress URL; other values keep
    // the current URL.
    int reader;if(Int32.TryParse(value("readerID"),out reader)&&reader>=1&&reader<=8)progress="/ISAPI/AccessControl/CaptureFaceData/Progress?readerID="+reader;
   }finally{Array.Clear(raw,0,raw.Length);}
   // The timeout is checked only after a reply has been parsed, then the loop polls every 750 ms.
   if(wait.Elapsed>=TimeSpan.FromSeconds(30))throw new Exception("Face capture timed out. Look directly at the terminal camera and try again.");
   Thread.Sleep(750);raw=Request(d,port,"GET",progress,null,"application/xml");
  }
 }
 /// <summary>
 /// Scans for the first FF D8 marker and ends at the first FF D9 after it. For example, FF D8 at
 /// offset 10 and FF D9 at offset 500 give length 500+2-10 = 492. Returns null when no such pair
 /// exists.
 /// </summary>
 internal static byte[] FaceJpeg(byte[] raw){
  int start=-1;
  for(int i=0;i<raw.Length-1;i++)
   if(raw[i]==0xFF&&start<0&&raw[i+1]==0xD8)start=i;
   else if(raw[i]==0xFF&&start>=0&&raw[i+1]==0xD9){
    int length=i+2-start;
    // Decoding proves the slice is a readable image; anything under 40 pixels wide or high is
    // rejected. The decoded image is not returned, only a copy of the bytes.
    using(MemoryStream ms=new MemoryStream(raw,start,length))using(Image img=Image.FromStream(ms))if(img.Width<40||img.Height<40)throw new Exception("Captured face image is invalid.");
    byte[] jpeg=new byte[length];Array.Copy(raw,start,jpeg,0,length);return jpeg;
   }
  return null;
 }
 private static Dictionary<string,object> EnrollmentMember(Device d,int port,Member member,string query){
  var json=GymServer.Json().Deserialize<Dictionary<string,object>>(Text(d,port,"POST","/ISAPI/AccessControl/UserInfo/Search?format=json",query,45000));
  object searchObj;Dictionary<string,object> search=json.TryGetValue("UserInfoSearch",out searchObj)?searchObj as Dictionary<string,object>:null;
  // The query asks for at most 2 results, so a duplicate employeeNo shows as totalMatches above 1
  // and is refused like a missing member.
  if(search==null||!search.ContainsKey("totalMatches")||Convert.ToInt32(search["totalMatches"])!=1)throw new Exception("Send this saved member to the selected terminal before biometric collection.");
  object rowsObj;IEnumerable rows=search.TryGetValue("UserInfo",out rowsObj)?rowsObj as IEnumerable:null;Dictionary<string,object> row=rows==null?null:rows.Cast<object>().FirstOrDefault() as Dictionary<string,object>;
  // Both employeeNo and name must match exactly, so a renamed member must be resent before
  // collection.
  if(row==null||!row.ContainsKey("employeeNo")||Convert.ToString(row["employeeNo"])!=member.id||!row.ContainsKey("name")||Convert.ToString(row["name"])!=member.name)throw new Exception("Member identity on the terminal does not match. Synchronize and verify first.");
  return row;
 }
 private static void RequireEnrollmentBlock(Dictionary<string,object> row){
  object type;
  // Only the exact, case-sensitive userType "blackList" counts as a confirmed block.
  if(!row.TryGetValue("userType",out type)||!String.Equals(Convert.ToString(type),"blackList",StringComparison.Ordinal))throw new Exception("The terminal has not confirmed the access block.");
 }
 public static object Collect(Device d,int port,string method,Member member,int finger,byte[] sample=null,bool requireBlocked=false){
  string cap=Text(d,port,"GET","/ISAPI/AccessControl/capabilities",null);
  string supported=method=="card"?"isSupportCaptureCardInfo":method=="face"?"isSupportCaptureFace":"isSupportCaptureFingerPrint";
  // A supplied face sample may also be uploaded to a terminal that lacks face capture but reports
  // isSupportFaceRecognizeMode.
  bool readerOwnedFace=method=="face"&&sample!=null;
  if(Node(cap,supported)!="true"&&!(readerOwnedFace&&Node(cap,"isSupportFaceRecognizeMode")=="true"))throw new Exception("This terminal does not report support for this collection method.");
  if(method=="card"){
   var json=GymServer.Json().Deserialize<Dictionary<string,object>>(Text(d,port,"GET","/ISAPI/AccessControl/CaptureCardInfo?format=json",null));
   object cardObj;Dictionary<string,object> card=json.TryGetValue("CardInfo",out cardObj)?cardObj as Dictionary<string,object>:null;
   string value=card!=null&&card.ContainsKey("cardNo")?Convert.ToString(card["cardNo"]):"";
   // A card number must be 1 to 20 digits. The card path only reads the number and enrolls
   // nothing.
   if(!Regex.IsMatch(value,@"^[0-9]{1,20}$"))throw new Exception("No supported card number captured. Present the card to the selected terminal and try again.");
   return new {card=value,message="Card read from terminal. Save the member to assign this card.",enrolled=false};
  }
  // A fresh searchID is generated once and the same query is reused for the before and after
  // lookups.
  string query=GymServer.Json().Serialize(new{UserInfoSearchCond=new{searchID=Guid.NewGuid().ToString("N"),searchResultPosition=0,maxResults=2,EmployeeNoList=new[]{new{employeeNo=member.id}}}});
  Dictionary<string,object> before=EnrollmentMember(d,port,member,query);
  if(requireBlocked)RequireEnrollmentBlock(before);
  string countKey=method=="face"?"numOfFace":"numOfFP";object objCount;int beforeCount;
  // A missing or negative count stops enrollment, because the later success test compares counts.
  if(!before.TryGetValue(countKey,out objCount)||!Int32.TryParse(Convert.ToString(objCount),out beforeCount)||beforeCount<0)throw new Exception("Terminal did not report existing biometric count. Enrollment stopped to preserve existing credentials.");
  // Any existing face or fingerprint ends the call before capture, so an existing credential is
  // never replaced.
  if(beforeCount>0)return new TerminalBiometricResult{alreadyPresent=true,message="Already registered on this device. Existing credential kept."};
  // Only a sample captured here is treated as owned and cleared afterwards; a caller's array is
  // left untouched.
  bool ownSample=sample==null;if(ownSample)sample=ReadBiometric(d,port,method,finger);
  Dictionary<string,object> confirmed=null;
  try{
   if(method=="fingerprint"){
    string body=GymServer.Json().Serialize(new{FingerPrintCfg=new{employeeNo=member.id,enableCardReader=new[]{1},fingerPrintID=finger,fingerType="normalFP",fingerData=Convert.ToBase64String(sample),checkEmployeeNo=true}});
    Status(Text(d,port,"POST","/ISAPI/AccessControl/FingerPrint/SetUp?format=json",body,45000));
   }else{
    // The boundary gets a random GUID per request, so it is unlikely to occur inside the JPEG
    // bytes.
    string b="BRARANIX"+Guid.NewGuid().ToString("N");
    // The face is filed in face library "1" under FPID, set to the member id, which links it to
    // the employeeNo.
    string meta=GymServer.Json().Serialize(new{faceLibType="blackFD",FDID="1",FPID=member.id});
    byte[] head=Encoding.UTF8.GetBytes("--"+b+"\r\nContent-Disposition: form-data; name=\"FaceDataRecord\"\r\nContent-Type: application/json\r\n\r\n"+meta+"\r\n--"+b+"\r\nContent-Disposition: form-data; name=\"FaceImage\"; filename=\"face.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n");
    byte[] tail=Encoding.ASCII.GetBytes("\r\n--"+b+"--\r\n");
    using(MemoryStream body=new MemoryStream()){body.Write(head,0,head.Length);body.Write(sample,0,sample.Length);body.Write(tail,0,tail.Length);
     Status(Encoding.UTF8.GetString(Request(d,port,"POST","/ISAPI/Intelligent/FDLib/FaceDataRecord?format=json",body.ToArray(),"multipart/form-data; boundary="+b)));}
   }
   }finally{
    if(ownSample)Array.Clear(sample,0,sample.Length);
    // With requireBlocked, the block is re-read even when the upload failed. Any failure here is
    // wrapped in TerminalAccessVerificationException and, being thrown from finally, replaces an
    // exception from the upload.
    if(requireBlocked){
     try{confirmed=EnrollmentMember(d,port,member,query);RequireEnrollmentBlock(confirmed);}
     catch(Exception confirmationException){throw new TerminalAccessVerificationException(confirmationException);}
    }
   }
  if(confirmed==null)confirmed=EnrollmentMember(d,port,member,query);
  object objConfirmedCount;int confirmedCount;
  // Success means the count rose. For example, 0 before and 1 after gives enrolled true; an
  // unchanged or unreadable count gives false without throwing.
  bool created=confirmed.TryGetValue(countKey,out objConfirmedCount)&&Int32.TryParse(Convert.ToString(objConfirmedCount),out confirmedCount)&&confirmedCount>beforeCount;
  return new TerminalBiometricResult{enrolled=created,message=created?"Biometric enrollment confirmed by terminal credential count. Physical recognition still needs a test.":"Terminal accepted biometric data, but read-back is not confirmed. Check the member on the terminal before retrying."};
 }
}
/// <summary>
/// A plain holder for one terminal event, with string fields for serial, member and time, and
/// integer major, minor and reader codes.
/// </summary>
internal class EntryEvent{public string serial,member,time;public int major,minor,reader;}
/// <summary>
/// Carries the numeric error code from a failed Hikvision SDK request in Code and in the message
/// text.
/// </summary>
internal sealed class HikSdkRequestException : Exception{
 internal readonly uint Code;
 internal HikSdkRequestException(uint code):base("Hikvision SDK transparent request was not confirmed; error "+code+"."){Code=code;}
}
#pragma warning restore CS1591, CS3021

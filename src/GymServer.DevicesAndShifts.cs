/*
 * Manages attendance devices, shift policies and punch-to-shift matching on GymServer's shared db.
 * It removes devices, probes and auto-detects device connection settings, validates and saves
 * shift policies, and copies shift data onto employees. It also decides which work day and which
 * clocking window a device punch falls into. Mutating methods change db in memory and then call
 * Save. If Save fails, they put back the prior objects they captured and drop the history entries
 * they logged, so memory matches what was stored. Detection works on a copy of the submitted
 * settings, and ResolveDeviceSettings returns that copy alongside the probe result.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics.CodeAnalysis;
using System.Media;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Linq;

  internal partial class GymServer : IDisposable {
  /// <summary>
  /// Requires admin. The old device, clock and restriction collections are held by reference, and
  /// filtered copies are assigned as new lists, so a failed Save can restore the originals exactly.
  /// Each affected member's deviceId, deviceIds and sync are captured the same way.
  /// </summary>
  object RemoveAttendanceDevice(string id,Session user){Require(user,"admin");
    var device=FindDevice(id);
    var devices=db.devices; var clocks=db.attendance.clocks; var restrictions=db.attendance.deviceRestrictions;
    var members=db.members.Where(m=>MemberDevices(m).Contains(id)).Select(m=>new{member=m,deviceId=m.deviceId,deviceIds=m.deviceIds,sync=m.sync}).ToArray();
    long removedAt=DateTime.UtcNow.Ticks;
    db.devices=devices.Where(d=>d.id!=id).ToList();
    db.attendance.clocks=clocks.Where(c=>c.device!=id).ToList();
    // Restrictions for other devices are kept. For this device, only timed entries whose untilUtc
    // is still after the removal instant survive. Permanent entries (untilUtc 0) and already
    // expired ones are dropped.
    db.attendance.deviceRestrictions=restrictions.ToDictionary(pair=>pair.Key,pair=>pair.Value.Where(item=>item.device!=id||item.untilUtc>removedAt).ToList());
    foreach(var item in members){item.member.deviceIds=MemberDevices(item.member).Where(value=>value!=id).ToArray();
      // The first remaining assigned device becomes the primary, or empty when none is left.
      item.member.deviceId=item.member.deviceIds.FirstOrDefault()??"";
      item.member.sync="Pending · device assignment removed";}
    Log(user.name,"Remove attendance device",id,device.name);
    // Rollback restores every captured value, removes the single history entry Log appended, then
    // rethrows.
    try{Save();}catch{db.devices=devices;db.attendance.clocks=clocks;db.attendance.deviceRestrictions=restrictions;
      foreach(var item in members){item.member.deviceIds=item.deviceIds;item.member.deviceId=item.deviceId;item.member.sync=item.sync;}
      db.history.RemoveAt(db.history.Count-1);throw;}
    return new{ok=true,message="Device removed from BRARANIX TIME."};}
  object ReadDeviceCertificate(Dictionary<string,object> settings,Session user){
    Require(user,"admin"); int port;
    // The port must parse and lie in 1–65535 before anything else is checked.
    if(!int.TryParse(S(settings,"port"),out port)||port<1||port>65535)throw new Exception("Enter the Akuvox HTTP/HTTPS port (1–65535).");
    if(demo)throw new Exception("Read the device certificate from the live Windows application.");
    return AkuvoxTls.ReadCertificate(S(settings,"host").Trim(),S(settings,"transport"),port);}
  /// <summary>
  /// True when the adapter, or the akuvox profile or model, asks for "auto". SaveDevice then
  /// resolves the settings before storing them.
  /// </summary>
  static bool NeedsDeviceDetection(Dictionary<string,object> settings){
    string adapter=S(settings,"adapter");
    return adapter=="hik-auto"||adapter=="akuvox-auto"||
      (adapter=="akuvox"&&(S(settings,"akuApiProfile")=="auto"||S(settings,"model")=="auto"));}
  object TestDeviceDraft(Dictionary<string,object> settings,Session user){Require(user,"admin");
    Dictionary<string,object> result;ResolveDeviceSettings(settings,out result);return result;}
  Dictionary<string,object> ResolveDeviceSettings(Dictionary<string,object> settings,
    out Dictionary<string,object> result){
    // Works on a copy so the caller's dictionary is untouched; this copy is what SaveDevice goes
    // on to store.
    var working=new Dictionary<string,object>(settings);string adapter=S(working,"adapter");
    if(adapter=="hik-auto"){result=DetectHikvision(working);return working;}
    if(adapter=="akuvox-auto")working["adapter"]=adapter="akuvox";
    // Automatic profile selection tries new_api first. Only AkuvoxEndpointUnavailable triggers the
    // fallback to legacy-access. If that probe reports model X915 or X915S with firmware starting
    // "915.", a third probe runs with x915-api. Any other failure propagates.
    if(adapter=="akuvox"&&S(working,"akuApiProfile")=="auto"){
      working["akuApiProfile"]="new_api";
      try{result=ProbeDeviceSettings(working);}
      catch(AkuvoxEndpointUnavailable){
        working["akuApiProfile"]="legacy-access";result=ProbeDeviceSettings(working);
        string model=S(result,"model");
        if((model.Equals("X915",StringComparison.OrdinalIgnoreCase)||
          model.Equals("X915S",StringComparison.OrdinalIgnoreCase))&&
          S(result,"firmware").StartsWith("915.",StringComparison.Ordinal)){
          working["akuApiProfile"]="x915-api";result=ProbeDeviceSettings(working);
        }
      }
    }else result=ProbeDeviceSettings(working);
    // An auto model is replaced by the model the probe reported; the hik-auto path returns before
    // reaching this.
    if(S(working,"model")=="auto")working["model"]=S(result,"model");
    return working;}
  Dictionary<string,object> DetectHikvision(Dictionary<string,object> settings){
    // Validation first runs against hik-isapi rules. The submitted transport and port are
    // remembered so the ISAPI fallback can restore them after the SDK attempt overwrites them.
    settings["adapter"]="hik-isapi";ValidateVendorConfig(settings,"hik-isapi");
    string transport=S(settings,"transport"),port=S(settings,"port");string sdkError="SDK port 8000 did not respond.";
    // The SDK attempt uses tcp port 8000 and runs only when that port answers, or always in demo.
    // Its other failures are kept in sdkError and the ISAPI probe follows. If that probe also
    // fails, both messages are reported together.
    if(demo||DevicePortIsOpen(S(settings,"host"),8000)){
      settings["adapter"]="hik-sdk";settings["transport"]="tcp";settings["port"]="8000";
      try{return ProbeDeviceSettings(settings);}
      catch(HikConnectionLoginException error){
        // Password and account-locked results describe a reachable TCP 8000
        // endpoint; report them directly rather than masking them with ISAPI.
        if(error.Code==1||error.Code==2||error.Code==152||error.Code==153)throw;
        sdkError=error.Message;}catch(Exception error){sdkError=error.Message;}}
    settings["adapter"]="hik-isapi";settings["transport"]=transport;settings["port"]=port;
    try{return ProbeDeviceSettings(settings);}catch(Exception error){
      throw new Exception("Hikvision automatic detection failed. "+
        sdkError+" "+error.Message);}}
  static bool DevicePortIsOpen(string host,int port){
    // Wait returns false when the connect hasn't finished within 1500 ms. A refused or failed
    // connect surfaces as AggregateException and also yields false.
    using(var client=new TcpClient())try{return client.ConnectAsync(host,port).Wait(1500);}
      catch(AggregateException){return false;}}
  Dictionary<string,object> ProbeDeviceSettings(Dictionary<string,object> settings){
    string adapter=S(settings,"adapter");
    // Only the three concrete adapters are accepted, so any auto value must be resolved before
    // probing.
    if(adapter!="hik-sdk"&&adapter!="hik-isapi"&&adapter!="akuvox")throw new Exception("Select Hikvision HCNetSDK, Hikvision ISAPI or Akuvox HTTP API.");
    ValidateVendorConfig(settings,adapter);
    var device=new Device{adapter=adapter,model=S(settings,"model")};ApplyVendorConfig(device,settings,adapter);
    if(adapter=="akuvox"&&settings.ContainsKey("akuApiProfile"))device.akuApiProfile=S(settings,"akuApiProfile");
    // When an existing device is tested with no password entered, its stored secret is reused only
    // if adapter, host, port, transport and username all match the saved device. A stored password
    // is therefore never sent to a changed endpoint.
    if(S(settings,"id")!=""&&device.secret==""){var existing=FindDevice(S(settings,"id"));
      if(existing.adapter==device.adapter&&existing.host==device.host&&existing.port==device.port&&existing.transport==device.transport&&existing.username==device.username)device.secret=existing.secret;}
    // The akuvox adapter may be tested without a secret; the hik adapters may not.
    if(adapter!="akuvox"&&device.secret=="")throw new Exception("Enter the device password before testing.");
    var result=demo?new{ok=true,message="Demo connection only. No physical device was contacted."}:VendorSdk.Test(device);
    // Round-trips the result through the JSON serializer, turning whatever object the demo branch
    // or VendorSdk.Test returns into a dictionary. The dictionary is then stamped with the
    // connection values actually used.
    var json=Json().Deserialize<Dictionary<string,object>>(Json().Serialize(result));
    json["adapter"]=adapter;json["transport"]=device.transport;json["port"]=device.port;
    if(adapter=="akuvox")json["akuApiProfile"]=device.akuApiProfile;
    return json;}
  object SaveAttendanceShift(Dictionary<string,object> body,Session user){
    // The body is mapped onto AttendanceShift through a JSON round-trip. An empty id means a new
    // shift, while a non-empty id must match a stored one.
    var shift=Json().Deserialize<AttendanceShift>(Json().Serialize(body));
    var shifts=db.attendance.shifts;
    shift.name=(shift.name??"").Trim();
    if(shift.name.Length<1||shift.name.Length>60||shift.name.Any(char.IsControl))throw new Exception("Enter a shift name of 1–60 characters.");
    // Names must be unique case-insensitively among the other shifts. Re-saving a shift under its
    // own name in different case is therefore allowed.
    if(shifts.Any(item=>item.id!=shift.id&&item.name.Equals(shift.name,StringComparison.OrdinalIgnoreCase)))throw new Exception("This shift name already exists.");
    int index=shifts.FindIndex(item=>item.id==shift.id);
    if(index<0&&shift.id!=""){throw new Exception("Choose an existing shift.");}
    var prior=index<0?null:shifts[index];
    // On edits, an absent grace inherits the prior grace. Only then do absent arrivalGrace and
    // departureGrace inherit too. A body that sends grace alone leaves those two as deserialized.
    if(prior!=null&&!body.ContainsKey("grace")){shift.grace=prior.grace;
      if(!body.ContainsKey("arrivalGrace"))shift.arrivalGrace=prior.arrivalGrace;
      if(!body.ContainsKey("departureGrace"))shift.departureGrace=prior.departureGrace;}
    // Each per-edge grace falls back to grace. Break minutes are not part of a shift policy, so 0
    // is passed.
    if(!ValidAttendanceSchedule(shift.shift,shift.finish,shift.weekends,
      shift.arrivalGrace??shift.grace,shift.departureGrace??shift.grace,0)){
      throw new Exception("Enter a shift of 1–16 hours and 0–60 minutes for each grace period.");}
    if(prior!=null){
      if(!body.ContainsKey("earlyCheckIn"))shift.earlyCheckIn=prior.earlyCheckIn;
      if(!body.ContainsKey("earlyCheckOut"))shift.earlyCheckOut=prior.earlyCheckOut;}
    ValidateAttendanceWindow(shift.shift,shift.finish,shift.earlyCheckIn,shift.earlyCheckOut);
    if(prior!=null&&!body.ContainsKey("weekdayHours"))shift.weekdayHours=prior.weekdayHours;
    shift.weekdayHours=shift.weekdayHours??new Dictionary<string,AttendanceWorkingHours>();
    // Keys must be single digits 0–6. An empty start or end in an entry falls back to the shift's
    // own times, and each day must pass the same 1–16 hour and early-window checks.
    foreach(var hours in shift.weekdayHours){
      if(hours.Key.Length!=1||hours.Key[0]<'0'||hours.Key[0]>'6'||hours.Value==null)
        throw new Exception("Enter valid weekday hours between 1 and 16 hours.");
      var start=string.IsNullOrEmpty(hours.Value.start)?shift.shift:hours.Value.start;
      var finish=string.IsNullOrEmpty(hours.Value.end)?shift.finish:hours.Value.end;
      if(!ValidAttendanceSchedule(start,finish,"",0,0,0))
        throw new Exception("Enter valid weekday hours between 1 and 16 hours.");
      ValidateAttendanceWindow(start,finish,shift.earlyCheckIn,shift.earlyCheckOut);
    }
    // 2000-01-02 is a Sunday, so date.AddDays(day) falls on the weekday numbered day, matching the
    // 0–6 keys. Each working day's end is compared with the next day's start, skipping pairs where
    // either day is a weekend. Example: weekends "5,6" checks only 0→1 through 3→4; 4→5, 5→6 and
    // 6→0 are skipped.
    var weekends=shift.weekends.Split(',');var date=new DateTime(2000,1,2);
    for(int day=0;day<7;day++){
      if(weekends.Contains(day.ToString())||weekends.Contains(((day+1)%7).ToString()))continue;
      if(ShiftEnd(AttendanceMath.WeekdaySchedule(date.AddDays(day),shift.shift,
        shift.finish,shift.weekdayHours))>ShiftBegin(AttendanceMath.WeekdaySchedule(
        date.AddDays(day+1),shift.shift,shift.finish,shift.weekdayHours)))
        throw new Exception("Working hours on consecutive days cannot overlap.");}
    // New shifts get a 32-character GUID id.
    if(index<0){shift.id=Guid.NewGuid().ToString("N");shifts.Add(shift);}else{shifts[index]=shift;}
    // A failed Save removes the added shift, or puts the prior object back at its index.
    try{Save();} catch {if(index<0){shifts.Remove(shift);}else{shifts[index]=prior;}throw;}
    return new{ok=true,message="Shift saved."};}
  /// <summary>
  /// Example: 22:00–06:00 counts as 8 hours through midnight and passes. Equal start and finish
  /// count as 24 hours and fail the 16-hour cap. weekends must be non-null and either empty or
  /// comma-separated digits 0–6, and breakMinutes must be shorter than the shift.
  /// </summary>
  static bool ValidAttendanceSchedule(string start,string finish,string weekends,int arrivalGrace,int departureGrace,int breakMinutes){
    var shift=AttendanceShiftDuration(start,finish);
    return shift.TotalHours>=1&&shift.TotalHours<=16&&breakMinutes>=0&&breakMinutes<shift.TotalMinutes&&
      arrivalGrace>=0&&arrivalGrace<=60&&departureGrace>=0&&departureGrace<=60&&
      Regex.IsMatch(weekends??"","^([0-6](,[0-6])*)?$")&&weekends!=null;
  }
  /// <summary>
  /// A zero or negative difference is taken to cross midnight, so one day is added.
  /// </summary>
  static TimeSpan AttendanceShiftDuration(string start,string finish){
    var duration=AttendanceMath.Clock(finish)-AttendanceMath.Clock(start);
    return duration.TotalMinutes<=0?duration.Add(TimeSpan.FromDays(1)):duration;
  }
  static void ValidateAttendanceWindow(string start,string finish,int? earlyCheckIn,int? earlyCheckOut){
    // A comparison with a null int? is false in C#, so a blank limit passes both checks.
    if(earlyCheckIn<0||earlyCheckIn>240||earlyCheckOut<0||earlyCheckOut>240)
      throw new Exception("Enter 0–240 minutes for each early clocking limit, or leave it blank.");
    // Example: a 3-hour shift accepts an early check-out limit of at most 180 minutes.
    if(earlyCheckOut.HasValue&&earlyCheckOut.Value>AttendanceShiftDuration(start,finish).TotalMinutes)
      throw new Exception("The early check-out limit cannot exceed the shift length.");}
  /// <summary>
  /// Copies schedule fields onto an employee being saved. Without shiftId, the body is a custom
  /// schedule: missing fields come from prior, and weekday overrides always come from prior. The
  /// prior shiftId survives only when the effective schedule, with graces resolved through grace,
  /// is unchanged. With shiftId, a matching prior shift is kept as it was unless applyShift is
  /// "true". Otherwise every field is copied from the stored policy and breakMinutes becomes 0.
  /// </summary>
  void ApplyAttendanceShift(Employee employee,Employee prior,Dictionary<string,object> body){
    if(!body.ContainsKey("shiftId")){
      // A new employee sent without shiftId keeps exactly what the body supplied.
      if(prior==null)return;
      if(!body.ContainsKey("shift"))employee.shift=prior.shift;
      if(!body.ContainsKey("finish"))employee.finish=prior.finish;
      if(!body.ContainsKey("weekends"))employee.weekends=prior.weekends;
      if(!body.ContainsKey("grace"))employee.grace=prior.grace;
      // Arrival and departure graces are inherited only when grace itself is unchanged.
      if(employee.grace==prior.grace){
        if(!body.ContainsKey("arrivalGrace"))employee.arrivalGrace=prior.arrivalGrace;
        if(!body.ContainsKey("departureGrace"))employee.departureGrace=prior.departureGrace;}
      if(!body.ContainsKey("earlyCheckIn"))employee.earlyCheckIn=prior.earlyCheckIn;
      if(!body.ContainsKey("earlyCheckOut"))employee.earlyCheckOut=prior.earlyCheckOut;
      employee.weekdayHours=prior.weekdayHours;
      employee.shiftId=employee.shift==prior.shift&&employee.finish==prior.finish&&
        employee.weekends==prior.weekends&&(employee.arrivalGrace??employee.grace)==(prior.arrivalGrace??prior.grace)&&
        (employee.departureGrace??employee.grace)==(prior.departureGrace??prior.grace)&&
        employee.earlyCheckIn==prior.earlyCheckIn&&employee.earlyCheckOut==prior.earlyCheckOut?
        prior.shiftId:"";
      // Once an employee is detached from a policy with moved start or finish times, the inherited
      // weekday overrides are cleared.
      if(employee.shiftId==""&&(employee.shift!=prior.shift||employee.finish!=prior.finish)){
        employee.weekdayHours=new Dictionary<string,AttendanceWorkingHours>();}
      return;}
    string shiftId=S(body,"shiftId");employee.shiftId=shiftId;
    bool apply=string.Equals(S(body,"applyShift"),"true",StringComparison.OrdinalIgnoreCase);
    // Re-selecting the same shift without applyShift keeps the employee's prior values, including
    // break minutes, even if the policy was edited since.
    if(prior!=null&&prior.shiftId==shiftId&&!apply){
      employee.shift=prior.shift;employee.finish=prior.finish;employee.weekends=prior.weekends;
      employee.grace=prior.grace;employee.breakMinutes=prior.breakMinutes;employee.arrivalGrace=prior.arrivalGrace;employee.departureGrace=prior.departureGrace;employee.earlyCheckIn=prior.earlyCheckIn;employee.earlyCheckOut=prior.earlyCheckOut;employee.weekdayHours=prior.weekdayHours;
      return;
    }
    var policy=db.attendance.shifts.Find(item=>item.id==shiftId);
    if(policy==null)throw new Exception("Choose an existing shift.");
    employee.shift=policy.shift;employee.finish=policy.finish;employee.weekends=policy.weekends;
    employee.grace=policy.grace;employee.breakMinutes=0;employee.arrivalGrace=policy.arrivalGrace;employee.departureGrace=policy.departureGrace;employee.earlyCheckIn=policy.earlyCheckIn;employee.earlyCheckOut=policy.earlyCheckOut;employee.weekdayHours=policy.weekdayHours;
  }
  /// <summary>
  /// Resolves the employee's assigned shift policy first, then the schedule for that date.
  /// </summary>
  EmployeeSiteShift PayrollAttendanceSchedule(Employee employee,DateTime date){
    return DeviceAttendanceSchedule(employee,AttendanceMath.AssignedShift(db.attendance,employee),date);}
  /// <summary>
  /// A per-date entry in EmployeePortal.shifts for this employee overrides the weekday schedule
  /// derived from the employee and policy.
  /// </summary>
  EmployeeSiteShift DeviceAttendanceSchedule(Employee employee,AttendanceShift policy,DateTime date){
    string key=DateKey(date);return EmployeePortal.shifts.Find(item=>
      item.employee==employee.id&&item.date==key)??AttendanceMath.WeekdaySchedule(date,employee,policy);}
  /// <summary>
  /// Picks which work day a device punch belongs to: yesterday, today or tomorrow, judged in local
  /// time. Example: with 22:00–06:00 both yesterday and today, a punch at 05:30 is before
  /// yesterday's end and today's start, so it is yesterday's. An "out" at 07:00 is more than 4
  /// hours before 22:00 and before yesterday's start plus 20 hours (18:00), so it is also
  /// yesterday's.
  /// </summary>
  EmployeeSiteShift DeviceAttendanceShift(Employee employee,AttendanceShift policy,
    int? earlyCheckIn,int earlyCheckOut,DateTimeOffset timestamp,string kind,
    IEnumerable<Punch> punches){var time=timestamp.LocalDateTime;
    var current=DeviceAttendanceSchedule(employee,policy,time.Date);
      var previous=DeviceAttendanceSchedule(employee,policy,time.Date.AddDays(-1));
    var currentBegin=ShiftBegin(current);var previousEnd=ShiftEnd(previous);
    if(previousEnd.Date==time.Date){
      // Continue yesterday's shift straight through midnight.
      if(time<previousEnd&&time<currentBegin)return previous;
      // The last clause is true when kind is "out", or when kind is empty and yesterday's shift
      // still has an open clock-in. An "in" punch never takes this branch.
      if(time<currentBegin.AddHours(-4)&&time<ShiftBegin(previous).AddHours(20)&&
        !(kind!="out"&&(kind!=""||!HasOpenDeviceClockIn(punches,previous,earlyCheckOut,timestamp))))return previous;}
    // Only with early check-in configured can a non-"out" punch after today's end move to
    // tomorrow. It must also fall within 4 hours of tomorrow's start, and be an "in" or find no
    // open clock-in today.
    if(kind!="out"&&earlyCheckIn.HasValue&&time>=ShiftEnd(current)){
      var tomorrow=DeviceAttendanceSchedule(employee,policy,time.Date.AddDays(1));
      if(time>=ShiftBegin(tomorrow).AddHours(-4)&&
        (kind=="in"||!HasOpenDeviceClockIn(punches,current,earlyCheckOut,timestamp)))return tomorrow;}
    return current;}
  /// <summary>
  /// Check-in has no lower bound when earlyCheckIn is null. Check-out opens earlyCheckOut minutes
  /// before the end but never before the start; for 09:00–17:00 with 30, that is 16:30.
  /// </summary>
  static bool DevicePunchWindowOpen(EmployeeSiteShift shift,int? earlyCheckIn,
    int earlyCheckOut,string kind,DateTime time){var start=ShiftBegin(shift);
    if(kind=="in")return !earlyCheckIn.HasValue||time>=start.AddMinutes(-earlyCheckIn.Value);
    var limit=ShiftEnd(shift).AddMinutes(-earlyCheckOut);return time>=(limit<start?start:limit);}
  static bool SameDeviceWorkDay(Punch punch,EmployeeSiteShift shift,string day){
    // A stored workDate decides membership outright. Otherwise the punch must fall between 4 hours
    // before the shift start and 20 hours after it.
    if(punch.workDate!="")return punch.workDate==day;var time=Date(punch.time);var begin=ShiftBegin(shift);
    return time>=begin.AddHours(-4)&&time<begin.AddHours(20);}
  static Punch LastDevicePunch(IEnumerable<Punch> employeePunches,
    EmployeeSiteShift shift,string day,DateTimeOffset until){
    // Returns the latest punch at or before until. Reversing before the stable descending sort
    // means that, among punches with equal times, the one listed later wins.
    return employeePunches.Where(p=>SameDeviceWorkDay(p,shift,day)).Reverse().Select(p=>new{p,time=AttendanceDeviceTime(p)})
      .Where(p=>p.time<=until).OrderByDescending(p=>p.time).Select(p=>p.p).FirstOrDefault();}
  static bool HasOpenDeviceClockIn(IEnumerable<Punch> punches,EmployeeSiteShift shift,
    int earlyCheckOut,DateTimeOffset until){
    // Only the shift owner's punches count. The clock-in is open when that latest punch is an
    // "in".
    var last=LastDevicePunch(punches.Where(p=>p.employee==shift.employee),shift,shift.date,until);
    return last!=null&&last.kind=="in";}
  /// <summary>
  /// Returns only permanent blocks, those with untilUtc 0; timed entries are left out.
  /// </summary>
  string[] BlockedAttendanceDevices(string employee){List<AttendanceDeviceRestriction> restrictions;
    return db.attendance.deviceRestrictions.TryGetValue(employee,out restrictions)?
      restrictions.Where(item=>item.untilUtc==0).Select(item=>item.device).ToArray():new string[0];}
  /// <summary>
  /// Builds, but does not store, the employee's next restriction list. Null means no change: the
  /// key was absent or the same set of devices is selected. Permanent blocks no longer selected
  /// become timed entries ending now, so punches up to this moment stay blocked. Newly selected
  /// devices are added without an end. Example: previous {A,B} and selected {B,C} turn A into a
  /// block ending now, keep B and add C.
  /// </summary>
  List<AttendanceDeviceRestriction> PrepareAttendanceRestrictions(string employee,
    Dictionary<string,object> body){
    var selected=AttendanceDeviceSelection(body,"blockedDeviceIds");if(selected==null)return null;
    string[] previous=BlockedAttendanceDevices(employee);
    if(!selected.Except(previous).Any()&&!previous.Except(selected).Any())return null;
    List<AttendanceDeviceRestriction> old;
    db.attendance.deviceRestrictions.TryGetValue(employee,out old);
    long now=DateTime.UtcNow.Ticks;
    var next=(old??new List<AttendanceDeviceRestriction>()).Select(item=>
      item.untilUtc==0&&!selected.Contains(item.device)?new AttendanceDeviceRestriction{device=item.device,untilUtc=now}:item).ToList();
    next.AddRange(selected.Except(previous).Select(device=>
      new AttendanceDeviceRestriction{device=device}));
    return next;}
  string[] AttendanceDeviceSelection(Dictionary<string,object> body,string key){
    // A missing key yields null so callers leave restrictions unchanged. A value that is not a
    // list is rejected rather than read.
    if(!body.ContainsKey(key))return null;if(!(body[key] is IList))throw new Exception("Device selection must be a list.");
    var selected=A(body,key);if(selected.Length>64)throw new Exception("Select up to 64 valid devices.");
    // Each id is passed to FindDevice only for the lookup itself; the result is discarded.
    foreach(var id in selected)FindDevice(id);return selected;}
  bool IsAttendanceRestricted(string employee,string device,DateTimeOffset time){
    List<AttendanceDeviceRestriction> restrictions;
    // Blocked when a matching entry is permanent, or its untilUtc is at or after the punch time in
    // UTC ticks.
    return db.attendance.deviceRestrictions.TryGetValue(employee,out restrictions)&&
      restrictions.Any(item=>item.device==device&&(item.untilUtc==0||
      time.UtcDateTime.Ticks<=item.untilUtc));}
  object SaveLocationProfile(Dictionary<string,object> body,Session user,bool attendance){Require(user,"admin");
    string name=S(body,"name").Trim(),address=S(body,"address").Trim(),phone=S(body,"phone").Trim();
    if(name.Length>100||address.Length>300||phone.Length>40)throw new Exception("Club details are too long.");
    string logo=S(body,"logo");if(logo!="")logo=NormalizeLocationLogo(logo,attendance);
    // The history count is taken before Log, so a failed Save can remove every entry added since
    // and put the prior profile object back.
    var prior=db.gym;int history=db.history.Count;
    db.gym=new GymProfile{name=name,address=address,phone=phone,logo=logo};
    Log(user.name,"Save club details","",name);
    try{Save();}catch{db.gym=prior;db.history.RemoveRange(history,db.history.Count-history);throw;}
    return new{ok=true,message=attendance?"Location parameters saved.":"Club and print settings saved."};}
  }

/*
 * Handles the administrator's employee-portal actions: account invitations, the portal address,
 * linked phones, work sites and shifts, and leave reviews. It also builds the monthly payslip
 * summary. Each action is picked by the ending of the request path. Read-only views return
 * straight away. Changing actions validate the body, update `EmployeePortal` or `db`, log, and
 * persist. Several changing paths first snapshot the shift list and the current `db.history`
 * count. If persisting throws, they restore the snapshot, truncate anything appended after that
 * count, and rethrow, so memory matches what was last saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

internal partial class GymServer : IDisposable {
 /// <summary>
 /// Suffixes are tested with `EndsWith`, so "/site" does not match "/site-update", and only the
 /// tail of the path matters. Only the "/origin" branch reaches the shared `Save()` at the end;
 /// every other changing branch saves and returns by itself.
 /// </summary>
 private object EmployeePortalAdmin(string path,Dictionary<string,object> body,Session admin) {
  if(path.EndsWith("/managers"))return PortalManagerAccountsView();
  if(path.EndsWith("/manager-save"))return SavePortalManager(body,admin);
  if(path.EndsWith("/recovery-check")){QueuePortalRecoveryCheck();return new{message="Portal connection check started."};}
  if(path.EndsWith("/recovery-startup"))return SetPortalRecoveryStartup(body);
  if(path.EndsWith("/tunnel-save"))return SaveEmployeePortalTunnel(body,admin);
  if(path.EndsWith("/link-notifications")||path.EndsWith("/unlink-notifications"))return EmployeeNotificationAdmin(path,admin);
  if(path.EndsWith("/pending-count"))return EmployeeRequestCountView();
  // `Reverse` followed by the stable `OrderBy` on "not pending" puts pending items first, each
  // group with later-added entries first, then keeps 200.
  if(path.EndsWith("/requests"))return new{
   pending=PendingEmployeeRequests(),
   requests=VisibleEmployeeLeaveRequests().Reverse().OrderBy(x=>x.status!="pending").Take(200),
   photoRequests=EmployeePortal.photoRequests.AsEnumerable().Reverse().OrderBy(x=>PhotoRequestStatus(x)!="pending").Take(200).Select(PhotoRequestView)};
  if(path.EndsWith("/attendance-photo"))return ReviewSitePhoto(body,admin);
  // An account counts as activated only when both its password hash and email are set. An
  // invitation is pending only while the account is enabled, holds an invite digest and has not
  // expired.
  if(path.EndsWith("/state"))return new{
   origin=EmployeePortal.origin,
   assignedOrigin=EmployeePortal.assignedOrigin,
   domainVerified=EmployeePortal.assignedDomainVerified,
   publicReady=EmployeePortalReady,
   licenseNeedsReconnect=EmployeePortal.origin!=""&&!PortalAddressLicenseCurrent(),
   portalUrl=EmployeePortalUrl(),
   managerUrl=ManagerPortalUrl(),
   recovery=PortalRecoveryView(),
   localUrl="http://127.0.0.1:"+Port+"/employee/",
   accounts=EmployeePortal.accounts.Select(a=>new{employee=a.employee,enabled=a.enabled,activated=a.hash!=""&&a.email!="",invitationPending=a.enabled&&!String.IsNullOrEmpty(a.inviteHash)&&a.inviteExpires>DateTime.UtcNow,phoneLinked=!String.IsNullOrEmpty(a.phoneHash),phone=EmployeePhoneDetails(a)}),
   sites=EmployeePortal.sites.Where(site=>!site.archived),
   shifts=EmployeePortal.shifts.Where(shift=>EmployeePortal.sites.Any(site=>site.id==shift.site)).OrderByDescending(x=>x.date).Take(200),
   leave=EmployeePortal.leave.AsEnumerable().Reverse().OrderBy(x=>x.status!="pending").Take(200)
  };
  if(path.EndsWith("/lookup"))return new{message=RefreshEmployeePortalAddress(admin)};
  // With no assigned origin, the manually entered origin is verified; otherwise the assigned
  // address is refreshed instead.
  if(path.EndsWith("/verify"))return EmployeePortal.assignedOrigin=="" ? VerifyPublicEmployeePortal() : new{message=RefreshEmployeePortalAddress(admin)};
  if(path.EndsWith("/origin")) {
   if(EmployeePortal.assignedOrigin!="")throw new Exception("Get the employee portal address from License Studio.");
   string origin=S(body,"origin").Trim().TrimEnd('/');Uri u;
   // An empty origin is allowed and clears the setting. Otherwise the URL must be HTTPS on port
   // 443, with no user info, path, query or fragment. Its host must be the base domain or a
   // subdomain of it.
   if(origin!="" && (!Uri.TryCreate(origin,UriKind.Absolute,out u) || u.Scheme!="https" || u.UserInfo!="" || u.Port!=443 || u.AbsolutePath!="/" || u.Query!="" || u.Fragment!="" || (u.Host!="workportal.example" && !u.Host.EndsWith(".workportal.example",StringComparison.OrdinalIgnoreCase))))throw new Exception("Enter an HTTPS origin under workportal.example.");
   EmployeePortal.origin=origin==""?"":new Uri(origin).GetLeftPart(UriPartial.Authority);
   // Existing sessions and the verification expiry are reset, so the new origin has to be verified
   // before invitations can be created.
   ClearEmployeeSessions();employeePortalVerifiedUntil=DateTime.MinValue;
  } else if(path.EndsWith("/account")) {
   // "status" only toggles an existing account, "invite" creates an invitation link, and any other
   // action can toggle and also invite when needed.
   string id=S(body,"employee"),action=S(body,"action");
   var e=PortalEmployee(id);bool enabled;
   if(e==null||!Boolean.TryParse(S(body,"enabled"),out enabled))throw new Exception("Choose an employee and account status.");
   var a=EmployeePortal.accounts.Find(x=>x.employee==id);
   if(action=="status" && a==null)throw new Exception("Create an invitation link for this employee first.");
   // An unchanged status returns early, with no log entry and no save.
   if(action=="status" && a!=null && a.enabled==enabled)return new{message="Employee portal account saved.",link=""};
   if(action=="invite" && (!enabled || !e.active || (a!=null && a.hash!="")))throw new Exception("Choose an active employee whose portal account still needs activation.");
   // Example: action "invite", enabled true and no account gives invite=true. An account that
   // already has a password hash never gets a new invitation here.
   bool invite=action!="status" && enabled && (a==null || a.hash=="");
   if(invite && AssignedEmployeeEmail(id)=="")throw new Exception("Save the employee's email in Add / Edit Employee before creating an invitation.");
   // Only the explicit "invite" action tries to make the portal ready; other actions that would
   // invite fail at the next check instead.
   if(invite && !EmployeePortalReady && action=="invite") {
    if(EmployeePortal.assignedOrigin=="" && EmployeePortal.origin!="" && PortalAddressLicenseCurrent()) {
     VerifyPublicEmployeePortal();
    } else {
     string check=RefreshEmployeePortalAddress(admin);
     if(!EmployeePortalReady)throw new Exception(check);
    }
   }
   if(invite && !EmployeePortalReady)throw new Exception("Verify the public HTTPS portal before creating an employee invitation.");
   if(a==null){a=new EmployeePortalAccount{employee=id};EmployeePortal.accounts.Add(a);}
   // Sessions are revoked on any status change or new invitation, so access granted before the
   // change does not continue.
   if(a.enabled!=enabled || invite)RevokeEmployeeSessions(a);
   a.enabled=enabled;
   string link="";
   // Only the digest of the invitation token is stored and the raw token goes out in the link,
   // valid for 7 days. Disabling an account without an invite clears any outstanding invitation.
   if(invite) {
    string invitation=Random(32);a.inviteHash=TokenDigest(invitation);a.inviteExpires=DateTime.UtcNow.AddDays(7);link=EmployeePortal.origin+"/employee/#invite="+invitation;
   } else if(!enabled){a.inviteHash="";a.inviteExpires=DateTime.MinValue;}
   Log(admin.name,"Employee portal account",id,enabled?"Enabled":"Disabled");
   Save();
   return new{message=action=="invite"?"Invitation link created. Copy it and send it to the employee.":"Employee portal account saved.",link=link};
  } else if(path.EndsWith("/release-phone")) {
   string id=S(body,"employee");var account=EmployeePortal.accounts.Find(a=>a.employee==id);
   if(account==null)throw new Exception("This employee has no linked phone.");
   // Only this employee's own push subscriptions are dropped; manager subscriptions with the same
   // owner stay.
   EmployeePortal.pushSubscriptions.RemoveAll(x=>!x.manager&&x.owner==id);
   account.phoneHash="";account.phonePlatform=account.phoneBrowser="";account.phoneLinkedAtUtc=DateTime.MinValue;
   RevokeEmployeeSessions(account);
   Log(admin.name,"Release employee phone",id,"");
   Save();
   return new{message="Phone released. Ask the employee to use Forgot password on the new phone."};
  } else if(path.EndsWith("/site") || path.EndsWith("/site-update")) {
   string name=S(body,"name").Trim();
   // Names must be 1 to 80 characters with no control characters.
   if(name.Length<1 || name.Length>80 || name.Any(Char.IsControl))throw new Exception("Enter a valid work site name.");
   bool update=path.EndsWith("/site-update");
   // The limit of 200 counts non-archived sites and applies only when creating.
   if(!update && EmployeePortal.sites.Count(x=>!x.archived)>=200)throw new Exception("The work site limit was reached.");
   // An update reuses the posted site id, while a create draws a new random id. The coordinate and
   // radius limits are passed to `PortalNumber` as -90..90, -180..180 and 20..5000.
   EmployeeWorkSite site=new EmployeeWorkSite{
    id=update?S(body,"site"):Random(12),name=name,latitude=PortalNumber(body,"latitude",-90,90),
    longitude=PortalNumber(body,"longitude",-180,180),radius=PortalNumber(body,"radius",20,5000)
   };
   if(update)return UpdateEmployeeWorkSite(site,admin);
   return SaveWorkSiteAssignment(site,body,A(body,"employees"),admin,true);
  } else if(path.EndsWith("/site-delete")) {
   return DeleteEmployeeWorkSite(S(body,"site"),admin);
  } else if(path.EndsWith("/shift")) {
   string siteId=S(body,"site");
   var s=EmployeePortal.sites.Find(x=>x.id==siteId);
   if(s==null)throw new Exception("Choose active employees and a work site.");
   // Accepts either an "employees" array or a single "employee" value.
   return SaveWorkSiteAssignment(s,body,body.ContainsKey("employees")?A(body,"employees"):new[]{S(body,"employee")},admin,false);
  } else if(path.EndsWith("/leave")) {
   var r=EmployeePortal.leave.Find(x=>x.id==S(body,"id"));string decision=S(body,"decision");
   if(r==null || r.status!="pending" || (decision!="approved" && decision!="rejected"))throw new Exception("Choose a pending request and decision.");
   string reason="";
   // A rejection reason is optional, but if present it must be a string of at most 300 characters.
   // The only control characters allowed are CR, LF and tab.
   if(decision=="rejected" && body.ContainsKey("rejectionReason")) {
    string value=body["rejectionReason"] as string;
    if(value==null)throw new Exception("Enter a rejection reason of up to 300 characters.");
    reason=value.Trim();
    if(reason.Length>300 || reason.Any(c=>Char.IsControl(c) && c!='\r' && c!='\n' && c!='\t'))throw new Exception("Enter a rejection reason of up to 300 characters.");
   }
   if(r.kind=="absence")return ReviewAttendanceAbsence(r,decision,reason,admin);
   // Rollback depends on new exceptions and history entries being appended at the end of their
   // lists.
   int exceptionCount=db.attendance.exceptions.Count,historyCount=db.history.Count;
   if(decision=="approved") {
    var e=PortalEmployee(r.employee);if(e==null)throw new Exception("Employee not found.");
    DateTime from=AttendanceMath.Day(r.from),to=AttendanceMath.Day(r.to);
    // Lists every calendar day inclusive and keeps the workdays. Example: a three-day span gives
    // `(to-from).Days`=2, range 0..2, three candidate days before the `IsWorkday` filter.
    string[] candidateDates=Enumerable.Range(0,(to-from).Days+1).Select(n=>from.AddDays(n)).Where(d=>IsWorkday(e,d)).Select(DateKey).ToArray();
    if(candidateDates.Length==0)throw new Exception("There are no workdays in the request.");
    // The overlap check also covers hourly requests, even though those add no day exceptions.
    if(db.attendance.exceptions.Any(x=>x.employee==e.id && candidateDates.Contains(x.date)))throw new Exception("A workday already has a leave record. Review the calendar.");
    // Hourly permissions are approved without adding day exceptions.
    if(r.kind!="hourly")db.attendance.exceptions.AddRange(candidateDates.Select(d=>new DayException{id=Random(12),employee=e.id,date=d,kind=r.kind,reason=r.reason,by=admin.name,at=DateTime.UtcNow}));
   }
   r.status=decision;r.rejectionReason=reason;
   Log(admin.name,r.kind=="hourly"?"Review hourly permission":"Review employee leave",r.employee,decision+" / "+r.id);
   // If saving fails, the request goes back to pending and the rows appended since the snapshot
   // are removed. The employee is notified only after a successful save.
   try{SaveWithEmployeeNotices(new[]{r.employee},false);}catch{
    r.status="pending";r.rejectionReason="";
    db.attendance.exceptions.RemoveRange(exceptionCount,db.attendance.exceptions.Count-exceptionCount);
    db.history.RemoveRange(historyCount,db.history.Count-historyCount);
    throw;
   }
   NotifyEmployeeRequest(r,false);return new{message="Saved."};
  } else throw new Exception("Unknown employee portal action.");
  Save();return new{message="Saved."};
 }
 /// <summary>
 /// `month` must be "yyyy-MM" and not later than the current month. The range is cut to the
 /// employee's start date and to today. For example, a start date on the 10th of the current month
 /// gives the 10th through today. Amounts and minutes are summed over the days from
 /// `AttendanceMath.Calculate`. Absent and pending counts match the listed status labels exactly.
 /// </summary>
 private object EmployeeMonthlyPayslip(Employee employee,string month,DateTime now) {
  DateTime first;
  if(month.Length!=7 || !DateTime.TryParseExact(month+"-01","yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out first) || first>now.Date)
   throw new Exception("Choose the current month or an earlier month.");
  DateTime monthEnd=new DateTime(first.Year,first.Month,DateTime.DaysInMonth(first.Year,first.Month));
  DateTime through=monthEnd>now.Date?now.Date:monthEnd;if(through<AttendanceMath.Day(employee.start))return new{payslip=(object)null};
  DateTime from=first<AttendanceMath.Day(employee.start)?AttendanceMath.Day(employee.start):first;
  var days=AttendanceMath.Calculate(db.attendance,from,through,employee.id,now);
  if(days.Count==0)return new{payslip=(object)null};
  return new{payslip=new{
   from=days[0].date,through=days[days.Count-1].date,currency=employee.currency,
   basePay=days.Sum(day=>day.basePay),overtimePay=days.Sum(day=>day.overtimePay),
   deductions=days.Sum(day=>day.deduction),fines=days.Sum(day=>day.fine),net=days.Sum(day=>day.net),
   worked=days.Sum(day=>day.worked),overtime=days.Sum(day=>day.extra),
   late=days.Sum(day=>day.late),early=days.Sum(day=>day.early),
   absent=days.Count(day=>day.status=="غایب"),
   pending=days.Count(day=>day.status=="تردد ناقص" || day.status=="در انتظار پایان شیفت" || day.status=="درخواست مرخصی در انتظار")
  }};
 }
 /// <summary>
 /// Only a non-archived site can be replaced. The whole object is swapped and the log records the
 /// previous and updated versions as JSON.
 /// </summary>
 private object UpdateEmployeeWorkSite(EmployeeWorkSite site,Session admin){
  int index=EmployeePortal.sites.FindIndex(x=>x.id==site.id&&!x.archived);if(index<0)throw new Exception("Choose a work site.");
  var previous=EmployeePortal.sites[index];int historyCount=db.history.Count;
  try{
   EmployeePortal.sites[index]=site;
   Log(admin.name,"Edit work site",site.id,Json().Serialize(new{previous=previous,updated=site}));
   Save();
  }catch{
   EmployeePortal.sites[index]=previous;db.history.RemoveRange(historyCount,db.history.Count-historyCount);throw;
  }
  return new{site=site.id,message="Work site saved."};
 }
 /// <summary>
 /// Deleting archives the site rather than removing it, and deleting an archived site again just
 /// reports success. Shifts at the site are cancelled only when they are dated today or later. A
 /// shift is kept if it has a GPS punch from this site, a paid or unpaid leave day, or a photo
 /// request at this site. It is also kept if it follows a night shift, or is a night shift followed
 /// by a day off.
 /// </summary>
 private object DeleteEmployeeWorkSite(string id,Session admin){
  var site=EmployeePortal.sites.Find(x=>x.id==id);if(site==null)throw new Exception("Choose a work site.");
  if(site.archived)return new{message="Work site deleted."};
  string today=DateKey(DateTime.Today);
    // The snapshot both drives the checks and restores the list if saving fails.
    var shifts=EmployeePortal.shifts.ToArray();
    var siteShifts=shifts.Where(shift=>shift.site==site.id).GroupBy(shift=>shift.employee).ToArray();
    var employees=new HashSet<string>(siteShifts.Select(group=>group.Key));
    var punches=db.attendance.punches.Where(punch=>punch.source=="gps:"+site.id).ToLookup(punch=>punch.employee);
    var leaveDays=db.attendance.exceptions.Where(entry=>entry.kind=="paid"||entry.kind=="unpaid").ToLookup(entry=>entry.employee);
    var photos=EmployeePortal.photoRequests.Where(request=>request.site==site.id).ToLookup(request=>request.employee);
    var removable=new HashSet<EmployeeSiteShift>();
    foreach(var group in siteShifts){
     // The schedule covers the employee's shifts at every site, keeping the first shift for each
     // date.
     var schedule=shifts.Where(shift=>shift.employee==group.Key).ToLookup(shift=>shift.date).ToDictionary(shift=>shift.Key,shift=>shift.First());
     var protectedDates=new HashSet<string>(punches[group.Key].Select(punch=>punch.workDate));
     protectedDates.UnionWith(leaveDays[group.Key].Select(entry=>entry.date));
     protectedDates.UnionWith(photos[group.Key].Select(request=>request.date));
     removable.UnionWith(group.Where(shift=>{
      EmployeeSiteShift previous;
      // The neighbouring days come from `NextWorkday` walking this employee's schedule backward or
      // forward.
      string previousDate=DateKey(AttendanceMath.NextWorkday(AttendanceMath.Day(shift.date),-1,date=>schedule.TryGetValue(DateKey(date),out previous),day=>day.Off));
      bool nextOff=schedule.TryGetValue(DateKey(AttendanceMath.NextWorkday(AttendanceMath.Day(shift.date),1,date=>schedule.TryGetValue(DateKey(date),out previous),day=>day.Off)),out previous)&&previous.Off;
      return String.Compare(shift.date,today,StringComparison.Ordinal)>=0&&!protectedDates.Contains(shift.date)
       &&!(schedule.TryGetValue(previousDate,out previous)&&previous.night)&&!(shift.night&&nextOff);
     }));
    }
    int historyCount=db.history.Count;
    site.archived=true;
    EmployeePortal.shifts.RemoveAll(removable.Contains);
    Log(admin.name,"Delete work site",site.id,Json().Serialize(new{name=site.name,cancelledShifts=removable.Count}));
    try{Save();}catch{site.archived=false;EmployeePortal.shifts.Clear();EmployeePortal.shifts.AddRange(shifts);db.history.RemoveRange(historyCount,db.history.Count-historyCount);throw;}
    return new{message="Work site deleted."};
 }
 /// <summary>
 /// Creating a site may assign no one; assigning to an existing site needs at least one employee.
 /// </summary>
 private object SaveWorkSiteAssignment(EmployeeWorkSite site,Dictionary<string,object> body,string[] employees,
  Session admin,bool create) {
  if(!create && employees.Length == 0)throw new Exception("Choose active employees and a work site.");
  EmployeeSiteShift[] previous=EmployeePortal.shifts.ToArray();int historyCount=db.history.Count;
  EmployeeSiteShift[] added;
  try {
   added=employees.Length==0?new EmployeeSiteShift[0]:AssignSiteShifts(site.id,body,employees,admin.name);
   if(create){EmployeePortal.sites.Add(site);Log(admin.name,"Create employee work site",site.name,"");}
   // The site is added before saving, so a failed save removes it again along with the shift and
   // history changes.
   SaveWithEmployeeNotices(added.Select(x=>x.employee),true);
  } catch{
   if(create)EmployeePortal.sites.Remove(site);
   EmployeePortal.shifts.Clear();EmployeePortal.shifts.AddRange(previous);
   db.history.RemoveRange(historyCount,db.history.Count-historyCount);
   throw;
  }
  // Notifications go out only after a successful save, one per employee, with that employee's new
  // dates in sorted order.
  foreach(var group in added.GroupBy(x=>x.employee))
   NotifyWorkSiteAssignment(group.Key,site.name,group.Select(x=>x.date).OrderBy(date=>date).ToArray());
  return new{site=site.id,message=create?"Work site saved.":added.Length>0?"Work dates saved.":"Work dates are already saved."};
 }
}

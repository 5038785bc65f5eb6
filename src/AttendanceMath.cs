/*
 * Turns stored shifts, punches, leave and exception records into one attendance and pay row per
 * employee per day. Calculate first indexes punches and exceptions, and works out each employee's
 * paid-leave dates and their monthly carry-over through LeaveCarry. It then walks the days in the
 * range. Each day gets its schedule from a site shift or from WeekdaySchedule, and its device
 * punches are tied to a work date by PunchWorkDate. The matched in and out punches are paired, and
 * leave, deductions, approved overtime and fines are applied to the row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

static internal class AttendanceMath
{
static readonly CultureInfo inv=CultureInfo.InvariantCulture;
public static DateTime Day(string s){DateTime v;if(!DateTime.TryParseExact(s,"yyyy-MM-dd",inv,DateTimeStyles.None,out v))throw new Exception("تاریخ نامعتبر است.");return v;}
public static TimeSpan Clock(string s){TimeSpan v;if(!TimeSpan.TryParseExact(s,"hh\\:mm",inv,out v)||v.TotalHours>=24)throw new Exception("ساعت نامعتبر است.");return v;}
/// <summary>
/// Weekly days off are a comma list of DayOfWeek numbers (Sunday is 0), and an assigned shift's
/// list replaces the employee's own. Entries are matched exactly, so "5,6" marks Friday and
/// Saturday, while " 6" matches no day.
/// </summary>
public static bool Off(Employee e,DateTime d,AttendanceShift policy=null){string[]x=(policy==null?e.weekends:policy.weekends).Split(',');return x.Contains(((int)d.DayOfWeek).ToString(inv));}
/// <summary>
/// Inside the contract (start and end inclusive, an empty end is open) and not a weekly day off.
/// </summary>
public static bool IsWorkingDayInContract(Employee e,DateTime d){return d.Date>=Day(e.start)&&(e.end==""||d.Date<=Day(e.end))&&!Off(e,d);}
/// <summary>
/// The nearest date after (step 1) or before (step -1) day that scheduled accepts, searched up to a
/// year away; without one it is the adjacent date.
/// </summary>
public static DateTime NextWorkday(DateTime day,int step,Func<DateTime,bool>scheduled,Func<EmployeeSiteShift,bool>off){for(int n=1;n<=366;n++)if(scheduled(day.AddDays(n*step)))return day.AddDays(n*step);return day.AddDays(step);}
/// <summary>
/// The Windows zone id is tried first, and the IANA id is the fallback when that id is unknown. The
/// result is the date part of Tehran's current time.
/// </summary>
public static DateTime TehranToday(){TimeZoneInfo zone;try{zone=TimeZoneInfo.FindSystemTimeZoneById("Iran Standard Time");}catch(TimeZoneNotFoundException){zone=TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");}return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,zone).Date;}
/// <summary>
/// Returns null when the employee has no shift id or no shift has that id, and callers then fall
/// back to the employee's own hours.
/// </summary>
public static AttendanceShift AssignedShift(AttendanceData d,Employee e){return string.IsNullOrEmpty(e.shiftId)?null:d.shifts.Find(item=>item.id==e.shiftId);}
public static EmployeeSiteShift WeekdaySchedule(DateTime date,Employee employee,AttendanceShift policy){
var schedule=policy==null?WeekdaySchedule(date,employee.shift,employee.finish,employee.weekdayHours):WeekdaySchedule(date,policy.shift,policy.finish,policy.weekdayHours);
schedule.employee=employee.id;return schedule;
}
/// <summary>
/// Keys are DayOfWeek numbers as strings. The start and end of a weekday entry each override the
/// defaults only when non-empty, so an entry may change just one of them.
/// </summary>
public static EmployeeSiteShift WeekdaySchedule(DateTime date,string start,string end,Dictionary<string,AttendanceWorkingHours>hours){
AttendanceWorkingHours item;
if(hours!=null&&hours.TryGetValue(((int)date.DayOfWeek).ToString(inv),out item)&&item!=null){if(!string.IsNullOrEmpty(item.start))start=item.start;if(!string.IsNullOrEmpty(item.end))end=item.end;}
return new EmployeeSiteShift{date=date.ToString("yyyy-MM-dd",inv),start=start,end=end};
}
/// <summary>
/// Picks a site shift on the day before, the same day or the day after. A preset workDate, a manual
/// punch or an empty shift map returns punch.workDate unchanged, which may be "".
/// </summary>
public static string PunchWorkDate(Punch punch,DateTime time,IDictionary<string,EmployeeSiteShift>siteShifts)
{
    if(punch.workDate!=""||punch.source=="manual"||siteShifts.Count==0)return punch.workDate;
    EmployeeSiteShift best=null;double score=double.MaxValue;
    for(int offset=-1;offset<=1;offset++)
    {
        EmployeeSiteShift item;if(!siteShifts.TryGetValue(time.Date.AddDays(offset).ToString("yyyy-MM-dd",inv),out item))continue;
        DateTime start=Day(item.date).Add(Clock(item.start)),finish=Day(item.date).Add(Clock(item.end));
        // An end at or before the start is an overnight shift, and equal times count as 24 hours.
        if(finish<=start)finish=finish.AddDays(1);
        // A shift is a candidate only from 4 hours before its start to 20 hours after it.
        if(time<start.AddHours(-4)||time>=start.AddHours(20))continue;
        // "in" punches are measured to the shift start and others to its end. A punch outside the
        // shift span gets 1440 added, so any shift that contains the punch wins. Example: a
        // 22:00–06:00 shift and an out punch at 06:10 give 10+1440.
        double distance=Math.Abs((time-(punch.kind=="in"?start:finish)).TotalMinutes);
        if(time<start||time>finish)distance+=1440;
        // A strict comparison means a tie keeps the earlier offset, which is the earlier day.
        if(distance<score){best=item;score=distance;}
    }
    return best==null?"":best.date;
}
/// <summary>
/// Gives the leave carried into each month from the start of the range to its end. The result is
/// empty for annual leave, for carry turned off, or for a zero or missing quota.
/// </summary>
static Dictionary<DateTime,int>LeaveCarry(Employee employee,DateTime start,DateTime from,DateTime to,ILookup<DateTime,DateTime>paidDates)
{
var result=new Dictionary<DateTime,int>();int days=employee.paidLeaveDays??0;
if(employee.paidLeavePeriod=="annual"||!employee.carryPaidLeave||days==0)return result;
var firstMonth=new DateTime(start.Year,start.Month,1);var firstReported=new DateTime(from.Year,from.Month,1);
var month=firstReported>firstMonth?firstReported:firstMonth;
while(month>firstMonth&&paidDates.Contains(month.AddMonths(-1)))month=month.AddMonths(-1);
// The month employment starts carries nothing in.
int carried=month>firstMonth?days:0;
while(month<=to){
result[month]=carried;
// Leave uses the carried balance first, then the month's quota, and only the unused part of this
// month's quota carries forward. Example: quota 2, carried 2, used 3 leaves 1 for next month.
int overQuota=Math.Max(0,paidDates[month].Count()-carried);carried=Math.Max(0,days-overQuota);
if(month.Year==to.Year&&month.Month==to.Month)break;
month=month.AddMonths(1);}
return result;
}
public static List<AttendanceDay> Calculate(AttendanceData data,DateTime from,DateTime to,string id,DateTime now)
{
// The range is at most 366 days counted inclusively.
if(to<from||(to-from).TotalDays>365)throw new Exception("بازه گزارش حداکثر ۳۶۶ روز است.");
// Punches are loaded from the day before to the day after the range, because overnight shifts pull
// them across midnight. The upper bound is an ordinal compare of "yyyy-MM-ddTHH:mm" strings
// against a bare date, which is exclusive.
var punchFrom=from.AddDays(-1).ToString("yyyy-MM-dd",inv);var punchUntil=to.AddDays(2).ToString("yyyy-MM-dd",inv);
var rows=new List<AttendanceDay>();
var punchIndex=data.punches.Where(p=>!p.deleted&&(id==""||p.employee==id)&&string.CompareOrdinal(p.time,punchFrom)>=0&&string.CompareOrdinal(p.time,punchUntil)<0).Select(p=>new TimedAttendancePunch{p=p,t=DateTime.ParseExact(p.time,"yyyy-MM-ddTHH:mm",inv)}).GroupBy(p=>p.p.employee+"|"+p.t.ToString("yyyy-MM-dd",inv)).ToDictionary(g=>g.Key,g=>g.ToArray());
var exceptionIndex=data.exceptions.ToLookup(x=>x.date);
foreach(var e in data.employees.Where(x=>id==""||x.id==id)){
var weekdayPolicy=AssignedShift(data,e);
// ToDictionary throws if an employee has two site shifts on one date.
var siteShifts=data.employeePortal.shifts.Where(x=>x.employee==e.id).ToDictionary(x=>x.date);
var employmentStart=Day(e.start);var employmentEnd=e.end==""?DateTime.MaxValue:Day(e.end);
// Paid leave counts only inside employment and up to the end of the range, only on scheduled days
// (not a weekly day off, or with a site shift), and not on a holiday or unpaid date. Dates are
// grouped by the first day of the month.
var paidDates=data.exceptions.Where(x=>x.kind=="paid"&&(x.employee==""||x.employee==e.id)).Select(x=>x.date).Distinct().Select(Day).Where(date=>date>=employmentStart&&date<=employmentEnd&&date<=to&&(!Off(e,date,weekdayPolicy)||siteShifts.ContainsKey(date.ToString("yyyy-MM-dd",inv)))&&!exceptionIndex[date.ToString("yyyy-MM-dd",inv)].Any(x=>(x.employee==""||x.employee==e.id)&&(x.kind=="holiday"||x.kind=="unpaid"))).ToLookup(date=>new DateTime(date.Year,date.Month,1));
var annual=e.paidLeavePeriod=="annual";var quota=annual?e.annualPaidLeaveDays:e.paidLeaveDays;
var annualPaidDates=annual?paidDates.SelectMany(group=>group).ToLookup(date=>date.Year):null;
var carry=LeaveCarry(e,employmentStart,from,to,paidDates);
var leaveRequests=data.employeePortal.leave.Where(x=>x.employee==e.id&&x.status=="pending"&&(x.kind=="paid"||x.kind=="unpaid")).ToArray();
var d=from;while(d<=to){
if(d>=employmentStart&&d<=employmentEnd){
// n is the number of scheduled days in the month, and it divides the salary into a daily rate.
// Holidays are still counted.
var month=new DateTime(d.Year,d.Month,1);int n=Enumerable.Range(0,DateTime.DaysInMonth(d.Year,d.Month)).Count(x=>!Off(e,month.AddDays(x),weekdayPolicy)||siteShifts.ContainsKey(month.AddDays(x).ToString("yyyy-MM-dd",inv)));
AttendanceDay row=new AttendanceDay{employee=e.id,name=e.name,date=d.ToString("yyyy-MM-dd",inv),currency=e.currency};
var dayExceptions=exceptionIndex[row.date].Where(x=>x.employee==""||x.employee==e.id).ToArray();
EmployeeSiteShift siteShift;
siteShifts.TryGetValue(row.date,out siteShift);
// A site shift overrides a weekly day off, but a holiday exception still makes the day off.
bool off=siteShift==null&&Off(e,d,weekdayPolicy)||dayExceptions.Any(x=>x.kind=="holiday");
bool unpaid=dayExceptions.Any(x=>x.kind=="unpaid");
var aggregateDates=annual?annualPaidDates[d.Year]:paidDates[month];
// Counts the covered days up to and including d in the month or year. Example: allowance 3 and
// leave on the 3rd, 10th, 15th and 20th makes the 20th day four, which is excess and is treated as
// unpaid.
int useBefore=aggregateDates.Count(date=>date<=d);
int previousBalance;carry.TryGetValue(month,out previousBalance);
// No quota means unlimited paid leave.
int allowance=quota.HasValue?quota.Value+previousBalance:int.MaxValue;
bool coveredDay=aggregateDates.Contains(d);
bool excessDay=coveredDay&&useBefore>allowance;
bool paidDay=coveredDay&&!excessDay;
unpaid|=excessDay;
row.paidLeavePeriod=d.ToString(annual?"yyyy":"yyyy-MM",inv);
row.paidLeaveDays=quota;
row.paidLeaveCarriedIn=previousBalance;
row.paidLeaveUsed=Math.Min(useBefore,allowance);
row.paidLeaveOverQuota=Math.Max(0,useBefore-allowance);
row.paidLeaveRemaining=quota==null?(int?)null:allowance-row.paidLeaveUsed;
var schedule=siteShift??WeekdaySchedule(d,e,weekdayPolicy);var begin=d.Add(Clock(schedule.start));var end=d.Add(Clock(schedule.end));if(end<=begin)end=end.AddDays(1);
// The break is capped at one minute below the shift length, so work stays positive for the
// per-minute rate.
int breakMinutes=Math.Min(e.breakMinutes,(int)(end-begin).TotalMinutes-1);int work=(int)(end-begin).TotalMinutes-breakMinutes;
decimal daily=n==0?0:e.salary/n,perMinute=work>0?daily/work:0;
var dates=new[]{d.AddDays(-1),d,d.AddDays(1)};
TimedAttendancePunch[] punches=dates.SelectMany(date=>{TimedAttendancePunch[] found;return punchIndex.TryGetValue(e.id+"|"+date.ToString("yyyy-MM-dd",inv),out found)?found:new TimedAttendancePunch[0];}).Where(p=>{
        var workDate=PunchWorkDate(p.p,p.t,siteShifts);
        // A punch with a resolved work date must match this row. Otherwise it counts only when
        // this day has no site shift or it is manual, and it falls within 4h before to 20h after
        // the shift start.
        return workDate!=""?workDate==row.date:(siteShift==null||p.p.source=="manual")&&p.t>=begin.AddHours(-4)&&p.t<begin.AddHours(20);
    }).OrderBy(p=>p.t).ThenBy(p=>p.p.id).ToArray();
if(siteShift!=null){
// On site-shift days a GPS punch is dropped when a device punch has the same time and kind.
var devicePunches=new HashSet<string>(punches.Where(p=>p.p.source!="manual"&&!p.p.source.StartsWith("gps:",StringComparison.Ordinal)).Select(p=>p.p.time+"|"+p.p.kind));
punches=punches.Where(p=>!p.p.source.StartsWith("gps:",StringComparison.Ordinal)||!devicePunches.Contains(p.p.time+"|"+p.p.kind)).ToArray();
}
DateTime? arrival=null;int reportedMinutes=0,worked=0;DateTime? attendanceFirst=null;DateTime? attendanceLast=null;var workingSegments=new List<Tuple<DateTime,DateTime>>();bool mismatch=false;
foreach(var punch in punches)
{
if(punch.p.kind=="in")
{
// A second "in" keeps the first arrival and marks the day incomplete, and so does an "out" with no
// open arrival.
if(arrival!=null)mismatch=true;
else{
arrival=punch.t;
if(attendanceFirst==null)attendanceFirst=punch.t;
}
}
else
{
if(arrival==null)mismatch=true;else{
workingSegments.Add(Tuple.Create(arrival.Value,punch.t));
worked+=(int)(punch.t-arrival.Value).TotalMinutes;
// reportedMinutes counts only the part of each pair inside the scheduled shift, while worked
// counts the whole pair.
DateTime start=arrival.Value>begin?arrival.Value:begin,finish=punch.t<end?punch.t:end;if(finish>start)reportedMinutes+=(int)(finish-start).TotalMinutes;attendanceLast=punch.t;arrival=null;
}
}
}
if(arrival!=null)mismatch=true;
row.worked=Math.Max(0,worked-breakMinutes);int workedBeforeApprovals=reportedMinutes;reportedMinutes=Math.Max(0,reportedMinutes-breakMinutes);row.first=attendanceFirst==null?"":attendanceFirst.Value.ToString("HH:mm",inv);row.last=attendanceLast==null?"":attendanceLast.Value.ToString("HH:mm",inv);
bool shiftOpen=end>now;
// Departure grace falls back to the employee's grace. Lateness is charged only on ordinary working
// days and has no grace of its own.
int departureGrace=e.departureGrace??e.grace;row.arrivalLate=attendanceFirst==null?0:Math.Max(0,(int)(attendanceFirst.Value-begin).TotalMinutes);if(!off&&!paidDay&&!unpaid)row.late=row.arrivalLate;
int early=attendanceLast==null?0:Math.Max(0,(int)(end-attendanceLast.Value).TotalMinutes);row.shiftStart=begin;row.shiftEnd=end;row.dayOff=off;
bool hasPendingLeave=!off&&!paidDay&&!unpaid&&punches.Length==0&&leaveRequests.Any(x=>string.CompareOrdinal(x.from,row.date)<=0&&string.CompareOrdinal(x.to,row.date)>=0);
row.presence=paidDay||unpaid?"leave":attendanceFirst!=null?"present":off?"off":punches.Length>0?"incomplete":shiftOpen||hasPendingLeave?"pending":"absent";
row.status=shiftOpen?"در انتظار پایان شیفت":mismatch?"تردد ناقص":excessDay?"مرخصی خارج از سهمیه":unpaid?"مرخصی بدون حقوق":paidDay?"مرخصی با حقوق":off?"تعطیل":hasPendingLeave?"درخواست مرخصی در انتظار":punches.Length==0?"غایب":"حاضر";
// Money is computed only after the shift ends, with consistent punches and no pending leave, and
// otherwise the row keeps zero amounts.
if(!shiftOpen&&!mismatch&&!hasPendingLeave){
// Base pay divides by calendar days, while deductions use the scheduled-day rate.
row.basePay=e.salary/DateTime.DaysInMonth(d.Year,d.Month);
if(unpaid||(!off&&!paidDay&&punches.Length==0))row.deduction=daily;
else if(!off&&!paidDay){
// Example: shift 08:00–16:00, break 60 and work 420, with punches 08:30–15:50 and grace 15.
// In-shift time is 440, or 380 after the break. early is 0, excused is 10 and missing is 30, and
// all 30 minutes are late, so they are charged at the late multiplier.
row.early=Math.Max(0,early-departureGrace);int excused=Math.Min(departureGrace,early);row.missing=Math.Max(0,work-reportedMinutes-excused);int chargedLate=Math.Min(row.late,row.missing);decimal latePenalty=data.lateArrivalPenaltyMultiplier??e.penalty;row.deduction=perMinute*(chargedLate*latePenalty+(row.missing-chargedLate)*e.penalty);
}
// On off days every worked minute is overtime. Otherwise only the minutes outside the shift count,
// for example 600 worked minus 480 in the shift gives 120.
int actual=off?row.worked:Math.Max(0,worked-workedBeforeApprovals);
if(!paidDay&&!unpaid)foreach(var a in data.approvals.Where(a=>!a.revoked&&a.employee==e.id&&(a.workDate==""||a.workDate==row.date))){
DateTime open=DateTime.ParseExact(a.from,"yyyy-MM-ddTHH:mm",inv),close=DateTime.ParseExact(a.to,"yyyy-MM-ddTHH:mm",inv);int approved=0;
foreach(var segment in workingSegments)
{
DateTime start=segment.Item1>open?segment.Item1:open,finish=segment.Item2<close?segment.Item2:close;if(finish<=start)continue;int amount=(int)(finish-start).TotalMinutes;
// On working days the part of an approved window that falls inside the shift is not overtime.
if(!off){DateTime shiftStart=start>begin?start:begin,shiftFinish=finish<end?finish:end;if(shiftFinish>shiftStart)amount-=(int)(shiftFinish-shiftStart).TotalMinutes;}
approved+=Math.Max(0,amount);
}
row.extra+=Math.Min(approved,a.maxMinutes);
}
// Approved minutes are capped at actual overtime, and the rest is reported as unapproved.
row.extra=Math.Min(actual,row.extra);row.unapproved=actual-row.extra;row.overtimePay=row.extra*perMinute*e.overtime;
row.fine=dayExceptions.Where(x=>x.kind=="fine").Sum(x=>x.amount);
row.net=row.basePay+row.overtimePay-row.deduction-row.fine;}
rows.Add(row);
}
d=d.AddDays(1);
}}return rows;
}
}

// Stand-in for the Dahua NetSDK C# wrapper (NetSDKCS): only the members src/VendorSdk.cs calls.
// The "device" is the device stand-in (stubs/device/server.py) at the login's host and port, reached over
// its /_sdk/dahua/ side API: login checks the credentials there, user and card finds page through its
// records, the access-user/card services read and write them, ControlDevice opens a door and
// QueryDevState reads its door state. A device that cannot be reached or refuses gives IntPtr.Zero/false.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace NetSDKCS {
    public delegate void fDisConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);

    public static class NETClient {
        private static fDisConnectCallBack disconnected;
        private static readonly object gate = new object();
        /// <summary>Login handle to the device address and its session; find handle to the records read at its start.</summary>
        private static readonly Dictionary<long, string[]> logins = new Dictionary<long, string[]>();
        private static readonly Dictionary<long, ArrayList> finds = new Dictionary<long, ArrayList>();
        private static long nextHandle = 1;
        /// <summary>Records a find returns per DoFind call, as a device reports in nCapNum.</summary>
        private const int CapNum = 10;

        /// <summary>
        /// The callback is stored here and never invoked by this stub, so a dropped device never
        /// reports a disconnect. The real NetSDK calls this callback when a login's connection is
        /// lost.
        /// </summary>
        public static bool Init(fDisConnectCallBack cbDisConnect, IntPtr dwUser) { disconnected = cbDisConnect; return true; }
        public static void Cleanup() { disconnected = null; lock (gate) { logins.Clear(); finds.Clear(); } }

        /// <summary>Returns a login handle, or IntPtr.Zero when the device cannot be reached or refuses the account.</summary>
        public static IntPtr LoginWithHighLevelSecurity(string pchDVRIP, ushort wDVRPort, string pchUserName, string pchPassword,
            EM_LOGIN_SPAC_CAP_TYPE emSpecCap, IntPtr pCapParam, ref NET_DEVICEINFO_Ex deviceInfo) {
            string address = "http://" + pchDVRIP + ":" + wDVRPort;
            var reply = Call(address, "/_sdk/dahua/login", new Dictionary<string, object> { { "user", pchUserName }, { "password", pchPassword } });
            if (reply == null) return IntPtr.Zero;
            // Only nChanNum is set, and it comes from the reply's door count; sSerialNumber and
            // the other fields keep whatever the caller passed in. The real SDK fills in the
            // device information on login.
            deviceInfo.nChanNum = Convert.ToInt32(reply["doors"]);
            lock (gate) { long id = nextHandle++; logins[id] = new[] { address, (string)reply["session"] }; return new IntPtr(id); }
        }
        public static bool Logout(IntPtr lLoginID) {
            string[] login; lock (gate) { if (!logins.TryGetValue(lLoginID.ToInt64(), out login)) return false; logins.Remove(lLoginID.ToInt64()); }
            Call(login[0], "/_sdk/dahua/logout", new Dictionary<string, object> { { "session", login[1] } });
            return true;
        }

        public static IntPtr StartFindUserInfo(IntPtr lLoginID, ref NET_IN_USERINFO_START_FIND pstIn, ref NET_OUT_USERINFO_START_FIND pstOut, int nWaitTime) {
            int total; IntPtr find = StartFind(lLoginID, "/_sdk/dahua/users", "users", out total); pstOut.nTotalCount = total; pstOut.nCapNum = CapNum; return find;
        }
        public static bool DoFindUserInfo(IntPtr lFindHandle, ref NET_IN_USERINFO_DO_FIND pstIn, ref NET_OUT_USERINFO_DO_FIND pstOut, int nWaitTime) {
            pstOut.nRetNum = DoFind(lFindHandle, pstIn.nStartNo, Math.Min(pstIn.nCount, pstOut.nMaxNum), pstOut.pstuInfo, row => (object)User(row)); return pstOut.nRetNum >= 0;
        }
        public static bool StopFindUserInfo(IntPtr lFindHandle) { lock (gate) return finds.Remove(lFindHandle.ToInt64()); }

        public static IntPtr StartFindCardInfo(IntPtr lLoginID, ref NET_IN_CARDINFO_START_FIND pstIn, ref NET_OUT_CARDINFO_START_FIND pstOut, int nWaitTime) {
            int total; IntPtr find = StartFind(lLoginID, "/_sdk/dahua/cards", "cards", out total); pstOut.nTotalCount = total; pstOut.nCapNum = CapNum; return find;
        }
        public static bool DoFindCardInfo(IntPtr lFindHandle, ref NET_IN_CARDINFO_DO_FIND pstIn, ref NET_OUT_CARDINFO_DO_FIND pstOut, int nWaitTime) {
            pstOut.nRetNum = DoFind(lFindHandle, pstIn.nStartNo, Math.Min(pstIn.nCount, pstOut.nMaxNum), pstOut.pstuInfo, row => (object)Card(row)); return pstOut.nRetNum >= 0;
        }
        public static bool StopFindCardInfo(IntPtr lFindHandle) { lock (gate) return finds.Remove(lFindHandle.ToInt64()); }

        public static bool ControlDevice(IntPtr lLoginID, EM_CtrlType emType, IntPtr param, int waittime) {
            if (emType != EM_CtrlType.ACCESS_OPEN) return false;
            var open = (NET_CTRL_ACCESS_OPEN)Marshal.PtrToStructure(param, typeof(NET_CTRL_ACCESS_OPEN));
            return Session(lLoginID, "/_sdk/dahua/open", new Dictionary<string, object> { { "door", open.nChannelID + 1 } }) != null;
        }
        public static bool QueryDevState(IntPtr lLoginID, EM_DEVICE_STATE emType, ref object obj, Type typeName, int waittime) {
            if (emType != EM_DEVICE_STATE.DOOR_STATE || !(obj is NET_DOOR_STATUS_INFO)) return false;
            var info = (NET_DOOR_STATUS_INFO)obj;
            var reply = Session(lLoginID, "/_sdk/dahua/door", new Dictionary<string, object>());
            var locks = reply == null ? null : (ArrayList)reply["lock"];
            if (locks == null || info.nChannel < 0 || info.nChannel >= locks.Count) return false;
            info.emStateType = Convert.ToInt32(locks[info.nChannel]) == 1 ? EM_DOOR_STATE_TYPE.OPEN : EM_DOOR_STATE_TYPE.CLOSE;
            obj = info; return true;
        }

        public static bool GetOperateAccessUserService(IntPtr lLoginID, string[] userIDs, out NET_ACCESS_USER_INFO[] userInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            var reply = Session(lLoginID, "/_sdk/dahua/user/get", new Dictionary<string, object> { { "ids", userIDs } });
            userInfos = reply == null ? new NET_ACCESS_USER_INFO[0] : ((ArrayList)reply["records"]).Cast<object>().Select(User).ToArray();
            failCodes = Codes(reply); return reply != null;
        }
        public static bool GetOperateAccessCardService(IntPtr lLoginID, string[] cardNos, out NET_ACCESS_CARD_INFO[] cardInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            var reply = Session(lLoginID, "/_sdk/dahua/card/get", new Dictionary<string, object> { { "ids", cardNos } });
            cardInfos = reply == null ? new NET_ACCESS_CARD_INFO[0] : ((ArrayList)reply["records"]).Cast<object>().Select(Card).ToArray();
            failCodes = Codes(reply); return reply != null;
        }
        public static bool InsertOperateAccessUserService(IntPtr lLoginID, NET_ACCESS_USER_INFO[] userInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            var records = userInfos.Select(u => new Dictionary<string, object> { { "UserID", u.szUserID }, { "Name", u.szName }, { "NameEx", u.szNameEx }, { "UseNameEx", u.bUseNameEx },
                { "UserType", u.emUserType.ToString() }, { "Authority", u.emAuthority.ToString() }, { "Status", u.nUserStatus },
                { "Doors", (u.nDoors ?? new int[0]).Take(u.nDoorNum).ToArray() }, { "TimeSections", (u.nTimeSectionNo ?? new int[0]).Take(u.nTimeSectionNum).ToArray() },
                { "ValidBegin", Time(u.stuValidBeginTime) }, { "ValidEnd", Time(u.stuValidEndTime) },
                { "ExValid", u.bUserInfoExValid }, { "Ex2Valid", u.bUserInfoEx2Valid }, { "FloorEx2Valid", u.bFloorNoEx2Valid } }).ToArray();
            var reply = Session(lLoginID, "/_sdk/dahua/user/insert", new Dictionary<string, object> { { "records", records } });
            failCodes = Codes(reply); return reply != null && failCodes.All(c => c.emCode == EM_FAILCODE.NOERROR);
        }
        public static bool InsertOperateAccessCardService(IntPtr lLoginID, NET_ACCESS_CARD_INFO[] cardInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            var records = cardInfos.Select(c => new Dictionary<string, object> { { "CardNo", c.szCardNo }, { "UserID", c.szUserID }, { "Type", c.emType.ToString() } }).ToArray();
            var reply = Session(lLoginID, "/_sdk/dahua/card/insert", new Dictionary<string, object> { { "records", records } });
            failCodes = Codes(reply); return reply != null && failCodes.All(c => c.emCode == EM_FAILCODE.NOERROR);
        }

        private static IntPtr StartFind(IntPtr login, string path, string key, out int total) {
            var reply = Session(login, path, new Dictionary<string, object>());
            total = 0; if (reply == null) return IntPtr.Zero;
            var rows = (ArrayList)reply[key]; total = rows.Count;
            lock (gate) { long id = nextHandle++; finds[id] = rows; return new IntPtr(id); }
        }
        /// <summary>Writes up to count records from start into buffer; -1 for an unknown find handle.</summary>
        private static int DoFind(IntPtr find, int start, int count, IntPtr buffer, Func<object, object> convert) {
            ArrayList rows; lock (gate) if (!finds.TryGetValue(find.ToInt64(), out rows)) return -1;
            int n = 0;
            for (; n < Math.Min(count, CapNum) && start + n < rows.Count; n++) {
                object item = convert(rows[start + n]);
                Marshal.StructureToPtr(item, IntPtr.Add(buffer, n * Marshal.SizeOf(item.GetType())), false);
            }
            return n;
        }
        private static NET_EM_FAILCODE[] Codes(Dictionary<string, object> reply) {
            return reply == null ? new NET_EM_FAILCODE[0] : ((ArrayList)reply["codes"]).Cast<object>().Select(c => new NET_EM_FAILCODE { emCode = (EM_FAILCODE)Enum.Parse(typeof(EM_FAILCODE), (string)c) }).ToArray();
        }
        private static NET_ACCESS_USER_INFO User(object value) {
            var row = value as Dictionary<string, object>; var user = new NET_ACCESS_USER_INFO { nDoors = new int[32], nTimeSectionNo = new int[32], byReserved = new byte[64] };
            if (row == null) return user;
            user.szUserID = (string)row["UserID"]; user.szName = (string)row["Name"]; user.szNameEx = (string)row["NameEx"]; user.bUseNameEx = (bool)row["UseNameEx"];
            user.emUserType = (EM_USER_TYPE)Enum.Parse(typeof(EM_USER_TYPE), (string)row["UserType"]); user.emAuthority = (EM_ATTENDANCE_AUTHORITY)Enum.Parse(typeof(EM_ATTENDANCE_AUTHORITY), (string)row["Authority"]);
            user.nUserStatus = Convert.ToUInt32(row["Status"]);
            var doors = ((ArrayList)row["Doors"]).Cast<object>().Select(Convert.ToInt32).ToArray(); var sections = ((ArrayList)row["TimeSections"]).Cast<object>().Select(Convert.ToInt32).ToArray();
            user.nDoorNum = doors.Length; Array.Copy(doors, user.nDoors, Math.Min(32, doors.Length)); user.nTimeSectionNum = sections.Length; Array.Copy(sections, user.nTimeSectionNo, Math.Min(32, sections.Length));
            user.stuValidBeginTime = NET_TIME.FromDateTime(DateTime.ParseExact((string)row["ValidBegin"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            user.stuValidEndTime = NET_TIME.FromDateTime(DateTime.ParseExact((string)row["ValidEnd"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            user.bUserInfoExValid = (bool)row["ExValid"]; user.bUserInfoEx2Valid = (bool)row["Ex2Valid"]; user.bFloorNoEx2Valid = (bool)row["FloorEx2Valid"];
            return user;
        }
        private static NET_ACCESS_CARD_INFO Card(object value) {
            var row = value as Dictionary<string, object>; var card = new NET_ACCESS_CARD_INFO { byReserved = new byte[64] };
            if (row == null) return card;
            card.szCardNo = (string)row["CardNo"]; card.szUserID = (string)row["UserID"]; card.emType = (EM_ACCESSCTLCARD_TYPE)Enum.Parse(typeof(EM_ACCESSCTLCARD_TYPE), (string)row["Type"]);
            return card;
        }
        private static string Time(NET_TIME t) { return string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", t.dwYear, t.dwMonth, t.dwDay, t.dwHour, t.dwMinute, t.dwSecond); }

        private static Dictionary<string, object> Session(IntPtr login, string path, Dictionary<string, object> body) {
            string[] session; lock (gate) if (!logins.TryGetValue(login.ToInt64(), out session)) return null;
            body["session"] = session[1];
            return Call(session[0], path, body);
        }
        /// <summary>POSTs JSON to the device; null when it cannot be reached or refuses.</summary>
        private static Dictionary<string, object> Call(string address, string path, Dictionary<string, object> body) {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            try {
                var request = (HttpWebRequest)WebRequest.Create(address + path);
                // Every request uses this fixed 8-second timeout, and the nWaitTime and waittime
                // arguments of the public methods are ignored. The real SDK takes those arguments
                // as the wait in milliseconds.
                request.Method = "POST"; request.Proxy = null; request.Timeout = request.ReadWriteTimeout = 8000; request.ContentType = "application/json";
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            } catch (WebException ex) { if (ex.Response != null) ex.Response.Dispose(); return null; }
        }
    }

    public enum EM_LOGIN_SPAC_CAP_TYPE { TCP = 0 }
    public enum EM_FAILCODE { NOERROR = 0, UNKNOWN, NO_RECORD, INVALID_USERID }
    public enum EM_OPEN_DOOR_TYPE { REMOTE = 0 }
    public enum EM_CtrlType { ACCESS_OPEN = 0 }
    public enum EM_DEVICE_STATE { DOOR_STATE = 0 }
    public enum EM_USER_TYPE { NORMAL = 0 }
    public enum EM_ATTENDANCE_AUTHORITY { Customer = 0 }
    public enum EM_ACCESSCTLCARD_TYPE { GENERAL = 0 }
    public enum EM_DOOR_STATE_TYPE { UNKNOWN = 0, OPEN, CLOSE }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NET_DEVICEINFO_Ex {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] sSerialNumber;
        public int nChanNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] bReserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NET_IN_USERINFO_START_FIND { public uint dwSize; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szUserID; }
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_OUT_USERINFO_START_FIND { public uint dwSize; public int nTotalCount; public int nCapNum; }
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_IN_USERINFO_DO_FIND { public uint dwSize; public int nStartNo; public int nCount; }
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_OUT_USERINFO_DO_FIND { public uint dwSize; public IntPtr pstuInfo; public int nMaxNum; public int nRetNum; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NET_IN_CARDINFO_START_FIND {
        public uint dwSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szUserID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szCardNo;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_OUT_CARDINFO_START_FIND { public uint dwSize; public int nTotalCount; public int nCapNum; }
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_IN_CARDINFO_DO_FIND { public uint dwSize; public int nStartNo; public int nCount; }
    [StructLayout(LayoutKind.Sequential)]
    public struct NET_OUT_CARDINFO_DO_FIND { public uint dwSize; public IntPtr pstuInfo; public int nMaxNum; public int nRetNum; }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_TIME {
        public uint dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond;
        public static NET_TIME FromDateTime(DateTime t) {
            return new NET_TIME { dwYear = (uint)t.Year, dwMonth = (uint)t.Month, dwDay = (uint)t.Day, dwHour = (uint)t.Hour, dwMinute = (uint)t.Minute, dwSecond = (uint)t.Second };
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NET_ACCESS_USER_INFO {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szUserID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szNameEx;
        public bool bUseNameEx;
        public EM_USER_TYPE emUserType;
        public EM_ATTENDANCE_AUTHORITY emAuthority;
        public uint nUserStatus;
        public int nDoorNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public int[] nDoors;
        public int nTimeSectionNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public int[] nTimeSectionNo;
        public NET_TIME stuValidBeginTime;
        public NET_TIME stuValidEndTime;
        public bool bUserInfoExValid;
        public bool bUserInfoEx2Valid;
        public bool bFloorNoEx2Valid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] byReserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NET_ACCESS_CARD_INFO {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szCardNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szUserID;
        public EM_ACCESSCTLCARD_TYPE emType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] byReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_CTRL_ACCESS_OPEN { public uint dwSize; public int nChannelID; public IntPtr szTargetID; public EM_OPEN_DOOR_TYPE emOpenDoorType; }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_DOOR_STATUS_INFO { public uint dwSize; public int nChannel; public EM_DOOR_STATE_TYPE emStateType; }

    [StructLayout(LayoutKind.Sequential)]
    public struct NET_EM_FAILCODE { public EM_FAILCODE emCode; }
}

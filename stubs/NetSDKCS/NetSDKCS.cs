// Stand-in for the Dahua NetSDK C# wrapper (NetSDKCS): only the members src/VendorSdk.cs calls.
// It acts as an SDK that is installed but whose device never answers: Init succeeds, every login
// returns IntPtr.Zero, and every call on a login or find handle returns false with empty out arrays.
using System;
using System.Runtime.InteropServices;

namespace NetSDKCS {
    public delegate void fDisConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);

    public static class NETClient {
        private static fDisConnectCallBack disconnected;

        public static bool Init(fDisConnectCallBack cbDisConnect, IntPtr dwUser) { disconnected = cbDisConnect; return true; }
        public static void Cleanup() { disconnected = null; }

        /// <summary>Returns a login handle, or IntPtr.Zero when the device cannot be reached (always, for now).</summary>
        public static IntPtr LoginWithHighLevelSecurity(string pchDVRIP, ushort wDVRPort, string pchUserName, string pchPassword,
            EM_LOGIN_SPAC_CAP_TYPE emSpecCap, IntPtr pCapParam, ref NET_DEVICEINFO_Ex deviceInfo) {
            return IntPtr.Zero;
        }
        public static bool Logout(IntPtr lLoginID) { return false; }

        public static IntPtr StartFindUserInfo(IntPtr lLoginID, ref NET_IN_USERINFO_START_FIND pstIn, ref NET_OUT_USERINFO_START_FIND pstOut, int nWaitTime) { return IntPtr.Zero; }
        public static bool DoFindUserInfo(IntPtr lFindHandle, ref NET_IN_USERINFO_DO_FIND pstIn, ref NET_OUT_USERINFO_DO_FIND pstOut, int nWaitTime) { pstOut.nRetNum = 0; return false; }
        public static bool StopFindUserInfo(IntPtr lFindHandle) { return false; }

        public static IntPtr StartFindCardInfo(IntPtr lLoginID, ref NET_IN_CARDINFO_START_FIND pstIn, ref NET_OUT_CARDINFO_START_FIND pstOut, int nWaitTime) { return IntPtr.Zero; }
        public static bool DoFindCardInfo(IntPtr lFindHandle, ref NET_IN_CARDINFO_DO_FIND pstIn, ref NET_OUT_CARDINFO_DO_FIND pstOut, int nWaitTime) { pstOut.nRetNum = 0; return false; }
        public static bool StopFindCardInfo(IntPtr lFindHandle) { return false; }

        public static bool ControlDevice(IntPtr lLoginID, EM_CtrlType emType, IntPtr param, int waittime) { return false; }
        public static bool QueryDevState(IntPtr lLoginID, EM_DEVICE_STATE emType, ref object obj, Type typeName, int waittime) { return false; }

        public static bool GetOperateAccessUserService(IntPtr lLoginID, string[] userIDs, out NET_ACCESS_USER_INFO[] userInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            userInfos = new NET_ACCESS_USER_INFO[0]; failCodes = new NET_EM_FAILCODE[0]; return false;
        }
        public static bool GetOperateAccessCardService(IntPtr lLoginID, string[] cardNos, out NET_ACCESS_CARD_INFO[] cardInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            cardInfos = new NET_ACCESS_CARD_INFO[0]; failCodes = new NET_EM_FAILCODE[0]; return false;
        }
        public static bool InsertOperateAccessUserService(IntPtr lLoginID, NET_ACCESS_USER_INFO[] userInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            failCodes = new NET_EM_FAILCODE[0]; return false;
        }
        public static bool InsertOperateAccessCardService(IntPtr lLoginID, NET_ACCESS_CARD_INFO[] cardInfos, out NET_EM_FAILCODE[] failCodes, int nWaitTime) {
            failCodes = new NET_EM_FAILCODE[0]; return false;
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

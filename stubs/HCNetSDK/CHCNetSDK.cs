// Stand-in for the Hikvision HCNetSDK C# wrapper (ControlDoor.CHCNetSDK): only the members src/VendorSdk.cs calls.
// It acts as an SDK that is installed but whose device never answers: Init succeeds, every login
// fails with error 7 (connect to device failed), and every call on an unknown login fails with 47.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ControlDoor {
    public class CHCNetSDK {
        public const uint NET_DVR_NETWORK_FAIL_CONNECT = 7;
        public const uint NET_DVR_USERNOTEXIST = 47;

        private static readonly object gate = new object();
        private static readonly HashSet<int> sessions = new HashSet<int>();
        private static int nextUserId;
        private static uint lastError;

        public static bool NET_DVR_Init() { return true; }
        public static bool NET_DVR_Cleanup() { lock (gate) sessions.Clear(); return true; }
        public static uint NET_DVR_GetLastError() { lock (gate) return lastError; }

        /// <summary>Returns a user id of 0 or more on success, -1 on failure (see GetLastError).</summary>
        public static int NET_DVR_Login_V40(ref NET_DVR_USER_LOGIN_INFO login, ref NET_DVR_DEVICEINFO_V40 info) {
            uint error;
            if (!Connect(login, ref info, out error)) { Fail(error); return -1; }
            lock (gate) { int id = nextUserId++; sessions.Add(id); return id; }
        }
        /// <summary>
        /// The one place that reaches the device. No device is reachable yet, so this always reports
        /// NET_DVR_NETWORK_FAIL_CONNECT; on success it would fill info and set error to 0.
        /// </summary>
        private static bool Connect(NET_DVR_USER_LOGIN_INFO login, ref NET_DVR_DEVICEINFO_V40 info, out uint error) {
            error = NET_DVR_NETWORK_FAIL_CONNECT;
            return false;
        }

        public static bool NET_DVR_Logout_V30(int user) {
            lock (gate) { if (sessions.Remove(user)) return true; }
            return Fail(NET_DVR_USERNOTEXIST);
        }
        public static bool NET_DVR_ControlGateway(int user, int door, uint cmd) { return Unanswered(user); }
        public static bool NET_DVR_GetDVRConfig(int user, uint cmd, int channel, IntPtr buf, uint size, ref uint returned) { returned = 0; return Unanswered(user); }
        public static bool NET_DVR_STDXMLConfig(int user, IntPtr inStruct, IntPtr outStruct) { return Unanswered(user); }

        /// <summary>Fails with 47 for an unknown user id; a known session has no device behind it yet, so 7.</summary>
        private static bool Unanswered(int user) {
            bool known; lock (gate) known = sessions.Contains(user);
            return Fail(known ? NET_DVR_NETWORK_FAIL_CONNECT : NET_DVR_USERNOTEXIST);
        }
        /// <summary>Records error as the last error and returns false.</summary>
        private static bool Fail(uint error) { lock (gate) lastError = error; return false; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_USER_LOGIN_INFO {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)] public string sDeviceAddress;
            public byte byUseTransport;
            public ushort wPort;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string sUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string sPassword;
            [MarshalAs(UnmanagedType.I1)] public bool bUseAsynLogin;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] byRes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_DEVICEINFO_V30 {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] sSerialNumber;
            public byte byChanNum;
            public byte byDoorNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] byRes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_DEVICEINFO_V40 {
            public NET_DVR_DEVICEINFO_V30 struDeviceV30;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] byRes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_ACS_WORK_STATUS_V50 {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] byDoorLockStatus;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] byDoorStatus;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] byMagneticStatus;
            public byte byHostAntiDismantleStatus;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 127)] public byte[] byRes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_XML_CONFIG_INPUT {
            public uint dwSize;
            public IntPtr lpRequestUrl;
            public uint dwRequestUrlLen;
            public IntPtr lpInBuffer;
            public uint dwInBufferSize;
            public uint dwRecvTimeOut;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] byRes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_XML_CONFIG_OUTPUT {
            public uint dwSize;
            public IntPtr lpOutBuffer;
            public uint dwOutBufferSize;
            public uint dwReturnedXMLSize;
            public IntPtr lpStatusBuffer;
            public uint dwStatusSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] byRes;
        }
    }
}

// Stand-in for the Hikvision HCNetSDK C# wrapper (ControlDoor.CHCNetSDK): only the members src/VendorSdk.cs calls.
// The "device" is the device stand-in (stubs/device/server.py) at the login's host and port, reached over
// its /_sdk/hik/ side API: login checks the credentials there, NET_DVR_STDXMLConfig carries the tunnelled
// ISAPI request to it, NET_DVR_ControlGateway and the door-status read (2180) use its door state.
// Failures set the SDK's error codes: 1 wrong password, 7 cannot connect, 23 not supported, 29 device
// operation failed, 47 unknown login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace ControlDoor {
    public class CHCNetSDK {
        public const uint NET_DVR_PASSWORD_ERROR = 1;
        public const uint NET_DVR_NETWORK_FAIL_CONNECT = 7;
        public const uint NET_DVR_NOSUPPORT = 23;
        public const uint NET_DVR_DVROPRATEFAILED = 29;
        public const uint NET_DVR_USERNOTEXIST = 47;
        public const uint NET_DVR_GET_ACS_WORK_STATUS_V50 = 2180;

        private static readonly object gate = new object();
        /// <summary>Login id to the device address and the stand-in's session token.</summary>
        private static readonly Dictionary<int, string[]> sessions = new Dictionary<int, string[]>();
        private static int nextUserId;
        private static uint lastError;

        /// <summary>
        /// Nothing is set up here, and no other call checks that Init ran, whereas the real SDK
        /// must be initialised before other calls succeed.
        /// </summary>
        public static bool NET_DVR_Init() { return true; }
        public static bool NET_DVR_Cleanup() { lock (gate) sessions.Clear(); return true; }
        public static uint NET_DVR_GetLastError() { lock (gate) return lastError; }

        /// <summary>Returns a user id of 0 or more on success, -1 on failure (see GetLastError).</summary>
        public static int NET_DVR_Login_V40(ref NET_DVR_USER_LOGIN_INFO login, ref NET_DVR_DEVICEINFO_V40 info) {
            string address = "http://" + login.sDeviceAddress + ":" + login.wPort;
            uint error; var reply = Call(address, "/_sdk/hik/login", new Dictionary<string, object> { { "user", login.sUserName }, { "password", login.sPassword } }, out error);
            if (reply == null) { Fail(error); return -1; }
            // Only byDoorNum is filled. The serial number and the other device fields stay as they
            // were passed in, unlike the real SDK, which fills them on login.
            info.struDeviceV30.byDoorNum = Convert.ToByte(reply["doors"]);
            lock (gate) { int id = nextUserId++; sessions[id] = new[] { address, (string)reply["session"] }; lastError = 0; return id; }
        }

        public static bool NET_DVR_Logout_V30(int user) {
            string[] session;
            lock (gate) { if (!sessions.TryGetValue(user, out session)) return Fail(NET_DVR_USERNOTEXIST); sessions.Remove(user); }
            uint error; Call(session[0], "/_sdk/hik/logout", new Dictionary<string, object> { { "session", session[1] } }, out error);
            return true;
        }
        public static bool NET_DVR_ControlGateway(int user, int door, uint cmd) {
            return Session(user, "/_sdk/hik/door", new Dictionary<string, object> { { "door", door }, { "cmd", cmd } }) != null;
        }
        /// <summary>Only the access-control work status (2180) is answered: lock and magnetic state per door.</summary>
        public static bool NET_DVR_GetDVRConfig(int user, uint cmd, int channel, IntPtr buf, uint size, ref uint returned) {
            returned = 0;
            if (cmd != NET_DVR_GET_ACS_WORK_STATUS_V50) return Fail(NET_DVR_NOSUPPORT);
            var reply = Session(user, "/_sdk/hik/status", new Dictionary<string, object>());
            if (reply == null) return false;
            var status = (NET_DVR_ACS_WORK_STATUS_V50)Marshal.PtrToStructure(buf, typeof(NET_DVR_ACS_WORK_STATUS_V50));
            // byDoorStatus is left all zeros, while the real SDK reports each door's state there.
            status.byDoorLockStatus = new byte[256]; status.byMagneticStatus = new byte[256]; status.byDoorStatus = new byte[256]; status.byRes = new byte[127];
            var locks = (System.Collections.ArrayList)reply["lock"]; var magnetic = (System.Collections.ArrayList)reply["magnetic"];
            for (int i = 0; i < locks.Count; i++) { status.byDoorLockStatus[i] = Convert.ToByte(locks[i]); status.byMagneticStatus[i] = Convert.ToByte(magnetic[i]); }
            status.byHostAntiDismantleStatus = Convert.ToByte(reply["tamper"]);
            Marshal.StructureToPtr(status, buf, false); returned = (uint)Marshal.SizeOf(typeof(NET_DVR_ACS_WORK_STATUS_V50));
            return true;
        }
        /// <summary>
        /// The ISAPI request "METHOD /ISAPI/..." and its body go to the device; its reply body fills the
        /// output buffer (dwReturnedXMLSize is the full length even when the buffer is smaller). A path the
        /// device does not know fails with 23; a refused request fails with 29 and its reply in the status buffer.
        /// </summary>
        public static bool NET_DVR_STDXMLConfig(int user, IntPtr inStruct, IntPtr outStruct) {
            var input = (NET_DVR_XML_CONFIG_INPUT)Marshal.PtrToStructure(inStruct, typeof(NET_DVR_XML_CONFIG_INPUT));
            var output = (NET_DVR_XML_CONFIG_OUTPUT)Marshal.PtrToStructure(outStruct, typeof(NET_DVR_XML_CONFIG_OUTPUT));
            byte[] url = new byte[input.dwRequestUrlLen], body = new byte[input.dwInBufferSize];
            Marshal.Copy(input.lpRequestUrl, url, 0, url.Length); if (body.Length > 0) Marshal.Copy(input.lpInBuffer, body, 0, body.Length);
            // dwRecvTimeOut is ignored, and every request uses the fixed 10 second timeout set in
            // Call, whereas the real SDK takes it as the receive timeout.
            var reply = Session(user, "/_sdk/hik/isapi", new Dictionary<string, object> { { "request", Encoding.ASCII.GetString(url) }, { "body", Encoding.UTF8.GetString(body) } });
            if (reply == null) return false;
            int code = Convert.ToInt32(reply["status"]); byte[] answer = Encoding.UTF8.GetBytes((string)reply["body"]);
            if (code == 404) return Fail(NET_DVR_NOSUPPORT);
            if (code < 200 || code >= 300) {
                if (output.lpStatusBuffer != IntPtr.Zero && output.dwStatusSize > 0) { var text = new byte[output.dwStatusSize]; Array.Copy(answer, text, Math.Min(answer.Length, text.Length - 1)); Marshal.Copy(text, 0, output.lpStatusBuffer, text.Length); }
                return Fail(NET_DVR_DVROPRATEFAILED);
            }
            Marshal.Copy(answer, 0, output.lpOutBuffer, (int)Math.Min(answer.Length, output.dwOutBufferSize));
            output.dwReturnedXMLSize = (uint)answer.Length;
            Marshal.StructureToPtr(output, outStruct, false);
            lock (gate) lastError = 0;
            return true;
        }

        /// <summary>A call on a login: 47 for an unknown user id, else the device's answer or error.</summary>
        private static Dictionary<string, object> Session(int user, string path, Dictionary<string, object> body) {
            string[] session;
            lock (gate) if (!sessions.TryGetValue(user, out session)) { Fail(NET_DVR_USERNOTEXIST); return null; }
            body["session"] = session[1]; uint error;
            var reply = Call(session[0], path, body, out error);
            if (reply == null) Fail(error); else lock (gate) lastError = 0;
            return reply;
        }
        /// <summary>POSTs JSON to the device; null with the SDK error code when it cannot be reached or refuses.</summary>
        private static Dictionary<string, object> Call(string address, string path, Dictionary<string, object> body, out uint error) {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            try {
                var request = (HttpWebRequest)WebRequest.Create(address + path);
                request.Method = "POST"; request.Proxy = null; request.Timeout = request.ReadWriteTimeout = 10000; request.ContentType = "application/json";
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) { error = 0; return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); }
            } catch (WebException ex) {
                error = NET_DVR_NETWORK_FAIL_CONNECT;
                var response = ex.Response as HttpWebResponse;
                if (response != null) using (response) using (var reader = new StreamReader(response.GetResponseStream())) {
                    try { error = Convert.ToUInt32(json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd())["error"]); } catch (Exception) { error = NET_DVR_NOSUPPORT; }
                }
                return null;
            }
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

/*
 * Runs a GymServer inside the test process and drives it the way the dashboard does. Send builds a
 * loopback HTTP request carrying the server key and a cookie jar, and updates that jar from every
 * Set-Cookie reply. Licensed, Call and Field use reflection to reach non-public members directly,
 * under the server's gate lock. StubProcess launches a Python script on a free port and returns
 * only after the script prints its first line. VendorServices points the services environment
 * variable at such a script for one test and clears it on dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

// The tests share process-wide state (BRARANIX_SERVICES, ports), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A GymServer in this process, joined as Program.Main joins it, reached over HTTP with the
/// dashboard key and cookies. Licensed work starts behind the licence check: Licensed runs what
/// Operation runs once RequireStudioLicense has passed.
/// </summary>
sealed class TestServer : IDisposable
{
    public readonly GymServer Server; public readonly int Port; public readonly string Data;
    /// <summary>
    /// Cookie jar in the form "name=value; name=value", which Send rewrites from replies; while it
    /// is empty, no Cookie header is sent.
    /// </summary>
    public string Cookies = "";
    /// <summary>
    /// Three folders above the build output; StubProcess looks for the stubs folder here, and
    /// GetFullPath resolves the .. segments.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
    public static readonly string Web = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");

    public TestServer(bool demo = false, string data = null)
    {
        // Each server gets its own free port and, unless a folder is passed in, a new random temp
        // folder, so tests never share data by accident.
        Port = FreePort(); Data = data ?? NewFolder();
        Server = new GymServer(Web, Data, Port, demo);
    }

    public static string NewFolder() { return Path.Combine(Path.GetTempPath(), "braranix-test-" + Guid.NewGuid().ToString("N")); }
    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read back and released before the
    /// server binds it.
    /// </summary>
    public static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
    public static Dictionary<string, object> Json(string text) { return GymServer.Json().Deserialize<Dictionary<string, object>>(text); }
    public static Dictionary<string, object> Body(object value) { return Json(GymServer.Json().Serialize(value)); }
    /// <summary>
    /// Builds a new session on every read, so a caller that changes it never affects another test.
    /// </summary>
    public static Session Admin { get { return new Session { name = "admin", role = "admin", expires = DateTime.MaxValue }; } }

    /// <summary>
    /// Sends one HTTP request the way the dashboard does and keeps the cookies it sets.
    /// </summary>
    public Response Send(string method, string path, object body = null, bool key = true)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
        // Redirects are not followed, so tests see the 3xx status themselves; clearing the proxy
        // sends loopback requests directly.
        request.Method = method; request.AllowAutoRedirect = false; request.Proxy = null;
        if (key) request.Headers["X-Gym-Key"] = Server.Key;
        if (Cookies != "") request.Headers["Cookie"] = Cookies;
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body as string ?? GymServer.Json().Serialize(body));
            request.ContentType = "application/json"; request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        // HttpWebRequest throws on 4xx and 5xx statuses; the filter catches only failures that
        // carry a response, so error statuses come back like successes while connection failures
        // still throw.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException error) when (error.Response != null) { response = (HttpWebResponse)error.Response; }
        using (response)
        using (var buffer = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(buffer);
            foreach (string header in response.Headers.GetValues("Set-Cookie") ?? new string[0])
            {
                string pair = header.Split(';')[0]; string name = pair.Split('=')[0];
                // Removes any cookie with the same name so that the new value replaces it: the jar
                // "a=1; b=2" and the header "a=3; Path=/" give "b=2; a=3".
                var kept = Cookies.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries).Where(c => c.Split('=')[0] != name);
                // A Max-Age=0 header deletes the cookie, because it was removed above and is not
                // added back.
                if (!header.Contains("Max-Age=0")) kept = kept.Concat(new[] { pair });
                Cookies = string.Join("; ", kept);
            }
            return new Response { Status = (int)response.StatusCode, Bytes = buffer.ToArray(), Headers = response.Headers };
        }
    }

    public Response Post(string path, object body) { return Send("POST", path, body ?? new { }); }

    /// <summary>
    /// Behind the licence check: what Operation runs after RequireStudioLicense, under gate.
    /// </summary>
    public object Licensed(string path, object body, Session user = null)
    {
        // A dictionary body passes through unchanged; anything else, including null, is converted
        // to one by Body.
        user = user ?? Admin; var data = body as Dictionary<string, object> ?? Body(body ?? new { });
        lock (Field<object>("gate"))
        {
            if (path.StartsWith("/api/attendance/")) return Call<object>("AttendanceOperation", path, data, user);
            // The flag is cleared before and after the call, even when the call throws, so a
            // reused session never carries authorization from an earlier path.
            user.pagePermissionAuthorized = false;
            try { user.pagePermissionAuthorized = Call<bool>("AuthorizePageOperation", path, user); return Call<object>("OperationCore", path, data, user); }
            finally { user.pagePermissionAuthorized = false; }
        }
    }

    /// <summary>
    /// The JSON the dashboard would receive for a licensed reply.
    /// </summary>
    public Dictionary<string, object> LicensedJson(string path, object body, Session user = null) { return Json(GymServer.Json().Serialize(Licensed(path, body, user))); }

    public T Call<T>(string name, params object[] args)
    {
        // Takes the first member with that name and argument count; overloads with the same count
        // are not told apart.
        var method = typeof(GymServer).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).First(m => m.Name == name && m.GetParameters().Length == args.Length);
        // Rethrows the inner exception with its original stack, so tests see the real exception
        // type instead of TargetInvocationException.
        try { return (T)method.Invoke(method.IsStatic ? null : Server, args); }
        catch (TargetInvocationException error) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
    }

    public T Field<T>(string name) { return (T)typeof(GymServer).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Server); }
    public Store Db { get { return Field<Store>("db"); } }

    /// <summary>
    /// Stops the server before deleting its folder; an IOException from files still in use is
    /// ignored, and the folder is left behind.
    /// </summary>
    public void Dispose() { Server.Dispose(); try { Directory.Delete(Data, true); } catch (IOException) { } }
}

sealed class Response
{
    public int Status; public byte[] Bytes; public WebHeaderCollection Headers;
    public string Text { get { return Encoding.UTF8.GetString(Bytes); } }
    public Dictionary<string, object> Json { get { return TestServer.Json(Text); } }
}

/// <summary>
/// A stand-in server from stubs/ started for a test: python3 stubs/&lt;script&gt; --port N [args].
/// </summary>
sealed class StubProcess : IDisposable
{
    readonly Process process; public readonly int Port;
    public string Address { get { return "http://127.0.0.1:" + Port; } }

    public StubProcess(string script, params string[] args)
    {
        Port = TestServer.FreePort();
        var start = new ProcessStartInfo("python3", "\"" + Path.Combine(TestServer.Root, "stubs", script) + "\" --port " + Port + " " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        process = Process.Start(start);
        // Blocks until the script writes its first line, which is taken as the sign that it is
        // ready; null means its output closed, so stderr supplies the error message.
        string line = process.StandardOutput.ReadLine();
        if (line == null) throw new Exception("Stand-in " + script + " did not start: " + process.StandardError.ReadToEnd());
    }

    public string Get(string path) { using (var client = new WebClient()) return client.DownloadString(Address + path); }

    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.WaitForExit(5000); }
}

/// <summary>
/// Points BRARANIX_SERVICES at the vendor-services stand-in for one test.
/// </summary>
sealed class VendorServices : IDisposable
{
    public readonly StubProcess Stub;
    /// <summary>
    /// The variable is set only after the script has answered, so code that reads it finds a
    /// running server.
    /// </summary>
    public VendorServices(params string[] args) { Stub = new StubProcess("vendor-services/server.py", args); Environment.SetEnvironmentVariable("BRARANIX_SERVICES", Stub.Address); }
    public string Get(string path) { return Stub.Get(path); }
    public void Dispose() { Environment.SetEnvironmentVariable("BRARANIX_SERVICES", null); Stub.Dispose(); }
}

/*
 * Starts the built executable under mono as its own console process, on a free port and in a fresh
 * data folder, and checks the JSON from /api/info over HTTP. Start waits until the process prints
 * its listening line, and only then can GetJson reach it. Dispose kills the process, waits up to
 * five seconds for it to exit and deletes the data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;

public class ProgramStartTests
{
    [Fact]
    public void ConsoleStartAnswersInfo()
    {
        using (var app = ConsoleApp.Start())
        {
            var info = app.GetJson("/api/info");
            Assert.Equal(false, info["demo"]);
            Assert.Equal(true, info["needsSetup"]);
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(3), info["version"]);
        }
    }

    [Fact]
    public void DemoStartReportsDemo()
    {
        using (var app = ConsoleApp.Start("--demo"))
            Assert.Equal(true, app.GetJson("/api/info")["demo"]);
    }
}

/// <summary>
/// The program started as its README says: mono BraranixTime.exe --console --data DIR --port N.
/// </summary>
sealed class ConsoleApp : IDisposable
{
    readonly Process process; public readonly int Port; public readonly string Data;

    ConsoleApp(Process process, int port, string data) { this.process = process; Port = port; Data = data; }

    public static ConsoleApp Start(params string[] flags)
    {
        int port = TestServer.FreePort(); string data = TestServer.NewFolder();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BraranixTime.exe");
        // Any flags are joined with single spaces and added unquoted after the port. Output is
        // redirected so that the first line can be read and stderr can be shown on failure.
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" --console --data \"" + data + "\" --port " + port + " " + string.Join(" ", flags)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        var process = Process.Start(start);
        // Only the first stdout line is read. ReadLine blocks until the process writes a line, and
        // returns null if the process closes stdout without writing one.
        string line = process.StandardOutput.ReadLine();
        // Kill throws on a process that has already exited, so it is only called while the process
        // is still running.
        if (line == null || !line.Contains("listening on port " + port)) { if (!process.HasExited) process.Kill(); throw new Exception("No listening line: " + line + process.StandardError.ReadToEnd()); }
        return new ConsoleApp(process, port, data);
    }

    public Dictionary<string, object> GetJson(string path)
    {
        // JavaScriptSerializer turns JSON true and false into boxed bools, so callers compare them
        // with Assert.Equal(true, ...).
        using (var client = new WebClient()) return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.DownloadString("http://127.0.0.1:" + Port + path));
    }

    /// <summary>
    /// Kill throws InvalidOperationException once the process has exited, so that case is ignored.
    /// A folder that cannot be deleted is left behind rather than failing the run.
    /// </summary>
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.WaitForExit(5000); try { Directory.Delete(Data, true); } catch (IOException) { } }
}

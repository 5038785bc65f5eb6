/*
 * Reads command-line switches and starts the application in one of three modes: an SDK self-test
 * that writes serialized results to a given file, a console-hosted server that runs until an exit
 * signal fires, or the desktop window. Any exception during startup is shown in a message box.
 * Also declares a license exception and plain holders for import-preview data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

internal class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // Makes relative paths resolve against the executable's folder rather than the launch
            // directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            int sdkTest = Array.IndexOf(args, "--sdk-self-test");
            // The output path is the argument after the switch; if it is missing, the resulting
            // exception reaches the message box.
            if (sdkTest >= 0) { File.WriteAllText(args[sdkTest + 1], GymServer.Json().Serialize(VendorSdk.SelfTest())); VendorSdk.Cleanup(); return; }
            bool demo = args.Contains("--demo"), console = args.Contains("--console");
            // Demo runs use a separate "demo" folder, so their data stays apart from real data.
            int port = 8816; string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRARANIX Attendance", demo ? "demo" : "data");
            // Stopping one short of the end guarantees i + 1 exists; later repeats override
            // earlier ones, and a non-numeric port throws.
            for (int i = 0; i < args.Length - 1; i++) { if (args[i] == "--port") port = int.Parse(args[i + 1]); if (args[i] == "--data") root = args[i + 1]; }
            string web = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");
            // If ReuseExisting returns true, nothing new starts; otherwise the server is disposed
            // once the signal fires.
            if (console) { if (GymDesktop.ReuseExisting(port, demo)) return; using (var server = new GymServer(web, root, port, demo)) { server.StartAttendanceAbsenceMonitoring(); Console.WriteLine("BRARANIX Attendance listening on port " + port); using (var exit = GymDesktop.InstallerExitSignal()) exit.WaitOne(); } }
            else GymDesktop.Run(web, root, port, demo);
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "BRARANIX Attendance"); }
    }
}

internal sealed class StudioLicenseRequiredException : Exception
{
    public StudioLicenseRequiredException() : base("Activate a valid license from BRARANIX License Studio on this computer to use the application.") { }
}

/// <summary>
/// Fields start as empty strings, never null.
/// </summary>
internal class ImportCandidate { public string id = "", name = "", card = "", start = "", end = ""; public ImportCandidate() { } }
internal class ImportPreview { public string user; public string device; public DateTime expires; public List<ImportCandidate> rows; public ImportPreview() { } }

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DraleLio.Utils.Files;

namespace DraleLio.Tests
{
    /// <summary>
    /// The updater installed the way its users have it, in a temporary root:
    /// ROOT/TelneTec/TelneTec-v1.0.0 (the exe, its DLLs and config/) and ROOT/TelneTec/Current
    /// linked to it. The logger's default folder is the lower-cased config path, outside the
    /// version folder.
    /// </summary>
    internal sealed class UpdaterInstall : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dlt" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string AppDir => Path.Combine(Root, "TelneTec");
        public string Current => Path.Combine(AppDir, "Current");
        public string ConfigDir => Path.Combine(Current, "config");
        public string LogFile => Path.Combine(ConfigDir.ToLower(), "logs", "dralelio_updater", "updater.log");

        public UpdaterInstall(int cappCentralPort)
        {
            var versionDir = Path.Combine(AppDir, "TelneTec-v1.0.0");
            var buildDir = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(versionDir);
            foreach (var file in Directory.GetFiles(buildDir).Where(f => f.EndsWith(".dll") || f.Contains("TelneTecUpdater.exe")))
                File.Copy(file, Path.Combine(versionDir, Path.GetFileName(file)));
            DirectoryOperations.CopyFiles(Path.Combine(buildDir, "config"), Path.Combine(versionDir, "config"), true, false, 60);
            var cfg = Path.Combine(versionDir, "config", "default", "default_linux.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("18080", cappCentralPort.ToString()));
            JunctionPoints.Create(Current, versionDir, false);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the installed updater from Current, as its users do.</summary>
        public Process Start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Current, "TelneTecUpdater.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Root
            };
            return Process.Start(psi);
        }

        public string Log() => File.Exists(LogFile) ? FileOperations.SlurpFile(LogFile) : "";

        /// <summary>Waits until the log holds the text, or fails after the timeout.</summary>
        public void WaitForLog(string text, int timeoutMillis = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!Log().Contains(text))
            {
                if (sw.ElapsedMilliseconds > timeoutMillis)
                    throw new TimeoutException("Log has no \"" + text + "\":\n" + Log());
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}

/*
 * The constructor prepares everything under Dir first: the served files, the source file, a system
 * user with SSH keys, and the sshd config. It starts the three server processes only after that,
 * because their command lines and sshd's config point at those files. Serve returns each process
 * only after its port accepts a TCP connection, so tests can connect right away. Url and User give
 * tests the address and login per scheme. Dispose stops the processes, removes the user and
 * deletes the folder, ignoring a failure in each step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>
    /// Real HTTP (python3 http.server), FTP (pyftpdlib) and SFTP (a private sshd) servers on
    /// 127.0.0.1 and free ports, all serving one folder. The SFTP login is a system user made
    /// for this run (password and key), whose login folder is the temp folder; it is removed again.
    /// </summary>
    public sealed class LocalServers : IDisposable
    {
        public const string FtpUser = "tester", Pwd = "secret";
        /// <summary>
        /// An eight-hex-digit random suffix keeps the folder and the user name distinct from run to
        /// run.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dlsrv" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string SftpUser = "dlt" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The ports are fixed when the fixture is built and appear both in the server command
        /// lines and in every URL Url returns.
        /// </summary>
        public readonly int HttpPort = UpdaterInstall.FreePort(), FtpPort = UpdaterInstall.FreePort(), SftpPort = UpdaterInstall.FreePort();
        public string Files => Path.Combine(Dir, "files");
        /// <summary>
        /// The private key text of the generated "id" key pair, for key logins.
        /// </summary>
        public string Key { get; }
        /// <summary>A local file holding "line\n", for uploads and appends.</summary>
        public string Source => Path.Combine(Dir, "src.txt");
        private readonly Process[] _servers;

        public LocalServers()
        {
            Directory.CreateDirectory(Files);
            File.WriteAllBytes(Path.Combine(Files, "file.bin"), Guid.NewGuid().ToByteArray());
            File.WriteAllText(Source, "line\n");
            // The chained commands stop at the first failure, and Sh then throws. -M makes no home
            // folder because Dir already serves as the login folder. Files is given to the new
            // user so SFTP can write there, and the public key becomes authorized_keys so the
            // private key in Key can log in. These commands need rights to add users.
            Sh($"useradd -M -d {Dir} -s /usr/sbin/nologin {SftpUser} && echo {SftpUser}:{Pwd} | chpasswd && chown {SftpUser} {Files} && mkdir -p /run/sshd"
                + $" && ssh-keygen -q -t ed25519 -N '' -f {Dir}/hostkey && ssh-keygen -q -t ed25519 -N '' -f {Dir}/id && cp {Dir}/id.pub {Dir}/authorized_keys");
            Key = File.ReadAllText(Path.Combine(Dir, "id"));
            // StrictModes no stops sshd from rejecting the key files over their ownership or
            // modes; UsePAM no with PasswordAuthentication yes has sshd check the chpasswd
            // password itself; internal-sftp serves SFTP inside sshd.
            File.WriteAllText(Path.Combine(Dir, "sshd_config"), $"Port {SftpPort}\nListenAddress 127.0.0.1\nHostKey {Dir}/hostkey\nPidFile {Dir}/sshd.pid\n"
                + $"PasswordAuthentication yes\nKbdInteractiveAuthentication no\nUsePAM no\nStrictModes no\nAuthorizedKeysFile {Dir}/authorized_keys\nSubsystem sftp internal-sftp\n");
            _servers = new[]
            {
                Serve("http", $"/usr/bin/python3 -m http.server {HttpPort} --bind 127.0.0.1 --directory {Files}", HttpPort),
                Serve("ftp", $"/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p {FtpPort} -d {Files} -w --username={FtpUser} --password={Pwd}", FtpPort),
                Serve("sftp", $"/usr/sbin/sshd -D -e -f {Dir}/sshd_config", SftpPort)
            };
        }

        /// <summary>The URL of a name in the served folder, in the form the code expects for the scheme.</summary>
        public string Url(string scheme, string name)
        {
            // HTTP and FTP serve Files as their root, so only the name follows the port.
            if (scheme == "http") return $"http://127.0.0.1:{HttpPort}/{name}";
            if (scheme == "ftp") return $"ftp://127.0.0.1:{FtpPort}/{name}";
            // The SFTP login folder is Dir, not Files, so the URL carries Files' absolute path
            // after the port.
            return $"sftp://127.0.0.1:{SftpPort}{Files}/{name}";
        }

        /// <summary>
        /// HTTP needs no login, so its user is null.
        /// </summary>
        public string User(string scheme) => scheme == "ftp" ? FtpUser : scheme == "sftp" ? SftpUser : null;

        private Process Serve(string name, string command, int port)
        {
            // exec replaces the shell with the server, so Kill in Dispose stops the server itself;
            // its output goes to a per-server log in Dir.
            var proc = Process.Start(new ProcessStartInfo("sh", $"-c \"exec {command} > {Dir}/{name}.log 2>&1\"") { UseShellExecute = false });
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // Polls every 50 ms; once 10 seconds pass or the process exits, the filter no
                // longer matches and the SocketException fails the fixture instead of the loop
                // spinning forever.
                try { using (new TcpClient("127.0.0.1", port)) return proc; }
                catch (SocketException) when (sw.ElapsedMilliseconds < 10000 && !proc.HasExited) { Thread.Sleep(50); }
            }
        }

        private static void Sh(string command)
        {
            using (var proc = Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Reading stderr to the end before WaitForExit keeps the child from blocking on a
                // full pipe.
                var err = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                if (proc.ExitCode != 0)
                    throw new InvalidOperationException(command + ": " + err);
            }
        }

        public void Dispose()
        {
            foreach (var proc in _servers)
            {
                // Each process gets its own try, so one failure doesn't skip killing the others or
                // the cleanup below.
                try { proc.Kill(); proc.WaitForExit(5000); } catch { }
            }
            try { Sh("userdel " + SftpUser); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    /// <summary>
    /// Ties the collection name used by FileTransferTests to one shared LocalServers instance.
    /// </summary>
    [CollectionDefinition("LocalServers")]
    public class LocalServersCollection : ICollectionFixture<LocalServers>
    {
    }
}

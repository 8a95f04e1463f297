/*
 * Wraps an SSH.NET SftpClient. The constructor parses an sftp URL with optional bracketed options,
 * picks password and/or private-key authentication, and connects at once. The other methods
 * forward to the connected client. When the URL is blank no client is created, and they do nothing
 * or return null or false. Dispose releases the key buffer, key file, auth methods and client,
 * which the instance owns for its whole life.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraleLio.Utils.TypeExtensions;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace DraleLio.Admin.Updaters.TelneTec
{
    /// <summary>Helper class for managing processing folders and files with SFTP</summary>
    public class UpSftpClient : IDisposable
    {
        private SftpClient client;
        /// <summary>
        /// Holds the private key text as UTF-8 bytes for PrivateKeyFile; it is kept as a field so
        /// Dispose can release it.
        /// </summary>
        private MemoryStream buf;
        private PrivateKeyFile pkf;
        private ConnectionInfo ci;
        private PasswordAuthenticationMethod pam;
        private PrivateKeyAuthenticationMethod pkam;

        public UpSftpClient(string sftpUrl, string username, string pwd, string privateKey)
        {
            this.SetClient(sftpUrl, username, pwd, privateKey);
        }


        public string SftpDomain { get; private set; }

        public string SftpUrl { get; private set; }

        public string SftpUrlPath { get; private set; }



        public IEnumerable<ISftpFile> ListDirectory(string path)
        {
            return client?.ListDirectory(path, null);
        }



        public void CreateDirectory(string path)
        {
            client?.CreateDirectory(path);
        }



        public void DownloadFile(string path, Stream fileStream)
        {
            client?.DownloadFile(path, fileStream, null);
        }



        public DateTime? GetFileTime(string path, bool toUtc = false)
        {
            if (!toUtc)
            {
                // Without toUtc, the remote time is converted to the local time zone.
                return client?.GetLastWriteTime(path).ToLocalTime();
            }
            return client?.GetLastWriteTimeUtc(path);
        }



        /// <summary>
        /// With requireDir, the parent folder must already exist remotely; the false passed on
        /// means an existing remote file isn't overwritten.
        /// </summary>
        public void UploadFile(Stream stream, string path, bool requireDir)
        {
            if (requireDir && !Exists(Path.GetDirectoryName(path)))
            {
                throw new ArgumentException("Directory does not exist");
            }
            client?.UploadFile(stream, path, false);
        }



        public void AppendFile(string path, string contents, bool requireDir)
        {
            if (requireDir && !Exists(Path.GetDirectoryName(path)))
            {
                throw new ArgumentException("Directory does not exist");
            }
            client?.AppendAllText(path, contents);
        }



        public void DeleteFile(string path)
        {
            client?.Delete(path);
        }



        public bool Exists(string path)
        {
            return client?.Exists(path) ?? false;
        }



        /// <summary>
        /// Accepts host[:port][/path] with an optional sftp: prefix and an optional [opt,...] block
        /// before the host. Given a password, it serves by default both for password login and as
        /// the key's passphrase. pwdforuseronly drops the passphrase, and pwdforkeyonly drops
        /// password login. Without a password both are off, so a private key is required.
        /// </summary>
        private void SetClient(string sftpUrl, string username, string pwd, string privateKey)
        {
            if (sftpUrl.IsNullOrWhitespace()) return;

            sftpUrl = sftpUrl.Replace("\\", "/").TrimStart();

            // Parsing runs on a lowercase copy; the original casing is recovered later by taking
            // the same number of trailing characters from sftpUrl.
            string tUrl = sftpUrl.ToLower();

            if (tUrl.StartsWith("sftp:/"))
            {
                tUrl = tUrl.Substring(5);

                while (tUrl.StartsWith("/") && tUrl.Length > 0)
                {
                    tUrl = tUrl.Substring(1).TrimStart();
                }

                if (tUrl.IsNullOrWhitespace()) return;
            }


            // Check if there were options set on the SFTP url
            bool useCommandArgs = pwd.IsNotWhite();
            bool bNoKeyPassphrase = !useCommandArgs;
            bool bNoPasswordAuth = !useCommandArgs;
            if (tUrl.StartsWith("["))
            {
                int nCloseAt = tUrl.IndexOf("]");
                // An empty [] block is simply removed.
                if (nCloseAt == 1)
                {
                    tUrl = tUrl.Substring(2);
                }
                else if (nCloseAt > 0)
                {
                    string[] opts = tUrl.Substring(1, nCloseAt - 1).Split(',').Select(p => p.ToCleanLower()).ToArray();
                    tUrl = tUrl.Substring(nCloseAt + 1).TrimStart();

                    if (useCommandArgs)
                    {
                        if (opts.Any(p => p == "pwdforuseronly")) { bNoKeyPassphrase = true; }
                        if (opts.Any(p => p == "pwdforkeyonly")) { bNoPasswordAuth = true; }
                    }
                }
            }


            if (bNoKeyPassphrase && bNoPasswordAuth && privateKey.IsNullOrWhitespace())
            {
                throw new Exception("Password and/or private key must be provided for SFTP");
            }


            if (tUrl.Length < sftpUrl.Length)
            {
                sftpUrl = sftpUrl.Substring(sftpUrl.Length - tUrl.Length);
            }

            if (sftpUrl.EndsWith("/"))
            {
                sftpUrl = sftpUrl.Remove(sftpUrl.Length - 1);
            }

            SftpUrl = sftpUrl;


            int nFirstSlashPos = sftpUrl.IndexOf('/');
            // Continuing the example: SftpDomain is Host.com:2222, the connection goes to Host.com
            // on port 2222, and SftpUrlPath is /Drop.
            SftpDomain = nFirstSlashPos > 0 ? sftpUrl.Substring(0, nFirstSlashPos) : sftpUrl;

            int nPort = 22;
            string domainName = nFirstSlashPos < 0 ? sftpUrl : sftpUrl.Substring(0, nFirstSlashPos);

            // A port is taken only when there is exactly one colon followed by a number from 1 to
            // 65535; otherwise the colon stays in the host name and port 22 is used.
            if (domainName.Contains(":"))
            {
                var parts = domainName.Split(new[] { ':' });
                if (parts.Length == 2 && int.TryParse(parts[1], out int port) && port > 0 && port <= 65535)
                {
                    domainName = parts[0].Trim();
                    nPort = port;
                }
            }

            SftpUrlPath = nFirstSlashPos < 0 ? "/" : sftpUrl.Substring(nFirstSlashPos);


            if (!bNoPasswordAuth)
            {
                pam = new PasswordAuthenticationMethod(username, pwd);
            }


            if (privateKey.IsNotWhite())
            {
                this.buf = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(privateKey));
                if (bNoKeyPassphrase)
                {
                    // No passphrase required
                    pkf = new PrivateKeyFile(this.buf);
                }
                else
                {
                    // Use given passphrase
                    pkf = new PrivateKeyFile(this.buf, pwd);
                }
                pkam = new PrivateKeyAuthenticationMethod(username, pkf);
            }


            // Builds the connection with whichever authentication methods were created, passing
            // both when both exist.
            if (pkam == null)
            {
                ci = new ConnectionInfo(domainName, nPort, username, pam);
            }
            else if (pam == null)
            {
                ci = new ConnectionInfo(domainName, nPort, username, pkam);
            }
            else
            {
                ci = new ConnectionInfo(domainName, nPort, username, pam, pkam);
            }

            this.client = new SftpClient(ci);
            // Connecting inside the constructor means a bad host or bad credentials make object
            // creation throw.
            this.client.Connect();
        }



        /// <summary>
        /// Each release is wrapped on its own, so one failing Dispose doesn't stop the others.
        /// </summary>
        public void Dispose()
        {
            try { this.buf?.Dispose(); } catch { }
            try { this.pkf?.Dispose(); } catch { }
            try { this.pkam?.Dispose(); } catch { }
            try { this.pam?.Dispose(); } catch { }
            try { this.client?.Dispose(); } catch { }
        }
    }
}

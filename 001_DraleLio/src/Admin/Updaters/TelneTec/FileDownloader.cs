/*
 * Fetches a remote file to a local path, choosing the transport from the URL scheme: SFTP goes
 * through SftpOperations, while FTP and anything else go through WebClient, which reads the whole
 * body into memory before FileOperations writes it out. The HTTP and FTP paths share GetCreds,
 * which pulls user and password from the URL when the caller passes neither, and then fall back to
 * the current OS user name and a fixed password. DownloadFile is the only entry point; the other
 * methods are private.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Net;

using DraleLio;
using DraleLio.Utils;
using DraleLio.Utils.TypeExtensions;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;

namespace DraleLio.Admin.Updaters.TelneTec {
    internal static class FileDownloader {
        #region Methods

        private static ILogger _logger = null;

        internal static void DownloadFile(string targetFilename, string url,
            ILogger logger, string username = null, string pwd = null, string privateKey = null) {

            // A null logger keeps whichever logger an earlier call stored, because the field is
            // static and shared by all calls.
            _logger = logger ?? _logger;

            //validate the url
            if (url.IsNullOrWhitespace()) {
                throw new Exception("No url provided");
            }

            string protocol = url.Split(':').First().Trim().ToLower();
            if (protocol.Contains("sftp")) {
                DownloadSftpFile(targetFilename, url, username, pwd, privateKey);
            }
            else if (protocol.Contains("ftp")) {
                DownloadFtpFile(targetFilename, url, username, pwd);
            }
            else {
                //anything else try http download
                DownloadHttpFile(targetFilename, url, username, pwd);
            }
        }

        private static void DownloadHttpFile(string targetFilename, string httpUrl,
            string username = null, string pwd = null) {

            if (targetFilename.IsNullOrWhitespace()) {
                throw new ArgumentException("HTTP target is empty");
            }
            if (httpUrl.IsNullOrWhitespace()) {
                throw new ArgumentException("HTTP URL is empty");
            }

            httpUrl = httpUrl.Replace(@"\", "/");
            
            //make sure the directory we're downloading to exists
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFilename)));

            //does the url have login info?
            if (username == null && pwd == null) {
                // URL credentials are parsed only when the caller gave neither value; supplying
                // just one skips parsing, and the other falls to the default below.
                GetCreds(httpUrl, out username, out pwd);
            }

            //if all else fails set some default username and password
            username = username ?? Environment.UserName;
            pwd = pwd ?? "guest@mail.example";

            byte[] fileBytes = null;
            using (var client = new WebClient()) {
                //always add this header, some servers reject http calls without it
                client.Headers.Add(HttpRequestHeader.UserAgent, "Other"); 

                // pwd can no longer be null here, so credentials are left off only when the caller
                // or the URL supplied a pwd that fails IsNotWhite.
                if (pwd.IsNotWhite()) {
                    client.Credentials = new NetworkCredential(username, pwd);
                }

                fileBytes = client.DownloadData(httpUrl);
            }

            FileOperations.WriteFileBytes(fileBytes, targetFilename);
        }

        private static void DownloadFtpFile(string targetFilename, string ftpUrl,
            string username = null, string pwd = null) {

            if (targetFilename.IsNullOrWhitespace()) {
                throw new ArgumentException("FTP target is empty");
            }
            if (ftpUrl.IsNullOrWhitespace()) {
                throw new ArgumentException("FTP URL is empty");
            }

            ftpUrl = ftpUrl.Replace(@"\", "/");

            //make sure the directory we're downloading to exists
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFilename)));

            //does the url have login info?
            if (username == null && pwd == null) {
                GetCreds(ftpUrl, out username, out pwd);
            }

            //if all else fails set some default username and password
            username = username ?? Environment.UserName;
            pwd = pwd ?? "guest@mail.example";

            byte[] fileBytes = null;
            using (var client = new WebClient()) {
                // Unlike the HTTP path, FTP always sends credentials, defaulted or not.
                client.Credentials = new NetworkCredential(username, pwd);
                fileBytes = client.DownloadData(ftpUrl);
            }
            FileOperations.WriteFileBytes(fileBytes, targetFilename);
        }

        private static void DownloadSftpFile(string targetFilename, string sftpUrl,
            string username = null, string pwd = null, string privateKey = null) {

            if (targetFilename.IsNullOrWhitespace()) {
                throw new ArgumentException("SFTP target is empty");
            }
            if (sftpUrl.IsNullOrWhitespace()) {
                throw new ArgumentException("SFTP URL is empty");
            }

            // MinValue marks that no local file existed beforehand, so the timestamp below is
            // rewritten only when an older copy was replaced.
            DateTime ageBefore = DateTime.MinValue;
            if (File.Exists(targetFilename)) {
                ageBefore = File.GetLastWriteTimeUtc(targetFilename);
            }

            // The bool result is not checked; failures reach the caller as exceptions from
            // SftpOperations.DownloadFile.
            SftpOperations.DownloadFile(targetFilename, sftpUrl, username, pwd, privateKey);
            // Errors while setting the time are swallowed, so a completed download is not reported
            // as failed because of its timestamp.
            try {
                //if the file exists, make sure the time we wrote out is in UTC
                if (ageBefore > DateTime.MinValue && File.Exists(targetFilename)) {
                    File.SetLastWriteTimeUtc(targetFilename, HighResTimestamp.UtcNow());
                }
            }
            catch {
            }
        }

        private static void GetCreds(string url, out string username, out string pwd) {
            username = pwd = null;

            //validate the url
            if (url.IsNullOrWhitespace()) {
                throw new ArgumentException("URL is empty");
            }

            string[] usrPwd = url.Split('@')[0].Split('/').Last().Split(':');
            if (usrPwd.Length == 2 && usrPwd[0].IsNotWhite() && usrPwd[1].IsNotWhite()) {
                username = Uri.UnescapeDataString(usrPwd[0]);
                pwd = Uri.UnescapeDataString(usrPwd[1]);
            }
        }

        #endregion
    }
}

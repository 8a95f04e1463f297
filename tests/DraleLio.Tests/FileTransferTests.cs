/*
 * Runs the file transfer helpers against the loopback HTTP, FTP and SFTP servers of the shared
 * LocalServers fixture, then checks the results by reading the served folder on disk directly
 * rather than through the helpers. Each test builds a URL with _servers.Url and picks its login
 * from the fixture's constants. It calls FileDownloader, WebFileOperations or SftpOperations, then
 * asserts on files under _servers.Files or on the helper's return value. Every test in the
 * "LocalServers" collection shares one fixture instance, so each test works in its own folder to
 * keep from colliding with the others.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DraleLio.Admin.Updaters.TelneTec;
using DraleLio.Utils.Files;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>FileDownloader, WebFileOperations (FTP) and SftpOperations against real local servers.</summary>
    [Collection("LocalServers")]
    public class FileTransferTests
    {
        /// <summary>
        /// Injected by xUnit; the served folder is not reset between tests, so files a test leaves
        /// behind remain for later tests.
        /// </summary>
        private readonly LocalServers _servers;

        public FileTransferTests(LocalServers servers)
        {
            _servers = servers;
        }

        [Theory]
        [InlineData("http", false)]
        [InlineData("ftp", false)]
        [InlineData("sftp", false)]
        [InlineData("sftp", true)]
        public void DownloadFile_ReplacesTargetWithServedBytes(string scheme, bool withKey)
        {
            // The scheme and key flag become a folder name, e.g. "sftpTrue", so the four cases
            // write to separate targets.
            var target = Path.Combine(_servers.Dir, "out", scheme + withKey, "t.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Content "old" already in place makes the test show that the download replaces an
            // existing file, not only creates one.
            File.WriteAllText(target, "old");

            // HTTP gets a null user and password; SFTP with a key passes the private key text and
            // a null password, so the key alone must log in.
            FileDownloader.DownloadFile(target, _servers.Url(scheme, "file.bin"), null, _servers.User(scheme),
                scheme == "http" || withKey ? null : LocalServers.Pwd, withKey ? _servers.Key : null);

            // The served file holds random Guid bytes from the fixture, so a byte-for-byte match
            // proves the content came from the server.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_servers.Files, "file.bin")), File.ReadAllBytes(target));
        }

        [Theory]
        [InlineData("http", "nope.bin", LocalServers.Pwd)]
        [InlineData("ftp", "file.bin", "wrong")]
        [InlineData("sftp", "nope.bin", LocalServers.Pwd)]
        [InlineData("sftp", "file.bin", "wrong")]
        public void DownloadFile_MissingFileOrBadLogin_ThrowsAndLeavesNoFile(string scheme, string name, string pwd)
        {
            // The target's folder is not created here; after the throw the test requires that no
            // file exists at the target.
            var target = Path.Combine(_servers.Dir, "out", scheme + name + pwd, "t.bin");

            // HTTP and SFTP cases ask for a file that isn't served, FTP and SFTP cases use a wrong
            // password; any exception type passes.
            Assert.ThrowsAny<Exception>(() => FileDownloader.DownloadFile(target, _servers.Url(scheme, name), null, _servers.User(scheme), pwd));

            Assert.False(File.Exists(target));
        }

        [Fact]
        public void Ftp_UploadListAppendDelete_ChangeTheServerFolder()
        {
            // No other test creates ftpnew, so the upload has to end with the nested folders
            // ftpnew/deep on the server.
            var url = _servers.Url("ftp", "ftpnew/deep/u.txt");
            var onServer = Path.Combine(_servers.Files, "ftpnew", "deep", "u.txt");
            const string user = LocalServers.FtpUser, pwd = LocalServers.Pwd;

            Assert.True(WebFileOperations.UploadFtpFile(_servers.Source, url, user, pwd));
            Assert.Equal("line\n", File.ReadAllText(onServer));

            // The listing returns full URLs, not bare names, and here only the one uploaded file.
            Assert.Equal(new[] { url }, WebFileOperations.GetFtpFiles(_servers.Url("ftp", "ftpnew/deep"), user, pwd));

            // Appending the one-line source again doubles the server file's content.
            Assert.True(WebFileOperations.AppendFtpFile(_servers.Source, url, user, pwd));
            Assert.Equal("line\nline\n", File.ReadAllText(onServer));

            Assert.True(WebFileOperations.DeleteFtpFile(url, user, pwd));
            Assert.False(File.Exists(onServer));
        }

        [Theory]
        [InlineData("ftp")]
        [InlineData("http")]
        public void DownloadToABareFileName_WritesInTheCurrentFolder(string scheme)
        {
            // A name with no folder part; the random suffix keeps a leftover file from an earlier
            // run from passing the test.
            var name = "dlft" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin";
            try
            {
                // The bare name resolves against the process's current directory, which is also
                // where File.ReadAllBytes looks for it.
                Assert.True(scheme == "ftp"
                    ? WebFileOperations.DownloadFtpFile(name, _servers.Url(scheme, "file.bin"), LocalServers.FtpUser, LocalServers.Pwd)
                    : WebFileOperations.DownloadHttpFile(name, _servers.Url(scheme, "file.bin")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(_servers.Files, "file.bin")), File.ReadAllBytes(name));
            }
            finally
            {
                // Runs even when an assertion fails, so the current directory is not left with the
                // downloaded file.
                File.Delete(name);
            }
        }

        /// <summary>
        /// "port" ends the name of its folder "report"; the server refuses SIZE here, so each file
        /// listed by itself echoes its own name.
        /// </summary>
        [Fact]
        public void Ftp_ListingsEndAndFilter_DeleteReportsAFolderItCannotRemove()
        {
            var dir = Path.Combine(_servers.Files, "ftpwalk", "report");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "port"), "p");
            File.WriteAllText(Path.Combine(dir, "a.log"), "l");
            var url = _servers.Url("ftp", "ftpwalk/report");
            const string user = LocalServers.FtpUser, pwd = LocalServers.Pwd;

            // With true and 10 passed, the listing gives both files as URLs in the order a.log
            // then port, and "port" is not mistaken for its folder.
            Assert.Equal(new[] { url + "/a.log", url + "/port" }, WebFileOperations.GetFtpFiles(url, user, pwd, true, 10));
            // The regex filters by file name, so only a.log survives the "\.log$" filter.
            Assert.Equal(new[] { url + "/a.log" }, WebFileOperations.GetFtpFiles(url, user, pwd, filenameRegex: new Regex(@"\.log$")));

            // Without the extra arguments, deleting a folder that still holds files returns false
            // instead of throwing, and the folder stays.
            Assert.False(WebFileOperations.DeleteFtpFile(url, user, pwd));
            Assert.True(Directory.Exists(dir));
            // With true and 10 the same call removes the folder together with its two files.
            Assert.True(WebFileOperations.DeleteFtpFile(url, user, pwd, true, 10));
            Assert.False(Directory.Exists(dir));
        }

        /// <summary>The upload only reads its source, so a reader that lets others only read doesn't stop it.</summary>
        [Fact]
        public void Sftp_Upload_OfASourceHeldOpenForReading_Uploads()
        {
            // The using covers only the upload call, so the read-only handle is open for the whole
            // upload and closed before the server-side check.
            using (new FileStream(_servers.Source, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(SftpOperations.UploadFile(_servers.Source, _servers.Url("sftp", "sftpheld/u.txt"), _servers.SftpUser, LocalServers.Pwd));

            // sftpheld didn't exist before, so the upload also creates the folder.
            Assert.Equal("line\n", File.ReadAllText(Path.Combine(_servers.Files, "sftpheld", "u.txt")));
        }

        [Fact]
        public void Sftp_Delete_OfAFolderThatIsNotEmpty_ThrowsAndKeepsIt()
        {
            var file = Path.Combine(_servers.Files, "sftpfull", "f.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "x");

            // Unlike the FTP delete, which returns false, the SFTP delete of a non-empty folder
            // without the trailing arguments throws; the out value is discarded.
            Assert.ThrowsAny<Exception>(() => SftpOperations.DeleteFile(_servers.Url("sftp", "sftpfull"), 10, out _, _servers.SftpUser, LocalServers.Pwd));

            Assert.True(File.Exists(file));
        }

        /// <summary>
        /// The folders for the upload and the second append don't exist yet, and the login folder
        /// is not "/", so they must be made from the root.
        /// </summary>
        [Fact]
        public void Sftp_UploadListAppendDelete_ChangeTheServerFolder()
        {
            var url = _servers.Url("sftp", "sftpnew/deep/u.txt");
            var onServer = Path.Combine(_servers.Files, "sftpnew", "deep", "u.txt");
            var listed = $"127.0.0.1:{_servers.SftpPort}{_servers.Files}/sftpnew";
            string user = _servers.SftpUser, pwd = LocalServers.Pwd;

            Assert.True(SftpOperations.UploadFile(_servers.Source, url, user, pwd));
            Assert.Equal("line\n", File.ReadAllText(onServer));

            // This append logs in with the key and a null password, covering key login for the
            // append path.
            Assert.True(SftpOperations.AppendFile(_servers.Source, url, user, null, _servers.Key));
            Assert.Equal("line\nline\n", File.ReadAllText(onServer));
            // sftpnew/more doesn't exist yet, so this append must create the folder and the file.
            Assert.True(SftpOperations.AppendFile(_servers.Source, _servers.Url("sftp", "sftpnew/more/a.txt"), user, pwd));

            var root = _servers.Url("sftp", "sftpnew");
            // With the trailing true the listing reaches into both subfolders and returns the two
            // files in name order.
            Assert.Equal(new[] { listed + "/deep/u.txt", listed + "/more/a.txt" }, SftpOperations.GetFiles(root, 10, out _, user, pwd, null, true));
            // GetDirs with the same arguments returns only the two subfolders, not the files
            // inside them.
            Assert.Equal(new[] { listed + "/deep", listed + "/more" }, SftpOperations.GetDirs(root, 10, out _, user, pwd, null, true));
            // The result is nullable and .Value throws on null; the modification time must lie
            // within one minute of now, in UTC.
            Assert.InRange(SftpOperations.GetFileTimeUtc(url, user, pwd).Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            // With the trailing true the delete removes the whole tree, including both subfolders
            // and their files.
            Assert.True(SftpOperations.DeleteFile(root, 10, out _, user, pwd, null, true));
            Assert.False(Directory.Exists(Path.Combine(_servers.Files, "sftpnew")));
        }
    }
}

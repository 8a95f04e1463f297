/*
 * Runs the installed updater in download mode against a shared local HTTP server, once for a file
 * it serves and once for a missing one. A success replaces the target's old bytes and writes no
 * error file. A 404 leaves the target as it was and puts the status in the error file.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DraleLio.Tests
{
    [Collection("LocalServers")]
    public class UpdaterDownloadTests
    {
        private readonly LocalServers _servers;

        public UpdaterDownloadTests(LocalServers servers)
        {
            _servers = servers;
        }

        [Theory]
        [InlineData("file.bin")]
        [InlineData("nope.bin")]
        public void Download_ReplacesTargetOrWritesErrorFile_AndRemovesTempFolder(string name)
        {
            using (var install = new UpdaterInstall(UpdaterInstall.FreePort()))
            {
                var target = Path.Combine(install.Root, "out", "t.bin");
                var errorFile = Path.Combine(install.Root, "error.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Filled in beforehand so the test can see that a failed download leaves the
                // target alone.
                File.WriteAllText(target, "old");

                using (var proc = install.Start("download", "-url=" + _servers.Url("http", name), "-target=" + target, "-errorfile=" + errorFile))
                    Assert.True(proc.WaitForExit(60000));

                if (name == "file.bin")
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(_servers.Files, name)), File.ReadAllBytes(target));
                    Assert.False(File.Exists(errorFile));
                }
                else
                {
                    Assert.Equal("old", File.ReadAllText(target));
                    Assert.Contains("404", File.ReadAllText(errorFile));
                }
                // The temp path comes from the updater's own log; its folder must be gone after
                // either outcome.
                var tempFile = Regex.Match(install.Log(), @"About to download \S+ to (\S+)").Groups[1].Value;
                Assert.NotEmpty(tempFile);
                Assert.False(Directory.Exists(Path.GetDirectoryName(tempFile)));
            }
        }
    }
}

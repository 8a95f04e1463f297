/*
 * Starts the installed updater as a child process and follows it through its log.
 */
using System.IO;
using Xunit;

namespace DraleLio.Tests
{
    public class UpdaterStartTests
    {
        [Fact]
        public void Start_OpensWindowAfterConfigAndLogger_AndKillCfgEndsIt()
        {
            using (var install = new UpdaterInstall(UpdaterInstall.FreePort()))
            using (var proc = install.Start())
            {
                install.WaitForLog("Starting DraleLio_Updater version 1.0.0.0");
                // Nothing serves CappCentral: the config check fails after the form was made
                install.WaitForLog("Problem checking configs");
                // The failed check is logged as a problem, not as a fatal error, and the process
                // keeps running.
                Assert.DoesNotContain("level=Fatal", install.Log());
                Assert.False(proc.HasExited);

                // An empty kill.cfg in the config folder ends the process within 15 s.
                File.WriteAllText(Path.Combine(install.ConfigDir, "kill.cfg"), "");
                Assert.True(proc.WaitForExit(15000));
            }
        }

        [Fact]
        public void DownloadMode_WithoutUrl_WritesErrorFileAndEnds()
        {
            using (var install = new UpdaterInstall(UpdaterInstall.FreePort()))
            {
                var errorFile = Path.Combine(install.Root, "error.txt");
                // Download mode with no -url must name the missing argument in its error file and
                // then exit.
                using (var proc = install.Start("download", "-errorfile=" + errorFile))
                    Assert.True(proc.WaitForExit(30000), "download mode did not end");
                Assert.Contains("'url'", File.ReadAllText(errorFile));
                Assert.DoesNotContain("level=Fatal", install.Log());
            }
        }
    }
}

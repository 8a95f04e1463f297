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
                Assert.DoesNotContain("level=Fatal", install.Log());
                Assert.False(proc.HasExited);

                File.WriteAllText(Path.Combine(install.ConfigDir, "kill.cfg"), "");
                Assert.True(proc.WaitForExit(15000));
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DraleLio.Stubs.CappCentral;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Files;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>
    /// The default mode's jobs against the CappCentral stand-in, which serves the installed config
    /// set and add-in version (so an untouched install is up to date) until a test changes them.
    /// </summary>
    public class UpdaterDefaultModeTests : IDisposable
    {
        /// <summary>
        /// The skip timestamp is kept under the user's local application data, outside the install
        /// root, so Dispose deletes it separately.
        /// </summary>
        private static readonly string DenyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleLio", "TelneTec", "last_update_deny.txt");
        /// <summary>
        /// These paths are left out of the served set's MD5 hash, which must then equal the
        /// configId the updater writes.
        /// </summary>
        private static readonly string[] UpdaterIgnorePatterns = { "/host/", "/cappcentral.json", "/cappcentral_prior.json" };

        private readonly int _port = UpdaterInstall.FreePort();
        private readonly UpdaterInstall _install;
        private readonly string _served;
        private CappCentralStandIn _cappCentral;

        public UpdaterDefaultModeTests()
        {
            _install = new UpdaterInstall(_port);
            _served = Path.Combine(_install.Root, "served");
            DirectoryOperations.CopyFiles(_install.ConfigDir, Path.Combine(_served, "configs", "TelneTec"), true, false);
            DirectoryOperations.CopyFiles(Path.Combine(_install.AppDir, "TelneTec-v1.0.0"), Path.Combine(_served, "apps", "TelneTec-v1.0.0"), true, false);
            _cappCentral = new CappCentralStandIn(_served, _port);
            _cappCentral.Start();
        }

        private string ServedConfigSet => Path.Combine(_served, "configs", "TelneTec");

        private void ServeNewerAddIn()
        {
            // A copy of v1.0.0 under the next version number. Its release.txt lets the install
            // test see that Current now points at it.
            var newer = Path.Combine(_served, "apps", "TelneTec-v1.0.1");
            DirectoryOperations.CopyFiles(Path.Combine(_served, "apps", "TelneTec-v1.0.0"), newer, true, false);
            File.WriteAllText(Path.Combine(newer, "release.txt"), "1.0.1");
        }

        [Fact]
        public void ConfigUpdate_InstallsServedSet_KeepingLocalFiles_ThenThrottlesAndIsUpToDate()
        {
            // The local entity.cfg now differs from the served copy made in the constructor, and
            // the served set gains extra.cfg. So an update is due, and the local edit must survive
            // it.
            File.WriteAllText(Path.Combine(_install.ConfigDir, "default", "entity.cfg"), "entity=LOCAL");
            File.WriteAllText(Path.Combine(ServedConfigSet, "default", "extra.cfg"), "extra=1");
            var updater = UpdaterDomain.Create(_install.ConfigDir);

            Assert.Null(updater.UpdateConfigs(false));
            Assert.Equal("Updated configs applied", updater.ConfigLabel);
            Assert.True(File.Exists(Path.Combine(_install.ConfigDir, "default", "extra.cfg")));
            Assert.Equal("entity=LOCAL", File.ReadAllText(Path.Combine(_install.ConfigDir, "default", "entity.cfg")));
            // The archive holds the config as it was before the update: it has default_linux.cfg
            // but not the newly served extra.cfg.
            var archived = Directory.GetDirectories(Path.Combine(_install.Current, "config-archive"));
            Assert.True(File.Exists(Path.Combine(Assert.Single(archived), "default", "default_linux.cfg")));
            Assert.False(File.Exists(Path.Combine(archived[0], "default", "extra.cfg")));
            var cappCentralConfig = FileOperations.LoadFromJsonFile<CappCentralClientConfig>(Path.Combine(_install.ConfigDir, "host", "cappcentral.json"));
            Assert.Equal(DirectoryOperations.GetMD5HashAsBase64String(ServedConfigSet, UpdaterIgnorePatterns), cappCentralConfig.configId);

            // A second plain check inside the throttle is skipped. With afterAppUpdate true the
            // check runs anyway and finds that the set already matches.
            Assert.Null(updater.UpdateConfigs(false));
            Assert.Equal("Skipping config update check", updater.ConfigLabel);
            Assert.Null(updater.UpdateConfigs(true));
            Assert.Equal("No config updates available", updater.ConfigLabel);
        }

        [Fact]
        public void ConfigUpdate_KeepsTheNewest20Archives()
        {
            var archive = Path.Combine(_install.Current, "config-archive");
            // Creates 55 archives, 20000101_000010 to 20000101_000064, all older than the one the
            // update adds.
            for (var i = 10; i < 65; i++)
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(archive, "20000101_0000" + i)).FullName, "default.cfg"), "");
            File.WriteAllText(Path.Combine(ServedConfigSet, "default", "extra.cfg"), "extra=1");
            var updater = UpdaterDomain.Create(_install.ConfigDir);

            Assert.Null(updater.UpdateConfigs(false));
            var archived = Directory.GetDirectories(archive).OrderBy(d => d).ToArray();
            // 56 archives are cut to 20: the new one plus the 19 newest old ones (000046 to
            // 000064). So the first in sorted order is 000046 and the last is the new archive.
            Assert.Equal(20, archived.Length);
            Assert.Equal("20000101_000046", Path.GetFileName(archived[0]));
            Assert.True(File.Exists(Path.Combine(archived[19], "default", "default_linux.cfg")));
        }

        [Fact]
        public void ConfigUpdate_ThatCannotClearTheConfig_PutsItBack()
        {
            var locked = Path.Combine(_install.ConfigDir, "user", "locked.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(locked));
            File.WriteAllText(locked, "");
            File.WriteAllText(Path.Combine(ServedConfigSet, "default", "extra.cfg"), "extra=1");
            Chattr("+i", locked); // not even root can delete it
            try
            {
                var updater = UpdaterDomain.Create(_install.ConfigDir);

                Assert.Null(updater.UpdateConfigs(false));
                // With one file that cannot be removed, the update is abandoned and the prior
                // config stays: its add-in config is still there and extra.cfg never arrives.
                Assert.Equal("Configs not updated", updater.ConfigLabel);
                Assert.True(File.Exists(Path.Combine(_install.ConfigDir, "default", "telnetec-addin-config.json")));
                Assert.False(File.Exists(Path.Combine(_install.ConfigDir, "default", "extra.cfg")));
            }
            finally
            {
                // The attribute is cleared even when an assertion fails, so that Dispose can
                // delete the install.
                Chattr("-i", locked);
            }
        }

        private static void Chattr(string attribute, string path)
        {
            // Runs chattr directly and waits for it; a nonzero exit code fails the test, with the
            // reason in the message.
            using (var chattr = Process.Start(new ProcessStartInfo("chattr", attribute + " \"" + path + "\"") { UseShellExecute = false }))
            {
                chattr.WaitForExit();
                Assert.True(chattr.ExitCode == 0, "chattr " + attribute + " needs root and a file system with the immutable attribute");
            }
        }

        [Fact]
        public void ConfigCheck_WithCappCentralDown_ReportsErrorAndLeavesConfig()
        {
            _cappCentral.Stop();
            var updater = UpdaterDomain.Create(_install.ConfigDir);

            // The error message is returned, and no archive folder is made, so nothing was moved
            // aside.
            Assert.NotNull(updater.UpdateConfigs(false));
            Assert.StartsWith("Config check error (see ", updater.ConfigLabel);
            Assert.True(File.Exists(Path.Combine(_install.ConfigDir, "default", "telnetec-addin-config.json")));
            Assert.False(Directory.Exists(Path.Combine(_install.Current, "config-archive")));
        }

        [Fact]
        public void ForcedConfigUpdate_WithNoSetServed_LeavesConfig()
        {
            Directory.Delete(ServedConfigSet, true);
            // The cfg argument forces a config update, but with no set served the config is left
            // as it is.
            var updater = UpdaterDomain.Create(_install.ConfigDir, "cfg");

            Assert.Null(updater.UpdateConfigs(false));
            Assert.Equal("Configs not updated", updater.ConfigLabel);
            Assert.True(File.Exists(Path.Combine(_install.ConfigDir, "default", "telnetec-addin-config.json")));
        }

        [Fact]
        public void AddInCheck_OffersOnlyANewerVersion_AndIsThrottled()
        {
            var updater = UpdaterDomain.Create(_install.ConfigDir);
            // The untouched install matches what is served, so no update is offered and the exit
            // button still reads Close.
            Assert.False(updater.CheckForAppUpdate());
            Assert.Equal("No Add-In update available", updater.AddInLabel);
            Assert.Equal("Close", updater.ExitText);

            ServeNewerAddIn();
            // Same domain, so the add-in check throttle is still running and the newer version is
            // not seen.
            Assert.False(updater.CheckForAppUpdate());
            Assert.Equal("Skipping add-in update check", updater.AddInLabel);

            // A new domain starts with fresh statics and no throttle, so it finds v1.0.1.
            updater = UpdaterDomain.Create(_install.ConfigDir);
            Assert.True(updater.CheckForAppUpdate());
            Assert.Equal("Add-In update available", updater.AddInLabel);
            Assert.True(updater.UpdateEnabledLime);
            Assert.Equal("Skip Update", updater.ExitText);
        }

        [Fact]
        public void AddInCheck_AfterThreeFailures_BacksOff_ThenChecksAgain()
        {
            _cappCentral.Stop();
            var updater = UpdaterDomain.Create(_install.ConfigDir);
            for (var i = 0; i < 3; i++)
            {
                Assert.False(updater.CheckForAppUpdate());
                Assert.StartsWith("Add-In check error (see ", updater.AddInLabel);
                updater.PassAddInCheckThrottle();
            }
            ServeNewerAddIn();
            _cappCentral = new CappCentralStandIn(_served, _port);
            _cappCentral.Start();

            Assert.False(updater.CheckForAppUpdate());
            for (var i = 0; i < 240 && !updater.CheckForAppUpdate(); i++) { }
            Assert.Equal("Add-In update available", updater.AddInLabel);
        }

        [Fact]
        public void Install_DownloadsInChunks_RepointsCurrent_ThenChecksConfigs()
        {
            ServeNewerAddIn();
            var updater = UpdaterDomain.Create(_install.ConfigDir);
            Assert.True(updater.CheckForAppUpdate());

            updater.Click("Update");

            // The label is polled for up to 30 s for its final text.
            Assert.True(updater.WaitForAddInLabel("Add-In updated"), updater.AddInLabel);
            // At least one progress label from 10% to 99% must have been seen, since [1-9]\d
            // matches two digits with no leading zero.
            Assert.Contains(updater.AddInLabels, l => Regex.IsMatch(l, @"^Downloading add-in\.\.\. \[[1-9]\d%\]$"));
            Assert.Equal(Path.Combine(_install.AppDir, "TelneTec-v1.0.1"), JunctionPoints.GetTarget(_install.Current));
            Assert.True(File.Exists(Path.Combine(_install.Current, "release.txt")));
            // The old version folder is kept, along with its updater exe.
            Assert.True(File.Exists(Path.Combine(_install.AppDir, "TelneTec-v1.0.0", "TelneTecUpdater.exe")));
            Assert.Equal("No config updates available", updater.ConfigLabel);
        }

        [Fact]
        public void Skip_WritesUtcTimestamp_CloseEnds_AndUpdateLaterDeletesIt()
        {
            ServeNewerAddIn();
            var updater = UpdaterDomain.Create(_install.ConfigDir);
            Assert.True(updater.CheckForAppUpdate());

            updater.Click("Exit");

            // Pressing Exit while an update is offered skips the update and writes the deny file.
            Assert.Equal("Update skipped", updater.AddInLabel);
            // The stamp is parsed as UTC and must be within one minute of now.
            var stamp = DateTime.Parse(File.ReadAllText(DenyFile), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            Assert.True(Math.Abs((DateTime.UtcNow - stamp).TotalMinutes) < 1);
            updater.Click("Exit");
            Assert.True(updater.Closed);

            updater = UpdaterDomain.Create(_install.ConfigDir);
            Assert.True(updater.CheckForAppUpdate());
            // The skip does not stop a new domain from offering the update, and choosing Update
            // removes the deny file.
            updater.Click("Update");
            Assert.False(File.Exists(DenyFile));
        }

        public void Dispose()
        {
            UpdaterDomain.CloseAll();
            _cappCentral.Stop();
            FileOperations.Delete(DenyFile);
            _install.Dispose();
        }
    }
}

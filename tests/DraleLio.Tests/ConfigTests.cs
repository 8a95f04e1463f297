/*
 * Tests the layered Config. Settings come from .cfg files in the default, env, host and user
 * folders and from the command line. JSON config files are found along the same folders, stripped
 * of comments, optionally decrypted, and filled from settings through ${key} placeholders. Changes
 * to any of these files reach subscribers and providers. TestConfig.ConfigDir is one shared
 * folder, so each test uses file names of its own. The two tests that need a fresh Config run it
 * in a separate AppDomain through InOwnDomain, passing data in and out with SetData and GetData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Cryptography;
using Xunit;

namespace DraleLio.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Target of the JSON tests. Missing starts as "unset", so a test can tell a field that a
        /// placeholder set to null from a field that was left untouched.
        /// </summary>
        public class Item
        {
            public string Name;
            public string Note;
            public string Missing = "unset";
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so TestConfig.Init runs before every one.
        /// </summary>
        public ConfigTests() => TestConfig.Init();

        /// <summary>
        /// Expected values are compared as written, so the "{0}" in layer-4 is not replaced by the
        /// host name. "empty" is defined but gives null, "quoted" gives an empty string, and
        /// "commented" is not defined at all.
        /// </summary>
        [Theory]
        [InlineData("layer-0", "default/default_linux.cfg")]
        [InlineData("layer-1", "default/entity.cfg")]
        [InlineData("layer-2", "env/test/test.cfg")]
        [InlineData("layer-3", "env/test.cfg")]
        [InlineData("layer-4", "host/{0}/localhost.cfg")]
        [InlineData("layer-5", "host/localhost.cfg")]
        [InlineData("layer-6", "user/tester/tester.cfg")]
        [InlineData("layer-7", "user/tester.cfg")]
        [InlineData("layer-8", "switch")]
        [InlineData("Multi", "a bc")]
        [InlineData("empty", null)]
        [InlineData("quoted", "")]
        [InlineData("commented", null, false)]
        public void Settings_TakeTheHighestLayer_AndCfgSyntax(string key, string expected, bool defined = true)
        {
            // An undefined key gives null from TryGetStringVal but a KeyNotFoundException from
            // GetStringVal. A defined key with no value gives null from both.
            Assert.Equal(defined, Config.IsDefined(key));
            Assert.Equal(expected, Config.TryGetStringVal(key));
            if (defined)
                Assert.Equal(expected, Config.GetStringVal(key));
            else
                Assert.Throws<KeyNotFoundException>(() => Config.GetStringVal(key));
        }

        [Fact]
        public void Flags_AreTheBareWordsOfTheCommandLine()
        {
            // Flags match regardless of case. layer-8 is a setting, not a flag, so FlagIsSet is
            // false for it even though the key is defined.
            Assert.True(Config.FlagIsSet("TFlag"));
            Assert.True(Config.FlagIsSet("tflag"));
            Assert.True(Config.FlagIsSet("AfterSwitch"));
            Assert.False(Config.FlagIsSet("layer-8"));
        }

        [Theory]
        [InlineData("json-plain.json", false)]
        [InlineData("json-enc.json", true)]
        public void JsonConfig_IsDecryptedStrippedAndFilledFromSettings(string name, bool encrypted)
        {
            // The line comment and block comment must be stripped. ${layer-8} becomes "switch" and
            // ${env} becomes "test". An undefined ${nokey} becomes empty inside a longer text but
            // null when it is the whole value.
            var json = "{ // a comment\n \"Name\": \"${layer-8}\", /* block */\n \"Note\": \"x-${env}-${nokey}\",\n \"Missing\": \"${nokey}\" }";
            var enc = new StringEncryptor();
            if (encrypted)
                json = string.Format(EncryptorDecryptor<string>.PrefixFmt, enc.Version) + enc.Encrypt(json, name);
            File.WriteAllText(Path.Combine(TestConfig.ConfigDir, "default", name), json);

            var item = Config.GetConfigObjFromJsonFile<Item>(name);
            Assert.Equal(new[] { "switch", "x-test-", null }, new[] { item.Name, item.Note, item.Missing });
            // GetConfigArrayFromJsonFile reads a single JSON object as a one-item array.
            Assert.Equal("switch", Config.GetConfigArrayFromJsonFile<Item>(name).Single().Name);
        }

        [Fact]
        public void JsonConfig_TakesSettingsWithBackslashesAndQuotesAsText()
        {
            // The setting values hold backslashes and quotes. The expected strings show they are
            // inserted as plain text, keeping the backslashes and quotes, and the file's own
            // escaped backslash between them survives too.
            File.WriteAllText(Path.Combine(TestConfig.ConfigDir, "default", "json-text.json"), "{ \"Name\": \"${win-dir}\", \"Note\": \"${win-dir}\\\\${said}\" }");

            var item = Config.GetConfigObjFromJsonFile<Item>("json-text.json");
            Assert.Equal(new[] { @"C:\books\temp", @"C:\books\temp\say ""hi""" }, new[] { item.Name, item.Note });
        }

        /// <summary>The file is written to each folder given ({0} is the host name); the first in Config's search order wins.</summary>
        [Theory]
        [InlineData("some/deep", "some/deep")]
        [InlineData("default|.", ".")]
        [InlineData("default|.|env/test", "env/test")]
        [InlineData("env/test|env|host/{0}", "host/{0}")]
        [InlineData("host/{0}|host|user/tester|user", "user")]
        public void JsonConfig_IsFoundAlongTheSearchPath(string folders, string expected)
        {
            // The name differs per case, with "{0}" written as "h", so the cases never see one
            // another's files.
            var name = "Where-" + folders.Replace("/", "_").Replace("|", "-").Replace("{0}", "h") + ".json";
            foreach (var folder in folders.Split('|').Select(f => string.Format(f, Dns.GetHostName())))
            {
                Directory.CreateDirectory(Path.Combine(TestConfig.ConfigDir, folder));
                File.WriteAllText(Path.Combine(TestConfig.ConfigDir, folder, name), "{\"Name\":\"" + folder + "\"}");
            }

            // The winner is the folder Config searches first: "." beats "default", and "user"
            // beats "user/tester".
            Assert.Equal(string.Format(expected, Dns.GetHostName()), Config.GetConfigObjFromJsonFile<Item>(name).Name);
        }

        [Fact]
        public void ChangedJsonOrCfg_ReachesSubscribersAndProviders()
        {
            var published = new BlockingCollection<string>();
            var provided = new BlockingCollection<string>();
            // The topic arrives in lowercase as "watched.json", even though the file is written as
            // Watched.json.
            Config.GetChangeNotificationClient(published.Add).SubscribeToTopic("watched.json");
            // The provider gets a new object each time the JSON file, or a setting it uses,
            // changes.
            new JsonFileConfigProvider<Item>("Watched.json").Subscribe((Item item) => provided.Add(item.Name));

            File.WriteAllText(Path.Combine(TestConfig.ConfigDir, "default", "Watched.json"), "{\"Name\":\"${watch}json\"}");
            Assert.True(published.TryTake(out var topic, 20000));
            Assert.Equal("watched.json", topic);
            Assert.True(provided.TryTake(out var name, 5000));
            Assert.Equal("json", name);

            // Appending watch=cfg- to the user cfg refills ${watch}, so the provider receives
            // "cfg-json" without the JSON file being touched.
            File.AppendAllText(Path.Combine(TestConfig.ConfigDir, "user", "tester.cfg"), "watch=cfg-\n");
            Assert.True(provided.TryTake(out name, 20000));
            Assert.Equal("cfg-json", name);

            File.WriteAllText(Path.Combine(TestConfig.ConfigDir, "default", "Watched.json"), "{\"Name\":\"json-2\"}");
            Assert.True(provided.TryTake(out name, 20000));
            Assert.Equal("json-2", name);
        }

        [Fact]
        public void CfgChange_WhileACfgStaysLocked_KeepsTheSettings()
        {
            var published = new BlockingCollection<string>();
            Config.GetChangeNotificationClient(published.Add).SubscribeToTopic("after-lock.json");
            // FileShare.None holds user/tester.cfg locked while the host cfg changes. Afterwards
            // layer-8 from that file must still be "switch", and while-locked must not be defined.
            using (new FileStream(Path.Combine(TestConfig.ConfigDir, "user", "tester.cfg"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                File.AppendAllText(Path.Combine(TestConfig.ConfigDir, "host", "localhost.cfg"), "while-locked=1\n");
                File.WriteAllText(Path.Combine(TestConfig.ConfigDir, "default", "after-lock.json"), "{}");
                // Waiting for the JSON topic gives Config time to react to the host cfg change
                // while the lock is still held.
                Assert.True(published.TryTake(out _, 30000));
            }

            Assert.Equal("switch", Config.TryGetStringVal("layer-8"));
            Assert.False(Config.IsDefined("while-locked"));
        }

        [Fact]
        public void CfgChange_WithNoNotificationClient_RefreshesEveryJsonConfig()
        {
            // Runs in its own domain, so its InitConfig with no notification client leaves the
            // shared Config untouched.
            Assert.Equal("a-two b-two", InOwnDomain(RefreshJsonConfigs));
        }

        private static void RefreshJsonConfigs()
        {
            var dir = (string)AppDomain.CurrentDomain.GetData("dir");
            File.WriteAllText(Path.Combine(dir, "default", "a.json"), "{\"Name\":\"a-${probe}\"}");
            File.WriteAllText(Path.Combine(dir, "default", "b.json"), "{\"Name\":\"b-${probe}\"}");
            // Both JSON files exist before InitConfig, and reading them once loads them while
            // probe is still "one".
            Config.InitConfig("DraleLio_Tests", "1.0.0", "tester", dir, new string[0], null, true);
            Func<string> names = () => Config.GetConfigObjFromJsonFile<Item>("a.json").Name + " " + Config.GetConfigObjFromJsonFile<Item>("b.json").Name;
            names();

            File.AppendAllText(Path.Combine(dir, "default", "default_linux.cfg"), "probe=two\n");
            // SpinUntil gives up after 20 seconds even if the names never change, and the result
            // stored next then fails the caller's assertion.
            SpinWait.SpinUntil(() => names() == "a-two b-two", 20000);
            AppDomain.CurrentDomain.SetData("result", names());
        }

        [Fact]
        public void Config_StartedOnAMissingFolder_MovesToAnotherAndWatchesIt()
        {
            Assert.Equal("two", InOwnDomain(MoveFromMissingFolder));
        }

        private static void MoveFromMissingFolder()
        {
            var dir = (string)AppDomain.CurrentDomain.GetData("dir");
            // The first InitConfig points codebase at a folder that does not exist. The second
            // moves Config to the real folder, and the probe change must then be seen there.
            Config.InitConfig("DraleLio_Tests", "1.0.0", "tester", null, new[] { "-codebase=" + dir + "-missing" }, null, true);
            Config.InitConfig("DraleLio_Tests", "1.0.0", "tester", dir, new string[0], null, true);

            File.AppendAllText(Path.Combine(dir, "default", "default_linux.cfg"), "probe=two\n");
            SpinWait.SpinUntil(() => Config.TryGetStringVal("probe") == "two", 20000);
            AppDomain.CurrentDomain.SetData("result", Config.TryGetStringVal("probe"));
        }

        /// <summary>
        /// Runs the test with a Config of its own, in an AppDomain of its own, on a new config
        /// folder (its "dir") that sets probe=one; returns what the test sets as "result".
        /// </summary>
        private static object InOwnDomain(CrossAppDomainDelegate test)
        {
            // A new folder, named with 8 hex characters, sits beside the shared config folder so
            // each run starts from its own files.
            var dir = Path.Combine(Path.GetDirectoryName(TestConfig.ConfigDir), Guid.NewGuid().ToString("N").Substring(0, 8), "config");
            Directory.CreateDirectory(Path.Combine(dir, "default"));
            // probe=one is the starting value that both domain tests change to two.
            File.WriteAllText(Path.Combine(dir, "default", "default_linux.cfg"), "disable-cappcentral-discovery=true\nprobe=one\n");
            // The new domain reuses the current setup information, and its static Config is
            // separate from the one the other tests share.
            var domain = AppDomain.CreateDomain("config" + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("dir", dir);
            // DoCallBack runs the static test method inside the domain, and "result" is read back
            // once it returns.
            domain.DoCallBack(test);
            return domain.GetData("result");
        }
    }
}

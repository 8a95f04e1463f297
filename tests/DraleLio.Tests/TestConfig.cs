using System;
using System.IO;
using System.Net;
using DraleLio.Utils.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleLio.Tests
{
    /// <summary>
    /// Config is process-wide: in-process tests share one config root, made once in a temporary
    /// folder, with discovery broadcasts turned off.
    /// </summary>
    internal static class TestConfig
    {
        private static readonly object InitLock = new object();

        /// <summary>
        /// The settings layers of user "tester" and env "test", lowest precedence first ({0} is the
        /// host name). Layer i sets layer-i up to layer-8, so layer-i is read from layer i; the
        /// switch -layer-8 is above them all.
        /// </summary>
        public static readonly string[] Layers =
        {
            "default/default_linux.cfg", "default/entity.cfg", "env/test/test.cfg", "env/test.cfg",
            "host/{0}/localhost.cfg", "host/localhost.cfg", "user/tester/tester.cfg", "user/tester.cfg"
        };

        public static string ConfigDir { get; private set; }

        /// <summary>Port in logging-config.json's CentralLogUrl for channel t-central.</summary>
        public static int CentralLogPort { get; private set; }

        public static void Init()
        {
            lock (InitLock)
            {
                if (ConfigDir != null)
                    return;

                var dir = Path.Combine(Path.GetTempPath(), "dltcfg" + Guid.NewGuid().ToString("N").Substring(0, 8), "config");
                for (var i = 0; i < Layers.Length; i++)
                {
                    var file = Path.Combine(dir, string.Format(Layers[i], Dns.GetHostName()));
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    for (var key = i; key <= 8; key++)
                        File.AppendAllText(file, "layer-" + key + "=" + Layers[i] + "\n");
                }
                File.AppendAllText(Path.Combine(dir, Layers[0]), "disable-cappcentral-discovery=true\nenv=test\n# commented=1\n" +
                    "multi=<multiline>a\n b\nc</multiline>\nempty=\nquoted=\"\"\nwin-dir=C:\\books\\temp\nsaid=say \"hi\"\n");
                CentralLogPort = UpdaterInstall.FreePort();
                File.WriteAllText(Path.Combine(dir, "default", "logging-config.json"), "[ // channels of LoggerTests\n" +
                    "{ \"Channel\": \"t-file\", \"FileName\": \"t-file.log\", \"MaxLoggingLevel\": \"warning\" },\n" +
                    "{ \"Channel\": \"t-roll\", \"FileName\": \"t-roll.log\", \"MaxFileSizeInMb\": 1 },\n" +
                    "{ \"Channel\": \"t-central\", \"FileName\": \"t-central.log\", \"CentralLogUrl\": \"http://127.0.0.1:" + CentralLogPort + "/log\" }\n]");
                Config.InitConfig("DraleLio_Tests", "1.0.0", "tester", dir, new[] { "TFlag", "-layer-8=switch", "AfterSwitch" }, null, true);
                ConfigDir = dir;
                AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { Directory.Delete(Path.GetDirectoryName(dir), true); } catch { } };
            }
        }
    }
}

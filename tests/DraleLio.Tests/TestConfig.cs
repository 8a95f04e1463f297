using System;
using System.IO;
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

        public static string ConfigDir { get; private set; }

        public static void Init()
        {
            lock (InitLock)
            {
                if (ConfigDir != null)
                    return;

                var dir = Path.Combine(Path.GetTempPath(), "dltcfg" + Guid.NewGuid().ToString("N").Substring(0, 8), "config");
                Directory.CreateDirectory(Path.Combine(dir, "default"));
                File.WriteAllText(Path.Combine(dir, "default", "default_linux.cfg"), "disable-cappcentral-discovery=true\n");
                Config.InitConfig("DraleLio_Tests", "1.0.0", "tester", dir, new string[0], null, true);
                ConfigDir = dir;
            }
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DraleLio.Stubs.CappCentral;
using DraleLio.Utils.Files;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>
    /// The updater's python mode, started from its install, fetching Python environments that the
    /// CappCentral stand-in serves as resources.
    /// </summary>
    public class UpdaterPythonTests : IDisposable
    {
        private readonly int _port = UpdaterInstall.FreePort();
        private readonly UpdaterInstall _install;
        private readonly CappCentralStandIn _cappCentral;
        private readonly string _pythonDir;
        private readonly string _outFile;

        public UpdaterPythonTests()
        {
            _install = new UpdaterInstall(_port);
            _pythonDir = Path.Combine(_install.Root, "python");
            _outFile = Path.Combine(_install.Root, "py.out");
            _cappCentral = new CappCentralStandIn(Path.Combine(_install.Root, "served"), _port);
            _cappCentral.Start();
        }

        private void ServeEnv(string version)
        {
            var source = Path.Combine(_install.Root, "env-" + version);
            Directory.CreateDirectory(Path.Combine(source, "bin"));
            // bin/python holds the version text, so reading it through the link shows which
            // version the link points at.
            File.WriteAllText(Path.Combine(source, "bin", "python"), version);
            var served = Path.Combine(_install.Root, "served", "resources", "py311_" + version);
            Directory.CreateDirectory(served);
            ZipFile.CreateFromDirectory(source, Path.Combine(served, "py311.zip"));
        }

        /// <summary>Runs python mode to its end and returns what it wrote to the out file.</summary>
        private string RunPython(string pyEnv = "py311")
        {
            // Deleted first, so a run that writes nothing fails on the read instead of returning
            // the previous run's text.
            FileOperations.Delete(_outFile);
            using (var proc = _install.Start("python", "-pyEnv=" + pyEnv, "-pythonDir=" + _pythonDir, "-outfile=" + _outFile))
                Assert.True(proc.WaitForExit(60000), "python mode did not end");
            return File.ReadAllText(_outFile);
        }

        private string EnvPath => Path.Combine(_pythonDir, "py311");

        [Fact]
        public void Python_FetchesUnpacksAndLinks_ThenKeepsItWhenNothingNewer()
        {
            ServeEnv("20240101");

            Assert.Equal(EnvPath, RunPython());
            Assert.True(File.Exists(Path.Combine(_pythonDir, "Resources", "py311_20240101", "py311.zip")));
            Assert.Equal(Path.Combine(_pythonDir, "py311_20240101"), JunctionPoints.GetTarget(EnvPath));
            Assert.Equal("20240101", File.ReadAllText(Path.Combine(EnvPath, "bin", "python")));

            // A second run with nothing newer served leaves the link where it was.
            Assert.Equal(EnvPath, RunPython());
            Assert.Equal(Path.Combine(_pythonDir, "py311_20240101"), JunctionPoints.GetTarget(EnvPath));
        }

        [Fact]
        public void Python_NewerVersion_MovesTheLink_AndKeepsTwoNewestOfMoreThanThreeOld()
        {
            // Four older versions are already on disk; the update removes 20230101 and 20230201.
            foreach (var old in new[] { "20230101", "20230201", "20230301", "20230401" })
                Directory.CreateDirectory(Path.Combine(_pythonDir, "py311_" + old));
            ServeEnv("20240101");

            Assert.Equal(EnvPath, RunPython());

            Assert.Equal("20240101", File.ReadAllText(Path.Combine(EnvPath, "bin", "python")));
            Assert.Equal(new[] { "py311_20230301", "py311_20230401", "py311_20240101" },
                Directory.GetDirectories(_pythonDir, "py311_*").Select(Path.GetFileName).OrderBy(d => d));
        }

        [Fact]
        public void Python_CutOffAtALaterChunk_WritesError_ThenFetchesItAgain()
        {
            // Random bytes barely compress, so a zip holding ChunkChars of them spans more than
            // one chunk, and there is a chunk 2 to drop.
            var big = new byte[CappCentralStandIn.ChunkChars];
            new Random(1).NextBytes(big);
            Directory.CreateDirectory(Path.Combine(_install.Root, "env-20240101"));
            File.WriteAllBytes(Path.Combine(_install.Root, "env-20240101", "big.bin"), big);
            ServeEnv("20240101");
            _cappCentral.DropChunk = 2;

            Assert.StartsWith("ERROR: ", RunPython());

            _cappCentral.DropChunk = 0;
            Assert.Equal(EnvPath, RunPython());
            Assert.Equal("20240101", File.ReadAllText(Path.Combine(EnvPath, "bin", "python")));
        }

        [Theory]
        [InlineData("unknown name")]
        [InlineData("stand-in stopped")]
        public void Python_NoAnswer_WritesErrorToOutFile(string why)
        {
            if (why == "stand-in stopped")
                _cappCentral.Stop();

            Assert.StartsWith("ERROR: ", RunPython(why == "unknown name" ? "py999" : "py311"));
            Assert.False(Directory.Exists(EnvPath));
        }

        public void Dispose()
        {
            _cappCentral.Stop();
            _install.Dispose();
        }
    }
}

/*
 * Tests file helpers under a fresh temp root. It covers reads and writes that retry past a lock,
 * the generic MultiTry loop, JSON saving and loading, the deferred WriteLatestJsonFile, MD5
 * hashing from two threads, zip packing, and shallowest-first file and folder search. Rec is the
 * record used for JSON, P builds paths under the root, and Rel strips the root and its separator.
 * Dispose deletes the root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraleLio.Utils.Files;
using Xunit;

namespace DraleLio.Tests
{
    public class FileOperationsTests : IDisposable
    {
        public class Rec
        {
            public string Name { get; set; }
            public int N { get; set; }
        }

        private readonly string _root = Path.Combine(Path.GetTempPath(), "dlfo" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public void Dispose() => DirectoryOperations.Delete(_root, true);

        private string P(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

        private string[] Rel(System.Collections.Generic.IEnumerable<string> paths) =>
            paths.Select(p => p.Substring(_root.Length + 1)).ToArray();

        [Fact]
        public void MultiTryReadAndWrite_WaitOutAnExclusiveHolder()
        {
            // Neither "new" nor "dir" exists, so the first write must create both folders.
            var file = P("new", "dir", "a.txt");
            FileOperations.MultiTryWriteFile("one\n", file);
            FileOperations.MultiTryAppendFile("two", file);

            // FileShare.None blocks every other open until the task releases it after about 150
            // ms. The exclusive read must keep retrying until then.
            var holder = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
            Task.Run(() => { Thread.Sleep(150); holder.Dispose(); });

            // The lines come back without their "\n".
            Assert.Equal(new[] { "one", "two" }, FileOperations.MultiTrySlurpFileLines(file, exclusive: true));
            Assert.Equal("one\ntwo\n", file.MultiTrySlurpFile());
        }

        [Theory]
        [InlineData(2, 5, 3, true)]   // fails twice, the third try succeeds
        [InlineData(9, 3, 3, false)]  // gives up after three tries and rethrows
        [InlineData(9, 0, 1, false)]  // zero tries still means one
        public void MultiTry_RetriesUpToTheLimitAndRethrowsTheLastFailure(int failures, int maxTries, int expectedCalls, bool succeeds)
        {
            var calls = 0;
            // The first `failures` calls throw IOException("try n"), and later calls return the
            // call count. With 2 failures and 5 tries, calls 1 and 2 throw and call 3 returns 3.
            // With 9 failures and 3 tries, "try 3" is rethrown. With 0 tries, one call is made and
            // "try 1" is rethrown.
            Func<int> func = () => ++calls <= failures ? throw new IOException("try " + calls) : calls;

            if (succeeds)
                Assert.Equal(expectedCalls, FileOperations.MultiTry(func, maxTries, 10));
            else
                Assert.Equal("try " + expectedCalls, Assert.Throws<IOException>(() => FileOperations.MultiTry(func, maxTries, 10)).Message);
            // The call count shows that no extra call follows success or giving up.
            Assert.Equal(expectedCalls, calls);
        }

        [Fact]
        public void JsonFiles_RoundTripObjectsAndArrays()
        {
            FileOperations.MultiTryWriteJsonFile(new Rec { Name = "x", N = 5 }, P("j", "r.json"));
            var rec = FileOperations.MultiTryLoadFromJsonFile<Rec>(P("j", "r.json"));
            Assert.Equal(("x", 5), (rec.Name, rec.N));

            // AsEnumerable passes a sequence rather than an array to the writer.
            FileOperations.WriteJsonFile(new[] { new Rec { Name = "p", N = 1 }, new Rec { Name = "q", N = 2 } }.AsEnumerable(), P("j", "a.json"));
            Assert.Equal(new[] { "p1", "q2" }, FileOperations.MultiTryLoadArrayFromJsonFile<Rec>(P("j", "a.json")).Select(r => r.Name + r.N));
        }

        [Fact]
        public void JsonLoaders_TryFormsGiveDefaults_MultiTryFormsThrow()
        {
            FileOperations.WriteFile("{not json", P("bad.json"));
            // The Try forms return defaults: null for bad JSON and an empty array for a missing
            // file. The MultiTry form throws FileNotFoundException instead.
            Assert.Null(FileOperations.TryLoadFromJsonFile<Rec>(P("bad.json")));
            Assert.Empty(FileOperations.TryLoadArrayFromJsonFile<Rec>(P("none.json")));
            Assert.Throws<FileNotFoundException>(() => FileOperations.MultiTryLoadFromJsonFile<Rec>(P("none.json")));
        }

        [Fact]
        public void WriteLatestJsonFile_WritesTheLastValueAtTheGivenPath()
        {
            var file = P("State", "Latest.json");
            FileOperations.WriteLatestJsonFile(new Rec { Name = "one" }, file);
            FileOperations.WriteLatestJsonFile(new Rec { Name = "two" }, file);

            // The file may appear only after a delay, so the test waits up to about 5 s for it.
            // The second value, "two", is expected.
            for (var i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(50);
            Assert.Equal("two", FileOperations.MultiTryLoadFromJsonFile<Rec>(file).Name);
        }

        [Fact]
        public void GetMD5Hash_IsTheSameOnThreadsHashingAtOnce()
        {
            Directory.CreateDirectory(_root);
            // The same 300000 varied bytes as the directory tests, hashed 40 times on two threads.
            FileOperations.WriteFileBytes(Enumerable.Range(0, 300000).Select(i => (byte)(i * 7919 >> 3)).ToArray(), P("big.bin"));
            var hash = FileOperations.GetMD5HashAsHexString(P("big.bin"));
            Assert.Equal(new[] { hash }, Enumerable.Range(0, 40).AsParallel().WithDegreeOfParallelism(2).Select(_ => FileOperations.GetMD5HashAsHexString(P("big.bin"))).Distinct());
        }

        [Fact]
        public void ZipAndUnZip_RoundTripAFolder_AddToZipNamesEntries()
        {
            FileOperations.WriteFile("a", P("src", "a.txt"));
            FileOperations.WriteFile("b", P("src", "sub", "b.txt"));

            // Zip and UnZip are extensions on the path strings, and unzipping restores the
            // subfolder.
            P("src").Zip(P("out", "src.zip"));
            P("out", "src.zip").UnZip(P("unz"));
            Assert.Equal(new[] { "unz/a.txt", "unz/sub/b.txt" }, Rel(DirectoryOperations.GetFiles(P("unz"))).OrderBy(f => f));
            Assert.Equal("b", File.ReadAllText(P("unz", "sub", "b.txt")));

            // a folder keeps its own name as the top entry folder; a leading slash is dropped
            P("src").AddToZip(P("out", "add.zip"));
            P("src", "a.txt").AddToZip(P("out", "add.zip"), "/named/a.txt");
            using (var zip = ZipFile.OpenRead(P("out", "add.zip")))
                Assert.Equal(new[] { "named/a.txt", "src/a.txt", "src/sub/b.txt" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        }

        [Theory]
        [InlineData("*.txt", "src/a.txt|src/sub/c.txt|src/sub/deep/c.txt")]   // plain pattern, every depth, shortest first
        [InlineData("sub/c.txt", "src/sub/c.txt")]                            // a path without wildcards is a suffix
        [InlineData("deep/*.txt", "src/sub/deep/c.txt")]                      // a path with wildcards is a regex on the path
        public void FindFiles_MatchesByPatternForm(string pattern, string expected)
        {
            foreach (var f in new[] { P("src", "a.txt"), P("src", "sub", "c.txt"), P("src", "sub", "deep", "c.txt") })
                FileOperations.MultiTryWriteFile("x", f);

            // The order is shortest path first. For "*.txt", that gives src/a.txt, then
            // src/sub/c.txt, then src/sub/deep/c.txt.
            Assert.Equal(expected.Split('|'), Rel(pattern.FindFiles(_root)));
        }

        [Fact]
        public void FindFileAndFolder_TakeTheShallowestMatch()
        {
            FileOperations.MultiTryWriteFile("deep", P("src", "sub", "deep", "c.txt"));
            FileOperations.MultiTryWriteFile("c", P("src", "sub", "c.txt"));
            Directory.CreateDirectory(P("src", "sub", "deep", "sub"));

            // Both sub/c.txt and sub/deep/c.txt match, and the shallower one is returned. Likewise
            // src/sub is chosen over src/sub/deep/sub.
            Assert.Equal(P("src", "sub", "c.txt"), FileOperations.FindFile("c.txt", _root));
            Assert.Equal(P("src", "sub"), DirectoryOperations.FindDirectory("sub", _root));
            Assert.Equal(new[] { "src/sub", "src/sub/deep/sub" }, Rel(DirectoryOperations.FindDirectories("sub", _root)).OrderBy(d => d));
            Assert.Equal(new[] { "src/sub", "src/sub/deep/sub" }, Rel(DirectoryOperations.FindDirectories("sub/", _root)).OrderBy(d => d));   // a trailing separator names the same folders
            // A name with no match gives null rather than an exception.
            Assert.Null(FileOperations.FindFile("none.txt", _root));
        }
    }
}

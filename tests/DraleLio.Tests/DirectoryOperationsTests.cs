/*
 * Tests the directory helpers against a fresh folder under the system temp path: copying,
 * deleting, temp folders, packing a folder into one gzip file, hashing a tree, links and watching
 * for changes. The constructor writes src/a.txt, src/sub/c.txt and a 300000-byte src/sub/big.bin,
 * and Dispose deletes the whole root, so every test starts from the same files. Tree turns a
 * folder into sorted "relative/path=length" strings, so two folders can be compared by names and
 * sizes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using DraleLio.Utils.Files;
using Xunit;

namespace DraleLio.Tests
{
    public class DirectoryOperationsTests : IDisposable
    {
        /// <summary>
        /// Eight hex characters of a new Guid give each test instance its own root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "dldo" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public DirectoryOperationsTests()
        {
            // Neither src nor src/sub is created first, so these writes must create missing parent
            // folders.
            FileOperations.WriteFile("a", P("src", "a.txt"));
            FileOperations.WriteFile("c", P("src", "sub", "c.txt"));
            // (i * 7919 >> 3) cast to byte gives varied content. For example, i = 1 gives 989,
            // which is byte 221.
            FileOperations.WriteFileBytes(Enumerable.Range(0, 300000).Select(i => (byte)(i * 7919 >> 3)).ToArray(), P("src", "sub", "big.bin"));
        }

        public void Dispose() => DirectoryOperations.Delete(_root, true);

        private string P(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

        /// <summary>
        /// Substring(dir.Length + 1) removes the folder and its separator. The expected strings in
        /// the tests use '/' between parts.
        /// </summary>
        private string[] Tree(string dir) =>
            DirectoryOperations.GetFiles(dir).Select(f => f.Substring(dir.Length + 1) + "=" + new FileInfo(f).Length).OrderBy(f => f).ToArray();

        [Fact]
        public void CopyFiles_CopiesTheTree_OverwritingOnlyWhenAsked()
        {
            // The third argument controls overwriting. With false, an existing target file is
            // kept; with true, it is replaced.
            DirectoryOperations.CopyFiles(P("src"), P("copy"), false, false);
            Assert.Equal(Tree(P("src")), Tree(P("copy")));

            FileOperations.WriteFile("changed", P("copy", "a.txt"));
            DirectoryOperations.CopyFiles(P("src"), P("copy"), false, false);
            Assert.Equal("changed", File.ReadAllText(P("copy", "a.txt")));
            DirectoryOperations.CopyFiles(P("src"), P("copy"), true, false);
            Assert.Equal("a", File.ReadAllText(P("copy", "a.txt")));
        }

        [Fact]
        public void Delete_RemovesATreeWithReadOnlyFiles_DeleteContentsKeepsTheFolder()
        {
            // c.txt is made read-only, so the recursive delete below must remove a read-only file.
            File.SetAttributes(P("src", "sub", "c.txt"), FileAttributes.ReadOnly);
            DirectoryOperations.CopyFiles(P("src"), P("copy"), true, false);

            // DeleteContents empties the folder but keeps the folder itself.
            DirectoryOperations.DeleteContents(P("copy"));
            Assert.Empty(Directory.GetFileSystemEntries(P("copy")));

            // Without the recursive flag, deleting a folder that is not empty throws IOException.
            Assert.Throws<IOException>(() => DirectoryOperations.Delete(P("src")));
            DirectoryOperations.Delete(P("src"), true);
            Assert.False(Directory.Exists(P("src")));
        }

        [Fact]
        public void GetTempDir_MakesAFreshFolderEachCall_OrReusesANamedOne()
        {
            // A unique application name makes sure the Temp/<app> folder starts out missing.
            var app = "dltest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var one = DirectoryOperations.GetTempDir(app);
            try
            {
                // Unnamed temp folders sit one level below
                // LocalApplicationData/DraleLio/Temp/<app>, so their parent is that application
                // folder.
                var appDir = Path.GetDirectoryName(one);
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleLio", "Temp", app), appDir);
                // A second unnamed call gives a different folder. A named call returns <app>/named
                // and creates it.
                Assert.NotEqual(one, DirectoryOperations.GetTempDir(app));
                Assert.Equal(Path.Combine(appDir, "named"), DirectoryOperations.GetTempDir(app, "named"));
                Assert.True(Directory.Exists(Path.Combine(appDir, "named")));

                // a folder with a file younger than the age limit is kept
                FileOperations.WriteFile("x", Path.Combine(one, "f.txt"));
                // f.txt was just written, so it is younger than the limit of 5 and the folder
                // stays. Called without a limit, the folder is removed.
                DirectoryOperations.DeleteTempDir(one, 5);
                Assert.True(Directory.Exists(one));
                DirectoryOperations.DeleteTempDir(one);
                Assert.False(Directory.Exists(one));
            }
            finally
            {
                // Deleting the application folder also removes "named" and any temp folders left
                // over if an assert failed.
                DirectoryOperations.Delete(Path.GetDirectoryName(one), true);
            }
        }

        [Theory]
        [InlineData(null, null, "a.txt=1|sub/big.bin=300000|sub/c.txt=1")]
        [InlineData("*.txt", null, "a.txt=1|sub/c.txt=1")]           // compress filter: wildcards on the full path
        [InlineData(null, "^sub/", "sub/big.bin=300000|sub/c.txt=1")] // decompress filter: regex on the stored subpath
        public void CompressDirectory_DecompressesBackToTheSameFiles(string compressFilter, string decompressFilter, string expected)
        {
            // The compress filter "*.txt" keeps only the two text files. The decompress filter
            // "^sub/" keeps only entries whose stored path starts with sub/.
            DirectoryOperations.CompressDirectory(P("src"), P("src.gz"), compressFilter);
            DirectoryOperations.DecompressToDirectory(P("src.gz"), P("out"), decompressFilter);

            Assert.Equal(expected.Split('|'), Tree(P("out")));
            // The byte comparison runs only in the cases where big.bin was unpacked.
            if (File.Exists(P("out", "sub", "big.bin")))
                Assert.Equal(File.ReadAllBytes(P("src", "sub", "big.bin")), File.ReadAllBytes(P("out", "sub", "big.bin")));
        }

        [Fact]
        public void DecompressToDirectory_FromBytes_SkipsEntriesThatLeaveTheFolder()
        {
            DirectoryOperations.CompressDirectory(P("src"), P("src.gz"));
            // The byte-array overload unpacks from memory rather than from a file.
            DirectoryOperations.DecompressToDirectory(File.ReadAllBytes(P("src.gz")), P("out"));
            Assert.Equal(Tree(P("src")), Tree(P("out")));

            // an entry whose path leaves the output folder is read past; the entry after it still lands
            var ms = new MemoryStream();
            // leaveOpen is true, so ms stays usable. Disposing gz at the end of the using writes
            // the gzip trailer before ToArray reads the stream.
            using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                foreach (var name in new[] { "../evil.txt", "k.txt" })
                {
                    // Each entry is hand-built in machine byte order: a 4-byte name length in
                    // characters, two bytes per character, a 4-byte content length of 1, and the
                    // content byte 65. For "k.txt" that is 4 + 10 + 4 + 1 = 19 bytes.
                    var entry = BitConverter.GetBytes(name.Length).Concat(name.SelectMany(BitConverter.GetBytes)).Concat(BitConverter.GetBytes(1)).Concat(new byte[] { 65 }).ToArray();
                    gz.Write(entry, 0, entry.Length);
                }
            // The output folder is out2/x, so "../evil.txt" would land directly in out2.
            // Tree(out2) shows only x/k.txt, which means the first entry was skipped and the next
            // one was still read at the right offset.
            DirectoryOperations.DecompressToDirectory(ms.ToArray(), P("out2", "x"));
            Assert.Equal(new[] { "x/k.txt=1" }, Tree(P("out2")));
        }

        [Fact]
        public void GetMD5Hash_FollowsNamesAndContent_NotTheFolderItLivesIn()
        {
            DirectoryOperations.CopyFiles(P("src"), P("copy"), true, false);
            var hash = DirectoryOperations.GetMD5HashAsHexString(P("src"));
            // The copy has the same names and content, so without the path flag the hash matches.
            // With the third argument true, the hashes of src and copy differ, so the folder's own
            // location counts.
            Assert.Equal(hash, DirectoryOperations.GetMD5HashAsHexString(P("copy")));
            Assert.NotEqual(DirectoryOperations.GetMD5HashAsHexString(P("src"), null, true), DirectoryOperations.GetMD5HashAsHexString(P("copy"), null, true));

            FileOperations.WriteFile("b", P("copy", "a.txt"));
            Assert.NotEqual(hash, DirectoryOperations.GetMD5HashAsHexString(P("copy")));
            // a.txt changed from "a" to "b", so it keeps the same length, yet with the fifth
            // argument true both folders still hash the same.
            Assert.Equal(DirectoryOperations.GetMD5HashAsHexString(P("src"), null, false, false, true), DirectoryOperations.GetMD5HashAsHexString(P("copy"), null, false, false, true));
            Assert.Equal(DirectoryOperations.GetMD5HashAsHexString(P("src"), new[] { "a.txt" }), DirectoryOperations.GetMD5HashAsHexString(P("copy"), new[] { "a.txt" }));

            Directory.CreateDirectory(P("empty"));
            // An empty folder and a missing folder both give null rather than a hash.
            Assert.Null(DirectoryOperations.GetMD5Hash(P("empty")));
            Assert.Null(DirectoryOperations.GetMD5Hash(P("missing")));
        }

        [Fact]
        public void GetMD5Hash_IsTheSameOnThreadsHashingAtOnce()
        {
            var hash = DirectoryOperations.GetMD5HashAsHexString(P("src"));
            // Forty hashes run on two threads must all be the same value. Distinct would show more
            // than one if overlapping calls disturbed each other.
            Assert.Equal(new[] { hash }, Enumerable.Range(0, 40).AsParallel().WithDegreeOfParallelism(2).Select(_ => DirectoryOperations.GetMD5HashAsHexString(P("src"))).Distinct());
        }

        [Fact]
        public void CreateLink_LinksAFolderOrFile_ReplacingALinkOnlyWhenAllowed()
        {
            DirectoryOperations.CopyFiles(P("src"), P("other"), true, false);
            FileOperations.WriteFile("o", P("other", "o.txt"));

            // A folder link reports its target and counts as a junction. Reading through it
            // reaches the files in src.
            DirectoryOperations.CreateLink(P("lnk"), P("src"));
            Assert.Equal(P("src"), JunctionPoints.GetTarget(P("lnk")));
            Assert.True(JunctionPoints.Exists(P("lnk")));
            Assert.Equal("c", File.ReadAllText(P("lnk", "sub", "c.txt")));

            // Without the third argument, an existing link is replaced. With false, replacing it
            // throws IOException, and so does a link to a missing target.
            DirectoryOperations.CreateLink(P("lnk"), P("other"));
            Assert.True(File.Exists(P("lnk", "o.txt")));
            Assert.Throws<IOException>(() => DirectoryOperations.CreateLink(P("lnk"), P("src"), false));
            Assert.Throws<IOException>(() => DirectoryOperations.CreateLink(P("lnk2"), P("missing")));

            // A file link also reports its target, but JunctionPoints.Exists is false for it.
            FileOperations.CreateLink(P("a_link.txt"), P("src", "a.txt"));
            Assert.Equal(P("src", "a.txt"), JunctionPoints.GetTarget(P("a_link.txt")));
            Assert.Equal("a", File.ReadAllText(P("a_link.txt")));
            Assert.False(JunctionPoints.Exists(P("a_link.txt")));

            // deleting the tree removes the links, not what they point at
            DirectoryOperations.Delete(P("lnk"), true);
            Assert.True(File.Exists(P("other", "o.txt")));
        }

        /// <summary>
        /// The sixth argument sets polling: null means watcher events plus a backup poll, 0 means
        /// watcher events only, and a negative value means polling only, every that many seconds.
        /// The polled flag is the value the callback should get as its third argument.
        /// </summary>
        [Theory]
        [InlineData(null, false)]  // watcher events, with a backup poll
        [InlineData(0, false)]     // watcher events only
        [InlineData(-1, true)]     // polling only, every second
        public void WatchDirectory_ReportsNewAndDeletedFiles(int? backupPollSeconds, bool polled)
        {
            var seen = new ConcurrentQueue<string>();
            // The callback gets the new path (null after a delete), the old path, and whether a
            // poll found the change. A file the watcher sees being created is recorded as
            // "w.txt<w.txt False".
            using (DirectoryOperations.WatchDirectory(P("watch"), (n, o, p) => seen.Enqueue(Path.GetFileName(n ?? "-") + "<" + Path.GetFileName(o) + " " + p), "*.txt", true, backupPollSeconds))
            {
                // the first snapshot of the folder is taken a second after the start
                Thread.Sleep(1200);
                // The .log file does not match "*.txt". The check after the extra 200 ms confirms
                // no event mentioned it.
                FileOperations.WriteFile("1", P("watch", "w.log"));
                FileOperations.WriteFile("1", P("watch", "w.txt"));
                Wait(() => seen.Contains("w.txt<w.txt " + polled));
                File.Delete(P("watch", "w.txt"));
                Wait(() => seen.Contains("-<w.txt " + polled));
                Thread.Sleep(200);
                Assert.DoesNotContain(seen, s => s.Contains("w.log"));
            }
        }

        [Fact]
        public void WatchDirectory_PollsNoMoreOftenThanItsInterval()
        {
            var polls = 0;
            // -25 means polling only, every 25 seconds. The callback runs on another thread, so
            // the count uses Interlocked.
            using (DirectoryOperations.WatchDirectory(P("watch"), (n, o, p) => Interlocked.Increment(ref polls), "*.txt", true, -25))
            {
                Thread.Sleep(1200);
                // a file changed every 100 ms for 3.5 s meets at most one poll of a 25-second interval
                for (var i = 0; i < 35; i++)
                {
                    FileOperations.WriteFile(i.ToString(), P("watch", "w.txt"));
                    // Moving the last write time forward by i seconds on every pass makes each
                    // write look new to any poll.
                    File.SetLastWriteTimeUtc(P("watch", "w.txt"), DateTime.UtcNow.AddSeconds(i));
                    Thread.Sleep(100);
                }
            }
            Assert.InRange(polls, 0, 1);
        }

        /// <summary>
        /// Wait checks up to 100 times, 50 ms apart (about 5 s). The final assert fails the test if
        /// the condition never came true.
        /// </summary>
        private static void Wait(Func<bool> done)
        {
            for (var i = 0; i < 100 && !done(); i++)
                Thread.Sleep(50);
            Assert.True(done());
        }
    }
}

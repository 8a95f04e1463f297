/*
 * Tests how DistributableFuncDetails gathers the files named in References and Resources into
 * LibsByRef as gzipped base64 bytes. It also covers how stale paths are looked up among candidate
 * paths or passed through a path modifier, and how Settings are matched against the process
 * bitness. The constructor writes a five-byte library and a two-byte resource under a fresh temp
 * root, and Dispose deletes that root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DraleLio.Utils.Files;
using DraleLio.Utils.Networking.Functions;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    public class DistributableFuncDetailsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "dldf" + Guid.NewGuid().ToString("N").Substring(0, 8));
        private readonly string _lib;
        private readonly string _res;

        public DistributableFuncDetailsTests()
        {
            _lib = Path.Combine(_root, "lib", "my.dll");
            _res = Path.Combine(_root, "res.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(_lib));
            FileOperations.WriteFileBytes(new byte[] { 77, 90, 1, 2, 3 }, _lib);
            FileOperations.WriteFileBytes(new byte[] { 9, 9 }, _res);
        }

        public void Dispose() => DirectoryOperations.Delete(_root, true);

        [Fact]
        public void SetLibs_BundlesEachLocalLibraryGzippedAsBase64()
        {
            var func = new DistributableFuncDetails { References = new[] { _lib, "System.dll", "http://example/x.dll" }, Resources = new[] { _res } };

            // The first argument marks _res as already handled. System.dll and the http reference
            // get no key at all.
            func.SetLibs(new Dictionary<string, bool> { { _res, true } }, null, null);

            // framework and web references are not bundled; already processed ones are listed without bytes
            Assert.Equal(new[] { _lib, _res }, func.LibsByRef.Keys);
            // FromBase64GZipped turns the stored value back into the library's original five
            // bytes.
            Assert.Equal(new byte[] { 77, 90, 1, 2, 3 }, func.LibsByRef[_lib].FromBase64GZipped());
            // An already handled path is keyed with a null value, so its bytes are not sent again.
            Assert.Null(func.LibsByRef[_res]);
        }

        [Fact]
        public void SetLibs_FindsAMovedLibraryAmongTheGivenPaths_OrThrows()
        {
            var moved = new DistributableFuncDetails { References = new[] { "/old/place/lib/my.dll" } };
            // The reference path does not exist. Of the two candidates only _lib ends in
            // lib/my.dll, and it replaces the old path in References and becomes the key.
            moved.SetLibs(null, new[] { "/else/x.dll", _lib }, null);
            Assert.Equal(new[] { _lib }, moved.References);
            Assert.Equal(new[] { _lib }, moved.LibsByRef.Keys);

            var missing = new DistributableFuncDetails { Resources = new[] { "/old/place/none.dat" } };
            // The third argument lists candidate resources. None matches none.dat, so a plain
            // Exception names the resource.
            Assert.Equal("Cannot locate resource /old/place/none.dat", Assert.Throws<Exception>(() => missing.SetLibs(null, null, new[] { _res })).Message);
        }

        [Fact]
        public void SetLibs_ReadsEachLibraryThroughThePathModifier()
        {
            var func = new DistributableFuncDetails { References = new[] { "C:\\libs\\my.dll" } };

            // the modifier is handed paths with forward slashes
            func.SetLibs(null, null, null, p => p.Replace("C:/libs", Path.GetDirectoryName(_lib)));

            // The key stays the original path, while the bytes come from the modified one.
            Assert.Equal(new byte[] { 77, 90, 1, 2, 3 }, func.LibsByRef["C:\\libs\\my.dll"].FromBase64GZipped());
        }

        [Theory]
        [InlineData(null, true, true)]
        [InlineData("x86,X64 ", true, true)]
        [InlineData("x64", true, false)]
        [InlineData("x86", false, true)]
        public void SupportedByCurrentArchitecture_MatchesTheProcessBitness(string settings, bool in64BitProcess, bool in32BitProcess)
        {
            // Splitting "x86,X64 " gives "X64 " with a capital and a trailing space, and it still
            // counts as x64. Null settings mean both bitnesses are supported.
            var func = new DistributableFuncDetails { Settings = settings?.Split(',') };
            // The expected value is chosen by the bitness of the process running the test.
            Assert.Equal(Environment.Is64BitProcess ? in64BitProcess : in32BitProcess, func.SupportedByCurrentArchitecture());
        }
    }
}

/*
 * Gathers static file helpers that locate, create, delete, read and write files, hash and zip
 * them, create links, and watch a file while an action updates it. Nearly every path is passed
 * through GetUNCPath before use, and most operations have a MultiTry variant that reruns the plain
 * call with jittered pauses when it throws. Shared static state includes a lazily built map of
 * per-path lock objects, a cached working directory, a per-thread MD5 hasher, and a map of pending
 * JSON writes. A single background thread, started on the first WriteLatestJsonFile call, drains
 * that map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DraleLio.Utils.TypeExtensions;





namespace DraleLio.Utils.Files
{

	public static class FileOperations
	{
		/// <summary>
		/// Returned for a null path, and also used as the monitor that guards the one-time creation
		/// of the lock map.
		/// </summary>
		private static readonly object nullFileLock = new object();
		/// <summary>
		/// Working directory captured on first use by FindFile or FindFiles and reused after that,
		/// so later changes to the process directory are not seen.
		/// </summary>
		private static string CurrDirectory = null;
		/// <summary>
		/// Set once, together with the lock map, to false on Linux and true elsewhere, because
		/// Linux file names are case-sensitive.
		/// </summary>
		private static bool ignoreCase = true;
		/// <summary>
		/// Maps a path to one shared lock object, so callers that lock on the result serialize
		/// their work on that file. The key is trimmed unless keepLeadingTrailingWhitespace is set,
		/// and it is lower-cased except on Linux. On Windows, " C:\Temp\A.txt " and "c:\temp\a.txt"
		/// therefore get the same object. GetOrAdd keeps the first object stored for a key, so the
		/// fresh object built on later calls is discarded.
		/// </summary>
		public static object GetFileLock(string path, bool keepLeadingTrailingWhitespace = false)
		{
			if (path == null)
				return nullFileLock;

			// Double-checked creation under nullFileLock means concurrent first callers build only
			// one dictionary.
			if (_fileLocks == null)
				lock (nullFileLock)
					if (_fileLocks == null)
					{
						_fileLocks = new ConcurrentDictionary<string, object>();
						ignoreCase = !RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
					}

			if (!keepLeadingTrailingWhitespace)
				path = path.Trim();
			if (ignoreCase)
				path = path.ToLower();

			return _fileLocks.GetOrAdd(path, new object());
		}
		/// <summary>
		/// Stays null until the first non-null GetFileLock call, which creates it.
		/// </summary>
		private static ConcurrentDictionary<string, object> _fileLocks = null;












		/// <summary>
		/// Tries the file directly under the top directory first, then falls back to the first hit
		/// of the recursive FindFiles search. Because that search is ordered by length, the
		/// fallback is the shortest matching path. Returns null for a null or empty name or when
		/// nothing matches.
		/// </summary>
		public static string FindFile(string filename, string topDirectory = null)
		{

			if (filename.IsNullOrEmpty())
				return null;

			if (CurrDirectory == null)
				CurrDirectory = Directory.GetCurrentDirectory() ?? ".";

			var TopDir = topDirectory ?? CurrDirectory;
			if (!Directory.Exists(TopDir))
				TopDir = TopDir.GetUNCPath();

			var file = Path.Combine(TopDir, filename);
			if (File.Exists(file))
				return file;

			return FindFiles(filename, TopDir).FirstOrDefault();
		}




		/// <summary>
		/// Collects the keys of the last-write-time map from DirectoryOperations and orders them by
		/// path length, then alphabetically. For example, "a.txt" and "sub/a.txt" give "a.txt"
		/// first. ToList runs the search once, at call time, rather than on each enumeration.
		/// </summary>
		public static IEnumerable<string> FindFiles(this string filename, string baseDirectory = null, int maxResults = int.MaxValue)
		{

			if (CurrDirectory == null)
				CurrDirectory = Directory.GetCurrentDirectory() ?? ".";

			return DirectoryOperations
					.GetFileLastWriteUtcTimes(baseDirectory ?? CurrDirectory, filename, true, true, false, maxResults)
					.Keys
					.OrderBy(f => f.Length)
					.ThenBy(f => f)
					.ToList();

		}










		/// <summary>
		/// Does nothing for a blank path or an existing file. Otherwise it creates the missing
		/// parent directory and then an empty file, disposing the stream at once so no handle stays
		/// open.
		/// </summary>
		public static void CreateFile(string filepath)
		{

			if (filepath.IsNullOrWhitespace())
				return;

			if (File.Exists(filepath))
				return;

			var dir = Path.GetDirectoryName(filepath);
			if (!Directory.Exists(dir))
				dir = dir.GetUNCPath();
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			using (File.Create(filepath)) { }

		}







		/// <summary>
		/// Clears the file's attributes before deleting it, so a read-only file can still be
		/// removed. A blank or missing path leaves fi null, and nothing is deleted.
		/// </summary>
		public static void Delete(string path)
		{
			SetNormalAttribute(path, out var fi);
			fi?.Delete();
		}

		public static void Delete(FileInfo file)
		{
			SetNormalAttribute(file, out var fi);
			fi?.Delete();
		}

		/// <summary>
		/// On success, fi points to the resolved path. A failure to change the attributes is
		/// swallowed, so the caller's delete may still fail afterwards.
		/// </summary>
		public static void SetNormalAttribute(string path, out FileInfo fi)
		{

			fi = null;
			if (path.IsNullOrWhitespace())
				return;

			path = path.GetUNCPath();

			if (!File.Exists(path))
				return;

			fi = new FileInfo(path);

			try
			{
				fi.Attributes = FileAttributes.Normal;
			}
			catch { }

		}

		/// <summary>
		/// If the given FileInfo does not exist, retries with GetUNCPath of its full name. fi then
		/// refers to that second object even when it is also missing.
		/// </summary>
		public static void SetNormalAttribute(FileInfo file, out FileInfo fi)
		{

			fi = file;
			if (fi == null)
				return;

			if (!file.Exists)
			{
				fi = new FileInfo(file.FullName.GetUNCPath());
				if (!(fi?.Exists ?? false))
					return;
			}

			try
			{
				fi.Attributes = FileAttributes.Normal;
			}
			catch { }

		}


















		/// <summary>
		/// Returns null rather than throwing when the file is missing under both the given and the
		/// resolved path.
		/// </summary>
		public static byte[] GetFileBytes(string filepath)
		{
			if (!File.Exists(filepath))
				filepath = filepath.GetUNCPath();
			if (string.IsNullOrWhiteSpace(filepath) || !File.Exists(filepath))
				return null;
			return File.ReadAllBytes(filepath);
		}


		/// <summary>
		/// Only exceptions are retried. A file that vanishes between checks makes GetFileBytes
		/// return null, which ends the loop without another try.
		/// </summary>
		public static byte[] MultiTryGetFileBytes(string filepath, int maxNumTries = 10, int retryPauseMillis = 100)
		{

			if (string.IsNullOrWhiteSpace(filepath))
				return null;

			if (!File.Exists(filepath))
				filepath = filepath.GetUNCPath();
			if (!File.Exists(filepath))
				return null;

			return MultiTry(() => GetFileBytes(filepath), maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);

		}







		/// <summary>
		/// A null byte array produces an empty file. The override time is converted to UTC before
		/// it is set, and a failure to set it is ignored.
		/// </summary>
		public static void WriteFileBytes(byte[] bytes, string filepath, DateTime? fileTimeOverride = null)
		{
			if (string.IsNullOrWhiteSpace(filepath))
				return;
			var unc = filepath.GetUNCPath();
			File.WriteAllBytes(unc, bytes ?? new byte[] { });
			if (fileTimeOverride != null)
			{
				try
				{
					File.SetLastWriteTimeUtc(unc, fileTimeOverride.Value.ToUniversalTime());
				}
				catch { }
			}
		}


		/// <summary>
		/// Unlike WriteFileBytes, this variant accepts no time override, so the file keeps the
		/// write time of the final successful attempt.
		/// </summary>
		public static void MultiTryWriteFileBytes(byte[] bytes, string filepath, int maxNumTries = 10, int retryPauseMillis = 100)
		{
			MultiTry(() =>
			{
				WriteFileBytes(bytes, filepath.GetUNCPath());
				return (object)null;
			}, maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}












		/// <summary>
		/// With exclusive set, FileShare.None makes other opens fail while the read lasts.
		/// Otherwise FileShare.Read lets others read but not write.
		/// </summary>
		public static string SlurpFile(string filepath, bool exclusive = false)
		{
			using (var sr = new StreamReader(new FileStream(filepath.GetUNCPath(), FileMode.Open, FileAccess.Read, exclusive ? FileShare.None : FileShare.Read)))
				return sr.ReadToEnd();
		}

		public static async Task<string> SlurpFileAsync(string filepath, bool exclusive = false)
		{
			using (var sr = new StreamReader(new FileStream(filepath.GetUNCPath(), FileMode.Open, FileAccess.Read, exclusive ? FileShare.None : FileShare.Read)))
				return await sr.ReadToEndAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// A missing file throws before any retry, so only reading failures are retried, such as a
		/// sharing violation.
		/// </summary>
		public static string MultiTrySlurpFile(this string filepath, bool exclusive = false, int maxNumTries = 10, int retryPauseMillis = 100)
		{
			if (!File.Exists(filepath))
				filepath = filepath.GetUNCPath();
			if (!File.Exists(filepath))
				throw new FileNotFoundException("File not found", filepath);
			return MultiTry(() => SlurpFile(filepath, exclusive), maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}




		/// <summary>
		/// This is an iterator, so the file is opened on the first MoveNext and held until
		/// enumeration finishes or the enumerator is disposed.
		/// </summary>
		public static IEnumerable<string> SlurpFileLines(string filepath, bool exclusive = false)
		{
			using (var sr = new StreamReader(new FileStream(filepath.GetUNCPath(), FileMode.Open, FileAccess.Read, exclusive ? FileShare.None : FileShare.Read)))
			{
				string line = null;
				while ((line = sr.ReadLine()) != null)
					yield return line;
			}
		}


		public static async Task<List<string>> SlurpFileLinesAsync(string filepath, bool exclusive = false)
		{
			var unc = filepath.GetUNCPath();
			if (!File.Exists(unc))
				throw new FileNotFoundException("File not found", unc);
			var lines = new List<string>(1000000);
			using (var sr = new StreamReader(new FileStream(unc, FileMode.Open, FileAccess.Read, exclusive ? FileShare.None : FileShare.Read)))
			{
				string line = null;
				while ((line = await sr.ReadLineAsync().ConfigureAwait(false)) != null)
					lines.Add(line);
			}
			return lines;
		}

		/// <summary>
		/// ToList runs inside the retried delegate, so a failure partway through rereads the whole
		/// file from the start.
		/// </summary>
		public static List<string> MultiTrySlurpFileLines(string filepath, bool exclusive = false, int maxNumTries = 10, int retryPauseMillis = 100)
		{
			if (!File.Exists(filepath))
				filepath = filepath.GetUNCPath();
			if (!File.Exists(filepath))
				throw new FileNotFoundException("File not found", filepath);
			return MultiTry(() => SlurpFileLines(filepath, exclusive).ToList(), maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}














		/// <summary>
		/// FileMode.Append creates the file if needed and writes at the end. FileShare.Read lets
		/// readers open it meanwhile, and WriteLine adds the line terminator.
		/// </summary>
		public static void AppendToFile(string line, string filepath)
		{
			filepath = filepath.GetUNCPath();
			filepath.Create(true);
			using (var sw = new StreamWriter(new FileStream(filepath, FileMode.Append, FileAccess.Write, FileShare.Read)))
				sw.WriteLine(line);
		}
		public static void MultiTryAppendFile(string line, string filepath, int maxNumTries = 10, int retryPauseMillis = 100)
		{
			MultiTry(() =>
			{
				AppendToFile(line, filepath);
				return (object)null;
			}, maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}









		/// <summary>
		/// Replaces any existing content. allowRead decides whether others may read the file while
		/// it is being written.
		/// </summary>
		public static void WriteFile(string text, string filepath, bool allowRead = false, DateTime? fileTimeOverride = null) =>
			OverwriteFile(text, filepath, allowRead: allowRead, fileTimeOverride: fileTimeOverride);

		public static async Task WriteFileAsync(string text, string filepath, bool allowRead = false, DateTime? fileTimeOverride = null) =>
			await OverwriteFileAsync(text, filepath, allowRead: allowRead, fileTimeOverride: fileTimeOverride).ConfigureAwait(false);






		public static void MultiTryWriteFile(string text, string filepath, int maxNumTries = 10, int retryPauseMillis = 100,
			bool allowRead = false, DateTime? fileTimeOverride = null)
		{
			MultiTry(() =>
			{
				WriteFile(text, filepath, allowRead: allowRead, fileTimeOverride: fileTimeOverride);
				return (object)null;
			}, maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}











		/// <summary>
		/// Serializes with ToPrettyJson and overwrites the whole file. Any serialization error
		/// reaches the caller, and in the MultiTry variant it is retried like an I/O failure.
		/// </summary>
		public static void WriteJsonFile(object obj, string filepath,
			bool allowRead = false, DateTime? fileTimeOverride = null) =>
			OverwriteFile(obj.ToPrettyJson(), filepath, allowRead: allowRead, fileTimeOverride: fileTimeOverride);



		public static void MultiTryWriteJsonFile(object obj, string filepath, int maxNumTries = 10, int retryPauseMillis = 100,
			bool allowRead = false, DateTime? fileTimeOverride = null)
		{
			MultiTry(() =>
			{
				WriteJsonFile(obj, filepath, allowRead: allowRead, fileTimeOverride: fileTimeOverride);
				return (object)null;
			}, maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}




		public static void WriteJsonFile<T>(IEnumerable<T> array, string filepath,
			bool allowRead = false, DateTime? fileTimeOverride = null) =>
			OverwriteFile(array.ToPrettyJson(), filepath, allowRead: allowRead, fileTimeOverride: fileTimeOverride);

		public static void MultiTryWriteJsonFile<T>(IEnumerable<T> array, string filepath, int maxNumTries = 10, int retryPauseMillis = 100,
			bool allowRead = false, DateTime? fileTimeOverride = null)
		{
			MultiTry(() =>
			{
				WriteJsonFile(array, filepath, allowRead: allowRead, fileTimeOverride: fileTimeOverride);
				return (object)null;
			}, maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}














		/// <summary>
		/// FileMode.Create truncates an existing file. The write time is set only after the writer
		/// is disposed, because the final flush would otherwise stamp a newer time over the
		/// override.
		/// </summary>
		private static void OverwriteFile(string text, string filepath,
			bool allowRead = false, DateTime? fileTimeOverride = null)
		{
			filepath = filepath.GetUNCPath();
			filepath.Create(true);
			using (var sw = new StreamWriter(new FileStream(filepath, FileMode.Create, FileAccess.Write, allowRead ? FileShare.Read : FileShare.None)))
				sw.Write(text);
			if (fileTimeOverride != null)
			{
				try
				{
					File.SetLastWriteTimeUtc(filepath, fileTimeOverride.Value.ToUniversalTime());
				}
				catch { }
			}
		}
		private static async Task OverwriteFileAsync(string text, string filepath,
			bool allowRead = false, DateTime? fileTimeOverride = null)
		{
			filepath = filepath.GetUNCPath();
			filepath.Create(true);
			using (var sw = new StreamWriter(new FileStream(filepath, FileMode.Create, FileAccess.Write, allowRead ? FileShare.Read : FileShare.None)))
				await sw.WriteAsync(text).ConfigureAwait(false);
			if (fileTimeOverride != null)
			{
				try
				{
					File.SetLastWriteTimeUtc(filepath, fileTimeOverride.Value.ToUniversalTime());
				}
				catch { }
			}
		}












		/// <summary>
		/// Defaults to a shared read, unlike LoadArrayFromJsonFile, which defaults to an exclusive
		/// one.
		/// </summary>
		public static T LoadFromJsonFile<T>(string filepath, bool exclusive = false) =>
			SlurpFile(filepath, exclusive).ToObjectFromJson<T>();












		/// <summary>
		/// Any failure, whether a missing file, a lock or bad JSON, yields default(T), which is
		/// null for reference types.
		/// </summary>
		public static T TryLoadFromJsonFile<T>(string filepath)
		{
			try
			{
				return SlurpFile(filepath).ToObjectFromJson<T>();
			}
			catch
			{
				return default(T);
			}
		}












		/// <summary>
		/// The existence check uses the path as given, so a missing file fails at once with
		/// FileNotFoundException instead of using up retries.
		/// </summary>
		public static T MultiTryLoadFromJsonFile<T>(string filepath, bool exclusive = false, int maxNumTries = 10, int retryPauseMillis = 100)
		{
			if (!File.Exists(filepath))
				throw new FileNotFoundException("File not found", filepath);
			return MultiTry(() => LoadFromJsonFile<T>(filepath, exclusive: exclusive), maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}

		public static T[] MultiTryLoadArrayFromJsonFile<T>(string filepath, bool exclusive = false, int maxNumTries = 10, int retryPauseMillis = 100)
		{
			if (!File.Exists(filepath))
				throw new FileNotFoundException("File not found", filepath);
			return MultiTry(() => LoadArrayFromJsonFile<T>(filepath, exclusive: exclusive), maxNumTries: maxNumTries, retryPauseMillis: retryPauseMillis);
		}










		public static T[] LoadArrayFromJsonFile<T>(string filepath, bool exclusive = true) =>
			SlurpFile(filepath, exclusive).ToObjectFromJson<T[]>();








		/// <summary>
		/// Unlike TryLoadFromJsonFile, failure returns an empty array, never null.
		/// </summary>
		public static T[] TryLoadArrayFromJsonFile<T>(string filepath)
		{
			try
			{
				return SlurpFile(filepath).ToObjectFromJson<T[]>();
			}
			catch
			{
				return new T[] { };
			}
		}














		/// <summary>
		/// ThreadStatic gives each thread its own slot, starting at null. GetMD5Hash fills it
		/// lazily.
		/// </summary>
		[ThreadStatic]
		private static MD5CryptoServiceProvider _md5 = null;
		/// <summary>
		/// Returns null when the resolved path is blank or missing. With includeFileName, the UTF-8
		/// bytes of the last path segment are put before the content, so "C:\dir\a.txt" hashes
		/// "a.txt" followed by the file bytes. Identical content under different names then gives
		/// different hashes.
		/// </summary>
		public static byte[] GetMD5Hash(string filepath, bool includeFileName = false)
		{

			filepath = filepath.GetUNCPath();
			if (string.IsNullOrWhiteSpace(filepath) || !File.Exists(filepath))
				return null;
			var bytes = File.ReadAllBytes(filepath) ?? new byte[] { };

			// One hasher instance per thread is reused across calls, since a hasher shared by
			// threads hashing at once mixes their data.
			if (_md5 == null)
				_md5 = new MD5CryptoServiceProvider();

			if (includeFileName)
				bytes = filepath.Replace("\\", "/").Split('/').Last().GetUtf8Bytes().Concat(bytes).ToArray();

			return _md5.ComputeHash(bytes);

		}










		public static string GetMD5HashAsBase64String(string filepath, bool includeFileName = false)
		{
			var b = GetMD5Hash(filepath, includeFileName);
			if (b == null)
				return null;
			return Convert.ToBase64String(b);
		}








		/// <summary>
		/// Returns null when GetMD5Hash does, and otherwise the ToHex rendering of the 16 hash
		/// bytes.
		/// </summary>
		public static string GetMD5HashAsHexString(string filepath, bool includeFileName = false)
		{
			var b = GetMD5Hash(filepath, includeFileName);
			if (b == null)
				return null;
			return b.ToHex();
		}










		/// <summary>
		/// Appends ".zip" when the name lacks it, ignoring case and trailing spaces, so "archive"
		/// becomes "archive.zip". Opening in Create mode and disposing at once writes an empty
		/// archive.
		/// </summary>
		public static void CreateZip(this string zipFilePath)
		{
			zipFilePath = zipFilePath.GetUNCPath();
			zipFilePath.Create(true);
			if (!zipFilePath.TrimEnd().ToLower().EndsWith(".zip"))
				zipFilePath += ".zip";
			using (ZipFile.Open(zipFilePath, ZipArchiveMode.Create)) { }
		}


		/// <summary>
		/// The archive is written beside the directory as "&lt;dir&gt;.zip". Through AddToZip, the
		/// entries keep the directory's own name as their top folder.
		/// </summary>
		public static void ZipDirectory(this string dirToZip)
		{
			dirToZip = dirToZip.GetUNCPath();
			AddToZip(dirToZip, dirToZip + ".zip");
		}








		public static void Zip(this string sourcePath, string outputFile)
		{
			sourcePath = sourcePath.GetUNCPath();
			outputFile = outputFile.GetUNCPath();
			outputFile.Create(true);
			ZipFile.CreateFromDirectory(sourcePath, outputFile);
		}














		/// <summary>
		/// Adds a single file, or every file under a directory recursively, to an archive opened in
		/// Update mode, creating the archive first if allowed. A source that is neither a file nor
		/// a directory leaves the archive unchanged.
		/// </summary>
		public static void AddToZip(this string sourcePath, string zipArchivePath,
			string entryName = null, bool createZipIfNotExists = true)
		{

			if (sourcePath.IsNullOrWhitespace() || zipArchivePath.IsNullOrWhitespace())
				return;

			// Normalizes entryName: a name made only of slashes and spaces becomes null, which
			// falls back to the file name, and one leading slash is dropped, so " /sub/x.txt"
			// becomes "sub/x.txt". entryName is used only for a single file; directory entries
			// ignore it.
			if (entryName != null)
			{
				if (entryName.Trim().Replace("\\", "").Replace("/", "").IsNullOrWhitespace())
					entryName = null;
				else if (entryName.TrimStart().StartsWith("\\") || entryName.TrimStart().StartsWith("/"))
					entryName = entryName.TrimStart().Substring(1);
			}

			sourcePath = sourcePath.GetUNCPath();
			zipArchivePath = zipArchivePath.GetUNCPath();

			var isFile = File.Exists(sourcePath);
			var isDir = !isFile && Directory.Exists(sourcePath);

			if (createZipIfNotExists && !File.Exists(zipArchivePath))
				CreateZip(zipArchivePath);

			using (var zip = ZipFile.Open(zipArchivePath, ZipArchiveMode.Update))
			{

				if (isFile)
				{
					zip.CreateEntryFromFile(sourcePath, entryName ?? Path.GetFileName(sourcePath));
					return;
				}

				if (isDir)
				{
					var files = DirectoryOperations.GetFiles(sourcePath, "*", true, true, false, int.MaxValue);
					// Entry names are each file path with its first dirLen characters removed,
					// where dirLen is the length of the source's parent directory plus a slash.
					// For source C:\data\logs, dir is "C:/data/" (8 characters), so
					// C:\data\logs\a.txt becomes "logs\a.txt".
					var dir = Path.GetDirectoryName(sourcePath.TrimStart())?.Replace("\\", "/");
					if (!dir.EndsWith("/"))
						dir += "/";
					var dirLen = dir.Length;
					foreach (var f in files)
						zip.CreateEntryFromFile(f, f.Substring(dirLen));
				}

			}
		}










		/// <summary>
		/// Creates the output directory first if it does not exist, then extracts every entry into
		/// it.
		/// </summary>
		public static void UnZip(this string sourcePath, string outputDir)
		{
			sourcePath = sourcePath.GetUNCPath();
			outputDir = outputDir.GetUNCPath();
			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);
			ZipFile.ExtractToDirectory(sourcePath, outputDir);
		}



















		/// <summary>
		/// Calls func up to max(1, maxNumTries) times and returns the first result that does not
		/// throw. The last failure is rethrown with its original stack. Between tries it sleeps
		/// retryPauseMillis scaled by a random 0.80 to 1.19, and never less than 10 ms. With the
		/// default of 100 ms, each pause is 80 to 119 ms, so ten failing tries spend about 0.7 to
		/// 1.1 s asleep.
		/// </summary>
		public static T MultiTry<T>(Func<T> func, int maxNumTries = 10, int retryPauseMillis = 100)
		{
			var tmax = Math.Max(1, maxNumTries);
			Exception toThrow = null;
			for (int t = 0; t < tmax; t++)
			{
				try
				{
					return func.Invoke();
				}
				catch (Exception e)
				{
					toThrow = e;
					if (t == tmax - 1)
						throw;
					if (_random == null)
						_random = new Random();
					var randMillis = retryPauseMillis * ((double)_random.Next(80, 120) / 100d);
					Thread.Sleep(Math.Max(10, (int)randMillis));
				}
			}
			throw toThrow;
		}
		/// <summary>
		/// Created lazily by the first retry and shared by all threads.
		/// </summary>
		private static Random _random = null;











		/// <summary>
		/// Queues the latest JSON for a path instead of writing it at once. A later call for the
		/// same key replaces any value not yet written, so three calls within one cycle produce a
		/// single write of the third. A null object queues null, which is written as an empty file.
		/// The first call starts the background writer thread, using a double-checked lock so only
		/// one is started.
		/// </summary>
		public static void WriteLatestJsonFile<T>(T toWrite, string path, bool pretty = false)
		{

			// Keys are lower-cased, except on Linux where file names are case-sensitive, so
			// differently cased spellings of one path collapse into a single pending write.
			var p = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? path.GetUNCPath() : path.GetUNCPath().ToLower();
			p.Create(isFile: true);

			var json = (pretty ? toWrite?.ToPrettyJson() : toWrite?.ToJson());
			_toWriteByPath.AddOrUpdateThreadSafe(p, json);

			if (!_writeLatestInitiated)
			{
				lock (_writeLatestLock)
				{
					if (!_writeLatestInitiated)
					{
						_writeLatestInitiated = true;
						var writeLatestThread = new Thread(WriteLatest);
						writeLatestThread.IsBackground = true;
						writeLatestThread.Start();
					}
				}
			}

		}





		/// <summary>
		/// The callback receives the failure and the map key, which is lower-cased except on Linux.
		/// Exceptions it throws are swallowed.
		/// </summary>
		public static void SetWriteLatestExceptionCallback(Action<Exception, string> OnException)
		{
			_onException = OnException;
		}
		private static Action<Exception, string> _onException = null;





		/// <summary>
		/// Clamped to at least 10 ms. The writer reads it again before each sleep, so a change
		/// applies from the next cycle.
		/// </summary>
		public static void SetWriteLatestJsonSleepMillis(int millis) => _writeLatestSleepMillis = Math.Max(10, millis);
		private static readonly object _writeLatestLock = new object();
		private static bool _writeLatestInitiated = false;
		private static int _writeLatestSleepMillis = 100;
		private static readonly Dictionary<string, string> _toWriteByPath = new Dictionary<string, string>();
		/// <summary>
		/// Runs forever on a background thread. Each cycle sleeps, atomically takes and empties the
		/// pending map, and writes each entry with MultiTryWriteFile. One path whose retries all
		/// fail can hold up the cycle for about a second. On failure the entry is handed back to
		/// the map so a later cycle tries it again, and the callback, if any, is told.
		/// </summary>
		private static void WriteLatest()
		{
			while (true)
			{
				Thread.Sleep(_writeLatestSleepMillis);
				_toWriteByPath.CopyAndClearThreadSafe().ForEach(kvp =>
				{
					try
					{
						MultiTryWriteFile(kvp.Value ?? string.Empty, kvp.Key);
					}
					catch (Exception e)
					{
						_toWriteByPath.AddThreadSafe(kvp.Key, kvp.Value);
						if (_onException != null)
							try { _onException.Invoke(e, kvp.Key); }
							catch { }
					}
				});
			}
		}














		/// <summary>
		/// Treats any failure to open the file for reading with FileShare.None as the file being
		/// open elsewhere, whatever the cause. A null, blank or missing path returns false. islocal
		/// is false when the resolved path starts with a slash or backslash, and it is set even
		/// when the file is missing.
		/// </summary>
		public static bool FileIsOpenSomewhere(string path, out bool islocal)
		{

			if (path == null)
			{
				islocal = false;
				return false;
			}

			path = path.GetUNCPath();
			islocal = !path.StartsWith("/") && !path.StartsWith("\\");

			if (path.IsNullOrWhitespace() || !File.Exists(path))
				return false;

			try
			{
				using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					try { stream?.Close(); }
					catch { }
					return false;
				}
			}
			catch { }

			return true;

		}











		/// <summary>
		/// The target is made absolute and must be an existing file. If creating a file symbolic
		/// link throws for any reason, JunctionPoints.Create is tried instead with the same
		/// overwrite flag.
		/// </summary>
		public static void CreateLink(string path, string target, bool overwrite = true)
		{

			target = Path.GetFullPath(target);
			if (!File.Exists(target))
				target = target.GetUNCPath();
			if (!File.Exists(target))
				throw new IOException("Target path does not exist or is not a file.");

			path = path.GetUNCPath();
			if (!overwrite && File.Exists(path))
				throw new IOException("Link to file already exists and overwrite parameter is false.");

			try
			{
				DirectoryOperations.CreateSymbolicLink(path, target, DirectoryOperations.SymbolicLink.File);
			}
			catch
			{
				JunctionPoints.Create(path, target, overwrite);
			}

		}

























		/// <summary>
		/// Runs the action through MethodHelpers.CallWithTimeout and passes it breakFunc, which
		/// decides from the file's state whether the update has finished. When
		/// timeoutForShareDriveOnly is set, a path not starting with a slash or backslash simply
		/// runs the action without watching. The starting write time and size are recorded first,
		/// so later changes can be detected.
		/// </summary>
		public static void ExecuteFileUpdatingMethodWithTimeout(Action action,
			string filePath, bool timeoutForShareDriveOnly = false, Action<string> logger = null,
			int maxWaitMillis = 60000, int checkIntervalMillis = 50, bool newThread = false)
		{

			if (filePath.IsNullOrEmpty())
				throw new Exception("Filepath not provided");

			var origPath = filePath;

			filePath = filePath.GetUNCPath();
			if (timeoutForShareDriveOnly && !filePath.StartsWith("/") && !filePath.StartsWith("\\"))
			{
				action();
				return;
			}

			var pathExisted = false;
			var fileTime = DateTime.MinValue;
			var fileSize = 0L;
			try
			{
				pathExisted = File.Exists(filePath);
			}
			catch { }
			if (pathExisted)
			{
				try
				{
					fileTime = File.GetLastWriteTime(filePath);
				}
				catch { }
				try
				{
					fileSize = new FileInfo(filePath).Length;
				}
				catch { }
			}

			var startTime = HighResTimestamp.UtcNow();
			long lastSize = -99, lastLastSize = lastSize;
			DateTime lastTime = DateTime.MinValue, lastLastTime = lastTime;
			bool fileSizeChanged = false;

			checkIntervalMillis = Math.Max(20, checkIntervalMillis);

			// A negative maxWaitMillis means no practical limit. The warm-up window is the smaller
			// of 10 s and 70% of the wait: with 60000 it is 10000 ms, and with 5000 it is 3500 ms.
			maxWaitMillis = maxWaitMillis < 0 ? int.MaxValue : Math.Max(1, maxWaitMillis);
			var minElapsedMillis = Math.Min(10 * 1000, maxWaitMillis * 0.7);

			var fileHadBeenOpenSomewhere = false;

			// Returns false until the action has been started and the file exists. During warm-up
			// it only records sizes and whether the file was ever seen open. After that it signals
			// completion when the write time and the size have each read the same on three checks
			// in a row, and the file has also changed: a newer time, a size different from the
			// start, or seen open before and closed now. Any exception counts as not finished yet.
			Func<bool, bool> breakFunc = fileThreadInvoked =>
			{
				try
				{

					if (!fileThreadInvoked)
						return false;

					if (!File.Exists(filePath))
						return false;

					if ((HighResTimestamp.UtcNow() - startTime).TotalMilliseconds < minElapsedMillis)
					{
						lastLastSize = lastSize;
						lastSize = new FileInfo(filePath).Length;
						if (lastSize != fileSize)
							fileSizeChanged = true;
						if (!fileHadBeenOpenSomewhere)
							try
							{
								fileHadBeenOpenSomewhere = FileIsOpenSomewhere(filePath, out var t);
							}
							catch { }
						return false;
					}

					var lastWrite = File.GetLastWriteTime(filePath);
					var fileTimeChanged = lastWrite > fileTime;
					// lastTime and lastLastTime advance only after warm-up, so stability needs at
					// least the third check after it.
					var timeStable = lastWrite > DateTime.MinValue && lastWrite == lastTime && lastWrite == lastLastTime;
					lastLastTime = lastTime;
					lastTime = lastWrite;

					var latestSize = new FileInfo(filePath).Length;
					if (latestSize != fileSize)
						fileSizeChanged = true;

					var sizeStable = latestSize == lastSize && latestSize == lastLastSize;
					lastLastSize = lastSize;
					lastSize = latestSize;

					// Defaults to open, so a failed check cannot wrongly report that the writer
					// has released the file.
					var fileIsOpenSomewhere = true;
					try
					{
						fileIsOpenSomewhere = FileIsOpenSomewhere(filePath, out var t);
					}
					catch { }

					if (timeStable && sizeStable && (fileTimeChanged || fileSizeChanged || fileHadBeenOpenSomewhere && !fileIsOpenSomewhere))
					{
						try { logger?.Invoke("Signaling file update success for path " + origPath); }
						catch { }
						return true;
					}
					else if (fileIsOpenSomewhere)
					{
						fileHadBeenOpenSomewhere = true;
					}

					return false;

				}
				catch { }
				return false;
			};

			MethodHelpers.CallWithTimeout(action, maxWaitMillis, checkIntervalMillis, newThread, breakFunc);

		}

	}

}

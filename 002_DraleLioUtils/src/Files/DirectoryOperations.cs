/*
 * Static helpers for working with directory trees: they watch for file changes, list files and
 * subdirectories by wildcard or path patterns, copy, delete and reset attributes, pack a tree into
 * one gzip stream and unpack it, create links, manage temp folders and hash a tree's contents.
 * Watching pairs FileSystemWatcher events, whose handlers only enqueue, with a single background
 * Poll thread. That thread drains the queue about every 20 ms. For watchers with a backup interval
 * it also rescans the directory and compares last-write times with a snapshot kept in
 * _fileUpdateUtcTimesByWatcher. Listing goes through GetFileLastWriteUtcTimes and
 * GetDirectoryInfos, which both use GetCleanSearchPattern to split patterns containing slashes
 * into a directory part and, with wildcards, a regex. Most public methods first pass paths through
 * GetUNCPath, and many swallow per-item IO errors and carry on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DraleLio.Utils.TypeExtensions;


namespace DraleLio.Utils.Files
{
	public class DirectoryOperations
	{
	#region Private Fields

		/// <summary>
		/// Working directory captured by the first FindDirectory or FindDirectories call and reused
		/// afterwards, so later changes to the process working directory do not affect those
		/// lookups.
		/// </summary>
		private static string CurrDirectory;

		/// <summary>
		/// Registry of watchers that take part in backup polling. Item1 maps file path to
		/// last-write UTC time and is null until the first scan about a second after registration.
		/// Item2 is the three-argument callback, Item3 the polling interval in seconds (always
		/// positive) and Item4 whether deletions are suppressed. Poll replaces the whole tuple when
		/// it takes a new snapshot, and the Disposed handler removes the entry.
		/// </summary>
		private static readonly ConcurrentDictionary<FileSystemWatcher, Tuple<ConcurrentDictionary<string, DateTime>, Action<string, string, bool>, int, bool>> _fileUpdateUtcTimesByWatcher = new ConcurrentDictionary<FileSystemWatcher, Tuple<ConcurrentDictionary<string, DateTime>, Action<string, string, bool>, int, bool>>();

		/// <summary>
		/// One hasher per thread, since a hasher shared by threads hashing at once mixes their data.
		/// </summary>
		[ThreadStatic]
		private static MD5CryptoServiceProvider _md5;

		/// <summary>
		/// Guards the one-time start of the Poll thread together with _handleThreadStarted.
		/// </summary>
		private static readonly object _pollLockObj = new object();

		private static bool _handleThreadStarted = false;

		/// <summary>
		/// Events raised by watchers and waiting for the Poll thread: callback, new path, old path,
		/// sending watcher, event args and the checkForClosed flag. The watcher and args are null
		/// for watchers created with a zero poll interval.
		/// </summary>
		private static readonly ConcurrentQueue<Tuple<Action<string, string, bool>, string, string, object, FileSystemEventArgs, bool>> _events = new ConcurrentQueue<Tuple<Action<string, string, bool>, string, string, object, FileSystemEventArgs, bool>>();

		/// <summary>
		/// Used as a set of paths whose exclusive-open check failed and that already have a delayed
		/// report scheduled, so repeated events for a busy file schedule only one retry; the bool
		/// values carry nothing.
		/// </summary>
		private static readonly ConcurrentDictionary<string, bool> _pendingClosedRetries = new ConcurrentDictionary<string, bool>();

	#endregion Private Fields

	#region Public Methods

		/// <summary>
		/// Win32 call that CreateLink falls back to when creating a junction throws; dwFlags takes
		/// a SymbolicLink value.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLink")]
		public static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, SymbolicLink dwFlags);
			
		/// <summary>
		/// Private constructor, as every member is static.
		/// </summary>
		private DirectoryOperations()
		{
		}

		/// <summary>
		/// Adapts a two-argument callback to the three-argument overload by dropping the flag that
		/// says whether a report came from polling.
		/// </summary>
		public static FileSystemWatcher WatchDirectory(string dirPath, Action<string, string> onFileChange, string pattern = "*", bool watchSubDirs = true, int? backupPollSeconds = null, bool ignoreDelete = false, bool disabled = false, bool doNotCreateDir = false, bool checkForClosed = false)
		{
			dirPath = dirPath.GetUNCPath();
			return WatchDirectory(dirPath, (n, o, _) => onFileChange(n, o), pattern, watchSubDirs, backupPollSeconds, ignoreDelete, disabled, doNotCreateDir, checkForClosed);
		}
		
		/// <summary>
		/// Builds a FileSystemWatcher and links it to the shared event queue and poll thread.
		/// backupPollSeconds picks the mode: positive means events plus a rescan every N seconds,
		/// negative means rescans every |N| seconds with no event handlers, and zero means events
		/// only, with no registration in _fileUpdateUtcTimesByWatcher. Callbacks receive (newPath,
		/// oldPath, fromPoll), and a deletion reports null as newPath. The caller owns the watcher,
		/// and disposing it ends polling for it.
		/// </summary>
		public static FileSystemWatcher WatchDirectory(string dirPath, Action<string, string, bool> onFileChange, string pattern = "*", bool watchSubDirs = true, int? backupPollSeconds = null, bool ignoreDelete = false, bool disabled = false, bool doNotCreateDir = false, bool checkForClosed = false)
		{
			dirPath = dirPath.GetUNCPath();

			// Errors from creating the directory are ignored; if it is still missing, the
			// FileSystemWatcher constructor below throws.
			if (!(Directory.Exists(dirPath) || doNotCreateDir))
			{
				try
				{
					Directory.CreateDirectory(dirPath);
				}
				catch
				{
				}
			}

			if (!backupPollSeconds.HasValue)
			{
				// Default interval is 60 seconds when the pattern has wildcards and 15 when
				// HasWildcards reports none.
				backupPollSeconds = pattern.HasWildcards() ? 60 : 15;
			}

			// Double-checked start: the unlocked test avoids the lock on most calls, and the
			// locked test stops two racing callers from starting two Poll threads. It is a
			// background thread, so it does not keep the process alive.
			if (!_handleThreadStarted)
			{
				lock (_pollLockObj)
				{
					if (!_handleThreadStarted)
					{
						_handleThreadStarted = true;
						new Thread(Poll) { IsBackground = true }.Start();
					}
				}
			}

			// With EnableRaisingEvents false a registered watcher is still polled, since polling
			// reads only Path, Filter and IncludeSubdirectories.
			var watcher = new FileSystemWatcher(dirPath)
			{
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
				Filter = pattern,
				IncludeSubdirectories = watchSubDirs,
				EnableRaisingEvents = !disabled
			};

			if (backupPollSeconds.Value != 0)
			{
				// Registers with a null snapshot first; Poll and HandleFileChangeEvent skip
				// snapshot work until the background scan below fills Item1.
				var tpl = new Tuple<ConcurrentDictionary<string, DateTime>, Action<string, string, bool>, int, bool>(null, onFileChange, Math.Abs(backupPollSeconds.Value), ignoreDelete);

				_fileUpdateUtcTimesByWatcher.TryAdd(watcher, tpl);

				if (backupPollSeconds.Value > 0)
				{
					// Passing the watcher and args lets HandleFileChangeEvent update the snapshot
					// and route the report through OnFileChangeWrapper.
					watcher.Created += (o, e) => OnFileChangeEventWrapper(onFileChange, e.FullPath, e.FullPath, o, e, checkForClosed);
					watcher.Changed += (o, e) => OnFileChangeEventWrapper(onFileChange, e.FullPath, e.FullPath, o, e, checkForClosed);
					if (!ignoreDelete)
					{
						// Deletion events never wait for the file to be closed, since there is
						// nothing left to open.
						watcher.Deleted += (o, e) => OnFileChangeEventWrapper(onFileChange, null, e.FullPath, o, e, false);
					}
					// For a rename the new path is reported together with the old one.
					watcher.Renamed += (o, e) => OnFileChangeEventWrapper(onFileChange, e.FullPath, e.OldFullPath, o, e, checkForClosed);
				}

				// Removing the entry on dispose stops Poll from rescanning this watcher and stops
				// OnFileChangeWrapper from reporting its queued events.
				watcher.Disposed += (s, e) =>
				{
					if (s is FileSystemWatcher fsw)
					{
						_fileUpdateUtcTimesByWatcher.TryRemove(fsw, out tpl);
					}
				};

				// The first snapshot is taken about a second later on the thread pool. If the
				// watcher was disposed in the meantime, its entry is gone and nothing is stored.
				// Errors leave Item1 null, which keeps polling off for this watcher.
				Task.Run(async () =>
					{
						await Task.Delay(1000).ConfigureAwait(false);

						try
						{
							if (!_fileUpdateUtcTimesByWatcher.ContainsKey(watcher))
							{
								return;
							}

							var dicFiles = GetFileLastWriteUtcTimes(watcher.Path, watcher.Filter, watcher.IncludeSubdirectories, true, false, int.MaxValue);

							var tplFiles = new Tuple<ConcurrentDictionary<string, DateTime>, Action<string, string, bool>, int, bool>(dicFiles, onFileChange, Math.Abs(backupPollSeconds.Value), ignoreDelete);

							// AddOrUpdate with a fixed value replaces whatever tuple is present,
							// keeping the interval and flags given to this call.
							_fileUpdateUtcTimesByWatcher.AddOrUpdate(watcher, tplFiles, (k, v) => tplFiles);
						}
						catch
						{
							//
						}
					}
				).ConfigureAwait(false);
			}
			else
			{
				// Zero interval: a null sender and args make HandleFileChangeEvent call the
				// callback directly instead of through OnFileChangeWrapper.
				watcher.Created += (o, e) => OnFileChangeEventWrapper(onFileChange, e.FullPath, e.FullPath, null, null, checkForClosed);
				watcher.Changed += (o, e) => OnFileChangeEventWrapper(onFileChange, e.FullPath, e.FullPath, null, null, checkForClosed);
				if (!ignoreDelete)
				{
					watcher.Deleted += (o, e) => OnFileChangeEventWrapper(onFileChange, null, e.FullPath, null, null, false);
				}
				watcher.Renamed += (o, e) => OnFileChangeEventWrapper(onFileChange, e.FullPath, e.OldFullPath, null, null, checkForClosed);
			}

			return watcher;
		}

		/// <summary>
		/// Runs on the watcher's event thread and only enqueues, so all handling happens in order
		/// on the single Poll thread.
		/// </summary>
		private static void OnFileChangeEventWrapper(Action<string, string, bool> onFileChange, string newPath, string oldPath, object o, FileSystemEventArgs e, bool checkForClosed)
		{
			_events.Enqueue(new Tuple<Action<string, string, bool>, string, string, object, FileSystemEventArgs, bool>(onFileChange, newPath, oldPath, o, e, checkForClosed));
		}

		/// <summary>
		/// Called by Poll for each queued event. First it keeps the watcher's snapshot in step with
		/// the event: the old path of a rename or delete is removed, and a created, changed or
		/// renamed path is stored with the time from HighResTimestamp.UtcNow. A later rescan then
		/// reports that file only if its last-write time is newer. The change is then reported,
		/// directly when no args were queued or else through OnFileChangeWrapper, after an optional
		/// wait for the file to be closed.
		/// </summary>
		private static void HandleFileChangeEvent(Action<string, string, bool> onFileChange, string newPath, string oldPath, object o, FileSystemEventArgs e, bool checkForClosed)
		{
			if (o is FileSystemWatcher watcher)
			{
				if (_fileUpdateUtcTimesByWatcher.TryGetValue(watcher, out var tpl))
				{
					try
					{
						var knownFilesDic = tpl.Item1;

						if (knownFilesDic != null)
						{
							// A rename (old and new differ) or a deletion (new path null) drops
							// the old key; for example, a rename from a.tmp to a.txt removes a.tmp
							// and records a.txt.
							if (oldPath.IsNotWhite() && oldPath != newPath)
							{
								if (newPath.IsNotWhite())
								{
									var newDt = HighResTimestamp.UtcNow();
									knownFilesDic.AddOrUpdate(newPath, newDt, (k, v) => HighResTimestamp.UtcNow());
								}

								knownFilesDic.TryRemove(oldPath, out var _);
							}
							else if (newPath.IsNotWhite())
							{
								if (e.ChangeType == WatcherChangeTypes.Deleted)
								{
									knownFilesDic.TryRemove(newPath, out var _);
								}
								else
								{
									var newDt = HighResTimestamp.UtcNow();
									knownFilesDic.AddOrUpdate(newPath, newDt, (k, v) => HighResTimestamp.UtcNow());
								}
							}
						}
					}
					catch
					{
						//
					}
				}
			}

			// A deletion from a zero-interval watcher has neither a new path nor args and is
			// reported straight away.
			if (newPath.IsNullOrWhitespace())
			{
				if (e == null)
				{
					Task.Run(() => onFileChange(newPath, oldPath, false)).ConfigureAwait(false);

					return;
				}
			}
			else
			{
				// A fresh event for this path clears the record of an earlier pending retry, so a
				// later failure can schedule a new one.
				_pendingClosedRetries.TryRemove(newPath, out var _);
			}

			// Without checkForClosed, and for any deletion, no open test is made.
			if (!checkForClosed || e?.ChangeType == WatcherChangeTypes.Deleted)
			{
				if (e == null)
				{
					Task.Run(() => onFileChange(newPath, oldPath, false)).ConfigureAwait(false);
					
					return;
				}

				OnFileChangeWrapper(o, e);
			}
			else
			{
				// Tries up to 5 exclusive opens 250 ms apart. Because this runs on the Poll
				// thread, a file still being written delays this event and all queued events
				// behind it by up to about a second. The report is queued while the handle is
				// still held.
				try
				{
					var fi = new FileInfo(newPath);
					var tries = 0;
					var isRead = false;
					while (true)
					{
						++tries;
						try
						{
							using (fi.Open(FileMode.Open, FileAccess.Read, FileShare.None))
							{
								isRead = true;
							if (e == null)
							{
								Task.Run(() => onFileChange(newPath, oldPath, false)).ConfigureAwait(false);
							}
							else
							{
								OnFileChangeWrapper(o, e);
							}
							}
						}
						catch
						{
							// Failures before the fifth try are swallowed and retried; the fifth
							// failure, or any failure after a successful open, goes to the outer
							// catch.
							if (tries >= 5 || isRead)
							{
								throw;
							}
						}

						if (isRead)
						{
							break;
						}

						Thread.Sleep(250);
					}
				}
				catch
				{
					// Only the first failing event per path schedules a retry; later ones are
					// dropped while one is pending.
					if (!_pendingClosedRetries.TryAdd(newPath, false))
					{
						return;
					}

					// After 5 seconds the change is reported without another open test.
					Task.Run(async () =>
					{
						await Task.Delay(5000).ConfigureAwait(false);
						if (e == null)
						{
							onFileChange(newPath, oldPath, false);
						}
						else
						{
							OnFileChangeWrapper(o, e);
						}
					}).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Turns a watcher event into a callback on the thread pool. The callback comes from the
		/// registered tuple, not the queued one, so a watcher no longer in
		/// _fileUpdateUtcTimesByWatcher gets no report. RenamedEventArgs is tested first because it
		/// derives from FileSystemEventArgs. Created and Changed report the path as both new and
		/// old, and Deleted reports a null new path unless deletions are ignored.
		/// </summary>
		private static void OnFileChangeWrapper(object sender, object e)
		{
			if (sender is FileSystemWatcher watcher)
			{
				Tuple<ConcurrentDictionary<string, DateTime>, Action<string, string, bool>, int, bool> tpl = null;

				var fsEventArgs = e as FileSystemEventArgs;
				string newPath = fsEventArgs?.FullPath;
				var rnEventArgs = e as RenamedEventArgs;

				try
				{
					// Clears any pending retry for the path, so the delayed report that lands here
					// also frees the path for future retries.
					var fp = newPath ?? rnEventArgs?.FullPath;

					if (fp != null)
					{
						_pendingClosedRetries.TryRemove(fp, out var _);
					}
				}
				catch
				{
				}

				var changeType = WatcherChangeTypes.Changed;

				if (_fileUpdateUtcTimesByWatcher.TryGetValue(watcher, out tpl))
				{
					if (e is RenamedEventArgs && rnEventArgs != null)
					{
						changeType = WatcherChangeTypes.Renamed;
					}
					else if (newPath != null)
					{
						changeType = fsEventArgs.ChangeType;
					}

					var callback = tpl.Item2;
					var isIgnoreDelete = tpl.Item4;

					switch (changeType)
					{
						case WatcherChangeTypes.Created:
							Task.Run(() => callback(fsEventArgs.FullPath, fsEventArgs.FullPath, false)).ConfigureAwait(false);
							break;
						case WatcherChangeTypes.Deleted:
							if (!isIgnoreDelete)
							{
								Task.Run(() => callback(null, fsEventArgs.FullPath, false)).ConfigureAwait(false);
							}
							break;
						case WatcherChangeTypes.Changed:
							Task.Run(() => callback(fsEventArgs.FullPath, fsEventArgs.FullPath, false)).ConfigureAwait(false);

							break;
						case WatcherChangeTypes.Renamed:
							Task.Run(() => callback(rnEventArgs.FullPath, rnEventArgs.OldFullPath, false)).ConfigureAwait(false);
							break;
					}
				}
			}
		}

		/// <summary>
		/// Deletes the files directly in the directory, not in subdirectories, whose last-write day
		/// is earlier than the day of deleteBefore, and returns their paths. Only date parts are
		/// compared: with deleteBefore at noon on day D, a file written at 23:59 on day D-1 is
		/// deleted, while one written at 00:01 on day D is kept. File times are UTC, and
		/// deleteBefore is used as given.
		/// </summary>
		public static IEnumerable<string> DeleteFilesBeforeDate(string directory, DateTime deleteBefore)
		{
			directory = directory.GetUNCPath();
			var ret = GetFilesBeforeDate(directory, deleteBefore);

			foreach (var f in ret)
			{
				FileOperations.Delete(f);
			}

			return ret;
		}

		/// <summary>
		/// Same selection as DeleteFilesBeforeDate, but each file has its attributes reset through
		/// FileOperations.SetNormalAttribute instead of being deleted.
		/// </summary>
		public static IEnumerable<string> SetFileNormalBeforeDate(string directory, DateTime deleteBefore)
		{
			directory = directory.GetUNCPath();
			var ret = GetFilesBeforeDate(directory, deleteBefore);

			foreach (var f in ret)
			{
				FileOperations.SetNormalAttribute(f, out var _);
			}

			return ret;
		}

		/// <summary>
		/// Writes name.gz beside each selected file, replacing an existing one through File.Create,
		/// and keeps the source. Files whose extension, trimmed and lower-cased, is .gz are skipped
		/// so they are not compressed again.
		/// </summary>
		public static IEnumerable<string> CompressFilesBeforeDate(string directory, DateTime compressBefore)
		{
			directory = directory.GetUNCPath();
			var ret = GetFilesBeforeDate(directory, compressBefore).Where(x => Path.GetExtension(x).TryTrim().TryToLower() != ".gz");

			foreach (var f in ret)
			{
				var fi = new FileInfo(f);
				var zipFile = "{0}.gz".Fmt(fi.Name);

				using (var sourceFileStream = fi.OpenRead())
				{
					using (var gzipFileStream = File.Create(Path.Combine(directory, zipFile)))
					{
						using (GZipStream gzipStream = new GZipStream(gzipFileStream, CompressionMode.Compress))
						{
							sourceFileStream.CopyTo(gzipStream);
						}
					}
				}
			}

			// ToList runs the lazy Where again over the same materialised list, giving the same
			// paths.
			return ret.ToList();
		}

		/// <summary>
		/// Top directory only by default; files come from GetFileLastWriteUtcTimes with access
		/// errors ignored.
		/// </summary>
		private static IEnumerable<string> GetFilesBeforeDate(string directory, DateTime before, bool includeSubdirectories = false)
		{
			return GetFileLastWriteUtcTimes(directory, "*", includeSubdirectories, true, false, int.MaxValue).Where(kvp => kvp.Value.Date < before.Date).Select(kvp => kvp.Key).ToListSafe();
		}

		public static string GetCodeDirectory()
		{
			return DirectoryOperations.GetCodeDirectory<DirectoryOperations>();
		}

		/// <summary>
		/// Reads the CodeBase of T's assembly through reflection on the assembly's runtime type,
		/// unescapes the URI path and returns its directory.
		/// </summary>
		public static string GetCodeDirectory<T>()
		{
			Assembly asm = typeof(T).GetTypeInfo().Assembly;

			UriBuilder uri = new UriBuilder(asm.GetType().GetRuntimeProperty("CodeBase")?.GetValue(asm)?.ToString());

			return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
		}

		/// <summary>
		/// Packs every file under directory into one gzip stream in the record format written by
		/// AddSubpathToGZipStream, which DecompressToDirectory reads back. Files are ordered by
		/// path length, then by path. A given filter is converted with GetRegexLiteralString and
		/// matched case-insensitively against the full path. Nothing is written when a path is
		/// blank or the directory is missing; an existing output file is replaced.
		/// </summary>
		public static void CompressDirectory(string directory, string outputPath, string filter = null)
		{
			directory = directory.GetUNCPath();
			
			if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(outputPath) || !Directory.Exists(directory))
			{
				return;
			}

			// The trailing separator makes topDirLen point just past it, so stored subpaths are
			// relative without a leading separator.
			directory = AddPathSeparatorIfMissing(directory);

			var topDirLen = directory.Length;

			var reFilter = filter.IsNullOrEmpty() ? null : new Regex(filter.GetRegexLiteralString(true, false, false), RegexOptions.IgnoreCase);

			using (var fsOutput = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				using (var gzipStream = new GZipStream(fsOutput, CompressionLevel.Fastest))
				{
					foreach (var path in GetFiles(directory, "*", true, true, false, int.MaxValue).OrderBy(d => d.Length).ThenBy(d => d).ToArray())
					{
						if (reFilter?.IsMatch(path) ?? true)
						{
							AddSubpathToGZipStream(topDirLen, path, gzipStream);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes one record: the subpath length in chars as a 4-byte int, each char as 2 bytes,
		/// the file length as a 4-byte int, then the file bytes, all in the machine's byte order as
		/// produced by BitConverter. Example: subpath a.txt holding 3 bytes gives 4 + 10 + 4 + 3 =
		/// 21 bytes before compression. The whole file is read into memory first.
		/// </summary>
		private static void AddSubpathToGZipStream(int topDirLen, string path, GZipStream gzipStream)
		{
			var subpath = path.Substring(topDirLen);
			gzipStream.Write(BitConverter.GetBytes(subpath.Length), 0, 4);
			foreach (var c in subpath)
			{
				gzipStream.Write(BitConverter.GetBytes(c), 0, 2);
			}
			var buffer = File.ReadAllBytes(path);
			gzipStream.Write(BitConverter.GetBytes(buffer.Length), 0, 4);
			gzipStream.Write(buffer, 0, buffer.Length);
		}

		public static void DecompressToDirectory(string gzipPath, string outputDir, string filter = null)
		{
			gzipPath = gzipPath.GetUNCPath();
			outputDir = outputDir.GetUNCPath();

			// Here filter is used as a regular expression as written and matched against each
			// stored relative path.
			var reFilter = filter.IsNullOrEmpty() ? null : new Regex(filter, RegexOptions.IgnoreCase);

			using (var fsInput = new FileStream(gzipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (var gzipStream = new GZipStream(fsInput, CompressionMode.Decompress, true))
				{
					// Each DecompressFile call consumes one record; the loop ends when no full
					// length header is left.
					while (DecompressFile(outputDir, gzipStream, reFilter))
					{
						//
					}
				}
			}
		}

		public static void DecompressToDirectory(byte[] gzippedDirBytes, string outputDir, string filter = null)
		{
			outputDir = outputDir.GetUNCPath();

			var reFilter = filter.IsNullOrEmpty() ? null : new Regex(filter, RegexOptions.IgnoreCase);

			using (var ms = new MemoryStream(gzippedDirBytes))
			{
				using (var gzipStream = new GZipStream(ms, CompressionMode.Decompress, true))
				{
					while (DecompressFile(outputDir, gzipStream, reFilter))
					{
						//
					}
				}
			}
		}

		/// <summary>
		/// Returns the trimmed path with one separator appended, unless it already ends in a
		/// backslash, a forward slash or the platform separator; blank input gives just the
		/// separator. Example on Windows: C:\data becomes C:\data\, while C:/data/ is returned
		/// unchanged.
		/// </summary>
		public static string AddPathSeparatorIfMissing(string directory)
		{
			if (string.IsNullOrWhiteSpace(directory))
			{
				return Path.DirectorySeparatorChar.ToString(); 
			}

			string ret = directory.Trim();

			var ch = ret.Length == 1 ? ret[0] : ret[ret.Length - 1];

			if (ch != '\\' && ch != '/' && ch != Path.DirectorySeparatorChar)
			{
				ret += Path.DirectorySeparatorChar.ToString();
			}

			return ret;
		}
		/// <summary>
		/// Removes at most one trailing separator after trimming, and returns null or blank input
		/// trimmed. It finds the separator by checking whether AddPathSeparatorIfMissing leaves the
		/// length unchanged: a/b/ has length 4 either way and becomes a/b, while a// becomes a/.
		/// </summary>
		public static string RemovePathSeparatorIfPresent(string directory)
		{
			string ret = directory?.Trim();

			if (string.IsNullOrWhiteSpace(ret))
			{
				return ret;
			}

			int len = ret.Length;

			if (AddPathSeparatorIfMissing(ret).Length == len)
			{
				--len;
			}

			return ret.Substring(0, len);
		}

		/// <summary>
		/// Reads one record in the format written by AddSubpathToGZipStream. It returns false only
		/// when the 4-byte header cannot be read in full, which marks the end of the stream. The
		/// file body is always read, even for entries that are filtered out or skipped, so the next
		/// record starts at the right place.
		/// </summary>
		private static bool DecompressFile(string outputDir, GZipStream zipStream, Regex filter)
		{
			byte[] lenBytes = new byte[4];
			if (ReadFull(zipStream, lenBytes) < 4)
			{
				return false;
			}
			int dirInfoLen = BitConverter.ToInt32(lenBytes, 0);

			byte[] bytes = new byte[sizeof(char)];
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < dirInfoLen; ++i)
			{
				ReadFull(zipStream, bytes);
				sb.Append(BitConverter.ToChar(bytes, 0));
			}
			var subpath = sb.ToString();

			byte[] lenBytes2 = new byte[4];
			ReadFull(zipStream, lenBytes2);
			var fileByteLen = BitConverter.ToInt32(lenBytes2, 0);

			byte[] buffer = new byte[fileByteLen];
			ReadFull(zipStream, buffer);

			if (filter?.IsMatch(subpath) ?? true)
			{
				var outputPath = Path.Combine(outputDir, subpath);

				// Entries whose combined path resolves outside outputDir are skipped. Example:
				// with outputDir C:\out, subpath ..\x.txt resolves to C:\x.txt, which does not
				// start with C:\out\. A blank outputDir is checked against the current directory.
				if (!IsWithinDirectory(string.IsNullOrEmpty(outputDir) ? "." : outputDir, outputPath))
				{
					return true;
				}

				// Creates missing parent directories for nested subpaths.
				Directory.CreateDirectory(Path.GetDirectoryName(outputPath));

				using (var fsOutput = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					fsOutput.Write(buffer, 0, fileByteLen);
				}
			}

			return true;
		}

		/// <summary>
		/// A GZipStream read may return fewer bytes than asked, e.g. at the end of an inflate
		/// chunk, so reads are repeated until the buffer is full or the stream ends.
		/// </summary>
		private static int ReadFull(Stream stream, byte[] buffer)
		{
			int read = 0;
			int n;
			while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
			{
				read += n;
			}

			return read;
		}

		/// <summary>
		/// Prefix test on fully resolved paths, ignoring case; the separator appended to the base
		/// keeps C:\outer from counting as inside C:\out.
		/// </summary>
		private static bool IsWithinDirectory(string baseDir, string path)
		{
			var fullBase = AddPathSeparatorIfMissing(Path.GetFullPath(baseDir));
			var fullPath = Path.GetFullPath(path);

			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Copies the tree under sourceDir into targetDir. First every directory, including the top
		/// one, is created under the target; then every file is copied to the same relative path.
		/// Existing targets are skipped unless overwrite is set. Copy errors are rethrown unless
		/// ignoreCopyErrors is set, while directory creation errors are always ignored. The timeout
		/// is checked before each directory and each file, so a TimeoutException leaves a partial
		/// copy.
		/// </summary>
		public static void CopyFiles(string sourceDir, string targetDir, bool overwrite, bool ignoreCopyErrors, int timeoutInSeconds = 0)
		{
			sourceDir = sourceDir.GetUNCPath();
			targetDir = targetDir.GetUNCPath();

			if (string.IsNullOrWhiteSpace(sourceDir) || !Directory.Exists(sourceDir) || string.IsNullOrWhiteSpace(targetDir))
			{
				return;
			}

			var sDir = AddPathSeparatorIfMissing(sourceDir);
			var tDir = AddPathSeparatorIfMissing(targetDir);

			// Timeout in seconds, capped at 18 hours (64800 s); 0 or less means no limit.
			var timeout = timeoutInSeconds > 0 ? Math.Min(timeoutInSeconds, (long)TimeSpan.FromHours(18).TotalSeconds) : 0;
			var startDtUtc = timeout > 0 ? HighResTimestamp.UtcNow() : DateTime.MinValue;

			GetDirectories(sDir, includeSubdirs: true).ForEach(d =>
			{
				if (timeout > 0)
				{
					if ((HighResTimestamp.UtcNow() - startDtUtc).TotalSeconds >= timeout)
					{
						throw new TimeoutException();
					}
				}

				try
				{
					// The relative part is taken by cutting the source prefix, so this relies on
					// listed paths starting with sDir.
					Directory.CreateDirectory(tDir + AddPathSeparatorIfMissing(d).Substring(sDir.Length));
				}
				catch
				{
					//
				}
			});

			GetFiles(sDir, includeSubdirs: true).ForEach(f =>
			{
				if (timeout > 0)
				{
					if ((HighResTimestamp.UtcNow() - startDtUtc).TotalSeconds >= timeout)
					{
						throw new TimeoutException();
					}
				}

				var fullTargetPath = tDir + f.Substring(sDir.Length);

				if (!overwrite && File.Exists(fullTargetPath))
				{
					return;
				}

				try
				{
					File.Copy(f, fullTargetPath, overwrite);
				}
				catch
				{
					if (!ignoreCopyErrors)
					{
						throw;
					}
				}
			});
		}

		public static void Delete(DirectoryInfo directory, bool recursive = false)
		{
			Delete(directory?.FullName, recursive);
		}

		/// <summary>
		/// Deletes a directory after clearing its attributes, and ignores missing or blank paths.
		/// With recursive, a plain recursive delete is tried first with errors ignored. If the
		/// directory survives, DeleteContents removes files and subdirectories one by one and may
		/// throw, and a final info.Delete removes the emptied directory. Without recursive, only an
		/// empty directory can be deleted, and the DirectoryInfo.Delete exception reaches the
		/// caller.
		/// </summary>
		public static void Delete(string directory, bool recursive = false)
		{
			if (directory.IsNullOrWhitespace())
			{
				return;
			}

			directory = directory.GetUNCPath();

			if (!Directory.Exists(directory))
			{
				return;
			}

			DirectoryInfo info = null;

			if (recursive)
			{
				try
				{
					info = new DirectoryInfo(directory);
					info.Attributes = FileAttributes.Normal;
				}
				catch
				{
					//
				}

				try
				{
					Directory.Delete(directory, true);
				}
				catch
				{
					//
				}

				if (!Directory.Exists(directory))
				{
					return;
				}

				DeleteContents(directory);
			}

			if (info == null)
			{
				info = new DirectoryInfo(directory);

				try
				{
					info.Attributes = FileAttributes.Normal;
				}
				catch
				{
					//
				}
			}

			info.Delete(recursive);
		}

		public static void DeleteContents(DirectoryInfo directory)
		{
			DeleteContents(directory?.FullName);
		}

		/// <summary>
		/// Removes everything under directory but keeps the directory itself. Files go first, each
		/// after its attributes are reset so read-only files can be deleted, with errors ignored.
		/// </summary>
		public static void DeleteContents(string directory)
		{
			if (directory.IsNullOrWhitespace())
			{
				return;
			}

			directory = directory.GetUNCPath();

			if (!Directory.Exists(directory))
			{
				return;
			}

			var dicFiles = GetFileLastWriteUtcTimes(directory, "*", true, true, false, int.MaxValue);

			foreach (var fkvp in dicFiles)
			{
				try
				{
					var fi = new FileInfo(fkvp.Key);
					fi.Attributes = FileAttributes.Normal;
				}
				catch
				{
					//
				}

				try
				{
					File.Delete(fkvp.Key);
				}
				catch
				{
					//
				}
			}

			var info = new DirectoryInfo(directory);
			Exception ex = null;
			string exPath = null;

			// Subdirectories are ordered by path depth, deepest first, so children are removed
			// before their parents. The thrown exception wraps the first failure and names the
			// last directory that failed.
			foreach (var d in info.GetDirectories("*", SearchOption.AllDirectories).OrderByDescending(d => d.FullName.Replace("\\", "/").Split('/').Length).ThenBy(d => d.FullName).ToList())
			{
				try
				{
					d.Attributes = FileAttributes.Normal;
				}
				catch
				{
					//
				}

				try
				{
					d.Delete(true);
				}
				catch (Exception e)
				{
					ex = ex ?? e;
					exPath = d.FullName;
				}
			}

			if (ex != null)
			{
				throw new Exception("Unable to delete directory {0}: {1}".Fmt(exPath, ex.Message), ex);
			}
		}

		public static void SetNormalAttribute(DirectoryInfo directory, bool recursive = false)
		{
			SetNormalAttribute(directory?.FullName, recursive);
		}

		/// <summary>
		/// Resets attributes to Normal on the directory itself and, with recursive, on every file
		/// and subdirectory below it; errors on single items are ignored.
		/// </summary>
		public static void SetNormalAttribute(string directory, bool recursive = false)
		{
			if (directory.IsNullOrWhitespace())
			{
				return;
			}

			directory = directory.GetUNCPath();

			if (!Directory.Exists(directory))
			{
				return;
			}

			if (recursive)
			{
				SetNormalAttributeOnContents(directory);
			}

			var info = new DirectoryInfo(directory);

			try
			{
				info.Attributes = FileAttributes.Normal;
			}
			catch
			{
				//
			}
		}

		public static void SetNormalAttributeOnContents(DirectoryInfo directory)
		{
			SetNormalAttributeOnContents(directory?.FullName);
		}

		/// <summary>
		/// Same walk as DeleteContents without deleting: each file, then each subdirectory deepest
		/// first, gets Normal attributes, with failures ignored.
		/// </summary>
		public static void SetNormalAttributeOnContents(string directory)
		{
			if (directory.IsNullOrWhitespace())
			{
				return;
			}

			directory = directory.GetUNCPath();

			if (!Directory.Exists(directory))
			{
				return;
			}

			var dicFiles = GetFileLastWriteUtcTimes(directory, "*", true, true, false, int.MaxValue);

			foreach (var fkvp in dicFiles)
			{
				try
				{
					var fi = new FileInfo(fkvp.Key);
					fi.Attributes = FileAttributes.Normal;
				}
				catch
				{
					//
				}
			}

			var info = new DirectoryInfo(directory);

			foreach (var d in info.GetDirectories("*", SearchOption.AllDirectories).OrderByDescending(d => d.FullName.Replace("\\", "/").Split('/').Length).ThenBy(d => d.FullName).ToList())
			{
				try
				{
					d.Attributes = FileAttributes.Normal;
				}
				catch
				{
					//
				}
			}
		}

		/// <summary>
		/// Deletes a directory with all its contents and swallows every error. With ifAfterMinutes
		/// above 0, it deletes only when the directory has no files or every file's last write is
		/// at least that many minutes old. Example: with 30, a file written 20 minutes ago keeps
		/// the whole directory. Only file times count, not those of subdirectories.
		/// </summary>
		public static void DeleteTempDir(string directory, int ifAfterMinutes = 0)
		{
			if (directory.IsNullOrWhitespace())
			{
				return;
			}

			try
			{
				directory = directory.GetUNCPath();

				if (!Directory.Exists(directory))
				{
					return;
				}

				var doIt = true;

				if (ifAfterMinutes > 0)
				{
					var dicFiles = GetFileLastWriteUtcTimes(directory, includeSubdirs: true);
					var nowDt = HighResTimestamp.UtcNow();
					doIt = dicFiles.Count == 0 || dicFiles.All(kvp => kvp.Value.AddMinutes(Math.Abs(ifAfterMinutes)) <= nowDt);
				}

				if (!doIt)
				{
					return;
				}

				try
				{
					// Errors from DeleteContents, which throws when a subdirectory could not be
					// removed, are ignored so the final delete is still tried.
					DeleteContents(directory);
				}
				catch
				{
					//
				}

				var info = new DirectoryInfo(directory);

				try
				{
					info.Attributes = FileAttributes.Normal;
				}
				catch
				{
					//
				}

				try
				{
					info.Delete(true);
				}
				catch
				{
					//
				}
			}
			catch
			{
				//
			}
		}

		/// <summary>
		/// Applies DeleteTempDir with the same age limit to each immediate subdirectory and keeps
		/// the top directory. Directory.GetDirectories throws when directory does not exist.
		/// </summary>
		public static void DeleteTempSubDirs(string directory, int afterMinutes)
		{
			if (directory.IsNullOrWhitespace())
			{
				return;
			}

			directory = directory.GetUNCPath();

			var dirs = Directory.GetDirectories(directory);

			if (dirs.LongLength == 0)
			{
				return;
			}

			dirs.ForEach(d => DeleteTempDir(d, afterMinutes));
		}

		/// <summary>
		/// With isFilename, the path's parent directory is created instead of the path.
		/// </summary>
		public static void Create(string path, bool isFilename)
		{
			path = path.GetUNCPath();

			if (isFilename)
			{
				path = Path.GetDirectoryName(path);
			}

			Directory.CreateDirectory(path);
		}

		/// <summary>
		/// Returns topDirectory, or the cached working directory, combined with directoryName when
		/// that exists; otherwise the first match of a recursive search below it, or null.
		/// </summary>
		public static string FindDirectory(string directoryName, string topDirectory = null)
		{
			if (CurrDirectory == null)
			{
				CurrDirectory = Directory.GetCurrentDirectory() ?? ".";
			}

			var tDir = (topDirectory ?? CurrDirectory).GetUNCPath();

			var ret = Path.Combine(tDir, directoryName);

			if (!Directory.Exists(ret))
			{
				ret = FindDirectories(directoryName, tDir, 1).FirstOrDefault();
			}

			return ret;
		}

		/// <summary>
		/// Searches recursively below baseDirectory, or the cached working directory, for
		/// directories matching directoryName as a search pattern; the base itself is never
		/// returned.
		/// </summary>
		public static IEnumerable<string> FindDirectories(string directoryName, string baseDirectory = null, int maxResults = int.MaxValue)
		{
			if (CurrDirectory == null)
			{
				CurrDirectory = Directory.GetCurrentDirectory() ?? ".";
			}

			baseDirectory = baseDirectory.GetUNCPath();

			return DirectoryOperations.GetDirectories(baseDirectory ?? CurrDirectory, directoryName, includeTopDirInResult: false, maxResults: maxResults);
		}

		/// <summary>
		/// Paths of matching files from GetFileLastWriteUtcTimes; their order is not defined,
		/// because that method fills a dictionary from parallel loops.
		/// </summary>
		public static string[] GetFiles(string directory, string searchPattern = "*", bool includeSubdirs = true, bool ignoreAccessErrors = true, bool throwAccessErrorIfNoResult = false, int maxResults = int.MaxValue)
		{
			return GetFileLastWriteUtcTimes(directory, searchPattern, includeSubdirs, ignoreAccessErrors, throwAccessErrorIfNoResult, maxResults).Keys.ToArraySafe();
		}

		/// <summary>
		/// Maps each matching file's full path to its last-write UTC time. GetCleanSearchPattern
		/// cleans the pattern first, and a pattern that becomes a regex forces a recursive search.
		/// Each directory is then scanned in parallel in one of three ways: a regex over the
		/// forward-slash full path, a suffix match when the pattern has a directory part but no
		/// wildcards, or the file system's own wildcard matching. Directories themselves are never
		/// included.
		/// </summary>
		public static ConcurrentDictionary<string, DateTime> GetFileLastWriteUtcTimes(string directory, string searchPattern = "*", bool includeSubdirs = true, bool ignoreAccessErrors = true, bool throwAccessErrorIfNoResult = false, int maxResults = int.MaxValue)
		{
			if (maxResults <= 0)
			{
				return new ConcurrentDictionary<string, DateTime>();
			}

			directory = directory.GetUNCPath();

			if (directory.IsNullOrWhitespace() || !Directory.Exists(directory))
			{
				return new ConcurrentDictionary<string, DateTime>();
			}

			// Forward slashes with no trailing slash: C:\logs\ becomes C:/logs, and a lone / is
			// kept.
			directory = directory.Replace("\\", "/");

			if (directory.EndsWith("/") && directory.Length > 1)
			{
				directory = directory.Substring(0, directory.Length - 1);
			}

			searchPattern = GetCleanSearchPattern(searchPattern, directory, includeSubdirs, true, out var patternDir, out Regex patternRegex);

			// An empty result from GetCleanSearchPattern means the pattern was only slashes, which
			// matches nothing.
			if (searchPattern == string.Empty)
			{
				return new ConcurrentDictionary<string, DateTime>();
			}

			if (patternRegex != null)
			{
				includeSubdirs = true;
			}

			var dirInfoList = includeSubdirs ? GetDirectoryInfos(directory, includeSubdirs: true, ignoreAccessErrors: ignoreAccessErrors, throwAccessErrorIfNoResult: throwAccessErrorIfNoResult) : new List<DirectoryInfo>
			{
				new DirectoryInfo(directory)
			};

			// Capacity estimate of 5000 entries per directory, capped at 100000; for example, 3
			// directories give 15000.
			var retDic = new ConcurrentDictionary<string, DateTime>(Environment.ProcessorCount, Math.Min(100000, dirInfoList.Count * 5000));
			UnauthorizedAccessException err = null;

			Parallel.ForEach(dirInfoList, dir =>
			{
				try
				{
					if (patternRegex != null)
					{
						foreach (var sd in dir.EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly))
						{
							if ((sd.Attributes & FileAttributes.Directory) != FileAttributes.Directory && patternRegex.IsMatch(sd.FullName.Replace("\\", "/")))
							{
								retDic.TryAdd(sd.FullName, sd.LastWriteTimeUtc);
								// Each loop stops scanning its own directory once maxResults is
								// reached, but loops on other threads may still add entries, so
								// the count can pass maxResults and is trimmed after the parallel
								// run.
								if (retDic.Count >= maxResults)
								{
									return;
								}
							}
						}
					}
					else if (patternDir != null)
					{
						foreach (var sd in dir.EnumerateFileSystemInfos("*", SearchOption.TopDirectoryOnly))
						{
							// Example: pattern sub/a.txt matches C:/logs/x/sub/a.txt in any
							// scanned directory, ignoring case.
							if ((sd.Attributes & FileAttributes.Directory) != FileAttributes.Directory && sd.FullName.Replace("\\", "/").EndsWith(searchPattern, StringComparison.OrdinalIgnoreCase))
							{
								retDic.TryAdd(sd.FullName, sd.LastWriteTimeUtc);
								if (retDic.Count >= maxResults)
								{
									return;
								}
							}
						}
					}
					else
					{
						foreach (var sd in dir.EnumerateFileSystemInfos(searchPattern, SearchOption.TopDirectoryOnly))
						{
							if ((sd.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
							{
								retDic.TryAdd(sd.FullName, sd.LastWriteTimeUtc);
								if (retDic.Count >= maxResults)
								{
									return;
								}
							}
						}
					}
				}
				catch (UnauthorizedAccessException e)
				{
					// Without ignoreAccessErrors the exception leaves Parallel.ForEach wrapped in
					// an AggregateException. Otherwise one error is kept, and it is thrown below
					// only when nothing was found and throwAccessErrorIfNoResult is set.
					if (!ignoreAccessErrors)
					{
						throw;
					}

					if (err == null)
					{
						err = e;
					}
				}
			});

			if (err != null && throwAccessErrorIfNoResult && retDic.Count == 0)
			{
				throw err;
			}

			if (retDic.Count > maxResults)
			{
				// Take keeps an arbitrary maxResults entries, since a concurrent dictionary's
				// enumeration order is not defined.
				retDic = retDic.Take(maxResults).ToConcurrentDictionary(kvp => kvp.Key, kvp => kvp.Value, DicDupeHandling.Throw);
			}

			return retDic;
		}

		/// <summary>
		/// Full names of the directories found by GetDirectoryInfos; the top directory is included
		/// by default.
		/// </summary>
		public static List<string> GetDirectories(string topDirectory, string searchPattern = "*", bool includeSubdirs = true, bool includeTopDirInResult = true, bool ignoreAccessErrors = true, bool throwAccessErrorIfNoResult = false, int maxResults = int.MaxValue)
		{
			var ret = GetDirectoryInfos(topDirectory, searchPattern, includeSubdirs, includeTopDirInResult, ignoreAccessErrors, throwAccessErrorIfNoResult, maxResults);

			return ret?.Select(d => d.FullName).ToList();
		}

		/// <summary>
		/// Lists directories below topDirectory, trying the path as given and only then through
		/// GetUNCPath. Without recursion, the file system's pattern matching runs on the top
		/// directory. With recursion, a stack walks every subdirectory depth first, and each child
		/// is tested by regex on its forward-slash full path, by exact equality with
		/// topDirectory/searchPattern, or by the file system's pattern on a second enumeration of
		/// the parent. The top directory, when included, counts toward maxResults.
		/// </summary>
		public static List<DirectoryInfo> GetDirectoryInfos(string topDirectory, string searchPattern = "*", bool includeSubdirs = true, bool includeTopDirInResult = true, bool ignoreAccessErrors = true, bool throwAccessErrorIfNoResult = false, int maxResults = int.MaxValue)
		{
			if (string.IsNullOrWhiteSpace(topDirectory) || maxResults <= 0)
			{
				return new List<DirectoryInfo>();
			}

			if (!Directory.Exists(topDirectory))
			{
				topDirectory = topDirectory.GetUNCPath();
				if (!Directory.Exists(topDirectory))
				{
					return new List<DirectoryInfo>();
				}
			}

			topDirectory = topDirectory.Replace("\\", "/");

			if (topDirectory.EndsWith("/") && topDirectory.Length > 1)
			{
				topDirectory = topDirectory.Substring(0, topDirectory.Length - 1);
			}

			searchPattern = GetCleanSearchPattern(searchPattern, topDirectory, includeSubdirs, false, out var patternDir, out Regex patternRegex);

			if (patternRegex != null)
			{
				includeSubdirs = true;
			}

			var topDir = new DirectoryInfo(topDirectory);

			if (searchPattern == string.Empty)
			{
				// A pattern of only slashes selects the top directory alone.
				return includeTopDirInResult ? new List<DirectoryInfo> { topDir } : new List<DirectoryInfo>();
			}

			var retDirs = new List<DirectoryInfo>(includeSubdirs ? 1000 : 50);

			if (includeTopDirInResult)
			{
				retDirs.Add(topDir);

				if (maxResults == 1)
				{
					return retDirs;
				}
			}

			if (!includeSubdirs)
			{
				// When the pattern's directory part does not exist, only what was already added is
				// returned.
				if (patternDir != null && !Directory.Exists(Path.Combine(topDirectory, patternDir)))
				{
					return retDirs;
				}

				foreach (var d in topDir.EnumerateDirectories(searchPattern, SearchOption.TopDirectoryOnly))
				{
					retDirs.Add(d);
					if (retDirs.Count >= maxResults)
					{
						break;
					}
				}

				return retDirs;
			}

			string unauthAccessPath = null;
			var downDirs = new Stack<DirectoryInfo>(100);
			downDirs.Push(topDir);
			var addedAnyUnAuthDir = true;

			while (downDirs.Count > 0)
			{
				var currDir = downDirs.Pop();

				try
				{
					addedAnyUnAuthDir = false;

					foreach (var d in currDir.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
					{
						// Every child is pushed whatever the match result, so the walk covers the
						// whole tree even when a directory itself does not match.
						downDirs.Push(d);

						if (patternRegex != null)
						{
							if (patternRegex.IsMatch(d.FullName.Replace("\\", "/")))
							{
								retDirs.Add(d);

								if (retDirs.Count >= maxResults)
								{
									return retDirs;
								}
							}

							continue;
						}

						if (patternDir != null)
						{
							var path = d.FullName.Replace("\\", "/");

							if (path.EndsWith("/"))
							{
								path = path.Substring(0, path.Length - 1);
							}

							// Exact, case-sensitive comparison: pattern a/b matches only the
							// directory topDirectory/a/b, with the letter case the file system
							// reports.
							if (path == "{0}/{1}".Fmt(topDirectory, searchPattern))
							{
								retDirs.Add(d);

								if (retDirs.Count >= maxResults)
								{
									return retDirs;
								}
							}

							continue;
						}
					}

					if (patternDir == null && patternRegex == null)
					{
						foreach (var d in currDir.EnumerateDirectories(searchPattern, SearchOption.TopDirectoryOnly))
						{
							retDirs.Add(d);

							if (retDirs.Count >= maxResults)
							{
								return retDirs;
							}
						}
					}
				}
				catch (UnauthorizedAccessException)
				{
					// The first unreadable directory's path is kept for the message. With
					// ignoreAccessErrors false the walk stops with this exception. Otherwise the
					// unreadable directory is removed from the results, if it was there, and the
					// walk goes on.
					if (unauthAccessPath == null)
					{
						unauthAccessPath = currDir.FullName;
					}

					if (!ignoreAccessErrors || addedAnyUnAuthDir)
					{
						throw new UnauthorizedAccessException("User is not authorized to access " + unauthAccessPath);
					}
					else if (retDirs.Contains(currDir))
					{
						retDirs.Remove(currDir);
					}
				}
			}

			if (retDirs.Count == 0 && unauthAccessPath != null && throwAccessErrorIfNoResult)
			{
				throw new UnauthorizedAccessException("User is not authorized to access " + unauthAccessPath);
			}

			return retDirs;
		}

		/// <summary>
		/// Makes path a link to the directory target: a junction through JunctionPoints.Create or,
		/// if that throws for any reason, a Windows directory symbolic link. The target must exist
		/// as a directory, checked as resolved by Path.GetFullPath and then through GetUNCPath. An
		/// existing directory at path is an error unless overwrite is set.
		/// </summary>
		public static void CreateLink(string path, string target, bool overwrite = true)
		{
			target = Path.GetFullPath(target);

			if (!Directory.Exists(target))
			{
				target = target.GetUNCPath();
			}

			if (!Directory.Exists(target))
			{
				throw new IOException("Target path does not exist or is not a directory.");
			}

			if (!overwrite && Directory.Exists(path))
			{
				throw new IOException("Link to directory already exists and overwrite parameter is false.");
			}

			try
			{
				JunctionPoints.Create(path, target, overwrite);
			}
			catch
			{
				CreateSymbolicLink(path, target, SymbolicLink.Directory);
			}
		}

		/// <summary>
		/// Returns the pattern unchanged unless it contains a path separator. Otherwise it
		/// normalises the pattern to forward slashes without leading or trailing ones and, when a
		/// slash is left inside it, sets patternDir and builds a case-insensitive regex when the
		/// pattern has wildcards.
		/// </summary>
		private static string GetCleanSearchPattern(string searchPattern, string topDir, bool includeSubDirs, bool isFiles, out string patternDir, out Regex patternRegex)
		{ 
			patternDir = null;
			patternRegex = null;

			// Plain patterns, * and null (mapped to *) pass through without a directory part or
			// regex.
			if (searchPattern == null || searchPattern == "*" || !searchPattern.Contains("\\") && !searchPattern.Contains("/"))
			{
				return searchPattern ?? "*";
			}

			searchPattern = searchPattern.Replace("\\", "/");
			while (searchPattern.EndsWith("/"))
			{
				if (searchPattern.Length > 1)
				{
					searchPattern = searchPattern.Substring(0, searchPattern.Length - 1);
				}
				else
				{
					break;
				}
			}

			while (searchPattern.StartsWith("/"))
			{
				if (searchPattern.Length > 1)
				{
					searchPattern = searchPattern.Substring(1);
				}
				else
				{
					break;
				}
			}

			// A pattern of only slashes, such as //, shrinks to a single / that both loops leave
			// alone, and yields an empty pattern.
			if (searchPattern == "/")
			{
				return string.Empty;
			}

			// A pattern whose only slashes were leading or trailing ones, such as "sub/", is a
			// plain name.
			if (!searchPattern.Contains("/"))
			{
				return searchPattern;
			}

			patternDir = searchPattern.Substring(0, searchPattern.LastIndexOf("/"));
			var regexPattern = includeSubDirs ? searchPattern.GetRegexLiteralString(true, true, false) : Path.Combine(topDir, searchPattern).Replace("\\", "/").GetRegexLiteralString(true, true, false);

			if (searchPattern.HasWildcards())
			{
				patternRegex = new Regex(regexPattern, RegexOptions.IgnoreCase);
			}

			return searchPattern;
		}

		/// <summary>
		/// Body of the single background thread. Every 20 ms it handles the events queued at that
		/// moment, one after another. Every 50 cycles, about one second of sleep, it checks each
		/// registered watcher whose interval is due. For a due watcher with a snapshot, it rescans
		/// the directory and reports new files, files with a newer last-write time and, unless
		/// deletions are ignored, vanished files. Polling callbacks run on this thread with true as
		/// the third argument, so a slow callback delays all event handling.
		/// </summary>
		private static void Poll()
		{
			ulong cycles = 0;

			while (true)
			{
				try
				{
					Thread.Sleep(20);

					if (cycles == ulong.MaxValue)
					{
						cycles = 0;
					}

					// Only the events present now are taken; events queued meanwhile wait for the
					// next cycle.
					var edCnt = _events?.Count ?? 0;

					if (edCnt > 0)
					{
						for (int i = 0; i < edCnt; ++i)
						{
							try
							{
								if (_events.TryDequeue(out var tpl))
								{
									HandleFileChangeEvent(tpl.Item1, tpl.Item2, tpl.Item3, tpl.Item4, tpl.Item5, tpl.Item6);
								}
							}
							catch
							{
								//
							}
						}
					}

					++cycles;

					if (cycles % 50 != 0)
					{
						continue;
					}

					foreach (var w in _fileUpdateUtcTimesByWatcher.ToListSafe())
					{
						try
						{
							// A watcher is polled only when the cycle count is a multiple of 50
							// times its Item3 value. For example, with Item3 = 60 that happens
							// every 3000 cycles, about 60 seconds of sleep.
							if (cycles % (50 * (ulong)w.Value.Item3) != 0)
							{
								continue;
							}

							var watcher = w.Key;
							var knownFilesDic = w.Value.Item1;

							// No snapshot yet: the first scan after registration has not finished
							// or has failed.
							if (knownFilesDic == null)
							{
								continue;
							}

							var isIgnoreDelete = w.Value.Item4;

							var nowDt = HighResTimestamp.UtcNow();

							var latestFilesDic = GetFileLastWriteUtcTimes(watcher.Path, watcher.Filter, watcher.IncludeSubdirectories, true, false, int.MaxValue);

							if (latestFilesDic.Count == 0 && knownFilesDic.Count == 0)
							{
								continue;
							}

							if (knownFilesDic == null)
							{
								knownFilesDic = new ConcurrentDictionary<string, DateTime>();
							}

							// Changed files are paths missing from the snapshot plus paths whose
							// last-write time is later than the stored one. Example: stored
							// 10:00:00 and now 10:00:05 reports the file, while equal times do
							// not.
							var upFiles = latestFilesDic.Where(lfkvp => !knownFilesDic.ContainsKey(lfkvp.Key)).Concat(latestFilesDic.Where(lfkvp => knownFilesDic.TryGetValue(lfkvp.Key, out var dt) && lfkvp.Value > dt)).Select(fkvp => fkvp.Key).Distinct().ToListSafe();
							var downFiles = isIgnoreDelete ? new List<string>() : knownFilesDic.Where(kfkvp => !latestFilesDic.ContainsKey(kfkvp.Key)).Select(fkvp => fkvp.Key).ToListSafe();

							if (upFiles.Count == 0 && downFiles.Count == 0)
							{
								continue;
							}

							// The watcher filter, converted by GetRegexLiteralString, is applied
							// again as a case-insensitive regex over the full path.
							if (w.Key.Filter != null && w.Key.Filter != string.Empty)
							{
								var regEx = w.Key.Filter.GetRegexLiteralString(true, false, false);

								var re = new Regex(regEx, RegexOptions.IgnoreCase);

								upFiles = upFiles.Where(uf => re.IsMatch(uf)).ToList();
								downFiles = downFiles.Where(df => re.IsMatch(df)).ToList();
							}

							if (upFiles.Count == 0 && downFiles.Count == 0)
							{
								continue;
							}

							// The new snapshot is stored before the callbacks run. An exception
							// from a callback ends this watcher's reports for this poll, and the
							// snapshot already counts the remaining files as known.
							var newTpl = new Tuple<ConcurrentDictionary<string, DateTime>, Action<string, string, bool>, int, bool>(latestFilesDic, w.Value.Item2, w.Value.Item3, isIgnoreDelete);

							_fileUpdateUtcTimesByWatcher.AddOrUpdate(watcher, newTpl, (k, v) => newTpl);

							var callback = w.Value.Item2;

							upFiles.ForEach(uf => callback(uf, uf, true));

							downFiles.ForEach(df => callback(null, df, true));
						}
						catch (Exception ex)
						{
							// An exception whose message mentions disposal removes the watcher
							// from polling; other errors leave it registered.
							if (ex?.Message?.ToLower().Contains("dispos") == true)
							{
								_fileUpdateUtcTimesByWatcher.TryRemove(w.Key, out var _);
							}
						}
					}
				}
				catch
				{
					//
				}
			}
		}

		/// <summary>
		/// Returns LocalApplicationData\DraleLio\Temp\appName\(subDir or a new GUID without
		/// dashes), creating it if needed.
		/// </summary>
		public static string GetTempDir(string appName, string subDir = null, string altTopDir = null, Action<string> errorLogger = null)
		{
			// A blank subDir is treated as absent, giving a fresh directory named by a GUID
			// written as 32 hex digits.
			if (subDir.IsNullOrWhitespace())
			{
				subDir = null;
			}

			var locAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

			// If LocalApplicationData cannot be resolved, altTopDir takes its place; without
			// either, the call throws.
			if (locAppDataPath.IsNullOrWhitespace())
			{
				if (altTopDir.IsNullOrWhitespace())
				{
					throw new Exception("Unable to identify top dir for temp folder");
				}

				locAppDataPath = altTopDir;
			}

			var appDir = Path.Combine(locAppDataPath, "DraleLio", "Temp", appName);

			var fullTempDir = Path.Combine(appDir, subDir ?? Guid.NewGuid().ToString().Replace("-", ""));

			if (subDir == null)
			{
				// A fresh name is drawn again while the generated directory already exists.
				while (Directory.Exists(fullTempDir))
				{
					fullTempDir = Path.Combine(locAppDataPath, "DraleLio", "Temp", appName, Guid.NewGuid().ToString().Replace("-", ""));
				}
			}

			// After creating a new temp dir, if the number of temp dirs exceed 5, see if any of the older temp dirs 
			// are no longer being used and delete them.

			try
			{
				// Normalize current temp dir for comparison
				var tdClean = RemovePathSeparatorIfPresent(fullTempDir.Replace("\\", "/")).Trim().ToLower();

				// Other immediate subdirectories of the app folder; the comparison ignores case
				// and a trailing separator so that the directory being returned is left out.
				var allTempDirs = GetDirectories(appDir, "*", false, false)?.Where(d => RemovePathSeparatorIfPresent(d.Replace("\\", "/")).Trim().ToLower() != tdClean).ToArray();

				// Cleanup starts only when more than 5 other directories exist, and runs on the
				// thread pool without being awaited.
				if (allTempDirs.Length > 5)
				{
					Task.Run(() =>
					{
						var now = HighResTimestamp.UtcNow();

						foreach (var tDir in allTempDirs)
						{
							try
							{
								if (!Directory.Exists(tDir))
								{
									continue;
								}

								var anyFiles = GetFileLastWriteUtcTimes(tDir)?.Values;

								// Age is taken from the newest file's last-write time, or from the
								// directory's creation time when it has no files, and more than
								// one day qualifies. Example: a newest file 30 hours old
								// qualifies, one 20 hours old does not.
								DateTime dt = anyFiles == null || anyFiles.Count == 0 ? Directory.GetCreationTimeUtc(tDir) : anyFiles.Max();

								if ((now - dt).TotalDays > 1)
								{
									var normalTDir = tDir.Replace("\\", "/").ToLower();
									try
									{
										// Substring test on the lower-cased path, so any segment
										// starting with image or email, such as /images, counts
										// too.
										if (normalTDir.Contains("/image") || normalTDir.Contains("/email"))
										{
											// only delete contents of folder, leave folder

											DeleteContents(tDir);
										}
										else
										{
											DeleteTempDir(tDir);
										}
									}
									catch (Exception e)
									{
										try
										{
											errorLogger?.Invoke("Problem deleting temp dir {0}: {1}".Fmt(tDir, e?.Message));
										}
										catch
										{
											//
										}
									}
								}
							}
							catch
							{
								//
							}
						}
					}).ConfigureAwait(false);
				}
			}
			catch (Exception e)
			{
				try
				{
					errorLogger?.Invoke("Problem checking for old temp dirs: " + e?.Message);
				}
				catch
				{
					//
				}
			}

			// The directory is created after cleanup has been started, including when subDir names
			// an existing one.
			Directory.CreateDirectory(fullTempDir);

			return fullTempDir;
		}

		/// <summary>
		/// Hashes a directory tree. Files, with forward slashes and sorted by trimmed length and
		/// then case-insensitively for a fixed order, are each fed as relative path, then content
		/// or decimal length, then a delimiter. Returns null for a missing directory, or when
		/// nothing is left after ignoring unless the top name is included. Ignore patterns are
		/// lower-cased, slash-normalised substrings; when one occurs in the directory's own path,
		/// the top name is left out. All bytes are held in memory before hashing.
		/// </summary>
		public static byte[] GetMD5Hash(string dirPath, string[] ignorePatterns = null, bool includeTopDirName = false, bool includeEmptySubDirs = false, bool pathsAndLengthsOnly = false)
		{
			dirPath = dirPath.GetUNCPath();
			
			if (string.IsNullOrWhiteSpace(dirPath) || !Directory.Exists(dirPath))
			{
				return null;
			}

			var files = GetFiles(dirPath, "*", true, false)?.Select(f => f?.Replace("\\", "/") ?? string.Empty)?.OrderBy(f => f?.Trim().Length ?? 0).ThenBy(f => f?.Trim(), StringComparer.OrdinalIgnoreCase).ToArray();

			var fileCountBeforeIgnore = files?.Length ?? 0;

			ignorePatterns = ignorePatterns == null ? new string[0] : ignorePatterns.Where(p => !p.IsNullOrEmpty()).Select(p => p.ToLower().Replace("\\", "/")).ToArray();

			var ignoreTopDirName = false;

			if (ignorePatterns.Length != 0 && includeTopDirName)
			{
				var normDirPath = dirPath.Replace("\\", "/").ToLower();
				ignoreTopDirName = ignorePatterns.Any(normDirPath.Contains);
			}

			if (ignorePatterns.Length != 0 && fileCountBeforeIgnore > 0)
			{
				files = files.Where(f => !ignorePatterns.Any(p => f.Contains(p, true))).ToArray();
			}

			if (files.Length == 0)
			{
				if (!includeTopDirName || ignoreTopDirName)
				{
					return null;
				}

				if (_md5 == null)
				{
					_md5 = new MD5CryptoServiceProvider();
				}

				// With no files, the hash covers only the last path segment of dirPath as UTF-8.
				return _md5.ComputeHash(dirPath.Replace("\\", "/").Split('/').Last().GetUtf8Bytes());
			}

			var topLen = dirPath.Length + 1;

			var bytes = new List<byte>(100000);
			byte[] delim = "<!#_file-Delim__#>".GetUtf8Bytes();

			if (includeTopDirName && !ignoreTopDirName)
			{
				bytes.AddRange(dirPath.Replace("\\", "/").Split('/').Last().GetUtf8Bytes());
				bytes.AddRange(delim);
			}

			foreach (var fp in files)
			{
				bytes.AddRange(fp.Substring(topLen).GetUtf8Bytes());
				// Example with pathsAndLengthsOnly: a 3-byte sub/a.txt contributes sub/a.txt, then
				// 3, then the delimiter.
				bytes.AddRange((pathsAndLengthsOnly ? new FileInfo(fp).Length.ToString().GetUtf8Bytes() : File.ReadAllBytes(fp)) ?? new byte[0]);
				bytes.AddRange(delim);
			}

			if (includeEmptySubDirs)
			{
				// Directories with no file anywhere below them are appended by relative path,
				// after the same ignore filter.
				var dirsWithoutFiles = GetDirectories(dirPath, "*", true, false, false)?.Where(d => (GetFiles(d, "*", true, false)?.Length ?? 0) == 0)?.ToArray();
				var origDirWithoutFilesCount = dirsWithoutFiles?.Length ?? 0;
				if (ignorePatterns.Length != 0 && origDirWithoutFilesCount > 0)
				{
					dirsWithoutFiles = dirsWithoutFiles.Where(f => !ignorePatterns.Any(p => f.Contains(p, true))).ToArray();
				}

				if (origDirWithoutFilesCount > 0)
				{
					foreach (var d in dirsWithoutFiles)
					{
						bytes.AddRange(d.Substring(topLen).GetUtf8Bytes());
						bytes.AddRange(delim);
					}
				}
			}

			// A ThreadStatic field is null on each new thread, so the hasher is created lazily per
			// thread.
			if (_md5 == null)
			{
				_md5 = new MD5CryptoServiceProvider();
			}

			return _md5.ComputeHash(bytes.ToArray());
		}

		/// <summary>
		/// Base64 form of GetMD5Hash, or null where that returns null.
		/// </summary>
		public static string GetMD5HashAsBase64String(string dirpath, string[] ignorePatterns = null, bool includeTopDirName = false, bool includeEmptySubDirs = false, bool pathsAndLengthsOnly = false)
		{
			var md5 = GetMD5Hash(dirpath, ignorePatterns, includeTopDirName, includeEmptySubDirs, pathsAndLengthsOnly);

			if (md5 == null)
			{
				return null;
			}

			return Convert.ToBase64String(md5);
		}

		/// <summary>
		/// Hex form of GetMD5Hash, or null where that returns null.
		/// </summary>
		public static string GetMD5HashAsHexString(string dirpath, string[] ignorePatterns = null, bool includeTopDirName = false, bool includeEmptySubDirs = false, bool pathsAndLengthsOnly = false)
		{
			var md5 = GetMD5Hash(dirpath, ignorePatterns, includeTopDirName, includeEmptySubDirs, pathsAndLengthsOnly);

			if (md5 == null)
			{
				return null;
			}

			return md5.ToHex();
		}
		
	#endregion Public Methods

	#region Public Enums

		/// <summary>
		/// Values for CreateSymbolicLink's dwFlags; Directory (1) makes a directory link.
		/// </summary>
		public enum SymbolicLink
		{
			File = 0,
			Directory = 1
		}

	#endregion Public Enums
	}
}

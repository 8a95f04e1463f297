using System;
using System.IO;

namespace DraleLio.Utils.Files
{
	/// <summary>
	/// A JSON file of one app's data, LocalApplicationData/DraleLio/appName/folder/fileName.
	/// ReadFile returns its contents (default when it is missing or unreadable); each change to it
	/// is read again and handed to onReload.
	/// </summary>
	public class FileHandler<T>
	{
		private readonly string _filePath;
		private readonly Action<T> _onReload;
		private readonly FileSystemWatcher _watcher;

		public FileHandler(string appName, string folder, string fileName, string id, Action<T> onReload)
		{
			_onReload = onReload;
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleLio", appName, folder);
			_filePath = Path.Combine(dir, fileName);
			_watcher = DirectoryOperations.WatchDirectory(dir, OnFileChange, fileName, false);
		}

		public T ReadFile() => FileOperations.TryLoadFromJsonFile<T>(_filePath);

		private void OnFileChange(string fullPath, string oldFullPath) => _onReload?.Invoke(ReadFile());
	}
}

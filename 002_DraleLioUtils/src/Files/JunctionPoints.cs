using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DraleLio.Utils.Files
{
	/// <summary>
	/// Directory links. On Linux a directory link is a symbolic link, made and read through libc.
	/// Elsewhere Create and GetTarget throw PlatformNotSupportedException, so the callers fall back
	/// to DirectoryOperations.CreateSymbolicLink, and Exists is false.
	/// </summary>
	public static class JunctionPoints
	{
	#region Native

		[DllImport("libc", SetLastError = true)]
		private static extern int symlink(string target, string linkPath);

		[DllImport("libc", SetLastError = true)]
		private static extern int unlink(string path);

		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr readlink(string path, byte[] buffer, IntPtr bufferSize);

		private static readonly bool _isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

	#endregion Native

	#region Public Methods

		/// <summary>
		/// Makes path a link to the target directory; an existing link is replaced when overwrite
		/// is set.
		/// </summary>
		public static void Create(string path, string target, bool overwrite)
		{
			if (!_isLinux)
			{
				throw new PlatformNotSupportedException("Junction points are only made on Linux here");
			}

			path = path.TrimEnd('/', '\\');
			if (GetTarget(path) != null)
			{
				if (!overwrite)
				{
					throw new IOException("Link already exists and overwrite parameter is false.");
				}
				unlink(path);
			}
			else if (Directory.Exists(path) || File.Exists(path))
			{
				throw new IOException("Path exists and is not a link: " + path);
			}

			if (symlink(Path.GetFullPath(target), path) != 0)
			{
				throw new IOException("Problem creating link " + path + "; errno = " + Marshal.GetLastWin32Error());
			}
		}

		/// <summary>
		/// True when path is a link whose target directory exists.
		/// </summary>
		public static bool Exists(string path) => _isLinux && GetTarget(path) != null && Directory.Exists(path);

		/// <summary>
		/// The target of the link at path, or null when path is not a link.
		/// </summary>
		public static string GetTarget(string path)
		{
			if (!_isLinux)
			{
				throw new PlatformNotSupportedException("Junction points are only read on Linux here");
			}

			var buffer = new byte[4096];
			var length = readlink(path.TrimEnd('/', '\\'), buffer, (IntPtr)buffer.Length).ToInt64();
			return length <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, (int)length);
		}

	#endregion Public Methods
	}
}

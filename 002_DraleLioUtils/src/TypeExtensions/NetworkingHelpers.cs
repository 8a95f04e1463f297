/*
 * Finds the machine's address and name, checks network state, and turns mapped drive paths into
 * UNC paths. Lookups swallow exceptions: the address and name calls return null, and the network
 * checks return true when they cannot tell. GetUNCPath first swaps a leading special-directory key
 * for its local path, then asks the Windows network provider which share a drive letter maps to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace DraleLio.Utils.TypeExtensions
{
	public static class NetworkingHelpers
	{
		[DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName,
			[MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);


		public static string GetLocalIpAddress()
		{
			string localIP = null;

			try
			{
				// Connecting a UDP socket sends nothing and only picks a route. LocalEndPoint then
				// shows the address of the interface that route would use.
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
				{
					socket.Connect("6.7.8.9", 41199);  // IP address and port are dummy values that don't have to be valid
					localIP = RemoveLeadingZerosFromIp((socket.LocalEndPoint as IPEndPoint).Address.ToString());
				}
			}
			catch { }

			return localIP;
		}


		public static string GetLocalHostname()
		{
			string hostname = null;

			try
			{
				hostname = Dns.GetHostName();
			}
			catch { }

			return hostname;
		}


		public static string RemoveLeadingZerosFromIp(string ipAddress)
		{
			// Parsing and printing the address again normalizes its text, and input that does not
			// parse comes back unchanged.
			if (!IPAddress.TryParse(ipAddress, out IPAddress ipAddr))
			{
				return ipAddress;
			}

			return ipAddr.ToString();
		}


		public static bool NetworksAreAvailable()
		{
			try
			{
				return NetworkInterface.GetIsNetworkAvailable();
			}
			catch
			{
				return true;
			}
		}


		public static bool ActiveNetworkExists()
		{
			try
			{
				NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

				// Counts only interfaces that are up and that are neither loopback by type nor
				// named or described as loopback.
				return networkInterfaces?.Any(n => (n.OperationalStatus == OperationalStatus.Up) &&
					(n.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
					!(n.Name?.ToLower().Contains("loopback") ?? false) &&
					!(n.Description?.ToLower().Contains("loopback") ?? false)) == true;
			}
			catch
			{
				return true;  // no way to check if active, so assume it is
			}
		}


		public static string GetUNCPath(this string mappedPath, Dictionary<string, string> specialDirsByKeyLower = null)
		{
			try
			{
				// get local path associated with a special dir (e.g., TopDirectory)
				string localPath = GetSpecialDirPath(mappedPath, specialDirsByKeyLower);

				if (localPath != null)
				{
					mappedPath = localPath;
				}

				int pathLen = mappedPath?.Length ?? 0;

				if (pathLen == 0)
				{
					return mappedPath;
				}

				// Only a single letter before the first colon counts as a drive, e.g. "z:\data"
				// gives Z. Any other form is returned unchanged.
				var pathParts = mappedPath.Trim().ToUpper().Split(':');

				if (pathParts[0].Length != 1)
				{
					return mappedPath;
				}

				char driveLetter = pathParts[0][0];

				if ((driveLetter < 'A') || (driveLetter > 'Z'))
				{
					return mappedPath;
				}

				StringBuilder sb = new StringBuilder(512);
				int length = sb.Capacity;
				// A nonzero return is an error, and the path is left as it is.
				int result = WNetGetConnection($"{driveLetter}:", sb, ref length);

				if (result != 0)
				{
					return mappedPath;
				}

				string uncPath = sb.ToString();

				if (uncPath.Length < 2)
				{
					return mappedPath;
				}

				// The share replaces the two-character drive prefix, e.g. Z: mapped to
				// \\server\share turns Z:\data into \\server\share\data.
				return uncPath + (pathLen > 2 ? mappedPath.Substring(2) : string.Empty);
			}
			catch
			{
				return mappedPath;
			}
		}


		/// <summary>
		/// Example: "TopDirectory/sub/" becomes "TopDirectory\sub". Its first segment, after
		/// ToCleanLower, is the lookup key, and the rest is combined onto the mapped path. An
		/// unknown key or an empty mapping gives null.
		/// </summary>
		private static string GetSpecialDirPath(string dir, Dictionary<string, string> specialDirsByKeyLower)
		{
			if ((specialDirsByKeyLower == null) || string.IsNullOrWhiteSpace(dir))
			{
				return null;
			}

			string path = dir.Replace("/", "\\").Trim();

			while (path.EndsWith("\\"))
			{
				path = path.Substring(0, path.Length - 1);
			}

			int idx = path.IndexOf('\\');

			dir = path.Split('\\').First();

			if (dir.IsNullOrWhitespace())
			{
				return null;
			}

			string localDirLower = dir.ToCleanLower(':');
			string specialPathLocal = null;

			if (!(specialDirsByKeyLower?.TryGetValue(localDirLower, out specialPathLocal) == true) || specialPathLocal.IsNullOrWhitespace())
			{
				return null;
			}

			if (idx >= 0)
			{
				return Path.Combine(specialPathLocal, path.Substring(idx + 1));
			}

			return specialPathLocal;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using StringExtensions = DraleLio.Utils.TypeExtensions.StringExtensions;


namespace DraleLio.Utils.TypeExtensions
{
	public static class NetworkingHelpers
	{
		[DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WNetGetConnection(
			[MarshalAs(UnmanagedType.LPTStr)] string localName,
			[MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
			ref int length);


		public static string? GetLocalIpAddress()
		{
			string? localIp = null;

			try
			{
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
				{
					// A UDP connect sends no packet; it only makes the OS pick the outgoing
					// interface, whose address is then read.
					socket.Connect("6.7.8.9", 41199);

					localIp = RemoveLeadingZerosFromIp(((socket.LocalEndPoint as IPEndPoint)!).Address.ToString());
				}
			}
			catch
			{
			}

			return localIp;
		}


		public static string? GetLocalHostname()
		{
			string? hostname = null;

			try
			{
				hostname = Dns.GetHostName();
			}
			catch
			{
			}

			return hostname;
		}


		public static string RemoveLeadingZerosFromIp(string ipAddress)
		{
			if (!IPAddress.TryParse(ipAddress, out IPAddress? ipAdd)) return ipAddress;
			return ipAdd.ToString();
		}


		public static bool NetworksAreAvailable()
		{
			try
			{
				return NetworkInterface.GetIsNetworkAvailable();
			}
			catch
			{
				// When availability can't be determined, the network is assumed present so callers
				// don't stop working.
				return true;
			}
		}

		public static bool ActiveNetworkExists()
		{
			// Obtain available Network interface
			try
			{
				var networks = NetworkInterface.GetAllNetworkInterfaces();

				return networks != null && networks.Any(n =>
				{
					if (n.OperationalStatus != OperationalStatus.Up) return false;

					if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) return false;
					if (n.Name?.ToLower().Contains("loopback") ?? false) return false;
					if (n.Description?.ToLower().Contains("loopback") ?? false) return false;

					return true;
				});
			}
			catch
			{
				return true;
			}
		}


		public static string? GetUNCPath(string? mappedPath, Dictionary<string, string>? specialDirsByKeyLower = null)
		{
			try
			{
				var fromSpecialDir = GetSpecialDirPath(mappedPath, specialDirsByKeyLower);
				if (fromSpecialDir != null)
				{
					mappedPath = fromSpecialDir;
				}



				int mappedPathLen = (mappedPath?.Length ?? 0);
				if (mappedPathLen == 0) return mappedPath;

				// check mapped drive or UNC path was passed
				// Must be W:, W:\folder[...], but not \\blah\foo\bar or SOME\file, or /SOME/file, etc.

				var drvParts = mappedPath!.Trim().ToUpper().Split(new char[] { ':' });

				// Only a single drive letter before a colon is resolved; UNC, relative and slash
				// paths return unchanged.
				if (drvParts[0].Length != 1) return mappedPath;
				if (drvParts[0][0] < 'A' || drvParts[0][0] > 'Z') return mappedPath;


				var sb = new StringBuilder(512);
				int size = sb.Capacity;


				// look for the {LETTER}: combination
				if (WNetGetConnection($"{drvParts[0][0]}:", sb, ref size) != 0)
				{
					return mappedPath;
				}


				var uncPath = sb.ToString();
				if (uncPath.Length < 2) return mappedPath;


				// Add remainder (if any)
				return uncPath + (mappedPathLen > 2 ? mappedPath.Substring(2) : String.Empty);
			}
			catch
			{
			}

			return mappedPath;
		}


		/// <summary>
		/// Get the special directory location for the specified directory
		/// </summary>
		private static string? GetSpecialDirPath(string? dir, Dictionary<string, string>? specialDirsByKeyLower)
		{
			if (specialDirsByKeyLower == null || String.IsNullOrWhiteSpace(dir)) return null;

			var xdir = dir!.Replace("/", @"\").Trim();
			while (xdir.EndsWith(@"\")) xdir = xdir.Substring(0, xdir.Length - 1);

			int nIndexOfBk = xdir.IndexOf(@"\");
			dir = xdir.Split(new char[] { '\\' }).First();

			if (StringExtensions.IsNullOrWhitespace(dir)) return null;

			// Ex: DataProviderRepository:123 -> DataProviderRepository
			string? keyLower = dir.ToCleanLower(':');

			string? specialDir = null;
			if (!(specialDirsByKeyLower?.TryGetValue(keyLower, out specialDir) == true) || StringExtensions.IsNullOrWhitespace(specialDir))
			{
				return null;
			}

			if (nIndexOfBk >= 0)
			{
				return System.IO.Path.Combine(specialDir, xdir.Substring(nIndexOfBk + 1));
			}
			else
			{
				return specialDir;
			}
		}
	}
}

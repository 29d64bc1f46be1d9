using Microsoft.Win32;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Common
{
	/// <summary>
	/// Reads the node's identity and settings from the registry key that both modules read.
	/// </summary>
	public static class DoincRegistryReader
	{
		private const string RegistryRoot = @"Software\Microsoft\Delivery Optimization In-Network Cache";

		public static string Environment { get; private set; }
		public static string CacheNodeId { get; private set; }
		public static string CustomerId { get; private set; }
		public static string CustomerKey { get; private set; }
		public static string XCid { get; private set; }
		public static string LogFolderPath { get; private set; }
		public static bool IsDoincDebugModuleEnabled { get; private set; }

		/// <summary>
		/// A missing key or value gives null, LogFolderPath c:\DOINCLogs, and the debug flag false
		/// unless bool.TryParse reads it as true.
		/// </summary>
		public static void LoadConfigSettings(LogDelegates.Log log)
		{
			Environment = GetValue(nameof(Environment));
			CacheNodeId = GetValue(nameof(CacheNodeId));
			CustomerId = GetValue(nameof(CustomerId));
			CustomerKey = GetValue(nameof(CustomerKey));
			XCid = GetValue(nameof(XCid));
			LogFolderPath = GetValue(nameof(LogFolderPath)) ?? @"c:\DOINCLogs";

			bool enabledFlag;
			bool.TryParse(GetValue(nameof(IsDoincDebugModuleEnabled)), out enabledFlag);
			IsDoincDebugModuleEnabled = enabledFlag;

			// The customer key is not logged.
			log(string.Format("Setting {0}: {1}", nameof(Environment), Environment));
			log(string.Format("Setting {0}: {1}", nameof(CacheNodeId), CacheNodeId));
			log(string.Format("Setting {0}: {1}", nameof(CustomerId), CustomerId));
			log(string.Format("Setting {0}: {1}", nameof(XCid), XCid));
			log(string.Format("Setting {0}: {1}", nameof(LogFolderPath), LogFolderPath));
			log(string.Format("Setting {0}: {1}", nameof(IsDoincDebugModuleEnabled), IsDoincDebugModuleEnabled));
		}

		private static string GetValue(string name)
		{
			// Reads the 64-bit registry view even from a 32-bit process.
			using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			{
				using (var k = hklm.OpenSubKey(RegistryRoot))
				{
					return k == null ? null : (string)k.GetValue(name);
				}
			}
		}
	}
}

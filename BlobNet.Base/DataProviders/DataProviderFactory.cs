/*
 * Lazily builds the process-wide data provider from the DataProviderClass app setting. A
 * double-checked lock on a volatile field lets only one thread build it, and the internal setter
 * replaces it directly.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BlobNet.Base.DataProviders
{
	internal static class DataProviderFactory
	{
		static volatile IDataProvider _provider;
		static readonly object ReadLock = new object();

		public static IDataProvider Provider
		{
			get {
				if (_provider == null) {
					lock (ReadLock) {
						if (_provider == null) {
							// If the setting is absent, the getter returns null and tries again on
							// the next call.
							var appSetting = ConfigurationManager.AppSettings["DataProviderClass"];
							if (appSetting != null)
								GetInstance(appSetting);
						}
					}
				}
				return _provider;
			}
		    internal set { _provider = value; }
		}

		private static void GetInstance(string appSetting)
		{
			// The setting holds semicolon-separated key=value pairs: key "assembly", in any case,
			// names the assembly and any other key names the class. Pairs without "=" are skipped,
			// and later pairs win.
			var settings = appSetting.Split(';');
			var assemblyPathSetting = string.Empty;
			var classPathSetting = string.Empty;

			foreach (var setting in settings) {
				var keyValue = setting.Split(new[] { "=" }, 2, StringSplitOptions.None);
				if (keyValue.Length < 2)
					continue;
				if (keyValue[0].ToLower() == "assembly")
					assemblyPathSetting = keyValue[1];
				else
					classPathSetting = keyValue[1];
			}

			var providerAssembly = Assembly.Load(assemblyPathSetting);
			var providerType = providerAssembly.GetType(classPathSetting);
		    _provider = (IDataProvider) Activator.CreateInstance(providerType, null);
		}
	}
}

/*
 * Reads, writes and deletes values under one fixed current-user key or a named subkey of it; Get,
 * Set and Delete swallow every error, and Increment is built on Get and Set.
 */
using Microsoft.Win32;

namespace PeltaRio.Core
{
	/// <summary>
	/// Helper library to write to the registry in a non-try/catch fashion
	/// </summary>
	public class Registry
	{
		private static string baseKeyPath = @"SOFTWARE\Dranorel\Uploadr";

		public static object Get(string keyName, string valueName, object defaultValue)
		{
			try
			{
				// A null or empty keyName means the base key itself; otherwise the name is joined
				// below it.
				string baseKey = string.IsNullOrEmpty(keyName) ? baseKeyPath : System.IO.Path.Combine(baseKeyPath, keyName);
				using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(baseKey))
				{
					// OpenSubKey returns null for a missing key, so this throws and the catch
					// returns defaultValue.
					return key.GetValue(valueName, defaultValue);
				}
			}
			catch 
			{

			}
			return defaultValue;
		}

		public static void Set(string keyName, string valueName, object value)
		{
			try
			{
				string baseKey = string.IsNullOrEmpty(keyName) ? baseKeyPath : System.IO.Path.Combine(baseKeyPath, keyName);
				using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(baseKey))
				{
					key.SetValue(valueName, value);
				}
			}
			catch 
			{

			}
		}

		public static void Delete(string keyName, string valueName)
		{
			try
			{
				string baseKey = string.IsNullOrEmpty(keyName) ? baseKeyPath : System.IO.Path.Combine(baseKeyPath, keyName);
				using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(baseKey))
				{
					key.DeleteValue(valueName);
				}
			}
			catch 
			{

			}
		}

		public static int Increment(string keyName, string valueName)
		{
			// Starts from 0 when the value is absent and returns the count before adding, e.g.
			// stored 3 returns 3 and stores 4.
			int current = (int)Registry.Get(keyName, valueName, 0);
			Registry.Set(keyName, valueName, current + 1);
			return current;
		}
	}
}

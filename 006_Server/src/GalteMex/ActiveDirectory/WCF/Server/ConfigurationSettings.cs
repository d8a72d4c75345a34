/*
 * Reads the service's settings from one registry key under HKEY_LOCAL_MACHINE, in two ways. The
 * static constructor reads the process-wide switches once into static fields, and static accessors
 * serve them without opening the key again. Each instance opens its own read-only handle to the
 * key for string values, and Dispose closes that handle. The instance constructor throws
 * ConfigurationErrorsException when the key is absent, and the instance getters throw it when a
 * value is missing or has the wrong type.
 */
using System;
using System.Configuration;
using Microsoft.Win32;
using System.Collections.Concurrent;

namespace GalteMex.ActiveDirectory.WCF.Server {
	internal class ConfigurationSettings : IDisposable {
		private readonly RegistryKey _regKey;
		/// <summary>
		/// Each key is stored with itself as the value, so the dictionary acts as a concurrent set
		/// of function ids.
		/// </summary>
		private static ConcurrentDictionary<Int32, Int32> _SkipVerification;
		private static readonly String _keyName;
		private static readonly Boolean _otpCacheV5;
		private static readonly Boolean _rawModeDefault;
		private static readonly Int32 _minIOthreads;
		private static readonly Int32 _generateOtpLen;

		/// <summary>
		/// Reads the process-wide switches once, from the same key as the instances (and as 003
		/// and 009). A missing key or value keeps its default: no function skips the session
		/// check, version 4 OTP caches, no raw mode, no thread-pool change, 8-digit OTPs.
		/// "Skip Verification" lists function names or numbers (multi-string, or one string split
		/// at commas); the others are DWORDs.
		/// </summary>
		static ConfigurationSettings() {
			_keyName = @"SOFTWARE\GalteMex\API Service";
			_SkipVerification = new ConcurrentDictionary<Int32, Int32>();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_keyName, false)) {
				if (key == null) {
					return;
				}
				Object skip = key.GetValue("Skip Verification");
				// A multi-string value arrives as String[]. A plain string is split at commas, so
				// " a , b " gives two names that are trimmed below. A missing value, or one of
				// another type, becomes a single empty name, which TryParse rejects.
				String[] names = skip as String[] ?? (skip as String ?? "").Split(',');
				foreach (String name in names) {
					APIFunctionID id;
					// Enum.TryParse also accepts numeric text, including numbers that no
					// APIFunctionID member defines.
					if (Enum.TryParse(name.Trim(), true, out id)) {
						_SkipVerification[(Int32)id] = (Int32)id;
					}
				}
				// A missing or non-DWORD value casts to null, and null > 0 is false, so only a
				// positive DWORD turns the switch on; a stored 0 or a negative number leaves it
				// off.
				_otpCacheV5 = key.GetValue("OTP Cache V5") as Int32? > 0;
				_rawModeDefault = key.GetValue("Raw Mode Default") as Int32? > 0;
				_minIOthreads = key.GetValue("Min IO Threads") as Int32? ?? 0;
				_generateOtpLen = key.GetValue("Generate OTP Length") as Int32? ?? 8;
			}
		}

		internal ConfigurationSettings() {
			// The handle is owned by this instance and released only through Dispose, so callers
			// should wrap the instance in a using block.
			_regKey = Registry.LocalMachine.OpenSubKey(_keyName, false);
			if (_regKey == null) {
				throw new ConfigurationErrorsException("Could not open registry key " + _keyName);
			}
		}

		private void CloseKey() {
			_regKey.Close();
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				CloseKey();
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region Internal Fns
		internal string GetAdamServer() {
			return GetStringValue("ADAM Server");
		}

		internal string GetDefaultPartition() {
			return GetStringValue("Default Partition");
		}

		internal static Boolean SkipVerification(APIFunctionID id) {
			return _SkipVerification.Count != 0 && _SkipVerification.ContainsKey((Int32)id);
		}

		internal static Boolean OtpCacheV5() {
			return _otpCacheV5;
		}

		internal static Boolean RawModeDefault() {
			return _rawModeDefault;
		}

		internal static Int32 MinIoThreads() {
			return _minIOthreads;
		}

		internal static Int32 GenerateOtpLen() {
			// Only 6 and 8 are honoured; a stored 7, 0 or any other value falls back to 8.
			if (_generateOtpLen != 6 && _generateOtpLen != 8) {
				return 8;
			}
			return _generateOtpLen;
		}
		#endregion

		#region Private Helpers

		private Int32 GetIntValue(String name) {
			Object oVal = _regKey.GetValue(name);
			// The type must be exactly Int32, which is what a REG_DWORD value returns. A QWORD
			// (Int64), or a string such as "5", is rejected rather than converted.
			if (oVal == null || oVal.GetType() != typeof(Int32)) {
				throw new ConfigurationErrorsException("Registry value is missing or is not an integer: " + _regKey.Name + "." + name);
			}
			return (Int32)oVal;
		}

		private String GetStringValue(String name) {
			Object oVal = _regKey.GetValue(name);
			// Single strings and expandable strings come back as String and pass this check, but a
			// multi-string value (String[]) is rejected.
			if (oVal == null || oVal.GetType() != typeof(String)) {
				throw new ConfigurationErrorsException("Registry value is missing or is not a string: " + _regKey.Name + "." + name);
			}
			return (String)oVal;
		}
		#endregion
	}
}

/*
 * Keeps one random 32-character key per Windows user and returns the plaintext. The key is stored
 * only in DPAPI-protected, base64 form under Base.PATH in the current-user registry hive.
 * GetOrCreate tries the registry value first, then migrates the older protected file. Only when
 * both yield nothing does it generate and save a new key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Belmetra.Client {

	//The per-user secret, stored DPAPI-protected in HKCU.
	public static class MasterKeyStore {
		private const string ValueName = "MasterKey";
		private const int KeySizeChars = 32;
		private static readonly char[] KeyAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();

		//legacy location, kept only so an existing key can be migrated
		private static string LegacyKeyFilePath() {
			return System.IO.Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"Belmetra", "master.key");
		}

		public static string GetOrCreate() {
			// The legacy file is read only when the registry value is missing, empty or can't be
			// unprotected. After a migration, later calls find the key in the registry.
			string key = TryReadRegistry() ?? TryMigrateLegacyFile();
			if (key != null) return key;

			string fresh = GenerateKey();
			// Only the protected form is persisted; the plaintext returned here is never written.
			Save(Convert.ToBase64String(Protect(fresh)));
			return fresh;
		}

		private static string TryReadRegistry() {
			using (var k = Registry.CurrentUser.OpenSubKey(Base.PATH)) {
				string protectedKey = k?.GetValue(ValueName) as string;
				if (string.IsNullOrEmpty(protectedKey)) return null;
				try {
					return Unprotect(Convert.FromBase64String(protectedKey));
				} catch (Exception e) when (e is CryptographicException or FormatException) {
					//protected by another account, fall back to the legacy file
					Logger.Error("Stored master key can't be unprotected by this account, generating a new one", e);
					return null;
				}
			}
		}

		private static string TryMigrateLegacyFile() {
			string path = LegacyKeyFilePath();
			if (!System.IO.File.Exists(path)) return null;
			byte[] protectedBytes = System.IO.File.ReadAllBytes(path);
			string key;
			try {
				key = Unprotect(protectedBytes);
			} catch (CryptographicException e) {
				//legacy file protected by another account, leave it as is
				Logger.Info("Legacy master key belongs to another account, not migrating it: " + e.Message);
				return null;
			}
			// The already-protected bytes are stored as they are, since they just unprotected
			// under the same account and scope. The file is deleted only after Save returns, so a
			// failing registry write leaves it in place.
			Save(Convert.ToBase64String(protectedBytes));
			System.IO.File.Delete(path);
			Logger.Info("Migrated master key from " + path + " to the registry");
			return key;
		}

		private static void Save(string protectedKey) {
			using (var k = Registry.CurrentUser.CreateSubKey(Base.PATH))
				k.SetValue(ValueName, protectedKey, RegistryValueKind.String);
		}

		private static byte[] Protect(string key) {
			// CurrentUser scope with no entropy ties the ciphertext to this Windows account.
			// Another account's value therefore fails with CryptographicException in the readers.
			return ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
		}

		private static string Unprotect(byte[] protectedBytes) {
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
		}

		private static string GenerateKey() {
			var bytes = new byte[KeySizeChars];
			RandomNumberGenerator.Fill(bytes);
			var chars = new char[KeySizeChars];
			for (int i = 0; i < KeySizeChars; i++)
				chars[i] = KeyAlphabet[bytes[i] % KeyAlphabet.Length];
			return new string(chars);
		}
	}
}

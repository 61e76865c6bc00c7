using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Belmetra.Client.Policies
{
	/// <summary>
	/// What an administrator allows the client to do.
	/// </summary>
	public class Policy
	{
		public bool DisableOpenOutlook { get; set; }
	}

	public class RegistryReader
	{
		/// <summary>
		/// Machine policy key; a missing key or value allows everything.
		/// </summary>
		public const string POLICY_PATH = @"SOFTWARE\Policies\Belmetra";

		public Policy Read()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(POLICY_PATH))
			{
				return new Policy { DisableOpenOutlook = Convert.ToInt32(key?.GetValue(nameof(Policy.DisableOpenOutlook)) ?? 0) != 0 };
			}
		}

		/// <summary>
		/// The same fields from a JSON file, e.g. {"DisableOpenOutlook": true}.
		/// </summary>
		public Policy Read(string jsonPath)
		{
			return JsonSerializer.Deserialize<Policy>(File.ReadAllText(jsonPath));
		}
	}
}

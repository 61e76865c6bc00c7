using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Belmetra.Client.Webview;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;

namespace Belmetra.Client.Operations
{
	partial class OutlookClient
	{
		static List<OutlookStore> rootNodes;

		private const uint MAPI_E_NOT_FOUND = 0x8004010F;

		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll")]
		static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		const int SW_RESTORE = 9;

		/// <summary>
		/// Runs a MAPI/COM action on a background thread and gives up after
		/// <paramref name="timeout"/> so a hung Outlook/EWS connection can no
		/// longer freeze the UI or block a batch operation.
		/// Returns the fallback value on timeout or when the token is cancelled
		/// by the caller (e.g. the UI cancel button).
		/// </summary>
		private static T TryWithTimeout<T>(Func<T> action, TimeSpan timeout, CancellationToken token, out bool timedOut)
		{
			timedOut = false;
			// The linked source owns the timer set by CancelAfter and is disposed when the method
			// returns, even if the background task is still running.
			using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
			{
				cts.CancelAfter(timeout);
				try
				{
					var task = Task.Run(action, cts.Token);
					// Waiting with the linked token lets a timeout or caller cancel end the wait
					// while the MAPI call may keep running on the pool thread; its result is then
					// ignored.
					task.Wait(cts.Token);
					return task.Result;
				}
				catch (OperationCanceledException)
				{
					// A cancelled linked token with a caller token that is still live means
					// CancelAfter fired, so only that case counts as a timeout; a caller cancel
					// returns the default without setting timedOut.
					if (!token.IsCancellationRequested)
					{
						timedOut = true;
						Logger.Info($"MAPI operation timed out after {timeout.TotalMilliseconds}ms");
					}
					return default(T);
				}
				catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
				{
					// The task itself faulted with a cancellation; this counts as a timeout only
					// when the caller did not cancel, otherwise the exception is rethrown to the
					// caller.
					if (!token.IsCancellationRequested)
					{
						timedOut = true;
						Logger.Info($"MAPI operation timed out after {timeout.TotalMilliseconds}ms");
						return default(T);
					}
					throw;
				}
			}
		}

		/// <summary>
		/// Checks whether Outlook classic desktop client is installed.
		/// When Outlook classic is not installed, this method returns `false`,
		/// even if Outlook is available as Web App, Android App or New Outlook
		/// in Windows 11.
		/// </summary>
		/// <returns>True if Outlook classic is installed, false otherwise.</returns>
		public static bool isOutlookInstalled()
		{
			// Check policy first - return false if Outlook operations are disabled
			if (App.Policy.DisableOpenOutlook)
			{
				return false;
			}

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\microsoft\windows\currentversion\app paths\OUTLOOK.EXE"))
			{
				if (key == null)
				{
					return false;
				}
				return (string)key.GetValue("Path") != null;
			}
		}

		/// <summary>
		/// Checks whether the new Outlook is enabled in the Windows registry
		/// or a process 'olk' is running, which indicates the new Outlook is in use.
		/// </summary>
		/// <returns>True if the new Outlook is enabled, false otherwise.</returns>
		public static bool IsNewOutlookEnabled()
		{
			// Check if "New Outlook" is running
			var processes = System.Diagnostics.Process.GetProcessesByName("olk");
			// A running olk process counts as new Outlook even when the registry says classic, so
			// this check runs first.
			if (processes.Any()) {
				return true;
			}

			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Preferences"))
				{
					if (key == null)
					{
						// Preferences key doesn't exist, so it's not enabled
						return false;
					}
					else
					{
						object val = key.GetValue("UseNewOutlook");
						// Only a DWORD value counts; a missing value or a value of any other type
						// reads as classic.
						if (val is int intVal)
						{
							Logger.Info($"New Outlook detection: UseNewOutlook={intVal}");
							// 1 = New Outlook enabled, 0 = Classic Outlook
							return intVal == 1;
						}
						return false;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Error checking if New Outlook is enabled", ex);
				// If we can't determine, assume classic Outlook
				return false;
			}
		}

		/// <summary>
		/// Checks whether Outlook classic desktop client is installed and
		/// is the one that is enabled (not the new Outlook).
		/// When Outlook classic is not installed, this method returns `false`,
		/// even if Outlook is available as Web App, Android App or New Outlook
		/// in Windows 11.
		/// </summary>
		/// <returns>True if Outlook classic is installed and enabled, false otherwise.</returns>
		public static bool IsOutlookClassic()
		{
			// First check if Outlook is installed
			if (!isOutlookInstalled())
			{
				return false;
			}

			// Then check if it's not the new Outlook
			return !IsNewOutlookEnabled();
		}

		static async Task<Microsoft.Office.Interop.Outlook.Application> getInstance()
		{
			// Check policy first - return null if Outlook operations are disabled
			if (App.Policy.DisableOpenOutlook)
			{
				return null;
			}

			try
			{
				// Outlook is started only when no OUTLOOK process exists; after that, binding is
				// retried until the COM server registers.
				if (!System.Diagnostics.Process.GetProcessesByName("OUTLOOK").Any())
				{
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\microsoft\windows\currentversion\app paths\OUTLOOK.EXE"))
					{
						if (key != null)
						{
							string path = (string)key.GetValue("Path");
							if (path != null)
							{
								System.Diagnostics.Process.Start(path + @"\OUTLOOK.EXE");
							}
						}
					}
				}
				
				Microsoft.Office.Interop.Outlook.Application app = null;
			    await Task.Run(() =>
			    {
			        int i = 0;
			        // Up to 1000 attempts with a 100 ms delay between them, about 100 seconds in
			        // all; if every attempt fails, app stays null and null is returned.
			        while (app == null && i++ < 1000)
			        {
			            try
			            {
			                // Try to bind to the Outlook moniker to get an Outlook instance
			                app = Marshal.BindToMoniker("Outlook.Application") as Microsoft.Office.Interop.Outlook.Application;
			            }
			            catch (Exception)
			            {
			                // Application instance not ready yet, try again after 100ms
			            }

			            // Blocking the pool thread here is acceptable because the whole loop
			            // already runs inside Task.Run, not on the UI thread.
			            Task.Delay(100).Wait();
			        }
			    });
				
				return app;
			}
			catch (Exception e)
			{
				// Only failures from the process check, the registry read or the launch reach this
				// handler; bind failures are swallowed inside the retry loop.
				System.Windows.MessageBox.Show("Unable to open Outlook: " + e.Message);
				return null;
			}
		}

		static bool IsItemNotFound(Exception ex)
		{
			// The COM HRESULT can be wrapped in outer exceptions, so the whole InnerException
			// chain is searched for MAPI_E_NOT_FOUND.
			for (Exception inner = ex; inner != null; inner = inner.InnerException)
			{
				// unchecked is needed because MAPI_E_NOT_FOUND is above int.MaxValue as a uint; the
				// cast reinterprets its bits as a negative HResult.
				if (inner.HResult == unchecked((int)MAPI_E_NOT_FOUND))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Final guard for the repair path: never return an item that
		/// demonstrably is not the one that was indexed. Only mail-item
		/// expectations are checked; anything else passes through unchanged.
		/// </summary>
		static bool MatchesExpected(object candidate, ExpectedItem expected)
		{
			// A null expectation or a non-mail item is accepted without checks, so only mail items
			// can be rejected.
			if (expected == null || !(candidate is Microsoft.Office.Interop.Outlook.MailItem item))
				return true;

			try
			{
				if (expected.Subject != null && !SameSubject(item.Subject, expected.Subject))
				{
					Logger.Info($"Rejecting resolved item: subject '{item.Subject}' does not match indexed subject '{expected.Subject}'");
					return false;
				}

				if (expected.Date.HasValue)
				{
					var expDate = expected.Date.Value;
					// Any one of the three timestamps is enough. For example, an item with an
					// unset ReceivedTime can still match on SentOn.
					bool near =
						IsNear(item.ReceivedTime, expDate) ||
						IsNear(item.SentOn, expDate) ||
						IsNear(item.CreationTime, expDate);
					if (!near)
					{
						Logger.Info($"Rejecting resolved item '{item.Subject}': received {item.ReceivedTime:o} does not match indexed date {expDate:o}");
						return false;
					}
				}
				return true;
			}
			catch (Exception e)
			{
				// Reading properties from a disconnected or broken proxy throws; the item is
				// rejected instead of returned unverified.
				Logger.Error("Could not verify resolved item against index, rejecting it", e);
				return false;
			}
		}

		/// <summary>
		/// Passes a resolved item through MatchesExpected; a rejected item is released and null
		/// returned, so the caller goes on to the next lookup.
		/// </summary>
		static object FilterExpected(object candidate, ExpectedItem expected)
		{
			if (MatchesExpected(candidate, expected))
				return candidate;
			SafeReleaseComObject(candidate, "rejected item");
			return null;
		}

		/// <summary>
		/// Subjects are compared whitespace-insensitively and
		/// case-insensitively, with runs of whitespace collapsed.
		/// </summary>
		static bool SameSubject(string actual, string expected)
		{
			// A null subject normalizes to an empty string, so a null subject and an empty one
			// compare as equal.
			string Normalize(string s) => _whitespace.Replace(s ?? "", " ").Trim();
			return string.Equals(Normalize(actual), Normalize(expected), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Outlook proxies carry DateTime.MaxValue-style sentinels (year >= 4501)
		/// for unset date properties; those should never match an indexed date.
		/// </summary>
		static bool IsNear(DateTime outlookLocalTime, DateTimeOffset expected)
		{
			if (outlookLocalTime.Year >= 4501)
				return false;

			// Outlook returns local wall-clock times with an unspecified Kind; marking them Local
			// applies the machine offset before the comparison with the indexed offset time.
			var actual = new DateTimeOffset(DateTime.SpecifyKind(outlookLocalTime, DateTimeKind.Local));
			return (actual - expected).Duration() <= ExpectedDateTolerance;
		}
		static object doOpen(Microsoft.Office.Interop.Outlook.NameSpace mapiNameSpace, string entryId, string storeId, CancellationToken token)
		{
			return doOpen(mapiNameSpace, entryId, storeId, token, out _);
		}

		/// <summary>
		/// <para>
		/// Resolves an item by its EntryID + StoreID. Classified failures
		/// are distinguished because they must drive different fallbacks:
		/// </para>
		/// <list type="bullet">
		/// <item>MAPI_E_NOT_FOUND (0x8004010F) — Exchange's standard
		/// "no object for these identifiers" signal. It does NOT mean the
		/// store is dead (a folder or search index can hit it too), so
		/// callers may still try the other store.</item>
		/// <item>Any other exception — COM/transport failure against the
		/// target store such as RPC_E_SERVERFAULT, REGDB_E_CLASSNOTREG,
		/// RPC_E_DISCONNECTED, a lifetime-manager disconnect, a timeout.
		/// These indicate broken COM interop or a degraded store/connection
		/// and must be reported so the store is cooled down / COM
		/// disconnected before the fallback runs.</item>
		/// </list>
		/// </summary>
		static object doOpen(Microsoft.Office.Interop.Outlook.NameSpace mapiNameSpace, string entryId, string storeId, CancellationToken token, out Exception storeError)
		{
			storeError = null;
			// Cancellation is checked before the policy check, so a cancelled token throws even
			// when Outlook operations are disabled.
			token.ThrowIfCancellationRequested();

			// Check policy - return null if Outlook operations are disabled
			if (App.Policy.DisableOpenOutlook)
			{
				return null;
			}
			
			try
			{
			// GetItemFromID is still called when only one of the two ids is null; a null storeId
			// means the default store is searched.
			if (entryId == null && storeId == null)
			{
				return null;
			}
			
			// EntryID/StoreID are uppercase hex, compared case-sensitively by MAPI; normalize for robustness.
			if (entryId != null) entryId = entryId.ToUpper();
			if (storeId != null) storeId = storeId.ToUpper();

			return mapiNameSpace.GetItemFromID(entryId, storeId);
			}
			catch (Exception ex)
			{
				// Only a failure that is not a not-found is reported through storeError; a
				// not-found leaves it null so the caller can still try another store.
				if (IsItemNotFound(ex))
				{
					Logger.Info("Item not found (MAPI_E_NOT_FOUND) for " + entryId + " - item lookup failure, store not penalized");
				}
				else
				{
					Logger.Error("Error opening item " + entryId, ex);
					storeError = ex;
				}
				return null;
			}
		}

		public static bool open(string entryId, string storeId, WebViewTab tab, string name, string type, string recipient, EmailAction action, CancellationToken token)
		{
			return open(entryId, storeId, tab, name, type, recipient, action, null, null, null, null, null, null, token);
		}

		public static bool open(string entryId, string storeId, WebViewTab tab, string name, string type, string recipient, EmailAction action, string containerFile, string path, string url, CancellationToken token)
		{
			return open(entryId, storeId, tab, name, type, recipient, action, containerFile, path, url, null, null, null, token);
		}

		public static bool open(string entryId, string storeId, WebViewTab tab, string name, string type, string recipient, EmailAction action, string containerFile, string path, string url, string body, CancellationToken token)
		{
			return open(entryId, storeId, tab, name, type, recipient, action, containerFile, path, url, body, null, null, token);
		}

		public static bool open(string entryId, string storeId, WebViewTab tab, string name, string type, string recipient, EmailAction action, string containerFile, string path, string url, string body, OutlookHealthManager healthManager, ExpectedItem expected, CancellationToken token)
		{
			// Ensure COM operations run on STA thread
			if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
			{
				// finished is written on the STA thread and read only after Join, which makes the
				// write visible here.
				bool finished = false;
				var thr = new System.Threading.Thread(() =>
				{
					finished = openInternal(entryId, storeId, tab, name, type, recipient, action, containerFile, path, url, body, healthManager, expected, token);
				});
				// Outlook interop requires a single-threaded apartment, so a new STA thread is
				// created when the caller is on an MTA thread such as a pool thread.
				thr.SetApartmentState(System.Threading.ApartmentState.STA);
				thr.Start();
				// Join blocks the calling thread until the work finishes; the thread is not
				// abandoned after a timeout.
				thr.Join(); // Wait for the thread to complete
				return finished;
			}
			// Already on STA thread, proceed directly
			return openInternal(entryId, storeId, tab, name, type, recipient, action, containerFile, path, url, body, healthManager, expected, token);
		}
	}
}

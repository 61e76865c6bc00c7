using System;
using System.Net.Http;
using System.Threading;
using System.Windows;

namespace Belmetra.Client
{
	static class ConnectionChecker
	{
		/// <summary>
		/// Waits until the configured server answers, then runs the action on the UI thread.
		/// </summary>
		internal static void CheckConnection(Action action)
		{
			using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
			{
				while (true)
				{
					try
					{
						client.GetAsync(Base.GetServerUrl()).Result.Dispose();
						break;
					}
					catch (Exception e)
					{
						Logger.Info("Server not reachable: " + e.Message);
						Thread.Sleep(2000);
					}
				}
			}
			Logger.Info("Connected to " + Base.GetServerUrl());
			Application.Current.Dispatcher.InvokeSafeAsync(action);
		}
	}
}

using System;
using System.Windows;
using belmetra_base;
using Belmetra.Client.Log;
using Belmetra.Client.Webview;
using Microsoft.Web.WebView2.Wpf;
using static belmetra_base.BelmetraIpc;

namespace Belmetra.Client
{
	/// <summary>
	/// Shows the web UI in WebView2: the start page, or the wizard page in Wizard mode, whose
	/// messages go to WizardOperations.
	/// </summary>
	public class MainWindow : Window
	{
		private readonly string url;
		private readonly WebView2 webView = new WebView2();
		private readonly WizardOperations wizard = new WizardOperations();
		private readonly WebViewTab tab;

		public MainWindow(string url, WizardMode mode, LogModel logModel)
		{
			this.url = url.TrimEnd('/');
			Title = "Belmetra";
			Width = 1200;
			Height = 800;
			Content = webView;
			tab = new WebViewTab(webView);
			if (mode == WizardMode.Wizard)
			{
				tab.MessageReceived += wizard.Dispatch;
				wizard.InitializeList();
			}
			if (App.Minimize)
				WindowState = WindowState.Minimized;
			webView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = WebViewOperations.CacheFolder() };
			webView.CoreWebView2InitializationCompleted += (s, e) =>
			{
				if (e.IsSuccess)
					CookieManager.Register(webView.CoreWebView2.CookieManager);
				else
					Base.Critical("Unable to start the web view", e.InitializationException);
			};
			webView.Source = new Uri(this.url + (mode == WizardMode.Wizard ? "/wizard" : "/"));
			Show();
		}

		/// <summary>
		/// Called when the local index answers, so the page that was opened before is loaded again.
		/// </summary>
		internal void Reload()
		{
			Dispatcher.InvokeSafeAsync(() => webView.CoreWebView2?.Reload());
		}

		public void ShowSettings()
		{
			Open("/settings");
		}

		public void Query(BelmetraParams searchParams)
		{
			Open("/search?q=" + Uri.EscapeDataString(searchParams.SearchText ?? ""));
		}

		/// <summary>
		/// Brings the window up and opens the page; safe from any thread.
		/// </summary>
		private void Open(string page)
		{
			Dispatcher.InvokeSafeAsync(() =>
			{
				if (WindowState == WindowState.Minimized)
					WindowState = WindowState.Normal;
				Show();
				Activate();
				webView.Source = new Uri(url + page);
			});
		}
	}
}

/*
 * Handles wizard messages from the web view and checks server credentials for it. Dispatch parses
 * the JSON as a ClientOperation to read its action, then parses it again as the matching request
 * type. wzAuthenticateServer goes through AuthenticateServer to ConnectToServer, which sends one
 * Basic-authenticated GET and maps the outcome to an AuthStatus. Each result is posted back to the
 * tab and also returned, with null returned when the attempt threw. InitializeList starts store
 * enumeration on its own thread, and the remaining classes are the JSON shapes exchanged with the
 * page.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belmetra.Client.Operations;
using Belmetra.Client.Webview;

namespace Belmetra.Client {
	
	class WizardOperations {
		private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

		/// <summary>
		/// Being async void, no exception can reach the caller, so everything ends in the catch and
		/// is only logged. A JSON body of null makes op null, so op.action throws and lands there
		/// too.
		/// </summary>
		internal async void Dispatch(WebViewTab tab,string json)
		{
			try
			{
				var op = JsonSerializer.Deserialize<ClientOperation>(json);
				if (Base.empty(op.action))
				{
					Logger.Info("received empty action operation");
					return;
				}

				// Actions other than these two cases are ignored without a log entry.
				switch (op.action)
				{
					case "wzFinish":
						op = JsonSerializer.Deserialize<ClientOperation>(json);
						Logger.Info("Wizard completed succesfully");
						break;
					
					case "wzAuthenticateServer":
						await AuthenticateServer(tab, JsonSerializer.Deserialize<LoginClientRequest>(json));
						break;
				}
			}
			catch (Exception e)
			{
				Logger.Error("Error executing wizard operation",e);
			}
		}

		public async Task<LoginClientResponse> AuthenticateExchange(WebViewTab tab, LoginClientRequest msg)
		{
			try {
				string url = msg.server;
				AuthResult ar = null;

				if (url.StartsWith("http://") || url.StartsWith("https://"))
				{
					ar = await ConnectToServer(url, msg.username, msg.password, msg.allowUnsignedSsl);
				}
				else
				{
					url = "https://" + msg.server + "/ews/exchange.asmx";
					ar = await ConnectToServer(url, msg.username, msg.password, msg.allowUnsignedSsl);
				}

				// The page gets the status text in code, while the returned response leaves code
				// null.
				Operations.Operations.PostMessage(tab, new LoginClientResponse(ar.status, url, ar.code));

				return new LoginClientResponse(ar.status, url, null);
			}
			catch (Exception e)
			{
				Logger.Error("Error authenticating", e);
				// url is scoped to the try block, so the page gets the raw server value back.
				Operations.Operations.PostMessage(tab, new LoginClientResponse(AuthStatus.TechnicalError, msg.server, e.Message));
			}
			// Null means the attempt threw; the page got a technical error.
			return null;
		}

		/// <summary>
		/// Unlike AuthenticateExchange, msg.server is used verbatim as the request URL with nothing
		/// added. A value that is not an absolute URL throws inside GetAsync and is reported as a
		/// technical error.
		/// </summary>
		public async Task<LoginClientResponse> AuthenticateServer(WebViewTab tab, LoginClientRequest msg)
		{
			try
			{
				string url = msg.server;
				var ar = await ConnectToServer(url, msg.username, msg.password, msg.allowUnsignedSsl);

				Operations.Operations.PostMessage(tab,new LoginClientResponse(ar.status, url, ar.code));

				return new LoginClientResponse(ar.status,url,null);
			}
			catch (Exception e)
			{
				Logger.Error("Error authenticating", e);
				Operations.Operations.PostMessage(tab, new LoginClientResponse(AuthStatus.TechnicalError, msg.server, e.Message));
			}
			return null;
		}

		async Task<AuthResult> ConnectToServer(string serverUrl, string username, string password, bool ignoreSelfSignedCertificates)
		{
			HttpClientHandler httpHandler = new HttpClientHandler();
			// The validation callback sets this during the TLS handshake inside GetAsync, so it is
			// already set when the checks below read it.
			bool hasCertificateErrors = false;

			if (ignoreSelfSignedCertificates)
			{
				//only an untrusted chain (self-signed) is tolerated, name mismatches are still rejected
				httpHandler.ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
					(sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None;
			}
			else
			{
				httpHandler.ServerCertificateCustomValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
				{
					// Any policy error fails the handshake. The flag lets the caller report it as
					// a certificate problem rather than a plain network failure.
					if (sslPolicyErrors != SslPolicyErrors.None)
					{
						hasCertificateErrors = true;
						return false;
					}
					return true;
				};
			}

			using HttpClient httpClient = new HttpClient(httpHandler);
			
			var credential = new System.Net.NetworkCredential(username, password);
			
			// Credentials go as a Basic header on every request, encoded as UTF-8.
			httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
				"Basic",
				Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credential.UserName}:{credential.Password}")));

			try
			{
				// Only the status is inspected; the body is never read.
				using var response = await httpClient.GetAsync(serverUrl);

				if (response.IsSuccessStatusCode)
					return new AuthResult(AuthStatus.Success, null);

				// Checks run in order: success, 401, certificate flag, everything else. A 401
				// therefore wins over a recorded certificate error.
				if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
					return new AuthResult(AuthStatus.AuthenticationError, response.StatusCode.ToString());

				if (hasCertificateErrors)
				{
					return new AuthResult(AuthStatus.CertificateError, response.StatusCode.ToString());
				}

				return new AuthResult(AuthStatus.TechnicalError, response.StatusCode.ToString());
			}
			catch (HttpRequestException e)
			{
				// A failed handshake surfaces as HttpRequestException. Other exception types
				// propagate to the callers, which post TechnicalError.
				if (hasCertificateErrors)
					return new AuthResult(AuthStatus.CertificateError, e.Message);
				return new AuthResult(AuthStatus.TechnicalError, e.Message);
			}
		}

		internal void InitializeList()
		{
			// Enumeration runs on its own STA thread, which EnumerateStores requires; the token is
			// never cancelled in this class.
			Thread thread = new Thread(new ThreadStart(() => { OutlookClient.EnumerateStores(true, cancellationTokenSource.Token); }));
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}
	}
	
	public class ListRequest : ClientOperation
	{
		public Node node { get; set; }
		public bool refresh { get; set; }
	}

	public class Node : IComparable<Node>
	{
		public string type { get; set; }
		public string name { get; set; }
		public string path { get; set; }
		public string root { get; set; }
		public bool top { get; set; }
		public bool hasChildren { get; set; }

		public int CompareTo(Node other)
		{
			if (other == null) return 1;
			// A top node sorts after every node that is not top; nodes of the same kind sort by
			// name.
			if (top != other.top) return top ? 1 : -1;
			// For example, two non-top nodes named b and a compare by name and give a positive
			// result, so a sorts first.
			return name.CompareTo(other.name);
		}
	}

	public class TitleRequest : ClientOperation
	{
		public string title { get; set; }
	}

	public class OpenUrlRequest : ClientOperation
	{
		public string url { get; set; }
	}

	public class ComposeRequest : ClientOperation
	{
		public string body { get; set; }
		public string subject { get; set; }
		public string to { get; set; }
		public string from { get; set; }
	}

	public class NotifyRequest : ClientOperation
	{
		public string title { get; set; }
		public string payload { get; set; }
		public string message { get; set; }
	}

	public class HotkeyRequest : ClientOperation
	{
		public string hotkey { get; set; }
	}

	public class SelectPathRequest : ClientOperation
	{
		public string id { get; set; }
		public string title { get; set; }
		public string path { get; set; }
		public string[] files { get; set; }
		public string extension { get; set; }
		public string filter { get; set; }
		public string existsMessage { get; set; }
		public string existsTitle { get; set; }
		public string filename { get; set; }
		public bool folder { get; set; }
	}

	public class LoginClientRequest : ClientOperation {
		public string username { get; set; }
		public string password { get; set; }
		public string server { get; set; }
		public bool allowUnsignedSsl { get; set; }
	}

	/// <summary>
	/// code holds the HTTP status name or the exception message on failure, and is null on success.
	/// </summary>
	public class AuthResult
	{
		public AuthResult(AuthStatus status, string code)
		{
			this.status = status;
			this.code = code;
		}

		public AuthStatus status { get; set; }
		public string code { get; set; }
	}

	/// <summary>
	/// Posted to the page as JSON. url is the address actually requested.
	/// </summary>
	public class LoginClientResponse
	{
		public LoginClientResponse(AuthStatus status, string url, string code)
		{
			this.status = status;
			this.url = url;
			this.code = code;
		}

		public AuthStatus status { get; set; }
		public string url { get; set; }
		public string code { get; set; }
	}

	/// <summary>
	/// The first constructor always marks success. The second is for failures and leaves token,
	/// code, account and expiry at their defaults.
	/// </summary>
	public class AuthClientResponse
	{
		public AuthClientResponse(string token, string code, string account, long expiry)
		{
			this.status = AuthStatus.Success;
			this.token = token;
			this.code = code;
			this.account = account;
			this.expiry = expiry;
		}

		public AuthClientResponse(AuthStatus status, string error)
		{
			this.status = status;
			this.error = error;
		}

		public AuthStatus status { get; set; }
		public string token { get; set; }
		public string code { get; set; }
		public string account { get; set; }
		public string error { get; set; }
		public long expiry { get; set; }
	}

	public class ClientResponse
	{
		public string version { get; set; }
		public bool app { get; set; }
	}
}

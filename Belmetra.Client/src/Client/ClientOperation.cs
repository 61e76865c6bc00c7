namespace Belmetra.Client
{
	/// <summary>
	/// A message from the web page: JSON whose action field selects the operation.
	/// </summary>
	public class ClientOperation
	{
		public string action { get; set; }
	}

	public enum AuthStatus
	{
		Success,
		AuthenticationError,
		CertificateError,
		TechnicalError,
		NoAccounts,
		ForbiddenByPolicy,
		NotConnected
	}
}

namespace Belmetra.Client.Operations
{
	static class TooltipMenuOperations
	{
		/// <summary>
		/// Releases the Outlook COM objects that OutlookClient keeps between calls.
		/// </summary>
		internal static void OnExit()
		{
			OutlookClient.CleanupStaticComObjects();
		}
	}
}

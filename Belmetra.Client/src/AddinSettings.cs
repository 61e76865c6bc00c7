/*
 * Keeps one static desktop-search flag, starting from a false constant.
 */
namespace Belmetra
{
	public class AddinSettings
	{
		public const bool IS_DESKTOP_BYDEFAULT = false;
		/// <summary>
		/// Static, so all callers share one value.
		/// </summary>
		public static bool _isDesktopSearch = IS_DESKTOP_BYDEFAULT;

		public AddinSettings()
		{
		}

    }
}

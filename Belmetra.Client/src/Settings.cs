/*
 * Keeps one process-wide flag, _isDesktopSearch, starting true from IS_DESKTOP_BYDEFAULT.
 */
using System.Windows.Forms;
using Microsoft.Office.Core;
using AddinExpress.MSO;


namespace Belmetra
{
    public class Settings
    {
        public const bool IS_DESKTOP_BYDEFAULT = true;

        public Settings()
        { }

        /// <summary>
        /// Static and writable, so all callers share it, and constructing Settings never resets it.
        /// </summary>
        public static bool _isDesktopSearch = IS_DESKTOP_BYDEFAULT;
    }


}

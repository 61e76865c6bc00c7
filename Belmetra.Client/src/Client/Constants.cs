/*
 * Builds remote service addresses by concatenation: report, install and version paths extend
 * API_BASE after its trailing slash, while downloads extend the base directly.
 */
namespace Belmetra.Client
{
     class Constants
    {
        public static readonly string BELMETRA_BASE = "https://download.vendor.example";
        public static readonly string API_BASE = BELMETRA_BASE + "/api/v1/";
        public static readonly string REPORT_URL = API_BASE + "report";
        public static readonly string INSTALL_URL = API_BASE + "install";
        public static readonly string VERSION_URL = API_BASE + "latestversion";
        public static readonly string DOWNLOAD_URL = BELMETRA_BASE + "/download/";
    }

}

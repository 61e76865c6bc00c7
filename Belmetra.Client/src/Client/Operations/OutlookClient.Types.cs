/*
 * Nested data types for the partial OutlookClient class. The two response classes record an
 * AuthStatus as its name string in a status property. EnumerateStoresResponse carries a list of
 * OutlookStore entries plus account details, and only its full constructor marks success.
 * IOleWindow is a COM interface declaration through which a native window handle can be read from
 * an object that implements it.
 */
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System.Management;
using System.Runtime.InteropServices;
using Application = Microsoft.Office.Interop.Outlook.Application;
using _Application = Microsoft.Office.Interop.Outlook._Application;
using Exception = System.Exception;
using MessageBox = System.Windows.MessageBox;


namespace Belmetra.Client.Operations;

internal partial class OutlookClient
{
    public partial class FetchCredentialsResponse
    {
        public FetchCredentialsResponse(AuthStatus status)
        {
            // Stores the enum's name, so AuthStatus.Success becomes the string "Success".
            this.status = status.ToString();
        }

        public FetchCredentialsResponse()
        {
            // Defaults to NoAccounts, so status is never null after this constructor.
            this.status = AuthStatus.NoAccounts.ToString();
        }
    }

    public class EnumerateStoresResponse
    {
        public List<OutlookStore> stores { get; set; }

        public string status { get; set; }

        public bool success { get; set; }
        public bool o365 { get; set; }
        public bool exchange { get; set; }
        public string o365Account { get; set; }
        public string exchangeAccount { get; set; }
        public string exchangeServer { get; set; }
        public OlAccountType accountType { get; set; }

        public EnumerateStoresResponse(List<OutlookStore> stores, bool o365, string o365Account, bool exchange,
            string exchangeAccount, string exchangeServer)
        {
            this.stores = stores;
            // Only this constructor sets success to true and status to Success.
            this.status = AuthStatus.Success.ToString();
            this.success = true;
            this.o365 = o365;
            this.o365Account = o365Account;
            this.exchange = exchange;
            this.exchangeAccount = exchangeAccount;
            this.exchangeServer = exchangeServer;
        }

        /// <summary>
        /// Failure form: success stays false and stores and the account fields stay null, so
        /// callers should check status or success before reading them.
        /// </summary>
        public EnumerateStoresResponse(AuthStatus status)
        {
            this.status = status.ToString();
        }

        /// <summary>
        /// Leaves every property at its default, including a null status.
        /// </summary>
        public EnumerateStoresResponse()
        {
        }
    }

    public class OutlookStore
    {
        public string id { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public bool hasChildren { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can mark a store as top.
        /// </summary>
        public bool top { get; internal set; }
    }

    private enum FetchCredentialsTestState
    {
        Success,
        Error
    }

    /// <summary>
    /// The GUID is the IID of the OLE IOleWindow interface. The methods must stay in this order to
    /// match its vtable after the IUnknown slots.
    /// </summary>
    [ComImport]
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleWindow
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing; only 0 (S_OK) means phwnd
        /// holds a valid handle.
        /// </summary>
        [PreserveSig]
        int GetWindow(out nint phwnd);

        [PreserveSig]
        int ContextSensitiveHelp(bool fEnterMode);
    }
}

/*
 * Reads Outlook state over COM for the rest of the client. It finds the first on-premises Exchange
 * account and its EWS address, lists the Exchange mailboxes with SMTP addresses, and enumerates
 * mail folders while caching their COM objects. GetApplicationObject is the shared entry point: it
 * attaches to or starts Outlook, waits for the MAPI session to log on, and retries on busy errors.
 * Callers must run on an STA thread and release every COM object they get; SafeReleaseComObject
 * does this without throwing, so it can be used in finally blocks. The static Stores and Folders
 * caches keep their COM objects alive until CleanupStaticComObjects releases them.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Ookii.Dialogs.Wpf;
using Microsoft.Office.Interop.Outlook;
using Microsoft.WindowsAPICodePack.ApplicationServices;
using Microsoft.Win32;
using Exception = System.Exception;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Marshal = System.Runtime.InteropServices.Marshal;


/*
 * See https://docs.microsoft.com/en-us/office/vba/api/outlook.outlookitem.entryid#remarks for why we need to use the entryid
 * instead of the other API methods.
 */

namespace Belmetra.Client.Operations
{
    partial class OutlookClient
    {
        private static readonly string PR_RECORD_KEY = "0x0FFA0102";
        private static readonly System.Text.RegularExpressions.Regex _emailShape = new(
            @"^[\w.+\-]+@([\w\-]+\.)+[\w\-]+$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // object to lock access to the Store Property
        private static readonly object _storesLock = new object();
        // object to lock access to the Folder Property
        private static readonly object _foldersLock = new object();

        /// <summary>
        /// Cache of Store COM objects keyed by store id; EnumerateFolders reads it under
        /// _storesLock and throws KeyNotFoundException for an unknown id. Entries stay referenced
        /// until CleanupStaticComObjects releases them.
        /// </summary>
        private static Dictionary<string, Store> Stores = new Dictionary<string, Store>();
        /// <summary>
        /// Cache of Folder COM objects keyed by FolderPath. Objects stored here are owned by the
        /// dictionary and must not be released by callers that read them; CleanupStaticComObjects
        /// releases them all.
        /// </summary>
        private static Dictionary<string, Folder> Folders = new Dictionary<string, Folder>();

        static bool o365 = false;
        static bool exchange = false;

        public static string o365Account = null;
        public static string exchangeAccount = null;
        public static string exchangeServer = null;

        // Test bypass for FetchCredentials — set to true to skip Outlook COM access during local dev.
        private static readonly bool _testFetchCredentials = false;
        private static readonly FetchCredentialsTestState _testFetchState = FetchCredentialsTestState.Success;

        private static string pfStoreId = null;

        private static readonly TimeSpan ExpectedDateTolerance = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Matches any run of whitespace characters, e.g. "a \t\n b" has one match between the
        /// letters.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _whitespace =
            new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

        private static OutlookFolderCache folderCacheHelper = new OutlookFolderCache();

        /// <summary>
        /// Same pattern as _emailShape but not anchored, so it finds an address embedded in longer
        /// text; the StoreID scan relies on this.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _emailSearch = new(
            @"[\w.+\-]+@([\w\-]+\.)+[\w\-]+",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// MAPI diagnostic logger — writes timestamped trace lines to lc_mapi.log in the
        /// log directory. Used by the Outlook COM access paths in this class to record
        /// MAPI property reads, fallbacks, and exceptions for offline troubleshooting.
        /// </summary>
        private static class MapiLogger
        {
            /// <summary>
            /// Size cap checked before every write; a log larger than this is deleted and a new one
            /// is started, not rotated.
            /// </summary>
            private const int MAX_LOG_SIZE = 5 * 1024 * 1024; // 5 MB
            private static readonly object _lock = new object();

            internal static void Info(string message) => Write("INFO", message);
            internal static void Error(string message, Exception ex = null) =>
                Write("ERROR", ex != null ? $"{message}: {ex.Message}" : message);

            /// <summary>
            /// Builds the path on each call, so a changed log directory takes effect at once; a
            /// missing or empty directory silently drops the message.
            /// </summary>
            private static void Write(string level, string message)
            {
                try
                {
                    var logDir = Base.GetPaths()?.logPath;
                    if (string.IsNullOrEmpty(logDir)) return;
                    var logFile = System.IO.Path.Combine(logDir, "lc_mapi.log");
                    // The lock keeps the size check, delete and append of concurrent callers from
                    // interleaving on the same file.
                    lock (_lock)
                    {
                        if (System.IO.File.Exists(logFile))
                        {
                            var info = new System.IO.FileInfo(logFile);
                            if (info.Length > MAX_LOG_SIZE) System.IO.File.Delete(logFile);
                        }
                        // AppendText creates the file when it is missing, which covers the case
                        // right after the size-based delete.
                        using var sw = System.IO.File.AppendText(logFile);
                        sw.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] - {message}");
                    }
                }
                catch
                {
                    // Swallow — must never crash a COM call because the log file is locked.
                }
            }
        }

        /// <summary>
        /// Pairs the Outlook Application with its MAPI NameSpace so the caller can release both
        /// once it is done.
        /// </summary>
        private class ApplicationAndNamespace
        {
            public Application Application { get; set; } = null;
            public NameSpace NameSpace { get; set; } = null;
        }

        /// <summary>
        /// One Exchange mailbox store as reported by FetchCredentials; isPrimary is true only for
        /// the store of type olPrimaryExchangeMailbox.
        /// </summary>
        public class ExchangeMailbox
        {
            public string smtp { get; set; }
            public string displayName { get; set; }
            public bool isPrimary { get; set; }
        }

        public partial class FetchCredentialsResponse
        {
            public string server { get; set; }
            public string username { get; set; }
            public string status { get; set; }
            public bool success { get; set; }
            public List<ExchangeMailbox> mailboxes { get; set; }

            /// <summary>
            /// Success constructor: success and status are set to the success values here, while
            /// failures use the constructor that takes an AuthStatus.
            /// </summary>
            public FetchCredentialsResponse(string server, string username)
            {
                this.server = server;
                this.username = username;
                success = true;
                status = AuthStatus.Success.ToString();
            }
        }

        /// <summary>
        /// Resolve a Store's primary SMTP address using multiple MAPI property paths, falling through
        /// to the display name, the Outlook AddressBook (GAL) and finally a scan of the StoreID.
        /// Used to fill the per-mailbox <c>smtp</c> returned by <see cref="FetchCredentials"/>.
        /// </summary>
        private static string TryGetSmtpAddress(Store store, NameSpace session = null)
        {
            // PR_SMTP_ADDRESS on the Store PropertyAccessor — works for some drivers.
            try
            {
                // First attempt: read the SMTP property straight from the store. A null or empty
                // value moves on to the next path, and a thrown exception is logged and also moves
                // on.
                var smtpVal = store.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E") as string;
                if (!string.IsNullOrEmpty(smtpVal))
                {
                    MapiLogger.Info($"PR_SMTP_ADDRESS (store) resolved '{store.DisplayName}' -> '{smtpVal}'");
                    return smtpVal;
                }
            }
            catch (Exception ex) { MapiLogger.Error($"PR_SMTP_ADDRESS (store) failed for '{store.DisplayName}'", ex); }

            // Same property read via the root folder.
            MAPIFolder rootFolder = null;
            try
            {
                rootFolder = store.GetRootFolder();
                // The null-conditional guards against a store with no root folder; rootFolder
                // stays null then and the release in finally ignores it.
                var smtpVal = rootFolder?.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x39FE001E") as string;
                if (!string.IsNullOrEmpty(smtpVal))
                {
                    MapiLogger.Info($"PR_SMTP_ADDRESS (root folder) resolved '{store.DisplayName}' -> '{smtpVal}'");
                    return smtpVal;
                }
            }
            catch (Exception ex)
            {
                MapiLogger.Error($"PR_SMTP_ADDRESS (root folder) failed for '{store.DisplayName}'", ex);
            }
            finally
            {
                // GetRootFolder returns an owned COM RCW; without this we leak one MAPIFolder per
                // store per FetchCredentials call.
                SafeReleaseComObject(rootFolder, "root folder");
            }

            // PR_EMAIL_ADDRESS — but many drivers return a non-SMTP address value here even
            // when they have no SMTP form; reject any value that doesn't look like an email.
            try
            {
                // Unlike the two reads above, this value is accepted only if it matches
                // _emailShape, because this property may hold a non-SMTP address form.
                var emailVal = store.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x3003001E") as string;
                if (!string.IsNullOrEmpty(emailVal) && _emailShape.IsMatch(emailVal))
                {
                    MapiLogger.Info($"PR_EMAIL_ADDRESS (store) resolved '{store.DisplayName}' -> '{emailVal}'");
                    return emailVal;
                }
                if (!string.IsNullOrEmpty(emailVal))
                {
                    MapiLogger.Info($"PR_EMAIL_ADDRESS (store) returned non-SMTP value for '{store.DisplayName}': '{emailVal}'");
                }
            }
            catch (Exception ex) { MapiLogger.Error($"PR_EMAIL_ADDRESS (store) failed for '{store.DisplayName}'", ex); }

            // Display name fallback — only trust it if it happens to be SMTP-shaped.
            var dn = store.DisplayName;
            if (!string.IsNullOrEmpty(dn) && _emailShape.IsMatch(dn))
            {
                MapiLogger.Info($"Falling back to display name as SMTP for '{dn}'");
                return dn;
            }

            // GAL lookup via CreateRecipient (better than AddressBook iteration:
            // GAL may be hidden and the AddressBook may be too large to enumerate cheaply).
            if (session != null)
            {
                Recipient recipient = null;
                try
                {
                    // Resolve matches the display name against the address book. With no session
                    // passed in, this whole step is skipped.
                    recipient = session.CreateRecipient(store.DisplayName);
                    if (recipient.Resolve())
                    {
                        var ae = recipient.AddressEntry;
                        // An Exchange user or a remote Exchange user.
                        if (ae != null &&
                            (ae.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry ||
                             ae.AddressEntryUserType == OlAddressEntryUserType.olExchangeRemoteUserAddressEntry))
                        {
                            // For Exchange user entries the ExchangeUser's PrimarySmtpAddress is
                            // preferred; if it is empty the generic Address check below still
                            // runs.
                            var exUser = ae.GetExchangeUser();
                            if (exUser != null && !string.IsNullOrEmpty(exUser.PrimarySmtpAddress))
                            {
                                MapiLogger.Info($"GAL lookup resolved '{store.DisplayName}' -> '{exUser.PrimarySmtpAddress}'");
                                return exUser.PrimarySmtpAddress;
                            }
                        }
                        // Covers non-Exchange entries and Exchange entries whose ExchangeUser gave
                        // nothing, accepting Address only when it is SMTP-shaped.
                        if (ae != null && !string.IsNullOrEmpty(ae.Address) && _emailShape.IsMatch(ae.Address))
                        {
                            MapiLogger.Info($"GAL AddressEntry resolved '{store.DisplayName}' -> '{ae.Address}'");
                            return ae.Address;
                        }
                        if (ae != null)
                        {
                            MapiLogger.Info($"GAL lookup: resolved '{store.DisplayName}' but Address='{ae.Address}' type={ae.AddressEntryUserType}");
                        }
                    }
                    else
                    {
                        MapiLogger.Info($"GAL lookup: could not resolve '{store.DisplayName}'");
                    }
                }
                catch (Exception ex)
                {
                    MapiLogger.Error($"GAL lookup failed for '{store.DisplayName}'", ex);
                }
                finally
                {
                    // Recipient is an owned COM RCW per CreateRecipient MSDN.
                    SafeReleaseComObject(recipient, $"recipient (GAL '{store.DisplayName}')");
                }
            }

            // StoreID raw-bytes scan as a last resort — StoreIDs may embed an SMTP-shaped
            // ASCII identifier.
            try
            {
                // StoreID is a hex string; each pair of hex digits is turned into one byte and
                // printable ASCII is kept so the unanchored _emailSearch can find an address
                // inside it.
                var storeId = store.StoreID;
                if (!string.IsNullOrEmpty(storeId))
                {
                    var chars = new System.Text.StringBuilder();
                    // Steps two characters at a time; with an odd length the last lone digit is
                    // ignored. A pair that is not hex makes Convert.ToByte throw, which the catch
                    // below logs.
                    for (var i = 0; i + 1 < storeId.Length; i += 2)
                    {
                        var b = Convert.ToByte(storeId.Substring(i, 2), 16);
                        // Bytes from 0x20 to 0x7E are kept as characters and all others become
                        // spaces, e.g. pairs "61","00","62" become "a b", so binary runs split the
                        // text and cannot join two fragments into one match.
                        chars.Append((char)(b >= 0x20 && b < 0x7F ? b : 0x20));
                    }
                    var m = _emailSearch.Match(chars.ToString());
                    if (m.Success)
                    {
                        MapiLogger.Info($"StoreID scan resolved '{store.DisplayName}' -> '{m.Value}'");
                        return m.Value;
                    }
                }
            }
            catch (Exception ex) { MapiLogger.Error($"StoreID scan failed for '{store.DisplayName}'", ex); }

            // A StoreID that cannot be read is logged, and the store is skipped like any other
            // store without an address.
            try { MapiLogger.Info($"No SMTP address found for store '{store.DisplayName}' (StoreID={store.StoreID})"); }
            catch (Exception ex) { MapiLogger.Error($"No SMTP address found for store '{store.DisplayName}'", ex); }
            // Null tells FetchCredentials to leave this store out of the mailbox list.
            return null;
        }

        /// <summary>
        /// Synchronized on a static method lets only one thread at a time run it. Flow: policy and
        /// STA checks, attach to Outlook, pick the first on-premises Exchange account for server
        /// and username, then list every Exchange mailbox store with a resolvable SMTP address.
        /// Every failure becomes a response with a non-success AuthStatus instead of an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static FetchCredentialsResponse FetchCredentials(bool refresh, CancellationToken token)
        {
            // Test bypass — skip all Outlook COM access and return fake data for local dev.
            if (_testFetchCredentials)
            {
                System.Threading.Thread.Sleep(3000); // simulate Outlook delay
                if (_testFetchState == FetchCredentialsTestState.Error)
                    return new FetchCredentialsResponse(AuthStatus.TechnicalError);
                return new FetchCredentialsResponse("http://exchange.test.local/EWS/Exchange.asmx", "primary@test.local")
                {
                    mailboxes = new List<ExchangeMailbox>
                    {
                        new ExchangeMailbox { smtp = "primary@test.local",   displayName = "Primary Mailbox",  isPrimary = true  },
                        new ExchangeMailbox { smtp = "shared@test.local",    displayName = "Shared Mailbox",   isPrimary = false },
                        new ExchangeMailbox { smtp = "accounting@test.local", displayName = "Accounting",     isPrimary = false },
                    }
                };
            }

            // The policy check comes before any COM work, so a forbidden call never starts or
            // attaches to Outlook.
            if (App.Policy.DisableOpenOutlook)
                return new FetchCredentialsResponse(AuthStatus.ForbiddenByPolicy);

            // Unlike GetApplicationObject, which only logs a wrong apartment, this method refuses
            // to run off an STA thread.
            if (!EnsureSTAThread("FetchCredentials"))
                return new FetchCredentialsResponse(AuthStatus.TechnicalError);

            Application application = null;
            NameSpace nameSpace = null;
            Accounts accounts = null;

            try
            {
                MapiLogger.Info("=== FetchCredentials START ===");
                Logger.Info("Fetching Exchange Credentials");
                // Null here means the policy blocked access or the connection retries gave up; a
                // cancelled login instead throws NotConnectedException, handled below.
                var info = GetApplicationObject();
                if (info == null)
                {
                    MapiLogger.Error("Failed to get Outlook Application object");
                    Logger.Error("Failed to get Outlook Application object.");
                    return new FetchCredentialsResponse(AuthStatus.TechnicalError);
                }
                application = info.Application;
                nameSpace = info.NameSpace;
                string server = null;
                string username = null;

                // Kept in a local so the finally block can release the Accounts collection itself,
                // not only the Account items.
                accounts = nameSpace.Accounts;
                foreach (Account account in accounts)
                {
                    // Only the first Exchange account whose server name does not contain
                    // "office365" (compared in lower case) is used; later accounts are not
                    // examined once one matches.
                    if (account.AccountType == OlAccountType.olExchange &&
                        account.ExchangeMailboxServerName != null &&
                        !account.ExchangeMailboxServerName.ToLower().Contains("office365"))
                    {
                        // The MAPI server URL is turned into the EWS endpoint; see
                        // calculateServerName for the rewrite.
                        server = calculateServerName(account.ExchangeMailboxServerName);
                        username = account.SmtpAddress;
                        MapiLogger.Info($"Found Exchange account: {username} server={server}");
                        // Released before break because the loop exits here and the release after
                        // the if would be skipped.
                        SafeReleaseComObject(account, "account");
                        break;
                    }
                    SafeReleaseComObject(account, "account");
                }

                // No qualifying account: the response reports NoAccounts and no mailbox stores are
                // read.
                if (server == null)
                {
                    MapiLogger.Info("=== FetchCredentials DONE: no Exchange account found ===");
                    Logger.Info("Fetching Exchange Credentials. Found no accounts.");
                    return new FetchCredentialsResponse(AuthStatus.NoAccounts);
                }

                var mailboxes = new List<ExchangeMailbox>();
                Stores mbStores = null;
                try
                {
                    mbStores = nameSpace.Stores;
                    foreach (Store mbStore in mbStores)
                    {
                        // Only mailbox and primary mailbox stores are considered; every other
                        // store type is released without an SMTP lookup.
                        if (mbStore.ExchangeStoreType == OlExchangeStoreType.olExchangeMailbox
                            || mbStore.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox)
                        {
                            // The session is passed so TryGetSmtpAddress can use its GAL fallback.
                            var smtp = TryGetSmtpAddress(mbStore, nameSpace);
                            if (smtp != null)
                            {
                                mailboxes.Add(new ExchangeMailbox
                                {
                                    smtp = smtp,
                                    displayName = mbStore.DisplayName,
                                    isPrimary = mbStore.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox,
                                });
                                MapiLogger.Info($"Mailbox: '{mbStore.DisplayName}' smtp='{smtp}' isPrimary={mbStore.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox}");
                            }
                            else
                            {
                                MapiLogger.Info($"Skipping store '{mbStore.DisplayName}' - could not resolve SMTP");
                            }
                        }
                        // Each store is released after use whether it was added, skipped or of
                        // another type; the ExchangeMailbox keeps only copied strings.
                        SafeReleaseComObject(mbStore, "mbStore");
                    }
                }
                finally
                {
                    SafeReleaseComObject(mbStores, "mbStores");
                }

                MapiLogger.Info($"FetchCredentials done: server={server} username={username} mailboxes={mailboxes.Count}");
                // A success response can carry an empty mailbox list when no store had a
                // resolvable address.
                return new FetchCredentialsResponse(server, username)
                {
                    mailboxes = mailboxes
                };
            }
            catch (NotConnectedException)
            {
                // NotConnectedException comes from GetApplicationObject when the user cancels the
                // Outlook login.
                MapiLogger.Info("=== FetchCredentials DONE: Outlook not connected ===");
                Logger.Info("Fetching Exchange Credentials. Not connected/");
                return new FetchCredentialsResponse(AuthStatus.NotConnected);
            }
            catch (Exception ex)
            {
                MapiLogger.Error("=== FetchCredentials DONE: unexpected error ===", ex);
                Logger.Error("Error enumerating folders", ex);
                return new FetchCredentialsResponse(AuthStatus.TechnicalError);
            }
            finally
            {
                // Released in reverse order of acquisition; all three locals may still be null on
                // early returns, which SafeReleaseComObject ignores.
                SafeReleaseComObject(accounts, "accounts");
                SafeReleaseComObject(nameSpace, "session");
                SafeReleaseComObject(application, "application");
            }
        }
        /// <summary>
        /// Rewrites a MAPI-over-HTTP server URL into an EWS endpoint, e.g. "host/mapi/emsmdb"
        /// becomes "host/EWS/Exchange.asmx". The match on "/mapi" is case-sensitive; a value
        /// without it, or null, is returned unchanged.
        /// </summary>
        static string calculateServerName(string serverName)
        {
            if (serverName != null && serverName.Contains("/mapi"))
            {
                // Lower-casing and trimming happen only in this branch, so the whole rewritten URL
                // comes back in lower case.
                serverName = serverName.ToLower().Trim();
                serverName = serverName.Substring(0, serverName.IndexOf("/mapi"));
                serverName += "/EWS/Exchange.asmx";
            }

            return serverName;
        }

        /// <summary>
        /// Attaches through GetApplicationObject on every call, so each caller gets a fresh
        /// NameSpace. It throws NullReferenceException if GetApplicationObject returns null, e.g.
        /// when policy blocks Outlook.
        /// </summary>
        static NameSpace GetNameSpace()
        {
            // Application is not released — GetNameSpace returns a NameSpace backed by this Application's RCW,
            // so releasing Application here would release the underlying object and kill the NameSpace.
            return GetApplicationObject().NameSpace;
        }

        /// <summary>
        /// Polls up to 50 times, 100 ms apart (about five seconds), for an Outlook process with a
        /// main window, then restores it and brings it to the foreground. It returns early on
        /// cancellation or once the window is shown.
        /// </summary>
        public static void BringOutlookToFront(CancellationToken token)
        {
            int retryCount = 0;
            while (!token.IsCancellationRequested && retryCount++ < 50)
            {
                var processes = System.Diagnostics.Process.GetProcessesByName("OUTLOOK");

                if (processes.Length != 0)
                {
                    // Only the first process returned is used; a process whose main window does
                    // not exist yet reports IntPtr.Zero, so the loop tries again.
                    var outlookHandle = processes[0].MainWindowHandle;

                    if (outlookHandle != IntPtr.Zero)
                    {
                        ShowWindow(outlookHandle, SW_RESTORE);
                        SetForegroundWindow(outlookHandle);
                        return;
                    }

                }
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Shows Outlook's folder picker and returns the chosen folder, or null on cancel or error.
        /// The picker blocks this thread, so a background task raises the Outlook window meanwhile.
        /// </summary>
        internal static MAPIFolder SelectFolder()
        {
            MAPIFolder target = null;
            try
            {
                // we need to run this from either the application handle or a Task
                using (var cts = new CancellationTokenSource())
                {
                    // Started before PickFolder because PickFolder does not return until the user
                    // closes the dialog.
                    var bringToFrontTask = System.Threading.Tasks.Task.Run(() => BringOutlookToFront(cts.Token));

                    // NameSpace is owned by GetNameSpace; release not required.
                    target = GetNameSpace().PickFolder();
                    // Cancelling and then waiting ensures the polling task has stopped before the
                    // token source is disposed at the end of the using block.
                    cts.Cancel();
                    bringToFrontTask.Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error picking folder", ex);
            }
            return target;
        }

        /// <summary>
        /// Opens the item by entry id and store id (doOpen), then moves it into selectedFolder; if
        /// the item cannot be opened, nothing happens.
        /// </summary>
        internal static void MoveToFolder(string entryId, string storeId, MAPIFolder selectedFolder, CancellationToken token)
        {
            // dynamic lets any Outlook item type that has a Move method be moved, not only
            // MailItem.
            dynamic item = doOpen(GetNameSpace(), entryId, storeId, token);
            if (item != null)
            {
                item.Move(selectedFolder);
            }
        }

        /// <summary>
        /// Lists the mail folders directly under the folder at path in the given store, or under
        /// the store's root when path has not been cached yet. Returns null when policy disables
        /// Outlook, and an empty or partial list on any error, including an unknown storeId or
        /// cancellation.
        /// </summary>
        public static List<OutlookStore> EnumerateFolders(string storeId, string path, CancellationToken token)
        {
            if (App.Policy.DisableOpenOutlook)
                return null;

            var results = new List<OutlookStore>();

            MAPIFolder target = null;
            Folders rootFolders = null;
            bool targetJustFromDictionary = false;

            try
            {
                // get the root folder corresponding to storeId
                Store s;
                lock (_storesLock)
                {
                    // Indexer, not TryGetValue: an unknown storeId throws KeyNotFoundException,
                    // which the catch below turns into an empty result.
                    s = Stores[storeId];
                }
                // The root folder is fetched before the cache check so it serves as the default
                // parent when path is not cached.
                target = s.GetRootFolder();

                // look up the folder
                lock (_foldersLock)
                {
                    // A path cached by an earlier call replaces the root as the parent; this is
                    // how callers walk down the tree one level per call.
                    if (Folders.ContainsKey(path))
                    {
                        SafeReleaseComObject(target, "root");
                        target = Folders[path];
                        // Do NOT release — the dictionary owns this COM object.
                        targetJustFromDictionary = true;
                    }
                }

                // Kept in a local so the finally block can release the Folders collection.
                rootFolders = target.Folders;

                // enumerate and fill
                foreach (Folder folder in rootFolders)
                {
                    // Cancellation throws into the catch below, so the caller gets the folders
                    // gathered so far.
                    token.ThrowIfCancellationRequested();
                    // Only mail folders whose default message class starts with "IPM" are listed,
                    // e.g. "IPM.Note"; a null class is rejected by isRelevant.
                    if (folder.DefaultItemType == OlItemType.olMailItem &&
                        isRelevant(folder.DefaultMessageClass))
                    {
                        OutlookStore store = new OutlookStore();
                        store.name = folder.Name;
                        store.path = folder.FolderPath;
                        Folders subFolders = folder.Folders;
                        // The child collection is read only to count it and then released at once,
                        // so each listed folder costs one short-lived COM object.
                        store.hasChildren = subFolders.Count > 0;
                        SafeReleaseComObject(subFolders, "subFolders");
                        results.Add(store);

                        // Store into the dictionary as-is.
                        lock (_foldersLock)
                        {
                            // A first-seen path hands ownership of the folder COM object to the
                            // cache, so it is not released here; a path already cached releases
                            // the duplicate instead.
                            if (!Folders.ContainsKey(store.path))
                            {
                                Folders.Add(store.path, folder);
                            }
                            else
                            {
                                SafeReleaseComObject(folder, "folder (already cached)");
                            }
                        }
                    }
                    else
                    {
                        // Folders that are not listed are released at once, so no COM object is
                        // kept for them.
                        SafeReleaseComObject(folder, "folder (filtered out)");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Error enumerating folders", ex);
            }
            finally
            {
                SafeReleaseComObject(rootFolders, "rootFolders");
                // A parent taken from the cache must stay alive because the dictionary still owns
                // it.
                if (target != null && !targetJustFromDictionary)
                {
                    SafeReleaseComObject(target, "root");
                }
            }
            return results;
        }

        /// <summary>
        /// Prefix check on the message class; null counts as not relevant.
        /// </summary>
        private static bool isRelevant(string messageClass)
        {
            return messageClass != null && messageClass.StartsWith("IPM");
        }

        /// <summary>
        /// Attaches to a running Outlook or starts one, then waits for the MAPI session to log on.
        /// Returns null when policy disables Outlook or after the retries are used up, and throws
        /// NotConnectedException when the login is cancelled. The caller owns both returned COM
        /// objects.
        /// </summary>
        private static ApplicationAndNamespace GetApplicationObject()
        {
            Logger.Info("GetApplicationObject called");
            if (App.Policy.DisableOpenOutlook)
                return null;

            // Validate we're on an STA thread before attempting COM operations
            var currentApartmentState = Thread.CurrentThread.GetApartmentState();
            // Only logged: unlike EnsureSTAThread, this goes on with the COM calls anyway.
            if (currentApartmentState != ApartmentState.STA)
            {
                Logger.Error($"GetApplicationObject must be called from an STA thread. COM access to Outlook requires STA.");
                // Continue anyway - caller should have ensured STA.
            }

            Application application = null;
            NameSpace nameSpaceObject = null;
            int retryCount = 0;
            
            // retryCount is post-incremented, so attempts are numbered 1 to 15; a successful
            // attempt returns from inside the loop.
            while (application == null && retryCount++ < 15)
            {
                try
                {
                    // FindProcess
                    System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("OUTLOOK");
                    // With Outlook already running the ProgID is tried first and the CLSID is used
                    // only if that throws; with no process the CLSID is used directly.
                    if (processes.Length > 0)
                    {
                        Logger.Info("GetApplicationObject existing Application");
                        try
                        {
                            // connect by using the "Outlook.Application" ProgID
                            application = (Application)Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                        }
                        catch (Exception)
                        {
                            // if that fails, connect by using the Outlook.Application CLSID
                            application = (Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
                        }
                    }
                    else
                    {
                        Logger.Info("GetApplicationObject new Application");
                        // Use the Outlook.Application CLSID
                        application = (Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
                        Logger.Info("Successfully connected to Outlook application.");
                    }

                    // Requesting "MAPI" is the standard way to get the NameSpace used for
                    // accounts, stores and folders.
                    nameSpaceObject = application.GetNamespace("MAPI");
                    Logger.Info("GetApplicationObject Login");
                    
                    bool loggedIn = false;
                    // Polls CurrentUser up to 20 times, 100 ms apart (about two seconds). The
                    // filtered COMException is treated as not ready yet; any other exception goes
                    // to the outer catch.
                    for (int i = 0; i < 20; i++)
                    {
                        try
                        {
                            var user = nameSpaceObject.CurrentUser;
                            if (user != null)
                            {
                                loggedIn = true;
                                break;
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException ccex) when (ccex.HResult == unchecked((int)0x80004004))
                        {
                            Logger.Info("CurrentUser not ready, retrying...");
                        }
                        Thread.Sleep(100);
                    }
                    
                    if (!loggedIn)
                    {
                        Logger.Info("CurrentUser still null after retries, trying Logon()");
                        // Fallback when no user appeared: log on with the default profile, no
                        // dialog and no new session.
                        nameSpaceObject.Logon(String.Empty, System.Type.Missing, false, false);
                    }

                    // Success hands ownership of both COM objects to the caller.
                    return new ApplicationAndNamespace { Application = application, NameSpace = nameSpaceObject };
                }
                catch (Exception ex)
                {
                    // Only the low 16 bits of the HResult are compared for the first two cases, so
                    // the checks ignore the facility and severity bits.
                    int hr = ex.HResult & 0xFFFF;
                    
                    // A cancelled login is not retried: objects are released and
                    // NotConnectedException reaches the caller, which FetchCredentials maps to
                    // NotConnected.
                    if (hr == 0x0009) // User cancelled login dialog
                    {
                        Logger.Info("User cancelled Outlook connection");
                        SafeReleaseComObject(nameSpaceObject, "nameSpace (cancelled)");
                        SafeReleaseComObject(application, "application (cancelled)");
                        throw new NotConnectedException(ex.Message);
                    }
                    else if (hr == 0x010A || ex.HResult == unchecked((int)0x80080005))
                    {
                        // RPC_E_SERVERCALL_RETRYLATER or server start failure - Outlook is busy
                        // Release the failed COM objects before retrying.
                        SafeReleaseComObject(nameSpaceObject, "nameSpace (retry)");
                        SafeReleaseComObject(application, "application (retry)");
                        application = null;
                        nameSpaceObject = null;
                        // Linear backoff from the attempt number: 100 ms after attempt 1, 500 ms
                        // after attempt 5, up to 1500 ms after attempt 15.
                        int retryDelay = 100 * retryCount;
                        Logger.Info($"Outlook is busy or not responding (HResult=0x{ex.HResult:X8}), retrying in {retryDelay}ms... Attempt {retryCount}/15");
                        Thread.Sleep(retryDelay);
                    }
                    else
                    {
                        // retryCount counts every attempt, busy ones too, so an unknown error
                        // retries only on attempts 1 and 2 and gives up on attempt 3 or later.
                        Logger.Error($"Error getting application (HResult=0x{ex.HResult:X8})", ex);
                        // For unknown errors, still retry a few times
                        if (retryCount < 3)
                        {
                            SafeReleaseComObject(nameSpaceObject, "nameSpace (unknown error retry)");
                            SafeReleaseComObject(application, "application (unknown error retry)");
                            application = null;
                            nameSpaceObject = null;
                            Logger.Info($"Retrying after unknown error... Attempt {retryCount}/15");
                            Thread.Sleep(200);
                        }
                        else
                        {
                            // After 3 unknown errors, give up
                            SafeReleaseComObject(nameSpaceObject, "nameSpace (giving up)");
                            SafeReleaseComObject(application, "application (giving up)");
                            Logger.Error("Too many failures, giving up");
                            return null;
                        }
                    }
                }
            }

            // Loop exited without success, release any objects from the final failed attempt
            SafeReleaseComObject(nameSpaceObject, "nameSpace (loop exit)");
            // Reached only after all 15 attempts failed as busy; the last attempt's objects were
            // nulled after release, so these calls see null.
            SafeReleaseComObject(application, "application (loop exit)");
            return null;
        }

        /// <summary>
        /// Handles COM exceptions from Outlook with proper logging
        /// </summary>
        private static void HandleComException(COMException ex, string operation, string context = null)
        {
            // Writes one summary line, then a hint chosen by HResult below.
            Logger.Error($"COM Exception during {operation}{(string.IsNullOrEmpty(context) ? "" : $" in {context}")}: HR=0x{ex.HResult:X8}, Message: {ex.Message}");
            
            // Cast to uint so the hex constants above int.MaxValue compare directly against the
            // negative int HResult.
            switch ((uint)ex.HResult)
            {
                case 0x80004005: // E_FAIL - General failure
                    Logger.Error("General failure - item may be in invalid state");
                    break;
                case 0x80070005: // E_ACCESSDENIED - Access denied
                    Logger.Error("Access denied - check permissions");
                    break;
                case 0x80020009: // DISP_E_EXCEPTION - Dispatch exception (common with Reply on invalid items)
                    Logger.Error("COM dispatch exception - this often occurs when calling Reply() on items that don't support it (drafts, sent items, or items in certain states). Try ensuring the item is a received mail in your inbox.");
                    break;
                case 0x8004010A: // Outlook busy
                    Logger.Error("Outlook is busy, operation should be retried later");
                    break;
                case 0x80040102: // Operation aborted
                    Logger.Error("Operation was aborted, possibly due to user cancellation");
                    break;
                case 0x80040111: // MAPI_E_LOGON_FAILED
                    Logger.Error("Logon failed - check Outlook connection");
                    break;
                default:
                    Logger.Error($"Unknown COM error: 0x{ex.HResult:X8}");
                    break;
            }
        }

        /// <summary>
        /// Safely releases COM objects with proper error handling
        /// </summary>
        private static void SafeReleaseComObject(object comObject, string objectName = null)
        {
            // Null is ignored, so callers can release in finally blocks without checking what was
            // acquired.
            if (comObject != null)
            {
                try
                {
                    // The type name is only a fallback label for the log when no name was passed.
                    var name = objectName ?? comObject.GetType().Name;
                    Logger.Info($"Releasing COM object: {name}");
                    // Decrements the runtime callable wrapper's reference count; using the same
                    // wrapper afterwards fails, which is why cached objects are not released by
                    // readers.
                    Marshal.ReleaseComObject(comObject);
                }
                catch (Exception ex)
                {
                    var name = objectName ?? "unknown COM object";
                    Logger.Error($"Error releasing COM object {name}: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Safely closes Outlook mail item inspectors with immediate retry logic
        /// </summary>
        private static bool SafeCloseMailItem(MailItem mailItem, OlInspectorClose closeMode = OlInspectorClose.olDiscard, string itemName = null)
        {
            // A null item counts as closed.
            if (mailItem == null)
                return true;
                
            var name = itemName ?? "MailItem";
            const int maxAttempts = 5;
            const int initialRetryDelay = 200; // ms
            var currentDelay = initialRetryDelay;
            
            // Up to five Close attempts. The three filtered HResults are retried with a doubling
            // delay; any other exception ends the loop at once with false.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    Logger.Info($"Attempting to close {name} (attempt {attempt}/{maxAttempts})");
                    mailItem.Close(closeMode);
                    Logger.Info($"Successfully closed {name}");
                    return true;
                }
                catch (COMException comEx) when ((uint)comEx.HResult == 0x80004005 || // E_FAIL - dialog open
                                                   (uint)comEx.HResult == 0x80010108 || // RPC_E_DISCONNECTED
                                                   (uint)comEx.HResult == 0x8001010A)  // RPC_E_SERVERCALL_RETRYLATER - busy
                {
                    Logger.Info($"Close failed for {name} (attempt {attempt}/{maxAttempts}): Dialog may be open. HR=0x{comEx.HResult:X8}");
                    
                    // No sleep after the fifth attempt, so the delays total 200 + 400 + 800 + 1600
                    // = 3000 ms at most.
                    if (attempt < maxAttempts)
                    {
                        // Exponential backoff retry
                        Thread.Sleep(currentDelay);
                        currentDelay *= 2; // exponential: 200, 400, 800, 1600ms
                    }
                }
                catch (COMException comEx)
                {
                    // Other COM exceptions - log and stop retrying this item
                    Logger.Info($"Close failed for {name} with unexpected COM error: HR=0x{comEx.HResult:X8}, Message: {comEx.Message}");
                    return false;
                }
                catch (Exception ex)
                {
                    // Non-COM exceptions - log and stop retrying this item
                    Logger.Info($"Close failed for {name} with unexpected error: {ex.Message}");
                    return false;
                }
            }
            
            // All retries exhausted - silently continue
            Logger.Info($"Failed to close {name} after {maxAttempts} attempts - silently continuing");
            // False means the item may still be open; callers are not stopped by it.
            return false;
        }

        /// <summary>
        /// Ensures current thread is STA thread
        /// </summary>
        private static bool EnsureSTAThread(string methodName)
        {
            // Returns false instead of throwing so callers can turn a wrong apartment into an
            // error result.
            var apartmentState = Thread.CurrentThread.GetApartmentState();
            if (apartmentState != ApartmentState.STA)
            {
                Logger.Error($"{methodName} must be called from an STA thread. COM access to Outlook requires STA.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cleans up static COM objects stored in Stores and Folders dictionaries
        /// </summary>
        public static void CleanupStaticComObjects()
        {
            // Releases every cached Store and Folder COM object and empties both caches;
            // afterwards EnumerateFolders throws KeyNotFoundException for every store id until
            // Stores is filled again.
            Logger.Info("Cleaning up static COM object caches");
            
            try
            {
                // Clean up Stores dictionary
                lock (_storesLock)
                {
                    // The display name is read for the log label before release, because the
                    // wrapper cannot be used once released.
                    foreach (var store in Stores.Values)
                    {
                        SafeReleaseComObject(store, $"Store-{store.DisplayName}");
                    }
                    // Cleared under the same lock so no reader can get a store that was just
                    // released.
                    Stores.Clear();
                }
                
                // Clean up Folders dictionary
                lock (_foldersLock)
                {
                    // Each lock is taken on its own, never nested, as in EnumerateFolders.
                    foreach (var folder in Folders.Values)
                    {
                        SafeReleaseComObject(folder, $"Folder-{folder.Name}");
                    }
                    Folders.Clear();
                }
                
                Logger.Info("Static COM object cleanup completed");
            }
            catch (Exception ex)
            {
                Logger.Error("Error during static COM object cleanup", ex);
            }
        }

        /// <summary>Expected subject and date of a mail item.</summary>
        public sealed class ExpectedItem
        {
            /// <summary>
            /// Both fields are optional and init-only; a null value means that part is not given.
            /// </summary>
            public string? Subject { get; init; }
            public DateTimeOffset? Date { get; init; }
        }
    }

}

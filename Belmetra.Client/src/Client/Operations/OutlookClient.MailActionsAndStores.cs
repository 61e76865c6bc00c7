/*
 * Opens Outlook mail windows and lists Exchange mailbox stores through Outlook COM interop.
 * CreateCompose builds a new message and can attach files, turning links that carry an "id"
 * parameter into downloaded local files through ProcessAttachmentUrl. The Action overloads find
 * the mail open in the active inspector, then reply, reply all, forward or delete it; for new
 * items, AddBodyToNewItem waits for the new window and puts caller text before the quoted content.
 * EnumerateStores fills the shared rootNodes list, the Stores map and the account flags, and
 * returns the cached list until a refresh is requested. Each method releases the COM objects it
 * obtains in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Window = System.Windows.Window;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System.Collections.Concurrent;
using Belmetra.Client.Util;
using Belmetra;
using Belmetra.Client.Operations;
using System.Net.Mail;
using System.Threading;

namespace Belmetra.Client.Operations
{
    internal partial class OutlookClient
    {
        /// <summary>
        /// Creates a new Outlook mail item based on the provided parameters and opens a compose window.
        /// </summary>
        /// <param name="to">Email address of the recipient</param>
        /// <param name="from">Sender's email address</param>
        /// <param name="cc">Email addresses of carbon copy recipients</param>
        /// <param name="subject">Subject line of the email</param>
        /// <param name="htmlBody">HTML content of the email body</param>
        /// <param name="attachments">List of attachment file paths or URLs</param>
        /// <param name="token">Cancellation token for operation</param>
        internal static void CreateCompose(string to, string from, string cc, string subject, string htmlBody, List<string> attachments, CancellationToken token)
        {
            // When policy forbids opening Outlook, the method returns at once without touching
            // COM, so no window appears and nothing is logged.
            if (App.Policy.DisableOpenOutlook)
                return;

            // These stay null until assigned, so the finally block can release whichever of them
            // were actually obtained when a step fails part way.
            Microsoft.Office.Interop.Outlook.Application app = null;
            Microsoft.Office.Interop.Outlook._MailItem newItem = null;
            Microsoft.Office.Interop.Outlook.Inspector newInspector = null;
            List<string> tempFiles = new List<string>();

            try
            {
                // A null result means Outlook could not be reached; this is logged and the method
                // ends before any item is created.
                var appAndNamespace = GetApplicationObject();
                if (appAndNamespace == null)
                {
                    Logger.Error("Failed to get Outlook Application object.");
                    return;
                }

                app = appAndNamespace.Application;
                // The new item is cast to _MailItem so its properties and Display can be called
                // directly.
                newItem = (Microsoft.Office.Interop.Outlook._MailItem)app.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);

                // Only non-empty values are written, so a null or empty argument keeps Outlook's
                // default for that field instead of blanking it.
                if (!string.IsNullOrEmpty(to))
                    newItem.To = to;
                // The sender address is set as SentOnBehalfOfName, so the mail is composed in the
                // name of that address rather than by switching the sending account.
                if (!string.IsNullOrEmpty(from))
                    newItem.SentOnBehalfOfName = from;
                if (!string.IsNullOrEmpty(cc))
                    newItem.CC = cc;
                if (!string.IsNullOrEmpty(subject))
                    newItem.Subject = subject;
                if (!string.IsNullOrEmpty(htmlBody))
                    newItem.HTMLBody = htmlBody;

                if (attachments != null)
                {
                    foreach (var attachment in attachments)
                    {
                        if (!string.IsNullOrEmpty(attachment))
                        {
                            // Cancellation is checked before each attachment, outside the inner
                            // try, so an OperationCanceledException reaches the outer catch: it is
                            // logged there, the item is never displayed and the COM objects are
                            // still released.
                            token.ThrowIfCancellationRequested();
                            try
                            {
                                // Returns a downloaded local path for links that carry an id, the
                                // input unchanged for anything else, or null when processing
                                // failed.
                                string localPath = ProcessAttachmentUrl(attachment, token);
                                if (!string.IsNullOrEmpty(localPath))
                                {
                                    tempFiles.Add(localPath);
                                    // Attached by value at position 1, with the display name taken
                                    // from the file name, so "C:\tmp\report.pdf" shows as
                                    // "report.pdf".
                                    newItem.Attachments.Add(localPath, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, Path.GetFileName(localPath));
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing attachment is logged and skipped, so the remaining
                                // attachments are still added and the compose window still opens.
                                Logger.Error($"Error processing attachment {attachment}", ex);
                            }
                        }
                    }
                }

                // Display(false) opens the window without blocking; the inspector is then
                // activated to bring it to the front.
                newItem.Display(false);
                newInspector = newItem.GetInspector;
                if (newInspector != null)
                {
                    newInspector.Activate();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error creating compose mail", ex);
            }
            finally
            {
                // Released in reverse order of acquisition; only the local COM references are
                // freed, and the open compose window remains with Outlook.
                SafeReleaseComObject(newInspector, "inspector");
                SafeReleaseComObject(newItem, "item");
                SafeReleaseComObject(app, "app");
            }
        }

        /// <summary>
        /// Process attachment URL if it carries a file id and download the file
        /// </summary>
        /// <param name="attachmentUrl">Attachment URL or path</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>Local file path or null if failed</returns>
        private static string ProcessAttachmentUrl(string attachmentUrl, CancellationToken token)
        {
            try
            {
                // Only a parsed result whose Parameters contains "id" counts as a downloadable
                // file; anything else is passed through as a path.
                var belmetraUrl = Belmetra.Client.Util.BelmetraUrlParser.Parse(attachmentUrl);
                if (belmetraUrl != null && belmetraUrl.Parameters?.ContainsKey("id") == true)
                {
                    var fileId = belmetraUrl.Parameters["id"];
                    var fileName = "";
                    
                    if (!string.IsNullOrEmpty(belmetraUrl.Path))
                    {
                        // The file name is the last path segment: a path of "docs/report.pdf"
                        // gives "report.pdf", while a path ending in "/" gives an empty segment.
                        var pathParts = belmetraUrl.Path.Split('/');
                        fileName = pathParts[pathParts.Length - 1];
                    }
                    
                    // An empty segment or missing path falls back to the name "attachment", so the
                    // download always has a file name.
                    if (string.IsNullOrEmpty(fileName))
                        fileName = "attachment";
                    
                    // A FILE item is built from the link so that ItemOperations can download it
                    // like any other item; the full link is kept as its url.
                    var item = new Item
                    {
                        id = fileId,
                        name = fileName,
                        type = "FILE",
                        url = attachmentUrl
                    };
                    
                    // The download runs synchronously on this thread and honours the same token;
                    // its result is the local path the caller attaches.
                    return ItemOperations.DownloadItemSync(item, token);
                }
                else
                {
                    // Input without an id parameter, including a plain local path, is returned
                    // unchanged for Outlook to attach directly.
                    return attachmentUrl;
                }
            }
            catch (Exception ex)
            {
                // Any error, including cancellation during the download, is logged and turned into
                // null, which the caller treats as "skip this attachment".
                Logger.Error($"Error processing attachment URL {attachmentUrl}", ex);
                return null;
            }
        }

        /// <summary>
        /// Defines the action type that shall be used to process the current inspector / item
        /// </summary>
        /// <param name="action">Action type</param>
        /// <param name="token">Cancellation token for operation</param>
        internal static MailItem Action(EmailAction action, CancellationToken token)
        {
            // Passes a null body, so the action runs without inserting any text into the new item.
            return Action(action, null, token);
        }

        /// <summary>
        /// Defines the action type that shall be used to process the current inspector / item
        /// </summary>
        /// <param name="action">Action tye</param>
        /// <param name="body">New email body</param>
        /// <param name="token">Cancellation token for operation</param>
        internal static MailItem Action(EmailAction action, string body, CancellationToken token)
        {
            Microsoft.Office.Interop.Outlook.Application outlookApp = null;
            OutlookClient.ApplicationAndNamespace appAndNamespace = null;
            Microsoft.Office.Interop.Outlook.Inspectors inspectors = null;
            Microsoft.Office.Interop.Outlook.Inspector activeInspector = null;

            try
            {
                // Any exception thrown after this point is not caught here and goes to the caller;
                // the finally block still releases whatever was obtained.
                appAndNamespace = GetApplicationObject();
                if (appAndNamespace == null)
                {
                    Logger.Error("Failed to get Outlook Application object.");
                    return null;
                }

                outlookApp = appAndNamespace.Application;

                inspectors = outlookApp.Inspectors;
                // Polls in 100 ms steps, for at most about 10 s or until the token is cancelled,
                // until Outlook reports an active inspector.
                int waits = 0;
                while (outlookApp.ActiveInspector() == null && !token.IsCancellationRequested && waits++ < 100)
                {
                    Sleep(100, token);
                }
                // Read once more after the loop, because the loop can also end by cancellation or
                // by running out of tries.
                activeInspector = outlookApp.ActiveInspector();

                if (activeInspector == null)
                {
                    Logger.Error("No active inspector found.");
                    return null;
                }

                // The item in the active inspector is handed to the inner overload, which chooses
                // what to do from the action.
                var currentItem = activeInspector.CurrentItem;
                if (currentItem == null)
                {
                    Logger.Error("No active item found in the current inspector.");
                    return null;
                }

                // The inner overload owns currentItem from here on: it closes and releases the
                // original only when a new item was created.
                return Action(outlookApp, currentItem, action, body, token);
            }
            finally
            {
                // Released in reverse order of acquisition; appAndNamespace is released last,
                // after the Application taken from it.
                SafeReleaseComObject(activeInspector, "activeInspector");
                SafeReleaseComObject(inspectors, "inspectors");
                SafeReleaseComObject(outlookApp, "app");
                SafeReleaseComObject(appAndNamespace, "appNs");
            }
        }

        /// <summary>
        /// Defines the action type that shall be used to process the current inspector / item
        /// </summary>
        /// <param name="app">Outlook application</param>
        /// <param name="currentItem">Currently active item on screen</param>
        /// <param name="action">Action type</param>
        /// <param name="body">New email body</param>
        /// <param name="token">Cancellation token for operation</param>
        internal static MailItem Action(Microsoft.Office.Interop.Outlook.Application app, MailItem currentItem, EmailAction action, string body, CancellationToken token)
        {
            // Checked again here because this overload can also be called directly with an
            // application and item from elsewhere.
            if (App.Policy.DisableOpenOutlook)
                return null;

            // EmailAction.None or a null item does nothing and returns null.
            if (action != EmailAction.None && currentItem != null)
            {
                MailItem newItem = null;

                try
                {
                    if (action == EmailAction.Reply)
                    {
                        // Reply, ReplyAll and Forward each create a new unsent item from the
                        // original; which one is chosen depends only on the action value.
                        newItem = currentItem.Reply();
                    }
                    else if (action == EmailAction.ReplyAll)
                    {
                        newItem = currentItem.ReplyAll();
                    }
                    else if (action == EmailAction.Forward)
                    {
                        newItem = currentItem.Forward();
                    }
                    else if (action == EmailAction.Delete)
                    {
                        try
                        {
                            // Subject and EntryID are read before deleting, because the item can
                            // no longer be read afterwards; null values are replaced by
                            // placeholders in the log.
                            string subject = currentItem.Subject ?? "No subject";
                            string entryId = currentItem.EntryID ?? "No EntryID";
                            
                            Logger.Info($"Deleting Outlook email: '{subject}' (EntryID: {entryId})");
                            currentItem.Delete();
                            Logger.Info($"Successfully deleted Outlook email: '{subject}'");
                            // A successful delete returns null, because no new item exists;
                            // newItem stays null, so the finally block leaves the original alone.
                            return null;
                        }
                        catch (Exception ex)
                        {
                            string subject = "Unknown";
                            // Reading the subject can fail as well, so that read is guarded and
                            // "Unknown" is logged instead.
                            try { subject = currentItem.Subject ?? "No subject"; } catch { }
                            
                            Logger.Error($"Failed to delete Outlook email: '{subject}'", ex);
                            // Rethrown to the outer catch below, which logs at Info level and lets
                            // the method return null.
                            throw;
                        }
                    }
                    else
                    {
                        // Any action value not handled above is logged and gives null without
                        // touching the item.
                        Logger.Error($"Unsupported email action: {action}");
                        return null;
                    }

                    if (newItem != null)
                    {
                        // The new item is displayed before the body is added, because
                        // AddBodyToNewItem waits for the inspector that this call opens.
                        newItem.Display(false);

                        if (!string.IsNullOrEmpty(body))
                        {
                            AddBodyToNewItem(app, newItem, body, token);
                        }
                    }

                    // The caller receives the displayed new item, and this method does not release
                    // it.
                    return newItem;
                }
                catch (Exception ex)
                {
                    // Errors from creating, displaying or deleting are logged and not rethrown, so
                    // callers see a null return instead of an exception.
                    Logger.Info("Error performing email action: " + ex.Message);
                }
                finally
                {
                    // Only after a reply or forward was created is the original inspector closed
                    // with olDiscard and its item released, leaving just the new window open.
                    if (newItem != null)
                    {
                        SafeCloseMailItem(currentItem, Microsoft.Office.Interop.Outlook.OlInspectorClose.olDiscard, "original mail item");
                        SafeReleaseComObject(currentItem, "mailItem");
                    }
                }
            }

            return null;
        }

        private static void AddBodyToNewItem(Microsoft.Office.Interop.Outlook.Application app, MailItem newItem, string bodyContent, CancellationToken token)
        {
            Microsoft.Office.Interop.Outlook.Inspector newInspector = null;

            try
            {
                // Polls up to 50 times with a 100 ms pause before each try, so about 5 s at most,
                // until the active inspector holds exactly newItem.
                for (int i = 0; i < 50 && newInspector == null; i++)
                {
                    Sleep(100, token);
                    // Checked after each pause, so cancellation ends the wait as an
                    // OperationCanceledException, which the outer catch hands to
                    // HandleComException.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        SafeReleaseComObject(newInspector, "newInspector (previous)");
                        newInspector = app.ActiveInspector();
                        // An inspector showing some other item is released and cleared, so the
                        // loop keeps polling until the new item's window is active.
                        if (newInspector?.CurrentItem == newItem)
                            break;
                        SafeReleaseComObject(newInspector, "newInspector (not matching)");
                        newInspector = null;
                    }
                    catch (COMException)
                    {
                        // Ignore transient COM errors
                    }
                }

                // Checked again after the loop, because the loop can also end by running out of
                // tries.
                if (newInspector?.CurrentItem == newItem)
                {
                    if (newItem.BodyFormat == Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML)
                    {
                        string existingHtmlBody = newItem.HTMLBody ?? "";
                        // Text containing "<" is used as HTML as is; other text becomes a
                        // paragraph with line breaks, so "Hi\nBob" becomes "<p>Hi<br>Bob</p>".
                        string newContent = bodyContent.Contains("<") ? bodyContent : $"<p>{bodyContent.Replace("\n", "<br>")}</p>";

                        // The search for "<body" is case-sensitive; when found, the new content
                        // goes right after the end of that opening tag, so the quoted message
                        // stays below it.
                        if (existingHtmlBody.Contains("<body"))
                        {
                            // For "<html><body class=x><p>old</p>" the first ">" after "<body"
                            // ends the tag, and the content is inserted just after "<body
                            // class=x>".
                            int bodyTagEnd = existingHtmlBody.IndexOf(">", existingHtmlBody.IndexOf("<body")) + 1;
                            newItem.HTMLBody = existingHtmlBody.Insert(bodyTagEnd, $"{newContent}<br><br>");
                        }
                        else
                        {
                            // Without a body tag, the new content is put in front of the whole
                            // existing HTML, followed by two line breaks.
                            newItem.HTMLBody = $"{newContent}<br><br>{existingHtmlBody}";
                        }
                    }
                    else
                    {
                        // Plain-text or rich-text items get the raw text followed by a blank line
                        // and then the existing body, with no HTML conversion.
                        string existingBody = newItem.Body ?? "";
                        newItem.Body = $"{bodyContent}\n\n{existingBody}";
                    }
                }
                else
                {
                    Logger.Error("Failed to find active inspector for new email item within timeout period");
                }
            }
            catch (Exception ex)
            {
                // The exception is passed as a COMException, which is null for other exception
                // types; the log detail shows at most the first 50 characters of the body.
                HandleComException(ex as COMException, "adding body content to new email", $"Body: {bodyContent?.Substring(0, Math.Min(50, bodyContent.Length))}...");
            }
            finally
            {
                SafeReleaseComObject(newInspector, "newInspector");
            }
        }

        /// <summary>
        /// Waits on the token's wait handle rather than calling Thread.Sleep, so cancelling the
        /// token ends the pause at once.
        /// </summary>
        private static void Sleep(long timeoutMillis, CancellationToken token)
        {
            try
            {
                // The timeout is cast to int; WaitAny returns either on signal or on timeout, and
                // its result is ignored.
                WaitHandle.WaitAny(new[] { token.WaitHandle }, (int)timeoutMillis);
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Gets all Outlook mailbox stores (own account + delegate/shared mailboxes) for the user.
        /// </summary>
        /// <param name="refresh">Whether to refresh the folder structure</param>
        /// <param name="token">Cancellation token for operation</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static EnumerateStoresResponse EnumerateStores(bool refresh, CancellationToken token)
        {
            // Policy and thread checks come first and return a status-only response, so the cached
            // rootNodes are neither used nor changed.
            if (App.Policy.DisableOpenOutlook)
                return new EnumerateStoresResponse(AuthStatus.ForbiddenByPolicy);

            // Outlook COM calls here need an STA thread; a failed check gives a TechnicalError
            // response.
            if (!EnsureSTAThread("EnumerateStores"))
                return new EnumerateStoresResponse(AuthStatus.TechnicalError);

            Microsoft.Office.Interop.Outlook.Application outlookApp = null;
            Microsoft.Office.Interop.Outlook.NameSpace outlookSession = null;
            Microsoft.Office.Interop.Outlook.Accounts accounts = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder primaryInbox = null;
            Microsoft.Office.Interop.Outlook.Store primaryInboxStore = null;
            Microsoft.Office.Interop.Outlook.Stores outlookStores = null;

            try
            {
                // The Synchronized attribute locks on the type for the whole call, so two
                // enumerations cannot rebuild rootNodes at the same time.
                MapiLogger.Info($"=== EnumerateStores refresh={refresh} cached={rootNodes != null} ===");

                // Work is only done when a refresh is asked for or nothing is cached; otherwise
                // the existing rootNodes and account fields are returned.
                if (refresh || rootNodes == null)
                {
                    var appAndNamespace = GetApplicationObject();
                    if (appAndNamespace == null)
                    {
                        Logger.Error("Failed to get Outlook Application object.");
                        return new EnumerateStoresResponse(AuthStatus.TechnicalError);
                    }

                    outlookApp = appAndNamespace.Application;
                    outlookSession = appAndNamespace.NameSpace;
                    accounts = outlookSession.Accounts;
                    // The account fields are cleared before scanning, so flags from an earlier
                    // enumeration never remain once the accounts change.
                    o365 = exchange = false;
                    o365Account = exchangeAccount = exchangeServer = null;

                    // Find Exchange/O365 account for auth metadata
                    int acctIdx = 0;
                    foreach (Microsoft.Office.Interop.Outlook.Account acct in accounts)
                    {
                        MapiLogger.Info($"Account[{acctIdx++}]: type={acct.AccountType} smtp={acct.SmtpAddress} server={acct.ExchangeMailboxServerName ?? "(none)"}");
                        // The first Exchange account with a mailbox server name decides; the loop
                        // stops at it, so later accounts are not considered.
                        if (acct.AccountType == Microsoft.Office.Interop.Outlook.OlAccountType.olExchange
                            && acct.ExchangeMailboxServerName != null)
                        {
                            // A server name containing "office365.com", matched without regard to
                            // case, marks the account as O365; any other server counts as
                            // on-premises Exchange.
                            if (acct.ExchangeMailboxServerName.ToLower().Contains("office365.com"))
                            {
                                o365Account = acct.SmtpAddress;
                                o365 = true;
                                MapiLogger.Info("Selected as O365 account: " + o365Account);
                                SafeReleaseComObject(acct, "account");
                                break;
                            }
                            else
                            {
                                // The on-premises account and server are stored in lower case,
                                // while the O365 address is kept as Outlook reports it.
                                exchangeAccount = acct.SmtpAddress.ToLower();
                                exchangeServer = acct.ExchangeMailboxServerName.ToLower();
                                exchange = true;
                                MapiLogger.Info("Selected as on-prem Exchange account: " + exchangeAccount + " server=" + exchangeServer);
                                SafeReleaseComObject(acct, "account");
                                break;
                            }
                        }
                        // Every account that does not match is released before the loop moves on;
                        // the matching one is released just before the break.
                        SafeReleaseComObject(acct, "account");
                    }
                    if (!o365 && !exchange)
                    {
                        MapiLogger.Info("No Exchange or O365 account found in Outlook accounts");
                    }

                    lock (_storesLock)
                    {
                        // Stores is emptied before being refilled, and it is locked because other
                        // code reads it under _storesLock.
                        Stores.Clear();
                    }

                    // The default inbox and its store are read only to log which store is the
                    // default; they are released in the finally block.
                    primaryInbox = outlookSession.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                    primaryInboxStore = primaryInbox.Store;
                    MapiLogger.Info("Default store: '" + primaryInboxStore.DisplayName + "' StoreID=" + primaryInboxStore.StoreID);

                    outlookStores = outlookSession.Stores;
                    // A new list is assigned before the loop starts, so a failure during the loop
                    // leaves it only partly filled until the catch below sets it to null.
                    rootNodes = new List<OutlookStore>();

                    int storeIdx = 0;
                    foreach (Microsoft.Office.Interop.Outlook.Store store in outlookStores)
                    {
                        token.ThrowIfCancellationRequested();
                        MapiLogger.Info($"Store[{storeIdx++}]: '{store.DisplayName}' ExchangeStoreType={store.ExchangeStoreType} IsDataFileStore={store.IsDataFileStore} StoreID={store.StoreID}");

                        // Include the primary Exchange mailbox and delegate/shared Exchange mailboxes.
                        // Skip all other store types.
                        if (store.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox ||
                            store.ExchangeStoreType == OlExchangeStoreType.olExchangeMailbox)
                        {
                            // Primary and shared or delegate mailboxes are treated alike;
                            // isPrimary is used only in the log line.
                            bool isPrimary = store.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox;
                            string smtpFromStore = TryGetSmtpAddress(store, outlookSession);
                            // The SMTP address is the preferred key; when none is found, the
                            // store's StoreID becomes both the path and the id.
                            string smtp = smtpFromStore ?? store.StoreID;
                            // When the found address equals the display name, the log labels it as
                            // a display-name fallback rather than PR_SMTP_ADDRESS.
                            string source = smtpFromStore != null
                                ? (smtpFromStore == store.DisplayName ? "display name fallback" : "PR_SMTP_ADDRESS")
                                : "StoreID fallback";
                            MapiLogger.Info($"  -> INCLUDE as {(isPrimary ? "primary" : "delegate/shared")} Exchange mailbox key='{smtp}' source={source}");

                            var mailboxStore = new OutlookStore
                            {
                                name = store.DisplayName,
                                path = smtp,
                                id = smtp,
                                hasChildren = true,
                                top = false
                            };

                            rootNodes.Add(mailboxStore);

                            lock (_storesLock)
                            {
                                // A key that is already present is not added a second time;
                                // included store objects are kept in Stores and are not released
                                // here.
                                if (!Stores.ContainsKey(mailboxStore.path))
                                    Stores.Add(mailboxStore.path, store);
                            }
                        }
                        else
                        {
                            MapiLogger.Info("  -> SKIP unhandled store type");
                            // Store objects that are not included are released at once, since
                            // nothing keeps them.
                            SafeReleaseComObject(store, "skipped store");
                        }
                    }

                    MapiLogger.Info($"=== EnumerateStores DONE: {rootNodes.Count} store(s) included: [{string.Join(", ", rootNodes.Select(s => $"'{s.name}'"))}] ===");
                }
                else
                {
                    // Cached results are logged with their names and returned together with the
                    // account fields from the last full enumeration.
                    MapiLogger.Info($"Returning cached {rootNodes.Count} store(s): [{string.Join(", ", rootNodes.Select(s => $"'{s.name}'"))}]");
                }

                // Builds the success response from the store list and the O365 and Exchange
                // account details found during enumeration.
                return new EnumerateStoresResponse(rootNodes, o365, o365Account, exchange, exchangeAccount, exchangeServer);
            }
            catch (NotConnectedException)
            {
                MapiLogger.Info("=== EnumerateStores DONE: Outlook not connected ===");
                // NotConnectedException becomes its own NotConnected status; unlike other errors,
                // it leaves rootNodes as it was.
                return new EnumerateStoresResponse(AuthStatus.NotConnected);
            }
            catch (Exception ex)
            {
                MapiLogger.Error("=== EnumerateStores DONE: unexpected error ===", ex);
                Logger.Error("Error enumerating folders", ex);
                // A list left half built is not kept, so the next call enumerates again.
                rootNodes = null;
                return new EnumerateStoresResponse(AuthStatus.TechnicalError);
            }
            finally
            {
                // Only the collections, the default folder and store, the accounts, the session
                // and the application are released; included Store objects stay alive in Stores.
                SafeReleaseComObject(outlookStores, "stores");
                SafeReleaseComObject(primaryInboxStore, "defaultStore");
                SafeReleaseComObject(primaryInbox, "defaultFolder");
                SafeReleaseComObject(accounts, "accounts");
                SafeReleaseComObject(outlookSession, "session");
                SafeReleaseComObject(outlookApp, "application");
            }
        }
    }
}

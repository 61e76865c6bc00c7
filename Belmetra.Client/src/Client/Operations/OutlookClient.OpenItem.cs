/*
 * Opens an Outlook item in its own inspector window from an entry ID, trying several stores in
 * turn, then optionally runs a reply, reply-all, forward or delete action and brings the resulting
 * window to the foreground. openInternal gets the Application and MAPI namespace and resolves the
 * item through a chain of timed GetItemFromID attempts. When enough context is given, it also runs
 * a store search and reports the lookup outcome to an OutlookHealthManager keyed by url. The
 * public-folder store ID in pfStoreId is class state kept across calls, and the COM references are
 * released in the method's finally block.
 */
using Belmetra.Client.Webview;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Belmetra.Client.Operations
{
    partial class OutlookClient
    {
        /// <summary>
        /// Returns true once an item has been found, displayed and activated as the inspector, even
        /// if the later foreground step fails. It returns false on policy block, thread check
        /// failure, no item, activation failure, a failed email action or any caught exception.
        /// </summary>
        private static bool openInternal(string entryId, string storeId, WebViewTab tab, string? name, string type, string? recipient, EmailAction action, string? containerFile, string? path, string? url, string? body, OutlookHealthManager? healthManager, ExpectedItem? expected, CancellationToken token)
        {
            Logger.Info("Open Outlook " + entryId + " path " + path +  " url" + url);

            // The policy check and EnsureSTAThread both run before any Outlook object is touched,
            // so a blocked or wrong-thread call does no COM work and has nothing to release.
            if (App.Policy.DisableOpenOutlook)
            {
                return false;
            }
            if (!EnsureSTAThread("OutlookClient.open"))
                return false;

            // These are declared outside the try so the finally block can release whatever was
            // acquired before an early return or exception.
            Microsoft.Office.Interop.Outlook.Application? app = null;
            Microsoft.Office.Interop.Outlook.NameSpace? mapiNameSpace = null;
            dynamic? entry = null;
            Microsoft.Office.Interop.Outlook.Inspector? inspector = null;
            try
            {
                // Use timeout protection for potentially hanging Outlook operations
                var stopwatch = Stopwatch.StartNew();
                // The stopwatch is stopped and logged only when an application object comes back;
                // on null the method logs and falls through to return false.
                var appAndNamespace = GetApplicationObject();
                if (appAndNamespace != null)
                {
                    stopwatch.Stop();
                    Logger.Info("Got Application object after " + stopwatch.ElapsedMilliseconds + " ms");

                    app = appAndNamespace.Application;
                    mapiNameSpace = appAndNamespace.NameSpace;

                    Logger.Info("Got Namespace");

                    try
                    {
                        // pfStoreId is looked up only while it is null, so one successful lookup
                        // is reused by later calls. A throw here leaves it null, which skips the
                        // public-folder step below, and the lookup is tried again on the next
                        // call.
                        if (pfStoreId == null) {
                            pfStoreId = mapiNameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olPublicFoldersAllPublicFolders).StoreID;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Error getting public folders", e);
                    }
                    string? sharedFolder = null;
                    try
                    {
                        // The recipient's shared calendar supplies a store ID for a later lookup.
                        // Any exception is swallowed and leaves sharedFolder null, which disables
                        // both steps that use it.
                        if (recipient != null)
                        {
                            var recip = mapiNameSpace.CreateRecipient(recipient);
                            sharedFolder = mapiNameSpace.GetSharedDefaultFolder(recip, Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderCalendar).StoreID;
                        }
                    }
                    catch (Exception) { }
                    // Each namespace lookup gets 500 ms and the search gets 2000 ms.
                    // totalStopwatch spans every step up to the health report, so the reported
                    // duration covers all attempts made.
                    var namespaceCallTimeout = TimeSpan.FromMilliseconds(500);
                    var totalStopwatch = Stopwatch.StartNew();
                    bool anyTimedOut = false;
                    Exception? operationError = null;
                    Exception? storeLookupError = null;

                    // The first attempt uses the caller's entryId and storeId together. Each later
                    // step runs only while entry is still null, in this order: entry ID alone,
                    // public-folder store, shared calendar store, then the store search.
                    entry = FilterExpected(TryWithTimeout<object>(() => 
                    {
                         try
                         {
                             return mapiNameSpace.Session.GetItemFromID(entryId, storeId);
                         }
                         catch (System.Exception e)
                         {
                             Logger.Info("Error 2 "+e.Message + " store " + storeId);
                             Logger.Info("No item " + entryId);
                             storeLookupError = e;
                             return null;
                         }
                    }, namespaceCallTimeout, token, out bool storeLookupTimedOut), expected);
                    
                    // Timeouts and errors from the first lookup count toward health only when
                    // storeId is null. Otherwise the entry-ID-only retry below reports in its
                    // place.
                    if (storeId == null)
                    {
                        anyTimedOut |= storeLookupTimedOut;
                        // An error is kept only when the call did not time out and no earlier
                        // error was recorded, so operationError holds the first non-timeout
                        // failure.
                        if (!storeLookupTimedOut && operationError == null) operationError = storeLookupError;
                    }
                    if (entry == null && storeId != null)
                    {
                        Exception? entryOnlyLookupError = null;
                        entry = FilterExpected(TryWithTimeout<object>(() =>
                        {
                            try
                            {
                                return mapiNameSpace.Session.GetItemFromID(entryId);
                            }
                            catch (System.Exception e)
                            {
                                entryOnlyLookupError = e;
                                return null;
                            }
                        }, namespaceCallTimeout, token, out bool entryOnlyLookupTimedOut), expected);
                        anyTimedOut |= entryOnlyLookupTimedOut;
                        if (!entryOnlyLookupTimedOut && operationError == null) operationError = entryOnlyLookupError;
                    }
                    // The public-folder and shared-calendar attempts discard their timeout flag
                    // and record no error, so they never change the health outcome.
                    if (entry == null && pfStoreId != null)
                    {
                        entry = FilterExpected(TryWithTimeout<object>(() => 
                        {
                            return mapiNameSpace.Session.GetItemFromID(entryId, pfStoreId);
                        }, namespaceCallTimeout, token, out _), expected);
                    }
                    if (entry == null && sharedFolder != null)
                    {
                        entry = FilterExpected(TryWithTimeout<object>(() => 
                        {
                            return mapiNameSpace.Session.GetItemFromID(entryId, sharedFolder);
                        }, namespaceCallTimeout, token, out _), expected);
                    }
                    // The search runs only when a container file, path, non-empty url and health
                    // manager are all supplied. Candidate items are checked against expected
                    // through MatchesExpected, and errors come back through the callback or the
                    // catch.
                    if (entry == null && containerFile != null && path != null && !string.IsNullOrEmpty(url) && healthManager != null)
                    {
                        var searchTimeout = TimeSpan.FromMilliseconds(2000); // Longer timeout for searching the store
                        Exception? searchError = null;
                        entry = TryWithTimeout<object>(() =>
                        {
                            try
                            {
                                return SearchStores(entryId, containerFile, path, url, mapiNameSpace, false, token, item => MatchesExpected(item, expected), e => searchError = e);
                            }
                            catch (System.Exception e)
                            {
                                searchError = e;
                                return null;
                            }
                        }, searchTimeout, token, out bool searchTimedOut);
                        anyTimedOut |= searchTimedOut;
                        if (!searchTimedOut && operationError == null) operationError = searchError;
                    }

                    // Record operation result for health monitoring
                    if (!string.IsNullOrEmpty(url) && healthManager != null && !token.IsCancellationRequested)
                    {
                        totalStopwatch.Stop();
                        if (entry != null)
                        {
                            // Item found successfully
                            healthManager.RecordOperationResult(url, true, totalStopwatch.Elapsed, false);
                        }
                        else if (anyTimedOut)
                        {
                            // Operation timed out
                            healthManager.RecordOperationResult(url, false, totalStopwatch.Elapsed, true);
                        }
                        else if (operationError != null)
                        {
                            // Store reported an error
                            healthManager.RecordOperationResult(url, false, totalStopwatch.Elapsed, false);
                        }
                        else
                        {
                            // Item not found but no error or timeout - also neutral
                            Logger.Info($"[Store Manager Debug] Item lookup failed for '{url}' without store errors - store health unchanged");
                        }
                    }

                    // This doOpen attempt on the shared calendar store runs after the health
                    // report, so its outcome never affects store health.
                    if (entry == null && sharedFolder != null)
                    {
                        entry = FilterExpected(doOpen(mapiNameSpace, entryId, sharedFolder, token), expected);
                    }

                     // For PERSON items that no lookup found, the first ContactItem in the default
                     // Contacts folder whose FullName equals name exactly is used. Non-contact
                     // entries in that folder are skipped.
                     if (type == "PERSON" && entry == null) {
                                Logger.Info("Searching for contact " + name);
                                // find the item in contacts with same name
                                var items = mapiNameSpace.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderContacts).Items;
                                foreach (var item in items)
                                {
                                    if (item is Microsoft.Office.Interop.Outlook.ContactItem contactItem && contactItem.FullName == name)
                                    {
                                        entry = contactItem;
                                        break;
                                    }
                                }
                    }
                    if (entry == null)
                    {
                        return false;
                    }
                    Logger.Info("Getting item ");
                    // Ensure newly opened item becomes the active inspector with proper window state handling
                    Logger.Info("Activating item in inspector");
                    // entry is dynamic, so GetInspector is bound at run time. A non-Outlook object
                    // that lacks the method throws and is caught by the outer handler.
                    inspector = entry.GetInspector();
                    
                    if (inspector == null)
                    {
                        Logger.Error("GetInspector returned null for item");
                        return false;
                    }

                    // Display, Activate, then forcing olNormalWindow means a minimized or
                    // maximized inspector is shown at normal size before the activation check.
                    inspector.Display();
                    inspector.Activate();
                    
                    inspector.WindowState = Microsoft.Office.Interop.Outlook.OlWindowState.olNormalWindow;
                    
                    // Make sure our item becomes active - try activation and check result
                    if (!Activate(app, entry, inspector, token))
                    {
                        Logger.Error("Failed to make our item THE active inspector after retries");
                        return false;
                    }

                    // Actions work only on MailItems; any other item type makes the whole call
                    // return false even though it is already displayed.
                    if (action != EmailAction.None)
                    {
                        dynamic? outItem = null;
                        try
                        {
                            Logger.Info($"Performing email action: {action}");
                            if (entry is not Microsoft.Office.Interop.Outlook.MailItem mailItem)
                            {
                                Logger.Error($"Item is not a MailItem, cannot perform {action}. Item type: {entry.GetType().Name}");
                                return false;
                            }
                            
                            Logger.Info($"Mail item properties - Subject: {mailItem.Subject}, Class: {mailItem.MessageClass}, Sent: {mailItem.Sent}");

                            // Allow Outlook a breath to populate contacts and sender data before triggering actions
                            Sleep(10, token);

                            // Only these four actions produce an item. Any other non-None value
                            // leaves outItem null, so entry becomes null, the foreground step is
                            // skipped, and the method still returns true.
                            switch (action)
                            {
                                case EmailAction.Reply:
                                case EmailAction.ReplyAll:
                                case EmailAction.Forward:
                                case EmailAction.Delete:
                                    outItem = Action(action, body, token);
                                    break;
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            HandleComException(ex, $"email action {action}", name);
                            return false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Unexpected error in email action {action}: {ex.Message}", ex);
                            return false;
                        }
                        finally
                        {
                            // The original item is released here unless the action returned that
                            // same object. After that, entry is swapped for outItem so that the
                            // outer finally releases the new item.
                            if (entry != null && entry != outItem)
                            {
                                SafeReleaseComObject(entry, "original item");
                            }
                        }

                        entry = outItem;
                    }
                    else
                    {
                        Logger.Info("No email action requested, item already displayed");
                    }

                    var inspectorActivated = false;
                    Logger.Info("Bringing Outlook window to foreground");

                    // After email operations, ensure we have a valid inspector reference
                    if (entry != null)
                    {
                        // Release the old inspector reference as it might be stale
                        SafeReleaseComObject(inspector, "inspector (first reference)");
                        
                        // Get a fresh inspector reference
                        inspector = entry.GetInspector();
                        if (inspector == null)
                        {
                            Logger.Error("GetInspector returned null");
                            return false;
                        }
                        inspector.WindowState = Microsoft.Office.Interop.Outlook.OlWindowState.olNormalWindow;

                        // If we get here, inspector is not null
                        // Wait up to about 10 seconds for window to become visible
                        var attempts = 0;
                        // attempts runs from 0 through 100 before the post-increment check fails,
                        // giving at most 101 tries with a 100 ms sleep between failures, about ten
                        // seconds in total.
                        while (attempts++ <= 100 && !inspectorActivated)
                        {
                            try
                            {
                                // The COM inspector is cast to IOleWindow to get its native
                                // handle. A GetWindow result of 0 is S_OK, and the window must be
                                // visible before SetForegroundWindow is tried.
                                var window = (IOleWindow)inspector;
                                IntPtr hWnd = 0;
                                if (window.GetWindow(out hWnd) == 0 && hWnd != IntPtr.Zero && IsWindowVisible(hWnd))
                                {
                                    inspectorActivated = SetForegroundWindow(hWnd);
                                    if (inspectorActivated)
                                    {
                                        Logger.Info($"Successfully brought Outlook window to foreground after {attempts} attempts");
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Info($"Error getting window handle (attempt {attempts}): {e.Message}");
                            }

                            // A false SetForegroundWindow result or a thrown error both lead to
                            // another sleep and retry. Neither ends the loop early.
                            if (!inspectorActivated)
                            {
                                Sleep(100, token);
                            }
                        }
                    }

                    // Failing to reach the foreground is only logged and does not change the true
                    // result.
                    if (!inspectorActivated)
                    {
                        Logger.Info("Could not bring Outlook window to foreground - window may not be visible yet");
                    }
                    Logger.Info("after activate " + inspectorActivated);

                    return true;
                }
                Logger.Info("Application object is null");
            }
            catch (Exception e)
            {
                Logger.Error("Error executing process ", e);

            }
            finally
            {
                // References are released in reverse order of acquisition, item views first and
                // the application last. This runs on every exit, including the early returns
                // inside the try.
                SafeReleaseComObject(inspector, "inspector");
                SafeReleaseComObject(entry, "item");
                SafeReleaseComObject(mapiNameSpace, "namespace");
                SafeReleaseComObject(app, "application");

            }
            // This is reached when the application object was null or an exception was caught.
            return false;

        }
    }
}

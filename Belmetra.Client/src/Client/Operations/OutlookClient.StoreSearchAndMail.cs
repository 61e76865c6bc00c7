using System;
using System.IO;
using System.Xml.Linq;
using Belmetra.Client.Util;
using System.Threading;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using System.Linq;
using Exception = System.Exception;


namespace Belmetra.Client.Operations
{
    internal partial class OutlookClient
    {
        /// <summary>
        /// Iterates stores, asks the folder cache for a resolved folder per store, and opens the
        /// item that the caller's accept() predicate approves. An accepted match returns
        /// immediately; a rejected match is released and the loop continues with the next store.
        /// </summary>
        private static object SearchStores(string entryId, string containerFile, string path, string url, NameSpace mapiNameSpace, bool bruteForce, CancellationToken token, Func<object, bool> accept, Action<Exception> onStoreError = null)
        {
            // Declared outside the try so the finally can release the collection even when reading
            // or enumerating it throws.
            Stores stores = null;
            try
            {
                // Loaded once per search, before the loop; it is empty when the settings file is
                // missing or unreadable, which leaves only the file-path test able to match a
                // store.
                Dictionary<string, string> storeDictionary = InitializeStoreDictionary();
                stores = mapiNameSpace.Stores;
                // The stores visited, and their order, come from folderCacheHelper.StoresFor for
                // this path; cancellation is checked at the start of each store.
                foreach (Store store in folderCacheHelper.StoresFor(stores, path))
                {
                    if (token.IsCancellationRequested)
                    {
                        // To the caller, cancellation looks the same as not finding the item; the
                        // outer finally still releases the stores collection.
                        return null;
                    }
                    if (store == null)
                    {
                        continue;
                    }
                    // Only Exchange mailbox stores, primary Exchange mailbox stores and non-Exchange
                    // (personal folder) stores are considered, unless bruteForce is set. With
                    // bruteForce, every store is tried and the file-path and record-key checks are
                    // bypassed.
                    if (bruteForce || store.ExchangeStoreType == OlExchangeStoreType.olExchangeMailbox || store.ExchangeStoreType == OlExchangeStoreType.olPrimaryExchangeMailbox || store.ExchangeStoreType == OlExchangeStoreType.olNotExchange)
                    {
                        try
                        {
                            bool storeMatches = false;
                            if (!bruteForce)
                            {
                                Logger.Info(new string('-', 50));
                                Logger.Info("Store Name: " + store.DisplayName);
                                Logger.Info("Store Id: " + store.StoreID);
                                Logger.Info("File Path: " + store.FilePath);
                                Logger.Info("Exchange Store Type: " + store.ExchangeStoreType);
                                Logger.Info(new string('-', 50));
                                // The == comparison is an exact, case-sensitive string match, so
                                // paths that differ only in letter case fall through to the
                                // record-key test.
                                string fqFilePath = store.FilePath;
                                if (fqFilePath == containerFile)
                                {
                                    storeMatches = true;
                                    Logger.Info("Match found in store: " + store.DisplayName + " with  " + fqFilePath);
                                }
                                if (!storeMatches)
                                {
                                    // Yields the key as uppercase hex with no dashes, which is the
                                    // form the dictionary keys must have to be found.
                                    string recordKey = GetPropertyValue(store, PR_RECORD_KEY);
                                    var indexedStoreId = "";
                                    // When the key is missing, TryGetValue leaves indexedStoreId
                                    // null, and the null check then skips the URL test. A null
                                    // recordKey from GetPropertyValue would make TryGetValue throw,
                                    // and the store-level catch then handles it.
                                    storeDictionary.TryGetValue(recordKey, out indexedStoreId);
                                    if (indexedStoreId != null && url != null && url.StartsWith("pst://" + indexedStoreId))
                                    {
                                        storeMatches = true;
                                        Logger.Info("Match found in store: " + store.DisplayName + " with record key " + recordKey);
                                    }
                                }
                            }
                            if (storeMatches || bruteForce)
                            {
                                Logger.Info("Match found in store: " + store.DisplayName);
                                // A null folder skips the store without any log or error callback.
                                MAPIFolder folder = folderCacheHelper.GetFolderByPath(mapiNameSpace, store, path);
                                if (folder != null)
                                {
                                    object firstItem = null;
                                    Items folderItems = null;
                                    try
                                    {
                                        Logger.Info("Matching folder found: " + folder.Name);
                                        // On an empty folder GetFirst gives null, and reading
                                        // EntryID through dynamic on null throws a runtime binder
                                        // exception, which one of the store-level catches below
                                        // handles.
                                        firstItem = (folderItems = folder.Items).GetFirst();
                                        dynamic firstItemEntryId = ((dynamic)firstItem).EntryID;
                                        Logger.Info($"Matching item found: {firstItemEntryId}");

                                        // Keeps the first item's ID minus its last 16 characters
                                        // and appends the last 16 of the requested entryId; for a
                                        // 48-character first ID that is 32 + 16 = 48 characters.
                                        // Either ID shorter than 16 characters makes Substring
                                        // throw, handled by the store-level catch.
                                        string entryIdStart = firstItemEntryId.Substring(0, firstItemEntryId.Length - 16);
                                        var spliced = entryIdStart + entryId.Substring(entryId.Length - 16);
                                        // doOpen reports failure through openError rather than by
                                        // throwing; the error goes to onStoreError, and a non-null
                                        // item is still checked.
                                        object item = doOpen(mapiNameSpace, spliced, null, token, out Exception openError);
                                        if (openError != null) { onStoreError?.Invoke(openError); }
                                        if (item != null)
                                        {
                                            // accept() guards against splice collisions: a store item that happens to share the trailing
                                            // 16 hex chars with the real one would otherwise open the wrong message.
                                            if (accept(item))
                                            {
                                                Logger.Info($"Item found with EntryID: {((dynamic)item).EntryID}");
                                                return item;
                                            }
                                            Logger.Info($"Spliced EntryID {spliced} in store {store.DisplayName} resolved to a different item, skipping");
                                            // The rejected item is released here, the finally
                                            // below releases the folder objects, and the loop
                                            // moves on to the next store.
                                            SafeReleaseComObject(item, "rejected item");
                                        }
                                    }
                                    finally
                                    {
                                        // The first folder item, the items and the folder are
                                        // released whether the item is accepted, rejected or
                                        // throws. The accepted item itself is not released here,
                                        // because it is returned to the caller.
                                        SafeReleaseComObject(firstItem, "firstItem");
                                        SafeReleaseComObject(folderItems, "folderItems");
                                        SafeReleaseComObject(folder, "matchingFolder");
                                    }
                                }
                            }
                        }
                        catch (Exception e) when (IsItemNotFound(e))
                        {
                            // Lookup failure (item/folder missing), not a store defect: swallow, store not penalized.
                            Logger.Info("Item/folder not found (MAPI_E_NOT_FOUND) in store - lookup failure, store not penalized: " + e.Message);
                        }
                        catch (Exception ex)
                        {
                            // Only exceptions that IsItemNotFound does not recognise reach here;
                            // they are reported to onStoreError and the loop still continues with
                            // the next store.
                            Logger.Error("Error getting store ", ex);
                            onStoreError?.Invoke(ex);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the per-store handling, such as reading or enumerating Stores,
                // end the search and it returns null.
                Logger.Error("Error accessing stores collection", e);
            }
            finally
            {
                SafeReleaseComObject(stores, "stores collection");
            }
            return null;
        }



        /// <summary>
        /// Poll-verified Activate of a just-opened inspector. Every attempt calls Activate() on
        /// the specific inspector and then releases and re-acquires ActiveInspector, since
        /// comparing against a stale reference yields a false positive.
        /// </summary>
        private static bool Activate(Microsoft.Office.Interop.Outlook.Application app, object item, Inspector inspector, CancellationToken token)
        {
            // activated is the result; count numbers the attempts.
            var activated = false;
            var count = 0;
            Inspector activeInspector = null;

            // Now we just need to wait and make sure our inspector is TRULY the active one
            try
            {
                Logger.Info("Waiting for item to be active in inspector");
                // With the post-increment, at most 100 passes run and count equals the current
                // attempt number inside the body, 1 on the first pass.
                while (!activated && count++ < 100)
                {
                    try
                    {
                        // Activate is called on every pass, not once, so a window that loses focus
                        // between passes is raised again.
                        inspector.Activate();
                        Sleep(10, token);

                        // Release previous ActiveInspector reference
                        SafeReleaseComObject(activeInspector, "activeInspector (previous)");

                        // ALWAYS re-acquire ActiveInspector (never compare against stale reference!)
                        activeInspector = app.ActiveInspector();

                        // Compares the freshly acquired ActiveInspector with the caller's
                        // inspector reference using ==.
                        if (activeInspector != null && activeInspector == inspector)
                        {
                            var currentItem = activeInspector.CurrentItem;
                            if (currentItem != null)
                            {
                                bool itemsMatch = false;
                                try
                                {
                                    // EntryIDs are compared only when both items are MailItem; for
                                    // any other item type, or when reading an EntryID throws, the
                                    // inspector match alone counts as success.
                                    if (item is MailItem expectedMailItem && currentItem is MailItem currentMailItem)
                                    {
                                        itemsMatch = (expectedMailItem.EntryID == currentMailItem.EntryID);
                                    }
                                    else
                                    {
                                        itemsMatch = true;
                                    }
                                }
                                catch
                                {
                                    itemsMatch = true;
                                }

                                if (itemsMatch)
                                {
                                    activated = true;
                                    Logger.Info($"Our item is now THE active inspector after {count} attempts");
                                    break;
                                }
                                else
                                {
                                    // After a mismatch the loop falls through to the longer pause
                                    // and tries again.
                                    Logger.Info($"Different item is active, retrying... (attempt {count})");
                                }
                            }
                        }
                        else
                        {
                            Logger.Info($"Our inspector is not the active one, retrying... (attempt {count})");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from Activate or ActiveInspector do not end the loop; they
                        // only use up one of the 100 attempts.
                        Logger.Info($"Inspector not ready yet (attempt {count}): {ex.Message}");
                    }

                    Sleep(50, token);
                }
            }
            finally
            {
                // Only the last ActiveInspector reference is released; the inspector and item
                // passed in stay owned by the caller.
                SafeReleaseComObject(activeInspector, "activeInspector");
            }

            // False means all 100 attempts ran without the expected inspector and item becoming
            // active.
            return activated;
        }

        // Initialize the store record keys to IDs mapping:
        public static Dictionary<string, string> InitializeStoreDictionary()
        {
            try
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                // The settings XML path comes from Base.GetPaths; when the file is absent an empty
                // dictionary is returned, not an error.
                string fullPath = Base.GetPaths().settingsPath;

                if (!File.Exists(fullPath))
                {
                    Logger.Info("Configuration file not found.");
                    return dict;
                }

                XDocument configDoc = XDocument.Load(fullPath);
                // Takes source elements whose type child is exactly "PST" (case-sensitive), then
                // store elements at any depth under them, keeping only those that have both a
                // recordKey and an id child.
                var filteredStores = configDoc.Descendants("source")
                    .Where(source => source.Element("type")?.Value == "PST")
                    .Descendants("store")
                    .Where(storeElement =>
                        storeElement.Element("recordKey") != null &&
                        storeElement.Element("id") != null);

                foreach (var storeElement in filteredStores)
                {
                    string recordKey = storeElement.Element("recordKey").Value;
                    string id = storeElement.Element("id").Value;

                    // Store in dictionary (avoid duplicates)
                    if (!dict.ContainsKey(recordKey))
                    {
                        // The first id seen for a record key wins and later duplicates are
                        // ignored; lookups use the default ordinal, case-sensitive comparer, so
                        // configured keys must be uppercase hex to match GetPropertyValue.
                        dict[recordKey] = id;
                    }
                }

                Logger.Info($"Store dictionary initialized with {dict.Count} entries.");
                return dict;
            }
            catch (Exception ex)
            {
                Logger.Error("Error initializing store dictionary", ex);
                // Any failure, such as malformed XML, also yields an empty dictionary, so
                // SearchStores then matches by file path only.
                return new Dictionary<string, string>(); // Return an empty dictionary on failure
            }
        }


        /// <summary>
        /// Reads a MAPI property by appending key to the proptag schema namespace and returns its
        /// bytes as a hex string.
        /// </summary>
        public static string GetPropertyValue(Store store,string key)
        {
            try
            {
                // Try to get the Record Key property
                var recordKeyObj = store.PropertyAccessor.GetProperty($"http://schemas.microsoft.com/mapi/proptag/" + key) as byte[];
                if (recordKeyObj != null)
                {
                    // Example: bytes 0x0A, 0x1B become "0A-1B" from BitConverter and then "0A1B"
                    // after the dashes are removed.
                    return BitConverter.ToString(recordKeyObj).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"Error accessing Record Key: {ex.Message}");
            }
            // Null is returned when the property is not a byte array or reading it throws; the
            // error is logged at Info level only.
            return null;
        }
        /// <summary>
        /// Only logs; Cancel is left unchanged, so this handler never cancels an open.
        /// </summary>
        private static void Mi_Open(ref bool Cancel)
        {
            Logger.Info("Open Event");
        }
        /// <summary>
        /// Wraps the single file in a one-item list and uses the list overload.
        /// </summary>
        internal static void Create(string subject, string file, CancellationToken token)
        {
            Create(subject, new List<string>() { file }, token);
        }

        internal static void Create(string subject, List<string> files, CancellationToken token)
        {
            // When policy disables opening Outlook, the call returns silently with nothing logged.
            if (App.Policy.DisableOpenOutlook)
            {
                return;
            }
            Microsoft.Office.Interop.Outlook.Application Application = null;
            _MailItem mailItem = null;

            ApplicationAndNamespace appAndNs = null;
            try
            {
                appAndNs = GetApplicationObject();
                if (appAndNs == null)
                {
                    Logger.Error("Failed to get Outlook Application object.");
                    return;
                }

                Application = appAndNs.Application;

                mailItem = (_MailItem)Application.CreateItem(OlItemType.olMailItem);
                mailItem.Subject = subject;
                mailItem.Body = "";
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    // Each file is attached by value at position 1 under its file name;
                    // cancellation between files throws, is logged by the catch, and the mail is
                    // never displayed.
                    mailItem.Attachments.Add(file, OlAttachmentType.olByValue, 1, System.IO.Path.GetFileName(file));
                }
                // Display(false) is non-modal, so the call returns while the window stays open.
                mailItem.Display(false);
            }
            catch (Exception ex)
            {
                Logger.Error("Error creating mail", ex);
            }
            finally
            {
                SafeReleaseComObject(mailItem, "item");
                // mailItem and Application are released whether the mail was shown or an error
                // occurred.
                SafeReleaseComObject(Application, "app");
            }
        }
        internal static void CreateTo(string subject, string toEmail, CancellationToken token)
        {
            if (App.Policy.DisableOpenOutlook)
            {
                return;
            }
            Microsoft.Office.Interop.Outlook.Application Application = null;
            _MailItem mailItem = null;
            Inspector inspector = null;
            ApplicationAndNamespace appAndNs = null;
            try
            {
                appAndNs = GetApplicationObject();
                if (appAndNs == null)
                {
                    Logger.Error("Failed to get Outlook Application object.");
                    return;
                }

                Application = appAndNs.Application;

                mailItem = (_MailItem)Application.CreateItem(OlItemType.olMailItem);
                mailItem.Subject = subject;
                mailItem.To = toEmail;
                // The window is shown first so that GetInspector has one to return; it is
                // activated once, without the polling that Activate performs.
                mailItem.Display(false);
                inspector = mailItem.GetInspector;
                if (inspector != null)
                {
                    inspector.Activate();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error creating mail", ex);
            }
            finally
            {
                // References are released in reverse order of acquisition: inspector, then item,
                // then application.
                SafeReleaseComObject(inspector, "inspector");
                SafeReleaseComObject(mailItem, "item");
                SafeReleaseComObject(Application, "app");
            }
        }

        /// <summary>
        /// Create a compose/reply window with protocol support for new properties including recipient
        /// </summary>
        internal static bool CreateComposeReply(string documentUrl, ComposeRequest request, CancellationToken token)
        {
            // Returns false when policy disables Outlook, the same result as a failed reply.
            if (App.Policy.DisableOpenOutlook)
            {
                return false;
            }
            try
            {
                // Parse the document URL to get the document id
                var urlInfo = BelmetraUrlParser.Parse(documentUrl);
                // The URL must parse and carry an "id" parameter; anything else fails here without
                // a lookup.
                if (urlInfo == null || !(urlInfo.Parameters?.ContainsKey("id") ?? false))
                {
                    Logger.Error("Invalid document URL format: " + documentUrl);
                    return false;
                }

                var documentId = urlInfo.Parameters["id"];
                // The document is fetched by blocking on .Result; a failed fetch surfaces as an
                // exception handled by the outer catch.
                var docOps = new DocumentOperations(null, token);

                // Get the existing document to extract compose fields
                var document = docOps.Document(documentId).Result;
                if (document != null)
                {
                    // Extract container and item information for native compose
                    var itemEntryId = docOps.extendedAttribute(document, "pidTagEntryId");
                    var storeEntryId = docOps.extendedAttribute(document, "pidTagStoreEntryId");

                    // The native reply is tried when either the item entry ID or the store entry
                    // ID is present.
                    if (!string.IsNullOrEmpty(itemEntryId) || !string.IsNullOrEmpty(storeEntryId))
                    {
                        // Try native Outlook reply first
                        var subject = docOps.jsonString(document, "title");
                        // The value passed to open as from is read from the document's "to" field,
                        // falling back to "recipient".
                        var from = docOps.email(document, "to");
                        if (string.IsNullOrEmpty(from))
                        {
                            from = docOps.email(document, "recipient"); // Support recipient meta field
                        }

                        // Pull file information from JSON extendedAttributes
                        string containerFile = null;
                        string path = null;
                        string url = null;
                        string body = request.body;
                        // senderTab is never assigned, so open always receives null for it.
                        Webview.WebViewTab senderTab = null;

                        try
                        {
                            // containerFile is read only when extendedAttributes is a JsonElement;
                            // GetString throws if the value is not a JSON string, and the catch
                            // then leaves path and url null as well.
                            if (document.TryGetValue("extendedAttributes", out var extendedObj) && extendedObj is JsonElement extendedElement)
                            {
                                if (extendedElement.TryGetProperty("containerFile", out var containerFileProp))
                                {
                                    containerFile = containerFileProp.GetString();
                                }
                            }

                            if (document.TryGetValue("path", out var pathObj))
                            {
                                // path and url use ToString on whatever object the document holds
                                // under those keys.
                                path = pathObj.ToString();
                            }

                            if (document.TryGetValue("url", out var urlObj))
                            {
                                url = urlObj.ToString();
                            }
                        }
                        catch (Exception)
                        {
                            // File information is optional
                        }

                        // Opens the original item with a Reply action, passing the store hints and
                        // ExpectedOutlookItem; a false result falls through to the fallback below.
                        if (open(itemEntryId, storeEntryId, senderTab, subject, "MAIL", from, EmailAction.Reply,
                            containerFile, path, url, body, null, docOps.ExpectedOutlookItem(document), token))
                        {
                            Logger.Info("Successfully opened native Outlook reply for document " + documentId);
                            return true;
                        }
                    }
                }

                // Fallback: Use manual approach to populate fields for user to send via native Outlook
                Logger.Info("Native Outlook reply failed, falling back to manual field population for document " + documentId);

                // Get the existing document to extract relevant information
                if (document != null)
                {
                    // Extract information from the document for pre-population
                    var subject = docOps.jsonString(document, "title");
                    // In the fallback the roles swap: the original sender becomes the reply's to
                    // and the original to, or recipient, becomes its from.
                    var from = docOps.email(document, "from");
                    var to = docOps.email(document, "to");
                    if (string.IsNullOrEmpty(to))
                    {
                        to = docOps.email(document, "recipient"); // Support recipient meta field
                    }
                    var cc = docOps.email(document, "cc");

                    // Set defaults from original message if not provided in request
                    if (string.IsNullOrEmpty(request.subject) && !string.IsNullOrEmpty(subject))
                    {
                        // For replies, typically prepend "RE: " to subject
                        request.subject = subject.StartsWith("RE: ", StringComparison.OrdinalIgnoreCase)
                            ? subject
                            : "RE: " + subject;
                    }

                    if (string.IsNullOrEmpty(request.to) && !string.IsNullOrEmpty(from))
                    {
                        request.to = from; // Reply to original sender
                    }

                    if (string.IsNullOrEmpty(request.from) && !string.IsNullOrEmpty(to))
                    {
                        // The original 'to' becomes the new 'from' for the reply
                        request.from = to;
                    }
                }

                // False is returned even after request fields were filled, so the caller cannot
                // tell this from a complete failure by the return value.
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed document fetch or URL parse, is logged with
                // the URL and yields false.
                Logger.Error("Error in CreateComposeReply for URL " + documentUrl, ex);
                return false;
            }
        }
    }
}

/*
 * Looks up Outlook folders by name within a store and remembers each result per path and store ID.
 * A found folder is cached by its EntryID and reopened later through the namespace, while a miss
 * is cached as null. StoresFor reads the same dictionary to leave out stores already known to lack
 * a path. The search matches one folder name anywhere in the tree, depth first. For public-folder
 * and additional-mailbox stores, the text up to the first slash is dropped before matching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using Microsoft.Identity.Client;
using Microsoft.Office.Interop.Outlook;
using OutlookApplication = Microsoft.Office.Interop.Outlook.Application;

namespace Belmetra.Client.Operations
{
    public class OutlookFolderCache
    {
        /// <summary>
        /// The key holds the requested path and the store's StoreID. The value is the folder's
        /// EntryID, or null once a search has found nothing.
        /// </summary>
        private readonly Dictionary<(string folderPath, string entryId), string> _folderEntryIdCache = new Dictionary<(string folderPath, string entryId), string>();

        public IEnumerable<Store> StoresFor(Stores stores, string path)
        {
            // ToList reads the COM collection once, but Where is lazy, so the cache is checked
            // only when the result is enumerated. Stores with no entry or a cached ID are kept,
            // and only cached misses are dropped.
            return stores
                .Cast<Store>()
                .ToList()
                .Where(store => 
                {
                    var key = (path, store.StoreID);
                    return !_folderEntryIdCache.TryGetValue(key, out var existingEntryId) || existingEntryId != null;
                });
        }

        public MAPIFolder GetFolderByPath(NameSpace mapiNamespace, Store store, string path)
        {
            if (store == null || string.IsNullOrEmpty(path))
                return null;

            // Check cache first
            var key = (path, store.StoreID);
            if (_folderEntryIdCache.TryGetValue(key, out var cachedEntryId))
            {
                // A cached null returns at once without searching; a cached ID is reopened with
                // the store ID.
                return cachedEntryId != null ? mapiNamespace.GetFolderFromID(cachedEntryId, store.StoreID) : null;
            }

            // A COM failure while searching is not cached, so a later lookup searches again.
            try
            {
                // Adjust path based on store type
                string adjustedPath = AdjustPathForStore(store, path);
                
                // Find folder
                var folder = FindFolderByPath(store.GetRootFolder(), adjustedPath);
                if (folder != null)
                {
                    _folderEntryIdCache[key] = folder.EntryID;
                    return folder;
                }
            }
            catch { return null; }

            // Cache negative result
            _folderEntryIdCache[key] = null;
            // Reached only when the search finished without a match, after the miss has been
            // cached.
            return null;
        }

        private static string AdjustPathForStore(Store store, string path)
        {
            if (store.ExchangeStoreType == OlExchangeStoreType.olExchangePublicFolder || 
                store.ExchangeStoreType == OlExchangeStoreType.olAdditionalExchangeMailbox)
            {
                // Handle path cleanup for exchange stores
                if (path.Contains("/"))
                {
                    // Only the first slash is removed: "Mailbox/Inbox" becomes "Inbox", but
                    // "a/b/c" becomes "b/c", which must then equal a single folder's Name.
                    return path.Substring(path.IndexOf('/') + 1);
                }
            }
            return path;
        }
        
        private static MAPIFolder FindFolderByPath(MAPIFolder parentFolder, string targetPath)
        {
            if (parentFolder == null) { return null; }
                
            // The folder passed in is tested first, so a store root whose name equals the target
            // is returned itself. The comparison is ordinal and ignores case.
            if (parentFolder.Name.Equals(targetPath, StringComparison.OrdinalIgnoreCase))
            {
                return parentFolder;
            }
                
            // Children are searched depth first in Folders order, so when several folders share
            // the name, the first one reached wins.
            foreach (MAPIFolder subFolder in parentFolder.Folders)
            {
                var result = FindFolderByPath(subFolder, targetPath);
                if (result != null) return result;
            }
                
            return null;
        }
    }
}

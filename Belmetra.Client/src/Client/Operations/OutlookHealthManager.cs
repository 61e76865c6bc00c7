using System;
using belmetra.Operations;

namespace Belmetra.Client.Operations
{
    /// <summary>
    /// The store health that open() records, keyed by the item's url and kept (and saved to
    /// stores.json) by StoreHealthTracker.
    /// </summary>
    public class OutlookHealthManager : StoreHealthTracker
    {
        public void RecordOperationResult(string url, bool success, TimeSpan elapsed, bool timedOut)
        {
            if (success)
                RecordSuccess(url, elapsed);
            else if (timedOut)
                RecordTimeout(url);
            else
                RecordFailure(url);
        }
    }
}

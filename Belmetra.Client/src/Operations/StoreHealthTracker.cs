/*
 * Keeps per-store counts of successes, failures and timeouts, plus a running average of success
 * durations, and persists them as indented JSON in stores.json under the data path. Each Record
 * call changes one entry under a lock and then saves the whole dictionary synchronously.
 * StoreHealth derives degraded and healthy states from the counts and the time of the last
 * attempt. Readers get copies, so callers cannot change the tracked entries.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;

namespace belmetra.Operations
{
    public class StoreHealthTracker
    {
        private readonly string settingsPath;
        private Dictionary<string, StoreHealth> storeHealth;
        private readonly object lockObject = new object();
        /// <summary>
        /// A degraded store counts as healthy again once this much time has passed since its last
        /// recorded attempt.
        /// </summary>
        public static readonly TimeSpan RetryCooldown = TimeSpan.FromMinutes(10);

        public class StoreHealth
        {
            public int SuccessCount { get; set; }
            public int FailureCount { get; set; }
            public int TimeoutCount { get; set; }
            public DateTime LastAttempt { get; set; }
            public double AvgDurationMs { get; set; }

            [System.Text.Json.Serialization.JsonIgnore]
            public bool IsDegraded
            {
                // With 3 successes and 1 failure, 3 <= 3 makes the store degraded; a fourth
                // success gives 4 > 3 and clears that state, while 2 timeouts degrade the store
                // whatever the counts are.
                get
                {
                    // Degraded if: hit timeout cap, or had failures and success-to-failure ratio ≤ 3
                    return TimeoutCount >= 2 || (FailureCount > 0 && SuccessCount <= FailureCount * 3);
                }
            }

            /// <summary>
            /// Not marked JsonIgnore, so it is written to the file, but having no setter it is
            /// skipped on load and always recomputed.
            /// </summary>
            public bool IsHealthy
            {
                // Every Record call updates LastAttempt, so each new failure or timeout restarts
                // the 10-minute wait.
                get
                {
                    // Healthy if not degraded, or cooldown has elapsed (allow retry)
                    return !IsDegraded || DateTime.Now - LastAttempt >= RetryCooldown;
                }
            }

            /// <summary>
            /// Every member is a value type, so this shallow copy is fully independent of the
            /// tracked entry.
            /// </summary>
            public StoreHealth Clone()
            {
                return (StoreHealth)this.MemberwiseClone();
            }
        }

        public StoreHealthTracker()
        {
            this.settingsPath = Path.Combine(Belmetra.Client.Base.GetPaths().dataPath, "stores.json");
            this.storeHealth = new Dictionary<string, StoreHealth>();
            Load();
        }

        public void Load()
        {
            try
            {
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    // A file that holds JSON null yields an empty dictionary rather than null.
                    storeHealth = JsonSerializer.Deserialize<Dictionary<string, StoreHealth>>(json) ?? new Dictionary<string, StoreHealth>();
                    Belmetra.Client.Logger.Info($"Loaded store health from {settingsPath}");
                }
            }
            catch (Exception ex)
            {
                Belmetra.Client.Logger.Error("Error loading store health", ex);
                // Unreadable or malformed files are logged and replaced by an empty set, so
                // tracking starts fresh and construction does not fail.
                storeHealth = new Dictionary<string, StoreHealth>();
            }
        }

        public void Save()
        {
            try
            {
                string directory = Path.GetDirectoryName(settingsPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(storeHealth, options);
                // The whole dictionary is rewritten on each Record call; errors are logged and
                // swallowed, so recording never throws because of file IO.
                File.WriteAllText(settingsPath, json);
                Belmetra.Client.Logger.Info($"Saved store health to {settingsPath}");
            }
            catch (Exception ex)
            {
                Belmetra.Client.Logger.Error("Error saving store health", ex);
            }
        }

        public void RecordSuccess(string storeId, TimeSpan duration)
        {
            lock (lockObject)
            {
                var health = GetOrCreate(storeId);

                // If store was degraded and recovered, reset counters for clean slate
                if (health.IsDegraded)
                {
                    Belmetra.Client.Logger.Info($"[Store Manager Debug] Store '{storeId}' recovered - resetting failure counters");
                    health.FailureCount = 0;
                }

                // Any success clears the timeouts, and a degraded store also loses its failures,
                // so the next IsDegraded check is false while SuccessCount keeps growing.
                health.TimeoutCount = 0;
                health.SuccessCount++;
                health.LastAttempt = DateTime.Now;

                // Update running average duration
                if (health.SuccessCount == 1)
                {
                    health.AvgDurationMs = duration.TotalMilliseconds;
                }
                else
                {
                    // Running mean: an average of 100 ms over 2 successes plus a third success of
                    // 400 ms gives (100*2+400)/3 = 200 ms.
                    health.AvgDurationMs = (health.AvgDurationMs * (health.SuccessCount - 1) + duration.TotalMilliseconds) / health.SuccessCount;
                }

                Save();
            }
        }

        public void RecordTimeout(string storeId)
        {
            lock (lockObject)
            {
                var health = GetOrCreate(storeId);
                health.TimeoutCount++;
                health.LastAttempt = DateTime.Now;
                Save();
            }
        }

        public void RecordFailure(string storeId)
        {
            lock (lockObject)
            {
                var health = GetOrCreate(storeId);
                health.FailureCount++;
                health.LastAttempt = DateTime.Now;
                Save();
            }
        }

        public StoreHealth GetHealth(string storeId)
        {
            lock (lockObject)
            {
                // Returns a copy, or null for a store that was never recorded.
                return storeHealth.TryGetValue(storeId, out var health) ? health.Clone() : null;
            }
        }

        public Dictionary<string, StoreHealth> GetAllHealth()
        {
            lock (lockObject)
            {
                // Return deep copy to prevent external modification
                var snapshot = new Dictionary<string, StoreHealth>();
                foreach (var kvp in storeHealth)
                {
                    snapshot[kvp.Key] = kvp.Value.Clone();
                }
                return snapshot;
            }
        }

        /// <summary>
        /// Callers must hold lockObject; a new entry starts with zero counts and LastAttempt set to
        /// now.
        /// </summary>
        private StoreHealth GetOrCreate(string storeId)
        {
            if (!storeHealth.ContainsKey(storeId))
            {
                storeHealth[storeId] = new StoreHealth
                {
                    SuccessCount = 0,
                    FailureCount = 0,
                    TimeoutCount = 0,
                    LastAttempt = DateTime.Now,
                    AvgDurationMs = 0
                };
            }
            return storeHealth[storeId];
        }
    }
}

/*
 * Counts, per folder path, how many messages the free edition has let through. Compare-and-swap
 * loops keep concurrent callers from pushing a folder past the fixed per-folder cap. When the
 * policy reports a commercial edition, every call short-circuits: acquiring succeeds, release does
 * nothing and Remaining reports int.MaxValue. Keys compare ordinally, and a null folder path
 * shares the empty-string bucket.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace ImapBackupTool.Core.Licensing
{
    /// <summary>
    /// Thread-safe reservation counter for the 10-email-per-folder free edition cap.
    ///
    /// Reserve a slot before applying a message's state transaction. If the transaction
    /// fails, release the slot to avoid counting an email that was not stored.
    /// </summary>
    public sealed class FreeTierEmailLimiter
    {
        private readonly CommercialModePolicy _policy;
        private readonly ConcurrentDictionary<string, int> _folderCounts =
            new ConcurrentDictionary<string, int>(StringComparer.Ordinal);

        public FreeTierEmailLimiter(CommercialModePolicy policy)
        {
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public bool IsEnabled => _policy.IsFreeEdition;

        /// <summary>
        /// This is the total across all folders, and the backup pipeline shows it as its
        /// free-edition progress count.
        /// </summary>
        public int ProcessedCount => _folderCounts.Values.Sum();

        public int Remaining(string folderPath)
        {
            if (!IsEnabled) return int.MaxValue;

            string key = Normalise(folderPath);
            int count;
            _folderCounts.TryGetValue(key, out count);
            return Math.Max(0, CommercialModePolicy.FreeEmailsPerFolder - count);
        }

        public bool IsLimitReached(string folderPath) => IsEnabled && Remaining(folderPath) <= 0;

        /// <summary>
        /// Reads the count and bumps it only if it is unchanged, looping to re-read after a lost
        /// race. TryUpdate fails for a missing key, so the first slot comes from TryAdd with 1. If
        /// another thread added the key first, both calls fail and the loop retries.
        /// </summary>
        public bool TryAcquireSlot(string folderPath)
        {
            if (!IsEnabled) return true;

            string key = Normalise(folderPath);
            while (true)
            {
                int count;
                _folderCounts.TryGetValue(key, out count);
                if (count >= CommercialModePolicy.FreeEmailsPerFolder) return false;

                if (_folderCounts.TryUpdate(key, count + 1, count)) return true;
                if (count == 0 && _folderCounts.TryAdd(key, 1)) return true;
            }
        }

        /// <summary>
        /// A missing key or a zero count makes the call a no-op, so an unmatched release never
        /// drives a count below zero.
        /// </summary>
        public void ReleaseSlot(string folderPath)
        {
            if (!IsEnabled) return;

            string key = Normalise(folderPath);
            while (true)
            {
                int count;
                if (!_folderCounts.TryGetValue(key, out count) || count <= 0) return;
                if (_folderCounts.TryUpdate(key, count - 1, count)) return;
            }
        }

        private static string Normalise(string folderPath)
        {
            return folderPath ?? string.Empty;
        }
    }
}

using System;
using System.IO;
using System.Threading.Tasks;
using PelsaTor.Services;

namespace PelsaTor.Helpers
{
    /// <summary>
    /// Licence status from the local cache, and its hourly online refresh.
    /// </summary>
    public static class LicenseCheck
    {
        // Same limit as the orange toolbar frame in MainForm: 7 days or fewer left.
        private const int ExpiringSoonDays = 7;

        public static LicenseStatus GetCachedStatus()
        {
            var cached = LicenseClient.LoadCache();
            // LoadCache gives null both for no file and for a file it cannot read.
            if (cached == null)
                return File.Exists(LicenseClient.CachePath) ? LicenseStatus.Corrupted : LicenseStatus.Missing;
            if (string.IsNullOrWhiteSpace(cached.Key))
                return LicenseStatus.Missing;

            if (!DateTime.TryParse(cached.ExpiresAt, out var expires))
                return LicenseStatus.Corrupted;

            // Compared with UTC and truncated to whole days, as MainForm does.
            if (expires < DateTime.UtcNow)
                return LicenseStatus.Expired;

            var daysLeft = (int)(expires - DateTime.UtcNow).TotalDays;
            return daysLeft <= ExpiringSoonDays ? LicenseStatus.ExpiringSoon : LicenseStatus.Valid;
        }

        /// <summary>
        /// Re-activates the cached key. A valid answer rewrites the cache (new dates); any other
        /// answer, network failures included, leaves the cache as it was, so an offline machine
        /// keeps its cached period.
        /// </summary>
        public static async Task<LicenseStatus> RefreshAsync()
        {
            var cached = LicenseClient.LoadCache();
            if (cached == null || string.IsNullOrWhiteSpace(cached.Key))
                return LicenseStatus.Missing;

            var resp = await LicenseClient.ActivateAsync(cached.Key);
            if (resp.Valid)
                LicenseClient.SaveCache(resp, cached.Key);

            return GetCachedStatus();
        }
    }
}

/*
 * Returns a stable identifier for this device, preferring a platform-specific provider and
 * otherwise a GUID kept in both secure storage and plain preferences. The fallback reads secure
 * storage first, then preferences, and creates a new GUID only when neither holds a parseable one.
 * It writes the value it settles on back to the other store so both hold the same ID. A semaphore
 * serializes the fallback so that concurrent callers get the same value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QuabeLio.Services
{
    public static class DeviceIdentityService
    {
        private const string StorageKey = "roupeta.celular_id.v1";
        private static readonly SemaphoreSlim SyncLock = new SemaphoreSlim(1, 1);

        public static async Task<string> GetDeviceIdAsync()
        {
            // The native provider is optional. When it is not registered or returns blank text,
            // the stored fallback is used.
            var nativeProvider = DependencyService.Get<IDeviceIdentityProvider>();
            if (nativeProvider != null)
            {
                var nativeDeviceId = await nativeProvider.GetDeviceIdAsync();
                if (!string.IsNullOrWhiteSpace(nativeDeviceId))
                    return nativeDeviceId;
            }

            return await GetOrCreateFallbackAsync();
        }

        private static async Task<string> GetOrCreateFallbackAsync()
        {
            // Without this one-slot lock, two first-time callers could both find nothing stored
            // and save different GUIDs.
            await SyncLock.WaitAsync();

            try
            {
                string celularId = null;

                // A read failure from secure storage is treated as an empty value, so the
                // preference store is tried next.
                try
                {
                    celularId = await SecureStorage.GetAsync(StorageKey);
                }
                catch (Exception)
                {
                }

                if (TryNormalize(celularId, out var normalizedId))
                {
                    SavePreference(normalizedId);
                    return normalizedId;
                }

                celularId = GetPreference();
                if (TryNormalize(celularId, out normalizedId))
                {
                    await TrySaveSecurelyAsync(normalizedId);
                    return normalizedId;
                }

                // Format "D" gives the 36-character hyphenated form that TryNormalize also
                // produces, so stored and new values look the same.
                normalizedId = Guid.NewGuid().ToString("D");
                SavePreference(normalizedId);
                await TrySaveSecurelyAsync(normalizedId);
                return normalizedId;
            }
            finally
            {
                SyncLock.Release();
            }
        }

        /// <summary>
        /// Accepts any form Guid.TryParse takes, such as braces or no hyphens, and rewrites it as
        /// lowercase hyphenated text. Null or empty input returns false.
        /// </summary>
        private static bool TryNormalize(string value, out string normalizedId)
        {
            if (Guid.TryParse(value, out var parsedGuid))
            {
                normalizedId = parsedGuid.ToString("D");
                return true;
            }

            normalizedId = null;
            return false;
        }

        private static string GetPreference()
        {
            try
            {
                // A missing key and a read failure both become empty text, which TryNormalize
                // rejects.
                return Preferences.Get(StorageKey, string.Empty);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void SavePreference(string celularId)
        {
            try
            {
                Preferences.Set(StorageKey, celularId);
            }
            catch (Exception)
            {
                // O app ainda pode funcionar se os dois cofres falharem.
            }
        }

        /// <summary>
        /// Write failures are swallowed, and the identifier is still returned and used for the
        /// current call.
        /// </summary>
        private static async Task TrySaveSecurelyAsync(string celularId)
        {
            try
            {
                await SecureStorage.SetAsync(StorageKey, celularId);
            }
            catch (Exception)
            {
            }
        }
    }
}

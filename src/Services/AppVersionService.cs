/*
 * Checks a remote JSON manifest for a newer release of this app and returns its version and
 * download link, or null when there is none. The current version is parsed first. The manifest is
 * then fetched and searched for the entry with this app's code. Any failure along the way yields
 * null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuabeLio.Services
{
    public sealed class AppVersionUpdate
    {
        public string Version { get; set; }
        public string Download { get; set; }
    }

    public static class AppVersionService
    {
        private const string VersionsUrl = "https://app.norsalia.example/versoes.json";
        private const string ApplicationCode = "roupeta_mot";

        public static async Task<AppVersionUpdate> GetAvailableUpdateAsync(string currentVersionValue)
        {
            // An unparseable current version returns null before any network call, which is the
            // same result as having no update.
            if (!Version.TryParse(currentVersionValue, out var currentVersion))
                return null;

            try
            {
                using (var httpClient = new HttpClient())
                {
                    // The five-second timeout limits the wait, and a timeout throws an exception
                    // that the catch below turns into null.
                    httpClient.Timeout = TimeSpan.FromSeconds(5);

                    var responseValue = await httpClient.GetStringAsync(VersionsUrl);
                    var manifest = JsonConvert.DeserializeObject<VersionManifest>(responseValue);
                    // The code match ignores case and takes the first matching entry. A null
                    // manifest or list yields null through the null-conditional chain.
                    var application = manifest?.Applications?.FirstOrDefault(item =>
                        string.Equals(item.Code, ApplicationCode, StringComparison.OrdinalIgnoreCase));

                    // Version compares component by component, so current 1.2.0 against manifest
                    // 1.10.0 gives 10 > 2 and an update. Equal or older versions, an unparseable
                    // version or a blank download link all return null.
                    if (application == null ||
                        !Version.TryParse(application.Version, out var availableVersion) ||
                        availableVersion.CompareTo(currentVersion) <= 0 ||
                        string.IsNullOrWhiteSpace(application.Download))
                    {
                        return null;
                    }

                    // The manifest's own version string is returned, not the parsed Version
                    // object.
                    return new AppVersionUpdate
                    {
                        Version = application.Version,
                        Download = application.Download
                    };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// These private types map the manifest's JSON property names onto the fields used in the
        /// lookup above.
        /// </summary>
        private sealed class VersionManifest
        {
            [JsonProperty("aplicativos")]
            public List<VersionApplication> Applications { get; set; }
        }

        private sealed class VersionApplication
        {
            [JsonProperty("codigo")]
            public string Code { get; set; }

            [JsonProperty("versao")]
            public string Version { get; set; }

            [JsonProperty("download")]
            public string Download { get; set; }
        }
    }
}

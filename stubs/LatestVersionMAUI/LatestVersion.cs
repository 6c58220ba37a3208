// Stands in for LatestVersionMAUI.LatestVersion (the LatestVersion plugin for MAUI, not served
// here). There is no app store: the store always has the installed version, so no newer version
// is ever offered.
using Microsoft.Maui.ApplicationModel;

namespace LatestVersionMAUI
{
    /// <summary>
    /// Compares the installed app version with the one in the app store.
    /// </summary>
    public class LatestVersion
    {
        public static LatestVersion Current { get; } = new LatestVersion();

        /// <summary>
        /// The installed version, written as the app writes its "AppVersion" preference.
        /// </summary>
        public string InstalledVersionNumber => AppInfo.Current.Version.ToString();

        /// <summary>
        /// The store's version: the installed one, so the app is always up to date.
        /// </summary>
        public Task<string> GetLatestVersionNumber()
        {
            return Task.FromResult(InstalledVersionNumber);
        }

        /// <summary>
        /// No store to open.
        /// </summary>
        public Task OpenAppInStore()
        {
            return Task.CompletedTask;
        }
    }
}

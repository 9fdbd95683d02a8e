/*
 * Reads string settings by key from a name/value collection given at construction.
 */
using System.Collections.Specialized;

namespace Briretro.BLL.Managers
{
    public class AppSettingsManager : IAppSettingsManager
    {
        private readonly NameValueCollection _appSettings;

        public AppSettingsManager(NameValueCollection appSettings)
        {
            _appSettings = appSettings;
        }

        public string GetAppSetting(string key)
        {
            // Returns null for a missing key. Repeated keys come back comma-joined, as
            // NameValueCollection returns them.
            return _appSettings[key];
        }

        public string AppUrl
        {
            get { return GetAppSetting("AppUrl"); }
        }
    }
}

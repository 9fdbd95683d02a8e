/*
 * Reads the notification settings.
 */
using System;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.Managers
{
    public class SettingsManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public SettingsManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public bool NotificationEnabled
        {
            // Only an exact lower-case "true" enables this; unlike FeatureToggleManager, "True"
            // counts as off.
            get { return _appSettingsManager.GetAppSetting("NotificationEnabled") == "true"; }
        }

        public Guid NotificationViewId
        {
            // Parsed on every read; a missing or malformed value throws.
            get { return Guid.Parse(_appSettingsManager.GetAppSetting("NotificationViewId")); }
        }
    }
}

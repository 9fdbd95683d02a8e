/*
 * Treats a setting as an on/off feature flag.
 */
using System;

namespace Briretro.BLL.Managers
{
    public class FeatureToggleManager : IFeatureToggleManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public FeatureToggleManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public bool IsActive(string featureToggle)
        {
            // Comparison ignores case, so "True" and "TRUE" are active. A missing setting or any
            // other value is off.
            return string.Equals(_appSettingsManager.GetAppSetting(featureToggle), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}

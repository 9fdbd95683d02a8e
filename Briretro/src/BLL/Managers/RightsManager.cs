/*
 * Checks whether the current user belongs to a directory group mapped to any of the given roles.
 */
using System;
using System.Linq;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public class RightsManager : IRightsManager
    {
        private readonly IUserInfo _userInfo;
        private readonly IADManager _adManager;
        private readonly IAppSettingsManager _appSettingsManager;

        public RightsManager(IUserInfo userInfo, IADManager adManager, IAppSettingsManager appSettingsManager)
        {
            _userInfo = userInfo;
            _adManager = adManager;
            _appSettingsManager = appSettingsManager;
        }

        public bool IsCurrentUserInAnyMeldeviaRole(params MeldeviaRole[] roles)
        {
            // Each role maps to a setting named after it; for example, NoticeboardAdmins reads
            // "MeldeviaRole:NoticeboardAdmins". Empty or missing settings are skipped, and a
            // malformed id throws FormatException.
            var groupIds = roles.Select(role => _appSettingsManager.GetAppSetting("MeldeviaRole:" + role))
                .Where(id => !string.IsNullOrEmpty(id)).Select(Guid.Parse).ToList();
            return _adManager.UserIsInRole(_userInfo.LoginName, groupIds);
        }
    }
}

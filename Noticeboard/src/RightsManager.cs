/*
 * Checks whether the current user holds noticeboard admin rights or insights rights by asking the
 * wrapped rights service if the user is in any role of a fixed set. Both sets contain system
 * administrators and contribute access, so those roles pass either check. The sets differ only in
 * their noticeboard-specific role.
 */
using Noticeboard.BLL.Objects;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Noticeboard.BLL.Managers
{
    public class RightsManager : IRightsManager
    {
        private MeldeviaRole[] _noticeboardAdminRoles
        {
            get
            {
                return new[] { MeldeviaRole.SystemAdministrators, MeldeviaRole.ContributeAccess, MeldeviaRole.NoticeboardAdmins };
            }
        }

        private MeldeviaRole[] _noticeboardInsightsRoles
        {
            get
            {
                return new[] { MeldeviaRole.SystemAdministrators, MeldeviaRole.ContributeAccess, MeldeviaRole.NoticeboardInsights };
            }
        }

        private readonly Briretro.BLL.Managers.IRightsManager _rightsManager;
        public RightsManager(Briretro.BLL.Managers.IRightsManager rightsManager)
        {
            _rightsManager = rightsManager;
        }
        
        public bool IsCurrentUserNoticeboardAdmin()
        {
            return _rightsManager.IsCurrentUserInAnyMeldeviaRole(_noticeboardAdminRoles);
        }
        public bool IsCurrentUserNoticeboardInsightsAdmin()
        {
            return _rightsManager.IsCurrentUserInAnyMeldeviaRole(_noticeboardInsightsRoles);
        }
    }
}

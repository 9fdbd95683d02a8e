/*
 * Looks up principals in the database by id or by the current user's login name and returns them
 * as DTOs. The default principal id comes from settings. Both lookups share one private query that
 * opens its own short-lived context.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public class PrincipalManager : IPrincipalManager
    {
        private readonly IUserInfo _userInfo;
        private readonly IAppSettingsManager _appSettingsManager;

        public PrincipalManager(IUserInfo userInfo, IAppSettingsManager appSettingsManager)
        {
            _userInfo = userInfo;
            _appSettingsManager = appSettingsManager;
        }

        public int DefaultPrincipalId
        {
            // Parsed on every read. A missing or non-numeric setting throws.
            get { return int.Parse(_appSettingsManager.GetAppSetting("DefaultPrincipalId")); }
        }

        public PrincipalDto GetPrincipalById(int principalId)
        {
            return GetPrincipal(p => p.PrincipalID == principalId);
        }

        public PrincipalDto GetCurrentPrincipal()
        {
            return GetPrincipal(p => p.LoginName == _userInfo.LoginName);
        }

        /// <summary>
        /// Takes an expression rather than a delegate, so EF translates both the filter and the
        /// projection into SQL. Returns null when no row matches.
        /// </summary>
        private static PrincipalDto GetPrincipal(Expression<Func<Principal, bool>> predicate)
        {
            using (var db = new MeldeviaContainer())
            {
                return db.Principals.Where(predicate)
                    .Select(p => new PrincipalDto { PrincipalID = p.PrincipalID, LoginName = p.LoginName, DisplayName = p.DisplayName })
                    .FirstOrDefault();
            }
        }
    }
}

/*
 * Holds a fixed login name for the current user.
 */
namespace Briretro.BLL.Managers
{
    public class UserInfo : IUserInfo
    {
        public UserInfo(string loginName)
        {
            LoginName = loginName;
        }

        public string LoginName { get; }
    }
}

/*
 * Contract exposing the current user's login name.
 */
namespace Briretro.BLL.Managers
{
    public interface IUserInfo
    {
        string LoginName { get; }
    }
}

/*
 * Contract for checking whether the current user is a noticeboard admin or an insights admin.
 */
namespace Noticeboard.BLL.Managers
{
    public interface IRightsManager
    {
        bool IsCurrentUserNoticeboardAdmin();
        bool IsCurrentUserNoticeboardInsightsAdmin();
    }
}

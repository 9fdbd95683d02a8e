/*
 * Roles checked by RightsManager; each name forms a "MeldeviaRole:" setting key.
 */
namespace Briretro.BLL.Objects
{
    public enum MeldeviaRole
    {
        SystemAdministrators,
        ContributeAccess,
        NoticeboardAdmins,
        NoticeboardInsights
    }
}

/*
 * Principal id, login name and display name as returned by PrincipalManager.
 */
namespace Briretro.BLL.Objects
{
    public class PrincipalDto
    {
        public int PrincipalID { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
    }
}

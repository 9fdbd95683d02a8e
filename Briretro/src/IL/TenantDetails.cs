/*
 * Tenant object id and display name from the directory.
 */
namespace Briretro.IL
{
    public class TenantDetails
    {
        public string objectId { get; set; }
        public string displayName { get; set; }
    }
}

/*
 * Directory group data: object id, id and display name.
 */
namespace Briretro.IL
{
    public class Group
    {
        public string objectId { get; set; }
        public string id { get; set; }
        public string displayName { get; set; }
    }
}

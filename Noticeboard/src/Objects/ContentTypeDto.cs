/*
 * Content type id and name for the client.
 */
namespace Noticeboard.BLL.Objects
{
    public class ContentTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}

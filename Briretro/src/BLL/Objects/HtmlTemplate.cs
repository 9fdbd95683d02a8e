/*
 * Pairs a template name with a path.
 */
namespace Briretro.BLL.Objects
{
    public class HtmlTemplate
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}

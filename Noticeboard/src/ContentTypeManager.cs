/*
 * Lists every content type as a DTO from a short-lived context, including the seeded "RSS" type
 * with id 1.
 */
using System.Collections.Generic;
using System.Linq;
using Noticeboard.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.Managers
{
    public class ContentTypeManager
    {
        public List<ContentTypeDto> GetContentTypes()
        {
            using (var db = new MeldeviaContainer())
            {
                return db.ContentTypes.Select(c => new ContentTypeDto { Id = c.Id, Name = c.Name }).ToList();
            }
        }
    }
}

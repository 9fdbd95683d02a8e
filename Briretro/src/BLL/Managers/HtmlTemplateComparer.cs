/*
 * Treats two HTML templates as equal when both Name and Path match, ignoring case. The hash uses
 * only the lower-cased Name, so equal templates always hash alike.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public class HtmlTemplateComparer : IEqualityComparer<HtmlTemplate>
    {
        public bool Equals(HtmlTemplate x, HtmlTemplate y)
        {
            return string.Equals(x.Name.ToLowerInvariant(), y.Name.ToLowerInvariant())
                & string.Equals(x.Path.ToLowerInvariant(), y.Path.ToLowerInvariant());
        }

        public int GetHashCode(HtmlTemplate obj)
        {
            return obj.Name.ToLowerInvariant().GetHashCode();
        }
    }
}

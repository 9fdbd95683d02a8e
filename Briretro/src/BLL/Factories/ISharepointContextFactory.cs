/*
 * Abstraction that hands out SharePoint client contexts for the configured site.
 */
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        ClientContext GetClientContext();
    }
}

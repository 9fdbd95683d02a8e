/*
 * Builds SharePoint client contexts from the AppUrl setting.
 */
using Microsoft.SharePoint.Client;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Factories
{
    public class SharepointContextFactory : ISharepointContextFactory
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public SharepointContextFactory(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public ClientContext GetClientContext()
        {
            // Each call returns a new context, which the caller owns and disposes. A missing
            // AppUrl reaches the constructor as null.
            return new ClientContext(_appSettingsManager.AppUrl);
        }
    }
}

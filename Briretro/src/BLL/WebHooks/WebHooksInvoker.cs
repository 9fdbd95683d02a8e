/*
 * Posts an event as JSON to every URL in the WebHooksUrls setting, one after another, and logs
 * failures instead of throwing them.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Briretro.BLL.Managers;

namespace Briretro.BLL.WebHooks
{
    public class WebHooksInvoker : IWebHooksInvoker
    {
        /// <summary>
        /// One static client is shared by all instances, so connections are reused.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;

        public WebHooksInvoker(IAppSettingsManager appSettingsManager, ILogger logger)
        {
            _appSettingsManager = appSettingsManager;
            _logger = logger;
        }

        public async Task InvokeAsync(object webHookEvent)
        {
            var urls = _appSettingsManager.GetAppSetting("WebHooksUrls") ?? "";
            // URLs are separated by semicolons and empty entries are dropped, so "a;;b" posts to a
            // and then b. A missing setting posts nothing.
            foreach (var url in urls.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // The body is built anew for each URL. A non-success status throws through
                    // EnsureSuccessStatusCode and is logged like a network error, after which the
                    // loop moves on.
                    var content = new StringContent(JsonConvert.SerializeObject(webHookEvent), Encoding.UTF8, "application/json");
                    (await Http.PostAsync(url, content)).EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    _logger.Error("Web hook failed: " + url, ex);
                }
            }
        }
    }
}

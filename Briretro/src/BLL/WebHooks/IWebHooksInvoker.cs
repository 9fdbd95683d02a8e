/*
 * Contract for sending an event object to the configured web hooks.
 */
using System.Threading.Tasks;

namespace Briretro.BLL.WebHooks
{
    public interface IWebHooksInvoker
    {
        Task InvokeAsync(object webHookEvent);
    }
}

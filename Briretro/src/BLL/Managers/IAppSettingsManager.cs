/*
 * Contract for reading string settings by key, plus the AppUrl setting.
 */
namespace Briretro.BLL.Managers
{
    public interface IAppSettingsManager
    {
        string GetAppSetting(string key);
        string AppUrl { get; }
    }
}

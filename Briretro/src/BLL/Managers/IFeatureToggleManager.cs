/*
 * Contract that tells whether a named feature flag is switched on.
 */
namespace Briretro.BLL.Managers
{
    public interface IFeatureToggleManager
    {
        bool IsActive(string featureToggle);
    }
}

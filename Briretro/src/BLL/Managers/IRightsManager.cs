/*
 * Contract that checks the current user against any of the given roles.
 */
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IRightsManager
    {
        bool IsCurrentUserInAnyMeldeviaRole(params MeldeviaRole[] roles);
    }
}

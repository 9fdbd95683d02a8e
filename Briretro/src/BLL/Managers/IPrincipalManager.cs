/*
 * Contract for fetching a principal by id and reading the default principal id.
 */
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IPrincipalManager
    {
        PrincipalDto GetPrincipalById(int principalId);
        int DefaultPrincipalId { get; }
    }
}

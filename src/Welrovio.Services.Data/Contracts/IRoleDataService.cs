/*
 * Returns every role without any filter.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IRoleDataService
    {
        Task<List<Role>> GetAllRoles();
    }
}

/*
 * Returns every stored role, with no filter, through the request's scoped context.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class RoleDataService : IRoleDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public RoleDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<List<Role>> GetAllRoles() => await _dbContext.Roles.ToListAsync();
    }
}

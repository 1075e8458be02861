/*
 * Returns every stored user status, with no filter, through the request's scoped context.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class UserStatusDataService : IUserStatusDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public UserStatusDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<List<UserStatus>> GetAllUserStatuses() => await _dbContext.UserStatuses.ToListAsync();
    }
}

/*
 * Reads and writes users: exports every user as a spreadsheet record, finds a user by email,
 * identifier or id, and creates or updates a user for a tenant.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IUserDataService
    {
        Task<List<UserRecord>> GetUsersForBulkExport();
        Task<User?> GetUserByEmail(string email);
        Task<Guid?> GetUserIdByIdentifier(string userIdentifier);
        Task<User?> GetUserById(Guid userId);
        Task<User> UpdateUser(Guid userId, User user, string tenantId, Guid organisationId);
        Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerification);
    }
}

/*
 * Gives access to users for export, lookup and saving. The export loads organisations, roles,
 * statuses, groups and memberships whole into memory and joins them to the users. The email and
 * identifier lookups each open and dispose their own context, so many can run at once. Find,
 * create and update use the scoped context. Create and update both end in SaveUser, which makes
 * the stored memberships match the user's Groups list and saves user and memberships together.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Administration.Data.Services
{
    public class UserDataService : IUserDataService
    {
        private readonly EFCoreODataProvider _dbContext;
        private readonly IConnectionProvider _connectionProvider;
        private readonly ILogger _logger;

        public UserDataService(EFCoreODataProvider dbContext, IConnectionProvider connectionProvider, ILogger<UserDataService> log)
        {
            _dbContext = dbContext;
            _connectionProvider = connectionProvider;
            _logger = log;
        }

        // Every user as a record that validates again: references and names where the database holds ids
        public async Task<List<UserRecord>> GetUsersForBulkExport()
        {
            // Each lookup table is loaded in one query, so the mapping below does not query again
            // for each user.
            var organisations = await _dbContext.Organisations.ToDictionaryAsync(o => o.OrganisationId, o => o.Reference);
            // Roles are kept whole, because the organisation role uses the Reference and a group
            // role uses the Name.
            var roles = await _dbContext.Roles.ToDictionaryAsync(r => r.RoleId);
            var userStatuses = await _dbContext.UserStatuses.ToDictionaryAsync(s => s.UserStatusId, s => s.Name);
            var groups = await _dbContext.Groups.ToDictionaryAsync(g => g.GroupId, g => g.Reference);
            // A user with no memberships gets an empty sequence here, and so an empty
            // GroupRoleDictionary.
            var memberships = (await _dbContext.UserGroups.ToListAsync()).ToLookup(m => m.UserId);
            // A missing status or group role goes through Guid.Empty to null, which gives a null
            // status name or an empty role text. For example, membership in group G1 with a role
            // named Lead gives {G1: Lead}.
            return (await _dbContext.Users.ToListAsync()).Select(u => new UserRecord
            {
                UserIdentifier = u.UserIdentifier,
                FirstName = u.FirstName,
                LastName = u.LastName,
                Email = u.Email,
                OrgReference = organisations.GetValueOrDefault(u.OrganisationId),
                OrganisationRole = roles.GetValueOrDefault(u.RoleId)?.Reference,
                ExternalIdentifier = u.ExternalIdentifier,
                UserStatusName = userStatuses.GetValueOrDefault(u.UserStatusId ?? Guid.Empty)?.Values.FirstOrDefault(),
                GroupRoleDictionary = memberships[u.UserId].ToDictionary(m => groups[m.GroupId]!, m => roles.GetValueOrDefault(m.RoleId ?? Guid.Empty)?.Name.Values.FirstOrDefault() ?? string.Empty)
            }).ToList();
        }

        // A context of its own: the validation of all records runs this at once
        public async Task<User?> GetUserByEmail(string email)
        {
            using var dbContext = new EFCoreODataProvider(_connectionProvider);
            // Returns the first user with that email, or null. The = comparison in SQLite is
            // case-sensitive by default.
            return await dbContext.Users.FirstOrDefaultAsync(u => u.Email == email);
        }

        // A context of its own: the validation of all records runs this at once
        public async Task<Guid?> GetUserIdByIdentifier(string userIdentifier)
        {
            using var dbContext = new EFCoreODataProvider(_connectionProvider);
            // Returns null when no user has the identifier.
            return await dbContext.Users.Where(u => u.UserIdentifier == userIdentifier).Select(u => (Guid?)u.UserId).FirstOrDefaultAsync();
        }

        public async Task<User?> GetUserById(Guid userId) => await _dbContext.Users.FindAsync(userId);

        public async Task<User> UpdateUser(Guid userId, User user, string tenantId, Guid organisationId)
        {
            // The id and organisation arguments override the values held in user before Update
            // marks every column as modified.
            user.UserId = userId;
            user.OrganisationId = organisationId;
            _dbContext.Users.Update(user);
            return await SaveUser(user);
        }

        public async Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerification)
        {
            // The sign-in service that takes authToken and sends the verification mail is not part of this
            // back end: a verification asked for is logged, no more.
            if (sendVerification)
            {
                _logger.LogInformation("Verification asked for {Email}", user.Email);
            }
            // Add gives an empty UserId a generated Guid, and SaveUser's new membership rows take
            // that id, so Add must come first.
            _dbContext.Users.Add(user);
            return await SaveUser(user);
        }

        // Saves the user with its memberships: one a group, with the user's role in that group (GroupRoleId)
        private async Task<User> SaveUser(User user)
        {
            // These are the memberships stored for this user; a new user has none.
            var memberships = await _dbContext.UserGroups.Where(m => m.UserId == user.UserId).ToListAsync();
            // Rows for groups no longer in Groups are deleted. For example, stored {G1, G2} with
            // Groups [G2, G3] removes G1, updates G2 and adds G3.
            _dbContext.UserGroups.RemoveRange(memberships.Where(m => !user.Groups.Any(g => g.GroupId == m.GroupId)));
            foreach (var group in user.Groups)
            {
                var membership = memberships.FirstOrDefault(m => m.GroupId == group.GroupId);
                if (membership == null)
                {
                    membership = new UserGroup { UserId = user.UserId, GroupId = group.GroupId };
                    _dbContext.UserGroups.Add(membership);
                }
                // The row is tracked, so setting RoleId here is saved; a null GroupRoleId clears
                // the role.
                membership.RoleId = group.GroupRoleId;
            }
            // One SaveChangesAsync commits the user and the membership changes in the same
            // transaction.
            await _dbContext.SaveChangesAsync();
            return user;
        }
    }
}

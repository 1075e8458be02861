/*
 * Gives access to groups. The export, the batch lookup, find, create and update use the scoped
 * context. The single-reference lookup builds a fresh context from the connection provider, so
 * many of these lookups can run at once without sharing one context. Create and update save at
 * once.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class GroupDataService : IGroupDataService
    {
        private readonly EFCoreODataProvider _dbContext;
        private readonly IConnectionProvider _connectionProvider;

        public GroupDataService(EFCoreODataProvider dbContext, IConnectionProvider connectionProvider)
        {
            _dbContext = dbContext;
            _connectionProvider = connectionProvider;
        }

        // Every group as a record that validates again: its reference as GroupIdentifier, dates as text
        public async Task<List<GroupRecord>> GetGroupsForBulkExport()
        {
            // Organisations and group types are loaded once, one query each, so each group
            // resolves its names from memory. A missing row leaves its field null.
            var organisations = await _dbContext.Organisations.ToDictionaryAsync(o => o.OrganisationId, o => o.Reference);
            var groupTypes = await _dbContext.GroupTypes.ToDictionaryAsync(t => t.GroupTypeId, t => t.Name);
            // GroupTypeName takes the first value of the type's translated name. Dates use the
            // default DateTimeOffset text format of the current culture.
            return (await _dbContext.Groups.ToListAsync()).Select(g => new GroupRecord
            {
                GroupIdentifier = g.Reference,
                Name = g.Name,
                Description = g.Description,
                StartDate = g.StartDate?.ToString(),
                EndDate = g.EndDate?.ToString(),
                OrgReference = organisations.GetValueOrDefault(g.OrganisationId),
                GroupTypeName = groupTypes.GetValueOrDefault(g.GroupTypeId)?.Values.FirstOrDefault()
            }).ToList();
        }

        public async Task<Dictionary<string, Guid>> GetGroupsByReferencesAsync(List<string> references)
        {
            // Only stored references appear in the result. For example, asking for ["A","B"] when
            // only A exists gives {A: its id}.
            return await _dbContext.Groups.Where(g => references.Contains(g.Reference!)).ToDictionaryAsync(g => g.Reference!, g => g.GroupId);
        }

        // A context of its own: the validation of all records runs this at once
        public async Task<Guid?> GetGroupIdByReferenceAsync(string reference)
        {
            using var dbContext = new EFCoreODataProvider(_connectionProvider);
            // Returns null when no group has the reference.
            return await dbContext.Groups.Where(g => g.Reference == reference).Select(g => (Guid?)g.GroupId).FirstOrDefaultAsync();
        }

        /// <summary>
        /// FindAsync first checks the entities that the context already tracks, then queries; it
        /// returns null when there is none.
        /// </summary>
        public async Task<Group?> GetGroupById(Guid groupId) => await _dbContext.Groups.FindAsync(groupId);

        public async Task<Group> UpdateGroup(Guid groupId, Group group, string tenantId)
        {
            // The id argument overrides any id in the group, and Update then marks every column as
            // modified.
            group.GroupId = groupId;
            _dbContext.Groups.Update(group);
            await _dbContext.SaveChangesAsync();
            return group;
        }

        public async Task<Group> CreateGroup(Group group, string tenantId)
        {
            // Add generates a Guid for an empty GroupId, so the returned group carries its new id.
            _dbContext.Groups.Add(group);
            await _dbContext.SaveChangesAsync();
            return group;
        }
    }
}

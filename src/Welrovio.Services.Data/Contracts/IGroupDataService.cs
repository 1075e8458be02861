/*
 * Reads and writes groups: exports every group as a spreadsheet record, looks up group ids by one
 * reference or by many, and creates or updates a group for a tenant.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IGroupDataService
    {
        Task<List<GroupRecord>> GetGroupsForBulkExport();
        // Reference -> group id, for the references that exist
        Task<Dictionary<string, Guid>> GetGroupsByReferencesAsync(List<string> references);
        Task<Guid?> GetGroupIdByReferenceAsync(string reference);
        Task<Group?> GetGroupById(Guid groupId);
        Task<Group> UpdateGroup(Guid groupId, Group group, string tenantId);
        Task<Group> CreateGroup(Group group, string tenantId);
    }
}

/*
 * Lists the group types that belong to one organisation.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts
{
    public interface IGroupTypeDataService
    {
        Task<List<GroupType>> GetGroupTypes(Guid organisationId);
    }
}

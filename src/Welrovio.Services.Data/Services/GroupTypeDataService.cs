/*
 * Lists the group types of one organisation. Each call builds a new context from the connection
 * provider and disposes it once the list has been read, so the calls for many records can run side
 * by side.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class GroupTypeDataService : IGroupTypeDataService
    {
        private readonly IConnectionProvider _connectionProvider;

        public GroupTypeDataService(IConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        // A context of its own: the validation of all records runs this at once
        public async Task<List<GroupType>> GetGroupTypes(Guid organisationId)
        {
            using var dbContext = new EFCoreODataProvider(_connectionProvider);
            // An organisation with no types gives an empty list.
            return await dbContext.GroupTypes.Where(t => t.OrganisationId == organisationId).ToListAsync();
        }
    }
}

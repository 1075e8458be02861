/*
 * Turns a list of organisation references into a map from reference to organisation id, using the
 * request's scoped context in a single query.
 */
using Administration.Data.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Administration.Data.Services
{
    public class OrganisationDataService : IOrganisationDataService
    {
        private readonly EFCoreODataProvider _dbContext;

        public OrganisationDataService(EFCoreODataProvider dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<Dictionary<string, Guid>> GetOrganisationsByReferencesAsync(List<string> references)
        {
            // References with no stored organisation are left out. If two stored organisations
            // share a reference, ToDictionaryAsync throws.
            return await _dbContext.Organisations.Where(o => references.Contains(o.Reference)).ToDictionaryAsync(o => o.Reference, o => o.OrganisationId);
        }
    }
}

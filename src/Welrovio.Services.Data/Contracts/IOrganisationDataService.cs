namespace Administration.Data.Contracts
{
    public interface IOrganisationDataService
    {
        // Reference -> organisation id, for the references that exist
        Task<Dictionary<string, Guid>> GetOrganisationsByReferencesAsync(List<string> references);
    }
}

/*
 * Gives each import record a way to report its organisation reference.
 */
namespace Administration.Data.Models.DTO
{
    public interface IImportRecord
    {
        string GetOrganisationReference();
    }
}

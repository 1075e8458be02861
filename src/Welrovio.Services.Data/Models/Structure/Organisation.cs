/*
 * The organisation entity: its id and the reference that exports write for it.
 */
namespace Administration.Data.Models.Structure
{
    public class Organisation
    {
        public Guid OrganisationId { get; set; }
        public string Reference { get; set; } = string.Empty;
    }
}

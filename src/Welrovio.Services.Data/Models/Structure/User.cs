/*
 * The user entity as stored: organisation, optional status, organisation role, translated names
 * and identifiers. Groups is not a column. The user service's SaveUser turns it into membership
 * rows, so changing it without going through that save leaves the database as it was.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class User
    {
        public Guid UserId { get; set; }
        public Guid OrganisationId { get; set; }
        public Guid? UserStatusId { get; set; }
        public TranslatedProperty FirstName { get; set; } = new();
        public TranslatedProperty LastName { get; set; } = new();
        public string Email { get; set; } = string.Empty;
        public Guid RoleId { get; set; }
        public string? ExternalIdentifier { get; set; }
        public string? UserIdentifier { get; set; }
        public bool Verified { get; set; }
        // Stored as UserGroup rows, each with the GroupRoleId of its group
        [NotMapped]
        public List<Group> Groups { get; set; } = new();
    }
}

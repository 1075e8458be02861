using System.ComponentModel.DataAnnotations;
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO
{
    // One row of the users spreadsheet: the columns come first, in this order, then what validation fills in
    public class UserRecord : IImportRecord
    {
        public string? UserIdentifier { get; set; }
        [Required]
        public TranslatedProperty FirstName { get; set; } = new();
        [Required]
        public TranslatedProperty LastName { get; set; } = new();
        [Required]
        public string Email { get; set; } = string.Empty;
        public string? OrgReference { get; set; }
        public string? OrganisationRole { get; set; }
        public string? ExternalIdentifier { get; set; }
        public string? UserStatusName { get; set; }

        [ExcelIgnore]
        public bool SendVerification { get; set; }
        [ExcelIgnore]
        public Guid? UserId { get; set; }
        [ExcelIgnore]
        public Guid OrganisationId { get; set; }
        [ExcelIgnore]
        public Guid RoleId { get; set; }
        [ExcelIgnore]
        public Guid? UserStatusId { get; set; }
        // Group reference -> group role name: the GroupReference{n}/GroupRole{n} columns after all others
        [ExcelIgnore]
        public Dictionary<string, string> GroupRoleDictionary { get; set; } = new();
        [ExcelIgnore]
        public Dictionary<Guid, Guid?> GroupRoleIdDictionary { get; set; } = new();

        public string GetOrganisationReference() => OrgReference ?? string.Empty;
    }
}

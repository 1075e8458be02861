using System.ComponentModel.DataAnnotations;
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO
{
    // One row of the groups spreadsheet: the columns come first, in this order, then what validation fills in
    public class GroupRecord : IImportRecord
    {
        public string? GroupIdentifier { get; set; }
        [Required]
        public TranslatedProperty Name { get; set; } = new();
        public TranslatedProperty Description { get; set; } = new();
        public string? StartDate { get; set; }
        public string? EndDate { get; set; }
        public string? OrgReference { get; set; }
        public string? GroupTypeName { get; set; }

        [ExcelIgnore]
        public Guid? GroupId { get; set; }
        [ExcelIgnore]
        public Guid OrganisationId { get; set; }
        [ExcelIgnore]
        public Guid GroupTypeId { get; set; }

        public string GetOrganisationReference() => OrgReference ?? string.Empty;
    }
}

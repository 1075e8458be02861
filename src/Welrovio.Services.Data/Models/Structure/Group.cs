/*
 * The group entity as stored: organisation, type, an optional reference, a translated name and
 * description, optional dates, and archived and integrated flags. Users, Role and GroupRoleId are
 * not columns. They carry data in memory only, and the user service reads GroupRoleId when it
 * saves a user's memberships.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class Group
    {
        public Guid GroupId { get; set; }
        public Guid OrganisationId { get; set; }
        public Guid GroupTypeId { get; set; }
        /// <summary>
        /// Group lookups by reference match on this column.
        /// </summary>
        public string? Reference { get; set; }
        public TranslatedProperty Name { get; set; } = new();
        public TranslatedProperty Description { get; set; } = new();
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public bool Archived { get; set; }
        public bool Integrated { get; set; }
        [NotMapped]
        public List<User> Users { get; set; } = new();
        [NotMapped]
        public Role? Role { get; set; }
        // The role that the user being imported has in this group: kept by the membership (UserGroup)
        [NotMapped]
        public Guid? GroupRoleId { get; set; }
    }
}

/*
 * The role entity. Exports write its reference for organisation roles and the first value of its
 * name for group roles.
 */
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class Role
    {
        public Guid RoleId { get; set; }
        public string Reference { get; set; } = string.Empty;
        public TranslatedProperty Name { get; set; } = new();
    }
}

/*
 * A user status with its id and its name in each language.
 */
using Administration.Data.Utility;

namespace Administration.Data.Models.Structure
{
    public class UserStatus
    {
        public Guid UserStatusId { get; set; }
        public TranslatedProperty Name { get; set; } = new();
    }
}

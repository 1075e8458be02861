namespace Administration.Data.Models.Structure
{
    // Membership of a user in a group, with the user's role in that group
    public class UserGroup
    {
        public Guid UserId { get; set; }
        public Guid GroupId { get; set; }
        public Guid? RoleId { get; set; }
    }
}

/*
 * An Entity Framework Core context over SQLite that holds organisations, roles, user statuses,
 * group types, users, groups and memberships. It takes the connection string from the injected
 * provider when it is configured. Because of that, some data services build their own context by
 * hand from that provider alone, next to the scoped one. Every TranslatedProperty is stored as its
 * JSON text, and a membership row is keyed by user and group together.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Administration.Data
{
    public class EFCoreODataProvider : DbContext
    {
        private readonly IConnectionProvider _connectionProvider;

        public EFCoreODataProvider(IConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        public DbSet<Organisation> Organisations => Set<Organisation>();
        public DbSet<Role> Roles => Set<Role>();
        public DbSet<UserStatus> UserStatuses => Set<UserStatus>();
        public DbSet<GroupType> GroupTypes => Set<GroupType>();
        public DbSet<User> Users => Set<User>();
        public DbSet<Group> Groups => Set<Group>();
        public DbSet<UserGroup> UserGroups => Set<UserGroup>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(_connectionProvider.GetConnectionString());
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // This convention applies the JSON converter to every TranslatedProperty property of
            // every entity, so no entity needs its own configuration.
            configurationBuilder.Properties<TranslatedProperty>().HaveConversion<TranslatedPropertyConverter>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // With this composite key a user can hold at most one membership row per group.
            modelBuilder.Entity<UserGroup>().HasKey(m => new { m.UserId, m.GroupId });
        }

        // A TranslatedProperty column holds its JSON text
        private class TranslatedPropertyConverter() : ValueConverter<TranslatedProperty, string>(
            v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
            s => JsonSerializer.Deserialize<TranslatedProperty>(s, (JsonSerializerOptions?)null)!);
    }
}

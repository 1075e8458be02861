/*
 * A source of the database connection string for contexts and services.
 */
namespace Administration.Data.Contracts
{
    public interface IConnectionProvider
    {
        string GetConnectionString();
    }
}

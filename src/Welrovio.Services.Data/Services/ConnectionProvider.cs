/*
 * Reads the connection string named Administration from configuration. The null-forgiving operator
 * means a missing entry comes back as null here instead of failing.
 */
using Administration.Data.Contracts;
using Microsoft.Extensions.Configuration;

namespace Administration.Data.Services
{
    public class ConnectionProvider : IConnectionProvider
    {
        private readonly IConfiguration _configuration;

        public ConnectionProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetConnectionString() => _configuration.GetConnectionString("Administration")!;
    }
}

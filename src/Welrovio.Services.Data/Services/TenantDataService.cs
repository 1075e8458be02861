using Administration.Data.Contracts;
using Microsoft.Extensions.Configuration;
using Mkm.Tenant.Core.Models;

namespace Administration.Data.Services
{
    public class TenantDataService : ITenantDataService
    {
        private readonly IConfiguration _configuration;

        public TenantDataService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        // The languages of a tenant, from the setting Tenants:{tenantId}:Languages; none for an unknown tenant
        public Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId)
        {
            return Task.FromResult(_configuration.GetSection($"Tenants:{tenantId}:Languages").Get<List<LocalizationModel>>() ?? new List<LocalizationModel>());
        }
    }
}

// Replaces the package Mkm.Tenant.Core, which cannot be had here: a language of a tenant.
namespace Mkm.Tenant.Core.Models
{
    public class LocalizationModel
    {
        public string Name { get; set; } = string.Empty;
        public bool Default { get; set; }
    }
}

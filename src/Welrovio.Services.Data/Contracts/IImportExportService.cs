/*
 * Declares spreadsheet work for any record type, per tenant: validating rows read from a stream,
 * importing validated objects, exporting stored records as bytes and producing a template.
 */
using Administration.Data.Models.DTO;

namespace Administration.Data.Contracts
{
    public interface IImportExportService
    {
        Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId) where T : IImportRecord, new();
        Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string authToken) where T : IImportRecord;
        Task<byte[]> ExportRecords<T>(Guid tenantId) where T : IImportRecord, new();
        Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new();
    }
}

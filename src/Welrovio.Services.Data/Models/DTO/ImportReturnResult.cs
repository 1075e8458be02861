/*
 * What an import returns: the objects imported and the messages on each record's outcome.
 */
namespace Administration.Data.Models.DTO
{
    public class ImportReturnResult
    {
        public List<object> ImportedObjects { get; set; } = new();
        public List<ImportReturnMessage> Messages { get; set; } = new();
    }
}

/*
 * Pairs a validated row's object, null on a header mismatch, with its findings.
 */
namespace Administration.Data.Models.DTO
{
    public class ValidationResult<T>
    {
        public T? ImportObject { get; set; }
        public List<ValidationMessage> Messages { get; set; } = new();
    }
}

/*
 * A validation finding: its type (Error, Warning, Information) and text.
 */
namespace Administration.Data.Models.DTO
{
    public class ValidationMessage
    {
        public string MessageType { get; set; } = string.Empty;
        public string? Message { get; set; }
    }
}

/*
 * One import outcome: a type such as Success or Error, with its text.
 */
namespace Administration.Data.Models.DTO
{
    public class ImportReturnMessage
    {
        public string MessageType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}

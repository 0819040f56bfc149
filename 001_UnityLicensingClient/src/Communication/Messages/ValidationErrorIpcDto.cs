#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// One validation error of a group: its code name and its description.
    /// </summary>
    public class ValidationErrorIpcDto
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}

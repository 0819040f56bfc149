#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Reply to an AlfGenerationRequest, with the path of the file written.
    /// </summary>
    public class AlfGenerationResponse : Response
    {
        public string FilePath { get; set; }
    }
}

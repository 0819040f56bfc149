#nullable disable

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Activates and deactivates seats in one call.
    /// </summary>
    public class ActivationManagementRequest : Message
    {
        public ActivationSelection Activate { get; set; }
        public ActivationSelection Deactivate { get; set; }
    }
}

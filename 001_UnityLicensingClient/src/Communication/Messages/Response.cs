#nullable disable

namespace Unity.Licensing.Client.Communication.Messages
{
    /// <summary>
    /// Common reply shape. It is also used alone to carry ApiException errors.
    /// </summary>
    internal class Response : Message
    {
        public int ResponseCode { get; set; }
        public string ResponseStatus { get; set; }
    }
}

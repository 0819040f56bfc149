namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// Codes of the "ApiErrorResponse" replies built by the pipe handler. The two send-side
    /// variants have their own values so each logs under its own name.
    /// </summary>
    public enum IpcResponseCode
    {
        BadRequest = 400,
        RequestTimeout = 408,
        UnsupportedMediaType = 415,
        InternalServerError = 500,
        NotImplemented = 501,
        InternalServerError_OnSerialize = 5001,
        InternalServerError_OnSend = 5002
    }
}

namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// HTTP-like codes put in Response.ResponseCode. Plain ints, so they go straight into int
    /// fields and ApiException.
    /// </summary>
    public static class StatusCode
    {
        public const int OK = 200;
        public const int Created = 201;
        public const int BadRequest = 400;
        public const int InternalServerError = 500;
    }
}

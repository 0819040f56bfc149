namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// Features whose status a client can ask for, by name and ignoring case.
    /// </summary>
    public enum Feature
    {
        Borrow
    }
}

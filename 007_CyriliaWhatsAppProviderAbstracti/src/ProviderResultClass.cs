namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Byte-backed with Success as zero, so a default value reads as success.
    /// </summary>
    public enum ProviderResultClass : byte
    {
        Success = 0,
        TransientFailure = 1,
        PermanentFailure = 2,
        RecipientUnreachable = 3,
        Unauthorized = 4,
        DeviceOffline = 5,
        RateLimited = 6,
        UnknownFailure = 7,
        /// <summary>
        /// A synchronous provider acceptance. It does not state that delivery/read succeeded.
        /// </summary>
        Accepted = 8
    }
}

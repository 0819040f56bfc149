/*
 * Exposes one shared setting: a five-minute time-out-of-sync limit.
 */
using System;

namespace Unity.Licensing.Server.Shared
{
    public static class Constants
    {
        public static TimeSpan ServerTimeOutOfSyncLimit { get; } = new TimeSpan(0, 5, 0);
    }
}

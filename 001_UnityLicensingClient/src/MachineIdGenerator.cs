using System;
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
    /// <summary>
    /// Generates a string that is unique to a user's machine
    /// </summary>
    public class MachineIdGenerator
    {
        private readonly Func<IContextProvider> m_ContextProviderFactory;
        private readonly IRuntimeInfo m_RuntimeInfo;
        private readonly Lazy<string> m_MachineId;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="runtimeInfo">Information about Unity.Licensing.Client process</param>
        /// <param name="contextProviderFactory">interface to generate hash</param>
        public MachineIdGenerator(IRuntimeInfo runtimeInfo, Func<IContextProvider> contextProviderFactory)
        {
            m_RuntimeInfo = runtimeInfo;
            m_ContextProviderFactory = contextProviderFactory;
            m_MachineId = new Lazy<string>(ComputeMachineId);
        }

        /// <summary>
        /// Lazy makes sure the ID is computed at most once; if computing throws, Lazy caches that
        /// exception and rethrows it on later calls.
        /// </summary>
        public string GetMachineId() => m_MachineId.Value;

        /// <summary>
        /// Returns the client's computed machine id. This method may throw if it fails to
        /// obtain the necessary context properties to compute a machine id.
        /// </summary>
        /// <returns>SHA1 hash representing the machine.</returns>
        public string ComputeMachineId()
        {
            var ctx = m_ContextProviderFactory();

            if (ctx == null)
            {
                // A null context provider gives an empty ID instead of throwing.
                return string.Empty;
            }

            // Missing bindings come out of TryGetValue as null and concatenate as empty, so the
            // hash input may be partial.
            var machineId = GetMachineIdPart1(ctx) + GetMachineIdPart2(ctx);
            // Result is the Base64 of a 20-byte SHA1 digest, so always 28 characters.
            return Convert.ToBase64String(CommonUtils.ComputeSHA1Hash(machineId));
        }

        private string GetMachineIdPart1(IContextProvider ctx)
        {
            ctx.TryGetValue("Legacy.MachineBinding1", out string machineBinding);
            return machineBinding;
        }

        private string GetMachineIdPart2(IContextProvider ctx)
        {
            ctx.TryGetValue("Legacy.MachineBinding2", out string machineBinding);
            var machineIdPart2 = machineBinding;

            // The parts to append vary by OS, so the same machine's ID depends on the platform
            // branch taken.
            if (m_RuntimeInfo.IsWindows)
            {
                ctx.TryGetValue("Legacy.MachineBinding4", out string productIdBinding);
                machineIdPart2 += productIdBinding;
            }
            else if (m_RuntimeInfo.IsOSX)
            {
                // On macOS, MachineBinding5 is appended only if MachineBinding2 is blank, acting
                // as a fallback.
                if (string.IsNullOrWhiteSpace(machineBinding))
                {
                    ctx.TryGetValue("Legacy.MachineBinding5", out string macAddressIdBinding);
                    if (!string.IsNullOrWhiteSpace(macAddressIdBinding))
                    {
                        machineIdPart2 += macAddressIdBinding;
                    }
                }
            }

            return machineIdPart2;
        }
    }
}

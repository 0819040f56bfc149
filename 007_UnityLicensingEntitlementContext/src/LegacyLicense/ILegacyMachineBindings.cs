namespace Unity.Licensing.EntitlementContext.LegacyLicense
{
    /// <summary>
    /// The machine bindings written into (and checked against) ULF licenses. A value is null when
    /// it is not available on this machine.
    /// </summary>
    public interface ILegacyMachineBindings
    {
        string MachineBinding1 { get; }
        string MachineBinding2 { get; }
        string MachineBinding4 { get; }
        string MachineBinding5 { get; }

        /// <summary>Hardware addresses of the network adapters.</summary>
        IEnumerable<string> MacAddresses { get; }
    }
}

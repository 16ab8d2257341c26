namespace MimeLin.Networking.Protocol
{
    /// <summary>
    /// Compatibility is checked as a whole. A peer that agrees on the protocol but not
    /// on the simulation would predict a different world and visibly desync, so the
    /// protocol, simulation and map versions all have to match; the build version is
    /// informational.
    /// </summary>
    public readonly struct VersionSet
    {
        public readonly ushort ProtocolVersion;
        public readonly ushort SimulationVersion;
        public readonly ushort MapVersion;
        public readonly ushort BuildVersion;

        public VersionSet(ushort protocolVersion, ushort simulationVersion, ushort mapVersion, ushort buildVersion)
        {
            ProtocolVersion = protocolVersion;
            SimulationVersion = simulationVersion;
            MapVersion = mapVersion;
            BuildVersion = buildVersion;
        }

        /// <summary>
        /// Any change to the wire layout, simulation or map must bump the matching field so that
        /// mismatched peers refuse each other.
        /// </summary>
        public static VersionSet Current => new VersionSet(13, 1, 1, 1);

        /// <summary>
        /// The build version is left out, so builds differing only there still connect. The check
        /// is symmetric.
        /// </summary>
        public bool IsCompatibleWith(VersionSet other)
        {
            return ProtocolVersion == other.ProtocolVersion
                   && SimulationVersion == other.SimulationVersion
                   && MapVersion == other.MapVersion;
        }

        public override string ToString()
        {
            return $"protocol={ProtocolVersion} simulation={SimulationVersion} map={MapVersion} build={BuildVersion}";
        }
    }
}

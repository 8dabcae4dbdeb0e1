namespace Intel.DAL.Services.Rdpi.Private.Common.Impl
{
    /// <summary>
    /// What a discovery or pod connect packet tells of one pod.
    /// </summary>
    public class RdpiPod
    {
        public uint LogicalId { get; set; }
        public uint PhysicalId { get; set; }
        public uint PodType { get; set; }
        public uint VendorID { get; set; }
        public uint LinkType { get; set; }
        public uint FPGAVersion { get; set; }
        public uint BoardIpn { get; set; }
        public uint DriverVersion { get; set; }
        public uint ServerCapabilities { get; set; }
    }
}
